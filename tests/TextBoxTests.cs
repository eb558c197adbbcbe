/*
 * Exercises ExTextBox's selection on focus, Ctrl+A and path colouring, and ExRichTextBox's context
 * menu and paint suppression. It calls their protected handlers through Reflect on controls hosted
 * in a shown form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Extended;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class TextBoxTests
    {
        /// <summary>
        /// Showing the form gives the control a handle before the test works with it.
        /// </summary>
        private static T Shown<T>(T control) where T : Control
        {
            Form form = new Form();
            form.Controls.Add(control);
            form.Show();
            return control;
        }

        [Fact]
        public void SelectAllOnFocusSelectsOnEnteringAndOnTheFirstClick()
        {
            ExTextBox box = Shown(new ExTextBox { Text = "some text", SelectAllOnFocus = true });
            Reflect.Call(box, "OnEnter", EventArgs.Empty);
            Assert.Equal(9, box.SelectionLength);

            box.Select(2, 0);
            // The first click after entering would otherwise place the caret; it must keep
            // everything selected.
            Reflect.Call(box, "OnClick", EventArgs.Empty);
            Assert.Equal(9, box.SelectionLength);

            // _justFocused clears only once queued messages run, so events are pumped for up to
            // two seconds. After that a click moves the caret as usual.
            DateTime end = DateTime.Now.AddSeconds(2);
            while (DateTime.Now < end && (bool)Reflect.Get(box, "_justFocused"))
                Application.DoEvents();
            box.Select(2, 0);
            Reflect.Call(box, "OnClick", EventArgs.Empty);
            Assert.Equal(0, box.SelectionLength);
        }

        [Fact]
        public void WithoutSelectAllOnFocusEnteringKeepsTheSelection()
        {
            ExTextBox box = Shown(new ExTextBox { Text = "some text" });
            box.Select(2, 0);
            Reflect.Call(box, "OnEnter", EventArgs.Empty);
            Reflect.Call(box, "OnClick", EventArgs.Empty);
            Assert.Equal(0, box.SelectionLength);
        }

        [Fact]
        public void CtrlASelectsAll()
        {
            ExTextBox box = Shown(new ExTextBox { Text = "some text" });
            box.Select(0, 0);
            // A alone leaves the selection; only with Control are all 9 characters selected.
            Reflect.Call(box, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.A));
            Assert.Equal(0, box.SelectionLength);
            Reflect.Call(box, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Control | Keys.A));
            Assert.Equal(9, box.SelectionLength);
        }

        [Fact]
        public void CheckIfExistColoursTheBoxByThePath()
        {
            string file = Path.GetTempFileName();
            // The box is never shown: its colour follows each Text change, with the window colour
            // for an existing path and IndianRed otherwise. A file path fails once IOType asks for
            // a directory.
            ExTextBox box = new ExTextBox { CheckIfExist = true };
            box.Text = file;
            Assert.Equal(SystemColors.Window, box.BackColor);
            box.Text = file + ".missing";
            Assert.Equal(Color.IndianRed, box.BackColor);

            box.IOType = IOType.Directory;
            box.Text = file;
            Assert.Equal(Color.IndianRed, box.BackColor);
            box.Text = Path.GetTempPath();
            Assert.Equal(SystemColors.Window, box.BackColor);
            File.Delete(file);
        }

        private static ToolStripItemCollection OpenMenu(ExRichTextBox box)
        {
            // OnOpening sets which items can be used, so it runs before the items are read; the
            // items are cut, copy and paste, in that order.
            Reflect.Call(box.ContextMenuStrip, "OnOpening", new CancelEventArgs());
            return box.ContextMenuStrip.Items;
        }

        [Fact]
        public void ContextMenuCutsAndPastesTheSelection()
        {
            ExRichTextBox box = Shown(new ExRichTextBox { Text = "cut me" });
            box.Select(0, 4);
            ToolStripItemCollection items = OpenMenu(box);
            Assert.True(items[0].Enabled && items[1].Enabled);
            items[0].PerformClick();
            Assert.Equal("me", box.Text);
            Assert.Equal("cut ", Clipboard.GetText());

            box.Select(2, 0);
            items = OpenMenu(box);
            // With nothing selected, cut and copy are off, and paste inserts "cut " at the caret
            // after "me".
            Assert.False(items[0].Enabled || items[1].Enabled);
            Assert.True(items[2].Enabled);
            items[2].PerformClick();
            Assert.Equal("mecut ", box.Text);
        }

        [Fact]
        public void ReadOnlyHidesCutAndPaste()
        {
            ExRichTextBox box = Shown(new ExRichTextBox { Text = "text", ReadOnly = true });
            ToolStripItemCollection items = OpenMenu(box);
            // Read-only keeps only copy.
            Assert.False(items[0].Available);
            Assert.True(items[1].Available);
            Assert.False(items[2].Available);
        }

        private static IntPtr Paint(ExRichTextBox box)
        {
            // The result starts at 42 so that a swallowed message shows as 0. WndProc takes the
            // Message by reference, so reflection writes it back into args, and the result is read
            // from there.
            Message paint = Message.Create(box.Handle, 0xF, IntPtr.Zero, IntPtr.Zero);
            paint.Result = (IntPtr)42;
            object[] args = { paint };
            box.Invalidate();
            Reflect.Call(box, "WndProc", args);
            return ((Message)args[0]).Result;
        }

        [Fact]
        public void AllowPaintOffSwallowsPaintMessages()
        {
            ExRichTextBox box = Shown(new ExRichTextBox { Text = "text" });
            box.AllowPaint = false;
            Assert.Equal(IntPtr.Zero, Paint(box));
            box.AllowPaint = true;
            Assert.Equal((IntPtr)42, Paint(box));
        }
    }
}
