/*
 * Drives FileSystemTree in a shown form against a temporary folder, covering folder expansion, the
 * listing of filtered files into a ListView with a row number, reselection while listing, path
 * lookup and disposal. xUnit makes a new instance per test, so every test gets its own folder,
 * form and tree, and Dispose deletes them.
 */
using System;
using System.Extended;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class FileSystemTreeTests : IDisposable
    {
        private readonly string dir;
        private readonly Form form = new Form();
        private readonly FileSystemTree tree = new FileSystemTree();
        private readonly ListView list = new ListView();

        public FileSystemTreeTests()
        {
            // The layout the tests trace: A holds a subfolder and B none, .hidden is to be
            // skipped, and the files have sizes 2, 1 and 1 bytes, with only two of them matching
            // .txt.
            dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "A", "A1"));
            Directory.CreateDirectory(Path.Combine(dir, "B"));
            Directory.CreateDirectory(Path.Combine(dir, ".hidden", "H1"));
            File.WriteAllText(Path.Combine(dir, "b.txt"), "bb");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(dir, "c.log"), "c");
            form.Controls.Add(tree);
            form.Controls.Add(list);
            // Showing the form gives the controls handles, which BeginInvoke needs.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(dir, true);
        }

        private static string[] Texts(TreeNodeCollection nodes)
        {
            return nodes.Cast<TreeNode>().Select(node => node.Text).OrderBy(text => text).ToArray();
        }

        private string[][] Rows()
        {
            return list.Items.Cast<ListViewItem>().Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text).ToArray()).ToArray();
        }

        private static TreeNode Child(TreeNode parent, string text)
        {
            return parent.Nodes.Cast<TreeNode>().Single(node => node.Text == text);
        }

        [Fact]
        public void InitialiseBuildsTheDriveRootWithItsFirstLevelOfFolders()
        {
            // The tree's root is the drive of the running executable, and only its visible
            // first-level folders are loaded.
            tree.Initialise(list, null, ".txt");
            string root = Path.GetPathRoot(Application.ExecutablePath);
            string[] folders = new DirectoryInfo(root).GetDirectories()
                .Where(d => (d.Attributes & FileAttributes.Hidden) == 0).Select(d => d.Name).OrderBy(name => name).ToArray();
            Assert.True(tree.Initialised);
            Assert.Equal(new[] { root }, Texts(tree.Nodes));
            Assert.Equal(folders, Texts(tree.Nodes[0].Nodes));
        }

        [Fact]
        public void AFolderLoadsItsSubfoldersOnFirstExpansionSkippingHiddenOnes()
        {
            TreeNode folder = tree.Nodes.Add(dir);
            // A clone of the private NullNode placeholder marks the folder as not yet loaded.
            // Expansion replaces it with the real subfolders, giving A a placeholder of its own
            // because it holds A1, and leaving the empty B without one.
            folder.Nodes.Add((TreeNode)((TreeNode)Reflect.Get(tree, "NullNode")).Clone());
            Reflect.Call(tree, "ExpandTreeNode_Async", folder);
            Assert.Equal(new[] { "A", "B" }, Texts(folder.Nodes));
            Assert.Equal(new[] { string.Empty }, Texts(Child(folder, "A").Nodes));
            Assert.Empty(Child(folder, "B").Nodes);
        }

        [Fact]
        public void SelectingAFolderListsItsFilesWithTheFilters()
        {
            tree.Initialise(list, null, ".txt");
            tree.SelectedNode = tree.Nodes.Add(dir);
            string[][] rows = Rows();
            // With no parser each row holds the row number, counted from 0, then the file name;
            // the filter leaves c.log out.
            Assert.Equal(new[] { "0", "1" }, rows.Select(row => row[0]));
            Assert.Equal(new[] { "a.txt", "b.txt" }, rows.Select(row => row[1]).OrderBy(name => name));
        }

        [Fact]
        public void SelectingAnotherFolderWhileFilesAreListedListsThatFolder()
        {
            File.WriteAllText(Path.Combine(dir, "A", "in-a.txt"), "a");
            TreeNode folderA = tree.Nodes.Add(Path.Combine(dir, "A"));
            bool reselected = false;
            tree.Initialise(list, delegate(FileInfo file)
            {
                // The user's click on A reaches the tree while the first folder is still listed.
                if (!reselected)
                    tree.BeginInvoke((MethodInvoker)delegate { tree.SelectedNode = folderA; });
                // The flag is set after the first file, so the reselection is queued only once.
                reselected = true;
                return new object[] { null, file.Name };
            }, ".txt");
            tree.SelectedNode = tree.Nodes.Add(dir);
            Assert.True(reselected);
            // The last selection wins: the list ends up showing only A's file.
            Assert.Same(folderA, tree.SelectedNode);
            Assert.Equal(new[] { "in-a.txt" }, Rows().Select(row => row[1]));
        }

        [Fact]
        public void AFolderThatCannotBeListedLeavesTheTreeReady()
        {
            tree.Initialise(list, null, ".txt");
            tree.SelectedNode = tree.Nodes.Add(Path.Combine(dir, "deleted"));
            // A folder that does not exist must still clear the busy state.
            Assert.False(tree.IsBusyRetrievingFiles);
        }

        [Fact]
        public void WithoutAFileListSelectingStillRaisesAfterSelect()
        {
            TreeNode selected = null;
            tree.AfterSelect += (sender, e) => selected = e.Node;
            // Initialise is never called here, so there is no list to fill.
            tree.SelectedNode = tree.Nodes.Add(dir);
            Assert.Same(tree.SelectedNode, selected);
        }

        [Fact]
        public void DisposingTheTreeDisposesItsWatcher()
        {
            // Setting Path on a disposed watcher throws, which proves the form's disposal reached
            // the watcher through the tree.
            FileSystemWatcher watcher = (FileSystemWatcher)Reflect.Get(tree, "Watcher");
            form.Dispose();
            Assert.Throws<ObjectDisposedException>(() => watcher.Path = dir);
        }

        [Fact]
        public void AGivenParserFillsTheCellsAfterTheRowNumber()
        {
            tree.Initialise(list, file => new object[] { "first", file.Length, null }, ".txt", ".log");
            tree.SelectedNode = tree.Nodes.Add(dir);
            // The row number replaces the parser's first cell and its null becomes an empty cell.
            // The rows are then put in order by size to compare: 1, 1, 2.
            string[][] rows = Rows().OrderBy(row => row[1]).ToArray();
            Assert.Equal(new[] { "1", "1", "2" }, rows.Select(row => row[1]));
            Assert.Equal(new[] { "", "", "" }, rows.Select(row => row[2]));
            Assert.Equal(new[] { "0", "1", "2" }, rows.Select(row => row[0]).OrderBy(number => number));
        }

        [Fact]
        public void GetNodeAndSelectNodeFindAWindowsPath()
        {
            TreeNode a = tree.Nodes.Add("C:\\").Nodes.Add("A");
            TreeNode b = a.Nodes.Add("B");
            // GetNode with false only looks up existing nodes and leaves A collapsed; SelectNode
            // expands the path once pending messages are processed, hence the DoEvents.
            Assert.Same(b, tree.GetNode("C:\\A\\B", false));
            Assert.False(a.IsExpanded);
            Assert.Null(tree.GetNode("C:\\A\\X", false));

            Assert.True(tree.SelectNode("C:\\A\\B"));
            Application.DoEvents();
            Assert.True(a.IsExpanded);
            Assert.Same(b, tree.SelectedNode);
            Assert.False(tree.SelectNode("C:\\X"));
        }
    }
}
