/*
 * Builds a window from the library's controls and runs it: a folder tree on the left, a sortable
 * file list filling the rest, a path box above and a notes box below. Once the form is shown, the
 * tree gets the list and the command-line arguments, and from then on fills the list with the
 * files of the selected folder.
 */
using System;
using System.Drawing;
using System.Extended;
using System.IO;
using System.Windows.Forms;

namespace Example
{
    /// <summary>
    /// The library's example: a host form that joins its controls. The command line gives the
    /// file filters, e.g. .txt .cs
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Form form = new Form();
            form.Text = "System.Extended example";
            form.ClientSize = new Size(800, 500);

            ExListView list = new ExListView();
            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            // "#" and "Size" compare as numbers, so 10 sorts after 9, while "Name" compares as
            // text.
            list.Columns.Add(Header("#", ExColumnHeader.SortTypes.Numerically));
            list.Columns.Add(Header("Size", ExColumnHeader.SortTypes.Numerically));
            list.Columns.Add(Header("Name", ExColumnHeader.SortTypes.Alphabetically));

            FileSystemTree tree = new FileSystemTree();
            tree.Dock = DockStyle.Left;
            tree.Width = 250;

            ExTextBox path = new ExTextBox();
            path.Dock = DockStyle.Top;
            path.IOType = IOType.Directory;
            path.CheckIfExist = true;
            path.SelectAllOnFocus = true;

            ExRichTextBox notes = new ExRichTextBox();
            notes.Dock = DockStyle.Bottom;
            notes.Height = 80;
            notes.Text = "Type a folder's path above. Right-click here to cut, copy or paste.";

            // The Fill control is added first because docking lays out controls from the last
            // added to the first. Notes and path take the full width, the tree takes the left
            // edge, and the list gets what is left.
            form.Controls.Add(list);
            form.Controls.Add(tree);
            form.Controls.Add(path);
            form.Controls.Add(notes);
            form.Shown += delegate
            {
                path.Text = Environment.CurrentDirectory;
                // The parser's first cell is null because the tree puts the row number there; the
                // file's length and name go to the Size and Name columns.
                tree.Initialise(list, delegate(FileInfo file) { return new object[] { null, file.Length, file.Name }; }, args);
            };
            Application.Run(form);
        }

        private static ExColumnHeader Header(string text, ExColumnHeader.SortTypes sortType)
        {
            ExColumnHeader header = new ExColumnHeader();
            header.Text = text;
            header.SortType = sortType;
            return header;
        }
    }
}
