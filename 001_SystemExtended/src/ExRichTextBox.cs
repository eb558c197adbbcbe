/*
 * Extends RichTextBox with a switch that suspends and resumes drawing, plus a right-click
 * Cut/Copy/Paste menu built in the constructor. Setting AllowPaint to false turns WM_SETREDRAW off
 * and saves the control's event mask, and WndProc drops paint messages until AllowPaint becomes
 * true again. Resuming restores the saved mask, turns redraw back on and repaints. Each time the
 * menu opens, its Opening handler adjusts item visibility and enablement to the read-only state,
 * the selection and the clipboard.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices; // For DLLImport
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace System.Extended {
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Designer("System.Windows.Forms.Design.RichTextBoxDesigner, System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [Docking(DockingBehavior.Ask)]
    public class ExRichTextBox : RichTextBox {
        private const int WM_PAINT = 0xF;
        private const int WM_NCPAINT = 0x85;
        private const int WM_SETREDRAW = 0xB;
        private const int WM_USER = 0x0400;
        /// <summary>
        /// Rich edit messages are offsets from WM_USER; these two get and set which notifications
        /// the control sends.
        /// </summary>
        private const int EM_GETEVENTMASK = (WM_USER + 59);
        private const int EM_SETEVENTMASK = (WM_USER + 69);
        private ContextMenuStrip _rightClickContextMenu;
        private ToolStripMenuItem _rightClickCutItem;
        private ToolStripMenuItem _rightClickCopyItem;
        private ToolStripMenuItem _rightClickPasteItem;

        [DllImport("user32", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, IntPtr lParam);

        /// <summary>
        /// Holds the mask read when painting was turned off, so it can be sent back on resume.
        /// </summary>
        IntPtr eventMask = IntPtr.Zero;
        private bool _allowPaint;

        public ExRichTextBox() {
            // Painting starts enabled, so setting AllowPaint to true first does nothing.
            _allowPaint = true;
            this._rightClickContextMenu = new System.Windows.Forms.ContextMenuStrip();
            // 
            // _rightClickContextMenu
            // 
            this._rightClickContextMenu.Items.Add(this._rightClickCutItem =
                new System.Windows.Forms.ToolStripMenuItem("Cut", null, new System.EventHandler(
                    rightClickContextMenu_cutItem_Click)));
            this._rightClickContextMenu.Items.Add(this._rightClickCopyItem =
                new System.Windows.Forms.ToolStripMenuItem("Copy", null, new System.EventHandler(
                    rightClickContextMenu_copyItem_Click)));
            this._rightClickContextMenu.Items.Add(this._rightClickPasteItem =
                new System.Windows.Forms.ToolStripMenuItem("Paste", null, new System.EventHandler(
                    rightClickContextMenu_pasteItem_Click)));
            this._rightClickContextMenu.Opening += new System.ComponentModel.CancelEventHandler(_rightClickContextMenu_Opening);
            // Opening runs before each display of this menu.
            this.ContextMenuStrip = _rightClickContextMenu;
        }

        public bool AllowPaint {
            get { return _allowPaint; }
            set {
                if (value) {
                    // Only a change from false to true resumes; setting true while already true
                    // sends no messages.
                    if (!_allowPaint) {
                        // The mask is restored before redraw is re-enabled, and Invalidate forces
                        // one full repaint because changes made while suspended were not drawn.
                        SendMessage(this.Handle, EM_SETEVENTMASK, 0, eventMask);
                        SendMessage(this.Handle, WM_SETREDRAW, 1, IntPtr.Zero);
                        Invalidate();
                    }
                } else {
                    // Reading Handle creates the window handle if needed. Setting false twice
                    // reads the mask again and overwrites the saved one.
                    SendMessage(this.Handle, WM_SETREDRAW, 0, IntPtr.Zero);
                    eventMask = SendMessage(this.Handle, EM_GETEVENTMASK, 0, IntPtr.Zero);
                }
                _allowPaint = value;
            }
        }

        protected override void WndProc(ref Message m) {
            // While painting is off, paint and non-client paint messages are answered with zero
            // and not passed on; all other messages reach the base control.
            if (m.Msg == WM_PAINT || m.Msg == WM_NCPAINT) {
                if (_allowPaint) {
                    base.WndProc(ref m);
                } else {
                    m.Result = IntPtr.Zero;
                    return;
                }
            } else {
                base.WndProc(ref m);
            }
        }

        private void _rightClickContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e) {
            // Cut and Paste change the text, so they are hidden on a read-only box, while Copy
            // stays visible.
            this._rightClickCutItem.Visible = !this.ReadOnly;
            this._rightClickPasteItem.Visible = !this.ReadOnly;
            // Clipboard.SetText throws on an empty string, so requiring a selection also keeps the
            // Cut and Copy handlers from passing one.
            this._rightClickCutItem.Enabled = (this.SelectionLength != 0);
            this._rightClickCopyItem.Enabled = (this.SelectionLength != 0);
            this._rightClickPasteItem.Enabled = Clipboard.ContainsText();
        }

        private void rightClickContextMenu_cutItem_Click(object sender, EventArgs e) {
            Clipboard.SetText(this.SelectedText, TextDataFormat.Text);
            // Clearing the selected text after copying it completes the cut.
            this.SelectedText = string.Empty;
        }

        private void rightClickContextMenu_copyItem_Click(object sender, EventArgs e) {
            Clipboard.SetText(this.SelectedText, TextDataFormat.Text);
        }

        private void rightClickContextMenu_pasteItem_Click(object sender, EventArgs e) {
            // The clipboard text replaces the selection, or is inserted at the caret when nothing
            // is selected.
            this.SelectedText = Clipboard.GetText();
        }
    }
}
