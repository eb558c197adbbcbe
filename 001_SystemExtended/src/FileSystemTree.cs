/*
 * Shows the folders of the drive holding the running executable as a lazily loaded tree, and lists
 * the matching files of the selected folder in a separate ListView. Initialise stores the list,
 * extension filters and row parser, then on a worker adds the drive node and expands it. A
 * folder's subfolders are loaded only when its node is expanded, by replacing a placeholder child,
 * and file rows are filled when a node is selected. Workers reach the controls through the _Async
 * helpers, which marshal to the UI thread, while the caller pumps messages until the worker ends.
 * A drive-wide FileSystemWatcher, enabled after initialisation, keeps nodes and rows in step with
 * creations, changes, deletions and renames.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace System.Extended
{
    /// <summary>
    /// A node's FullPath is taken as its directory path, and GetNode matches paths by node text, so
    /// each node's text is one folder name under a root node holding the drive root.
    /// </summary>
    [DefaultEvent("AfterSelect")]
    [Docking(DockingBehavior.Ask)]
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Designer("System.Windows.Forms.Design.TreeViewDesigner, System.Design, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	[DefaultProperty("Nodes")]
    public class FileSystemTree : TreeView
    {
        #region Properties

        /// <summary>
        /// Becomes true only once Initialise has finished; it is reset to false while a new
        /// initialisation runs.
        /// </summary>
        private bool _init;
        public bool Initialised { get { return _init; } }

        /// <summary>
        /// Set on the file-loading worker thread for the duration of one folder's listing, and
        /// cleared in a finally block even if the listing throws.
        /// </summary>
        private bool _isBusyRetrievingFiles;
        public bool IsBusyRetrievingFiles { get { return _isBusyRetrievingFiles; } }

        private ListView _fileList;
        public ListView FileList { get { return _fileList; } }

        /// <summary>
        /// Extensions are compared verbatim with FileInfo.Extension, dot included and
        /// case-sensitive: ".txt" matches "a.txt" but not "a.TXT". An empty array lists no files.
        /// </summary>
        private string[] _fileFilters;
        public string[] FileFilters
        {
            get { return _fileFilters; }
            set { _fileFilters = value; }
        }

        /// <summary>
        /// Produces a row's cell values for each file; set by Initialise.
        /// </summary>
        private ParseFileInfoForDataGridView _fileInfoParser;

        /// <summary>
        /// Identity marker: a child whose Tag is this exact object is the placeholder, and the
        /// check is by reference.
        /// </summary>
        private readonly object NullTag;
        /// <summary>
        /// Template for the placeholder child; only clones are added to the tree, and each clone
        /// carries the same NullTag.
        /// </summary>
        private readonly TreeNode NullNode;
        /// <summary>
        /// Shared by all nodes; a node's image index is a position in this list, and the shown code
        /// only ever appends to it.
        /// </summary>
        private ImageList IconsList;
        /// <summary>
        /// One worker serves every directory population; while it runs, further placeholder
        /// expansions are cancelled.
        /// </summary>
        private BackgroundWorker bgw_PopulateDirectory;

        #endregion

        #region Methods

        /// <summary>
        /// Only prepares state; nothing is loaded and the watcher raises no events until Initialise
        /// has run.
        /// </summary>
        public FileSystemTree()
        {
            _init = false;
            _isBusyRetrievingFiles = false;

            NullTag = new object();
            NullNode = new TreeNode(string.Empty);
            NullNode.Tag = NullTag;

            IconsList = new ImageList();
            IconsList.ColorDepth = ColorDepth.Depth32Bit;
            ImageList = IconsList;

            bgw_GetFiles = new BackgroundWorker();
            bgw_GetFiles.DoWork += new DoWorkEventHandler(bgw_GetFiles_DoWork);

            bgw_PopulateDirectory = new BackgroundWorker();
            bgw_PopulateDirectory.DoWork += new DoWorkEventHandler(bgw_PopulateDirectory_DoWork);

            this.BeforeExpand += new TreeViewCancelEventHandler(FileSystemTree_BeforeExpand);

            // Watches the whole drive of the executable, subfolders included; raising is switched
            // on only at the end of initialisation, after the drive node exists.
            Watcher = new FileSystemWatcher(Path.GetPathRoot(Application.ExecutablePath), "*.*");
            Watcher.EnableRaisingEvents = false;
            Watcher.IncludeSubdirectories = true;
            Watcher.Created += new FileSystemEventHandler(Watch_Created_Changed_Deleted);
            Watcher.Changed += new FileSystemEventHandler(Watch_Created_Changed_Deleted);
            Watcher.Deleted += new FileSystemEventHandler(Watch_Created_Changed_Deleted);
            Watcher.Renamed += new RenamedEventHandler(Watch_Renamed);
        }

        /// <summary>
        /// Blocks the caller while pumping messages, because the worker marshals node creation and
        /// insertion back to the UI thread, and Invoke would never complete if this thread just
        /// waited. Calling it again adds a second drive node, since the tree is not cleared.
        /// </summary>
        public void Initialise(ListView fileList, ParseFileInfoForDataGridView fileInfoParser, params string[] fileFilters)
        {
            _init = false;

            _fileList = fileList;
            _fileFilters = fileFilters;
            // A null parser is replaced by the default one, which fills only the name column.
            if (fileInfoParser == null)
                _fileInfoParser = DefaultParseFileInfoForDataGridView;
            else
                _fileInfoParser = fileInfoParser;

            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += new DoWorkEventHandler(bgw_Initialise_DoWork);
            bgw.RunWorkerAsync();
            while (bgw.IsBusy)
                Application.DoEvents();

            _init = true;
        }

        protected override void Dispose(bool disposing)
        {
            // The drive-wide watcher would otherwise go on raising events for a disposed tree.
            if (disposing)
                Watcher.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs on a worker, and each tree change is marshalled and waited on. The placeholder is
        /// attached before the drive node enters the tree so that expanding it triggers the load of
        /// the drive's folders.
        /// </summary>
        private void bgw_Initialise_DoWork(object sender, DoWorkEventArgs e)
        {
            string rootPath = Path.GetPathRoot(Application.ExecutablePath);
            // GetIcon returns -1 when the shell lookup throws.
            int nIndex = GetIcon(rootPath, IconType.Small);

            TreeNode tree_Drive = CreateTreeNode_Async(rootPath, nIndex);
            WaitOn(AddTreeNode_Async(tree_Drive, (TreeNode)this.NullNode.Clone()));
            
            WaitOn(AddTreeNode_Async(null, tree_Drive));
            WaitOn(ExpandTreeNode_Async(tree_Drive));

            Watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Loads a folder on first expansion: only a node whose sole child is the placeholder is
        /// populated, and nodes with any other children are left as they are.
        /// </summary>
        private void FileSystemTree_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            if (e.Node.Nodes.Count == 1)
            {
                if (e.Node.Nodes[0].Tag == NullTag)
                {
                    //if this node has a "null subnode" then populate it now.
                    //The null subnode lets the user expand the node without
                    //loading its subdirectories until it is really expanded.

                    if (bgw_PopulateDirectory.IsBusy)
                    {
                        // Another folder is still loading on the shared worker, so the expansion
                        // is cancelled and the placeholder kept; a later expansion tries again.
                        e.Cancel = true;
                        return;
                    }

                    // The placeholder is removed before the worker starts, so the loaded folders
                    // are the only children. Messages are pumped meanwhile because the worker adds
                    // nodes through the UI thread.
                    e.Node.Nodes.RemoveAt(0);
                    bgw_PopulateDirectory.RunWorkerAsync(e.Node);

                    while (bgw_PopulateDirectory.IsBusy)
                        Application.DoEvents();
                }
                else
                {
                    return;
                }
            }
        }

        private void bgw_PopulateDirectory_DoWork(object sender, DoWorkEventArgs e)
        {
            PopulateDirectory(e.Argument as TreeNode);
        }

        /// <summary>
        /// Runs on the worker thread and adds one node per non-hidden subfolder of dirParent's
        /// FullPath, plus a placeholder under each subfolder that has subfolders of its own. The
        /// nodes are queued with BeginInvoke and not waited on; calls queued on one control run in
        /// order, so each placeholder lands after its folder node.
        /// </summary>
        private void PopulateDirectory(TreeNode dirParent)
        {
            string sDir = dirParent.FullPath;
            DirectoryInfo di = new DirectoryInfo(sDir);
            foreach (DirectoryInfo d in di.GetDirectories())
            {
                if ((d.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    continue;

                // Each folder fetches its own icon, so every folder appends a new image even when
                // it looks like the others.
                int nIndex = GetIcon(d.FullName, IconType.Small);
                TreeNode tree_Dir = CreateTreeNode_Async(d.Name, nIndex);
                AddTreeNode_Async(dirParent, tree_Dir);

                // A subfolder whose listing throws, for example when access is denied, gets no
                // placeholder and cannot be expanded; the remaining folders still load. A
                // subfolder with no subfolders likewise gets none and shows no expand button.
                try
                {
                    if (d.GetDirectories().Length > 0)
                        AddTreeNode_Async(tree_Dir, (TreeNode)this.NullNode.Clone());
                }
                catch
                {
                    //sky didn't fall...so do nothing
                    //but we stop expanding this directory..its likely a permission problem anyway
                }
            }
        }

        /// <summary>
        /// Runs on a worker, so ExpandTreeNode_Async re-posts itself to the UI thread with
        /// BeginInvoke, and this method returns without waiting for the expansion.
        /// </summary>
        private void bgw_ExpandTreeNode_DoWork(object sender, DoWorkEventArgs e)
        {
            ExpandTreeNode_Async(e.Argument as TreeNode);
        }

        /// <summary>
        /// Without a file list, selection behaves like a plain TreeView.
        /// </summary>
        protected override void OnAfterSelect(TreeViewEventArgs e)
        {
            if (_fileList == null)
            {
                base.OnAfterSelect(e);
                return;
            }

            // Files are loaded on a worker while messages are pumped, so the list is filled before
            // AfterSelect listeners run. A folder selected meanwhile waits for the running load.
            while (bgw_GetFiles.IsBusy)
                Application.DoEvents();
            // The selected node is the worker's argument, and its FullPath is the directory that
            // gets listed.
            bgw_GetFiles.RunWorkerAsync(e.Node);
            while (bgw_GetFiles.IsBusy)
                Application.DoEvents();

            base.OnAfterSelect(e);
        }

        /// <summary>
        /// One worker serves all file listings; OnAfterSelect waits for it to be idle before each
        /// start, since a BackgroundWorker cannot be started while busy.
        /// </summary>
        private BackgroundWorker bgw_GetFiles;
        /// <summary>
        /// Replaces the list contents with one row per matching file of the node's folder, each row
        /// marshalled with Invoke. The final call with null values only auto-sizes the columns. A
        /// null argument clears the list and adds nothing.
        /// </summary>
        private void bgw_GetFiles_DoWork(object sender, DoWorkEventArgs e)
        {
            _isBusyRetrievingFiles = true;
            try
            {
                ClearDataGridViewRows_Async();

                TreeNode node = e.Argument as TreeNode;
                if (node != null)
                {
                    FileInfo[] files = GetFilesFromDirectory(node.FullPath);
                    for (int i = 0; i < files.Length; i++)
                    {
                        // The parser runs on this worker thread, not on the UI thread.
                        object[] values = _fileInfoParser(files[i]);
                        AddDataGridViewRow_Async(files[i], values);
                    }

                    AddDataGridViewRow_Async(null, null);
                }
            }
            finally
            {
                _isBusyRetrievingFiles = false;
            }
        }

        /// <summary>
        /// Select the node in the tree and focus on it.
        /// </summary>
        /// <param name="path">An absolute path to the node.</param>
        /// <returns>True, if node is selected. False, if node can't be selected.</returns>
        public bool SelectNode(string path)
        {
            // Expands every folder on the path as it walks it. Selecting the node afterwards
            // raises AfterSelect, which loads its files into the list.
            TreeNode node = GetNode(path, true);

            if (node != null)
            {
                ChangeFocusedTreeNode_Async(node);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Get a node with the specified path from the TreeView.
        /// </summary>
        /// <param name="path">An absolute path to the node.</param>
        /// <param name="expandPath">True, if expand all parent nodes.</param>
        /// <returns>A TreeNode or null.</returns>
        public TreeNode GetNode(string path, bool expandPath)
        {
            // With no drive node yet, for example before Initialise, no path can be found.
            if (this.Nodes.Count == 0)
                return null;

            // Walks the tree one segment at a time by exact, case-sensitive node text. For
            // "C:\Windows\System32" the parts are "C:", "Windows" and "System32"; "C:" plus a
            // backslash equals the drive node's text, so matching starts at "Windows" among its
            // children. If the first part does not match, the first part is sought among the
            // root's children.
            string[] paths = path.Split('\\');
            TreeNode fileNode = this.Nodes[0];
            bool isFound = false;
            BackgroundWorker bgw_ExpandTreeNode = null;

            //start seek with second path if exist
            for (int i = paths[0] + '\\' == fileNode.Text ? 1 : 0; i < paths.Length; i++)
            {
                isFound = false;

                foreach (TreeNode node in fileNode.Nodes)
                {
                    if (node.Text == paths[i])
                    {
                        isFound = true;

                        // Expansion is what replaces a placeholder with the folder's children, so
                        // with expandPath false only folders already loaded can be descended into.
                        // One worker is created on first need and reused for every segment.
                        if (expandPath)
                        {
                            if (bgw_ExpandTreeNode == null)
                            {
                                bgw_ExpandTreeNode = new BackgroundWorker();
                                bgw_ExpandTreeNode.DoWork += new DoWorkEventHandler(bgw_ExpandTreeNode_DoWork);
                            }

                            // Messages are pumped while the worker runs, because the expansion
                            // itself is posted to the UI thread.
                            bgw_ExpandTreeNode.RunWorkerAsync(node);

                            while (bgw_ExpandTreeNode.IsBusy)
                                Application.DoEvents();
                        }

                        fileNode = node;
                        break;
                    }
                }

                // One missing segment makes the whole lookup return null.
                if (!isFound)
                {
                    fileNode = null;
                    break;
                }
            }

            return fileNode;
        }

        /// <summary>
        /// Check if the specified node is selected.
        /// </summary>
        /// <remarks>Use for compare in an other thread.</remarks>
        /// <param name="node">The node to compare.</param>
        /// <returns>True, if nodes equels.</returns>
        public bool IsSelectedNode_Async(TreeNode node)
        {
            // Invoke blocks until the comparison has run on the UI thread and returns its boolean;
            // the check is by reference, not by path.
            if (this.InvokeRequired)
            {
                IsSelectedNodeCallback d = new IsSelectedNodeCallback(IsSelectedNode_Async);
                return (bool)this.Invoke(d, node);
            }
            else
            {
                return node == SelectedNode;
            }
        }

        /// <summary>
        /// Waits for a call queued with BeginInvoke. A null result means the call already ran
        /// synchronously on the UI thread, so there is nothing to wait for.
        /// </summary>
        private void WaitOn(IAsyncResult ar)
        {
            if (ar != null)
                while (!ar.IsCompleted)
                {
                    Application.DoEvents();
                    ar.AsyncWaitHandle.WaitOne();
                }
        }

        /// <summary>
        /// Asks the shell for the icon of path, appends it to IconsList and returns its index, or
        /// -1 if anything throws. The lock stops another GetIcon caller from appending between this
        /// caller's add and its count read: with 3 images, the add makes 4 and 3 is returned.
        /// </summary>
        private int GetIcon(string path, IconType iconType)
        {
            try
            {
                SHFILEINFO shfi = new SHFILEINFO();

                // SHGFI_ICON makes the shell return an icon handle in hIcon, and the size flag
                // chooses the large or small icon.
                Win32.SHGetFileInfo(path, 0, ref shfi,
                    (uint)Marshal.SizeOf(shfi),
                    Win32.SHGFI_ICON | (iconType == IconType.Large ? Win32.SHGFI_LARGEICON : Win32.SHGFI_SMALLICON));
                Icon ico = Icon.FromHandle(shfi.hIcon);

                lock (IconsList)
                {
                    // The image list keeps its own copy, so the shell's icon handle is freed.
                    AddIcon_Async(ico);
                    Win32.DestroyIcon(shfi.hIcon);

                    return IconsList.Images.Count - 1;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Keeps only files whose extension is in FileFilters, in the order GetFiles returns them;
        /// hidden files are not excluded here.
        /// </summary>
        private FileInfo[] GetFilesFromDirectory(string dirPath)
        {
            DirectoryInfo dir = new DirectoryInfo(dirPath);
            FileInfo[] files = dir.GetFiles();

            List<FileInfo> filteredFiles = new List<FileInfo>(files.Length);
            for (int i = 0; i < files.Length; i++)
            {
                if (Array.IndexOf(_fileFilters, files[i].Extension) != -1)
                    filteredFiles.Add(files[i]);
            }

            return filteredFiles.ToArray();
        }

        private object[] DefaultParseFileInfoForDataGridView(FileInfo fileInfo)
        {
            // The first cell is left to the row number.
            return new object[] { null, fileInfo.Name };
        }

        /// <summary>
        /// Scrolls the node to the top of the view and selects it on the UI thread; Invoke waits
        /// until both are done.
        /// </summary>
        private void ChangeFocusedTreeNode_Async(TreeNode node)
        {
            if (this.InvokeRequired)
            {
                ChangeFocusedTreeNodeCallback d = new ChangeFocusedTreeNodeCallback(ChangeFocusedTreeNode_Async);
                this.Invoke(d, node);
            }
            else
            {
                TopNode = node;
                SelectedNode = node;
            }
        }

        /// <summary>
        /// Nodes are created on the UI thread through a blocking Invoke, and the same index is used
        /// for the normal and the selected image.
        /// </summary>
        private TreeNode CreateTreeNode_Async(string text, int nIndex)
        {
            if (this.InvokeRequired)
            {
                CreateTreeNodeCallback d = new CreateTreeNodeCallback(CreateTreeNode_Async);
                return (TreeNode)this.Invoke(d, text, nIndex);
            }
            else
            {
                return new TreeNode(text, nIndex, nIndex);
            }
        }

        /// <summary>
        /// Adds a TreeNode to the collection of tree nodes.
        /// </summary>
        /// <param name="parent">The parent node. If null than node is added to the root of the tree.</param>
        /// <param name="node">The TreeNode to add.</param>
        /// <returns>IAsyncResult if method is called from other thread. Otherwise null.</returns>
        private IAsyncResult AddTreeNode_Async(TreeNode parent, TreeNode node)
        {
            if (this.InvokeRequired)
            {
                AddTreeNodeCallback d = new AddTreeNodeCallback(AddTreeNode_Async);
                // BeginInvoke does not wait; callers that need the node in place pass the result
                // to WaitOn.
                return this.BeginInvoke(d, parent, node);
            }
            else
            {
                if (parent == null)
                    Nodes.Add(node);
                else
                    parent.Nodes.Add(node);

                return null;
            }
        }

        /// <summary>
        /// Only the last component of the new name becomes the text, because e.Name is relative to
        /// the watched root and may include parent folders.
        /// </summary>
        private void RenameTreeNode_Async(TreeNode node, RenamedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                RenameTreeNodeCallback d = new RenameTreeNodeCallback(RenameTreeNode_Async);
                this.Invoke(d, node, e);
            }
            else
            {
                node.Text = Path.GetFileName(e.Name);
            }
        }

        /// <summary>
        /// From another thread the call is posted with BeginInvoke and its IAsyncResult returned;
        /// on the UI thread the node is expanded at once and null returned.
        /// </summary>
        private IAsyncResult ExpandTreeNode_Async(TreeNode node)
        {
            if (this.InvokeRequired)
            {
                ExpandTreeNodeCallback d = new ExpandTreeNodeCallback(ExpandTreeNode_Async);
                return this.BeginInvoke(d, node);
            }
            else
            {
                if (node != null)
                {
                    node.Expand();

                    // Calling the handler directly populates the node if its placeholder is still
                    // there and the worker is free; once the placeholder is gone the call changes
                    // nothing. The loop below then waits for any population still running.
                    FileSystemTree_BeforeExpand(null, new TreeViewCancelEventArgs(node, false, TreeViewAction.Expand));

                    while (bgw_PopulateDirectory.IsBusy)
                        Application.DoEvents();
                }

                return null;
            }
        }

        /// <summary>
        /// A null node clears the whole tree; otherwise only that node's children are removed.
        /// </summary>
        private void ClearTreeNode_Async(TreeNode node)
        {
            if (this.InvokeRequired)
            {
                ClearTreeNodeCallback d = new ClearTreeNodeCallback(ClearTreeNode_Async);
                this.Invoke(d, node);
            }
            else
            {
                if (node == null)
                    Nodes.Clear();
                else
                    node.Nodes.Clear();
            }
        }

        private void RemoveTreeNode_Async(TreeNode node)
        {
            if (this.InvokeRequired)
            {
                RemoveTreeNodeCallback d = new RemoveTreeNodeCallback(RemoveTreeNode_Async);
                this.Invoke(d, node);
            }
            else
            {
                node.Remove();
            }
        }

        /// <summary>
        /// Invoke blocks, so the image is in the list before GetIcon reads the count.
        /// </summary>
        private void AddIcon_Async(Icon icon)
        {
            if (this.InvokeRequired)
            {
                AddIconCallback d = new AddIconCallback(AddIcon_Async);
                this.Invoke(d, icon);
            }
            else
            {
                IconsList.Images.Add(icon);
            }
        }

        /// <summary>
        /// Null values become empty strings; any other value uses its ToString.
        /// </summary>
        private string[] ConvertToStringArray(object[] values)
        {
            string[] strings = new string[values.Length];
            for (int i = 0; i < values.Length; i++)
                strings[i] = values[i] == null ? string.Empty : values[i].ToString();
            return strings;
        }

        /// <summary>
        /// Runs before each folder load so the list holds only that folder's rows.
        /// </summary>
        private void ClearDataGridViewRows_Async()
        {
            if (_fileList.InvokeRequired)
            {
                ClearDataGridViewRowsCallback d = new ClearDataGridViewRowsCallback(ClearDataGridViewRows_Async);
                _fileList.Invoke(d);
            }
            else
            {
                _fileList.Items.Clear();
            }
        }

        /// <summary>
        /// Add new row and cells to ListView.
        /// </summary>
        /// <param name="values">The values which would be set into cells.
        /// Or null if clear process is completed and last actions should be done in the Control.</param>
        private void AddDataGridViewRow_Async(FileInfo fileInfo, object[] values)
        {
            // Cell 0 always becomes the row's position when it is added, whatever the parser put
            // there: with two rows already listed, the new row shows "2". The FileInfo goes into
            // the item's Tag, where the watcher handlers look rows up by FullName.
            if (_fileList.InvokeRequired)
            {
                AddDataGridViewRowCallback d = new AddDataGridViewRowCallback(AddDataGridViewRow_Async);
                _fileList.Invoke(d, fileInfo, values);
            }
            else
            {
                if (values == null)
                {
                    // The null call that ends a load sizes every column to its content.
                    _fileList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
                }
                else
                {
                    string[] strings = ConvertToStringArray(values);
                    strings[0] = _fileList.Items.Count.ToString();
                    ListViewItem item = new ListViewItem(strings);
                    item.Tag = fileInfo;
                    _fileList.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Update the values of the row.
        /// </summary>
        /// <param name="rowIndex">The index of the row to update.</param>
        /// <param name="values">The new values to replace with the old ones.</param>
        private void UpdateDataGridViewRow_Async(int rowIndex, object[] values)
        {
            // Starts at cell 1 so the row number stays, and stops at the shorter of the values and
            // the row's cells: 4 values on a row with 3 cells update cells 1 and 2.
            if (_fileList.InvokeRequired)
            {
                UpdateDataGridViewRowCallback d = new UpdateDataGridViewRowCallback(UpdateDataGridViewRow_Async);
                _fileList.Invoke(d, rowIndex, values);
            }
            else
            {
                string[] strings = ConvertToStringArray(values);
                for (int i = 1; i < (strings.Length < _fileList.Items[rowIndex].SubItems.Count ? strings.Length : _fileList.Items[rowIndex].SubItems.Count); i++)
                {
                    _fileList.Items[rowIndex].SubItems[i].Text = strings[i];
                }
            }
        }

        private void RemoveDataGridViewRow_Async(int rowIndex)
        {
            if (_fileList.InvokeRequired)
            {
                RemoveDataGridViewRowCallback d = new RemoveDataGridViewRowCallback(RemoveDataGridViewRow_Async);
                _fileList.Invoke(d, rowIndex);
            }
            else
            {
                _fileList.Items.RemoveAt(rowIndex);
            }
        }

        #endregion

        #region FileSystem Watcher event handlers

        /// <summary>
        /// Created in the constructor and disposed with the control. Its handlers run on threads
        /// other than the UI thread, so they change controls through the _Async helpers.
        /// </summary>
        private FileSystemWatcher Watcher;

        /// <summary>
        /// Treats a path with an extension as a file and one without as a folder, by name alone.
        /// File events only touch the list, and only when the file's folder is already in the tree
        /// and is the selected node; folder events add or remove tree nodes.
        /// </summary>
        private void Watch_Created_Changed_Deleted(object sender, FileSystemEventArgs e)
        {
            if (Path.HasExtension(e.FullPath))
            {
                if (_fileList == null)
                    return;

                string path = Path.GetDirectoryName(e.FullPath);
                TreeNode node = GetNode(path, false);

                // GetNode is called without expansion, so folders not yet loaded are ignored.
                if (node != null && IsSelectedNode_Async(node))
                {
                    switch (e.ChangeType)
                    {
                        // A new file is appended as the last row, numbered after the rows already
                        // shown.
                        case WatcherChangeTypes.Created:
                            {
                                FileInfo file = new FileInfo(e.FullPath);
                                object[] values = _fileInfoParser(file);
                                AddDataGridViewRow_Async(file, values);
                            }
                            break;

                        case WatcherChangeTypes.Changed:
                            {
                                // Rows are matched by the full path in each item's Tag. The first
                                // match is refreshed and re-parsed, and an exception on one row is
                                // ignored so the search goes on.
                                for (int i = 0; i < _fileList.Items.Count; i++)
                                {
                                    try
                                    {
                                        FileInfo file = (FileInfo)_fileList.Items[i].Tag;

                                        if (file.FullName == e.FullPath)
                                        {
                                            file.Refresh();
                                            object[] values = _fileInfoParser(file);
                                            UpdateDataGridViewRow_Async(i, values);
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            break;

                        case WatcherChangeTypes.Deleted:
                        // A change type holding both flags is handled as a deletion.
                        case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
                            {
                                for (int i = 0; i < _fileList.Items.Count; i++)
                                {
                                    try
                                    {
                                        FileInfo file = (FileInfo)_fileList.Items[i].Tag;

                                        if (file.FullName == e.FullPath)
                                        {
                                            RemoveDataGridViewRow_Async(i);
                                            break;
                                        }
                                    }
                                    catch { }
                                }
                            }
                            break;
                    }
                }
            }
            else
            {
                TreeNode node = null;

                // For a new folder the parent's node is looked up; for a changed or deleted one,
                // the folder's own node.
                switch (e.ChangeType)
                {
                    case WatcherChangeTypes.Created:
                        {
                            node = GetNode(Path.GetDirectoryName(e.FullPath), false);
                        }
                        break;

                    case WatcherChangeTypes.Changed:
                    case WatcherChangeTypes.Deleted:
                        {
                            node = GetNode(e.FullPath, false);
                        }
                        break;

                    case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
                        break;
                }

                if (node != null)
                {
                    switch (e.ChangeType)
                    {
                        case WatcherChangeTypes.Created:
                            {
                                //a folder not yet expanded contains "node.Nodes.Count = 1" and "node.Nodes[0].Tag = NullTag"
                                if (node.Nodes.Count == 1 && node.Nodes[0].Tag == NullTag)
                                    break;

                                // A parent still holding its placeholder is skipped because its
                                // later population will list the new folder anyway. Otherwise the
                                // node is built here and queued onto the parent without a
                                // placeholder.
                                int nIndex = GetIcon(e.FullPath, IconType.Small);
                                TreeNode newNode = new TreeNode(Path.GetFileName(e.Name), nIndex, nIndex);
                                AddTreeNode_Async(node, newNode);
                            }
                            break;

                        // Deleting removes the folder's node with its whole subtree; a Changed
                        // folder event finds the node but leads to no action.
                        case WatcherChangeTypes.Deleted:
                            RemoveTreeNode_Async(node);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// A renamed file is sought among all rows by its old path, whichever folder is selected,
        /// and gets a new FileInfo in its Tag and re-parsed cells. A renamed folder keeps its node
        /// and only its text changes, so its children stay attached.
        /// </summary>
        private void Watch_Renamed(object sender, RenamedEventArgs e)
        {
            if (Path.HasExtension(e.FullPath))
            {
                if (_fileList == null)
                    return;

                for (int i = 0; i < _fileList.Items.Count; i++)
                {
                    try
                    {
                        FileInfo file = (FileInfo)_fileList.Items[i].Tag;

                        if (file.FullName == e.OldFullPath)
                        {
                            FileInfo newFile = new FileInfo(e.FullPath);
                            _fileList.Items[i].Tag = newFile;

                            object[] values = _fileInfoParser(newFile);
                            UpdateDataGridViewRow_Async(i, values);
                            break;
                        }
                    }
                    catch { }
                }
            }
            else
            {
                // A folder not yet loaded into the tree is not found and so not renamed.
                TreeNode node = GetNode(e.OldFullPath, false);
                if (node != null)
                    RenameTreeNode_Async(node, e);
            }
        }

        #endregion

        #region Enums, Structs and Delegates

        /// <summary>
        /// Chooses the small or large icon flag in GetIcon.
        /// </summary>
        private enum IconType
        {
            Small,
            Large
        }

        /// <summary>
        /// Mirrors the shell structure field by field; the fixed string lengths must match it so
        /// that Marshal.SizeOf gives the size SHGetFileInfo expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public IntPtr iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        /// <summary>
        /// P/Invoke declarations for the shell icon lookup and for freeing the icon handle it
        /// returns.
        /// </summary>
        private class Win32
        {
            public const uint SHGFI_ICON = 0x100;
            public const uint SHGFI_LARGEICON = 0x0; // 'Large icon
            public const uint SHGFI_SMALLICON = 0x1; // 'Small icon

            [DllImport("shell32.dll")]
            public static extern IntPtr SHGetFileInfo(string pszPath,
                                uint dwFileAttributes,
                                ref SHFILEINFO psfi,
                                uint cbSizeFileInfo,
                                uint uFlags);

            [DllImport("user32.dll")]
            public static extern bool DestroyIcon(IntPtr hIcon);
        }

        /// <summary>
        /// Each _Async helper re-invokes itself on the UI thread through one of these signatures;
        /// the two that return IAsyncResult belong to helpers whose result is passed to WaitOn.
        /// </summary>
        private delegate void RemoveTreeNodeCallback(TreeNode node);
        private delegate void RenameTreeNodeCallback(TreeNode node, RenamedEventArgs e);
        private delegate IAsyncResult ExpandTreeNodeCallback(TreeNode node);
        private delegate void ClearTreeNodeCallback(TreeNode node);
        private delegate TreeNode CreateTreeNodeCallback(string text, int nIndex);
        private delegate IAsyncResult AddTreeNodeCallback(TreeNode parent, TreeNode node);
        private delegate void ChangeFocusedTreeNodeCallback(TreeNode node);
        private delegate void ClearDataGridViewRowsCallback();
        private delegate void AddDataGridViewRowCallback(FileInfo fileInfo, object[] values);
        private delegate void UpdateDataGridViewRowCallback(int rowIndex, object[] values);
        private delegate void RemoveDataGridViewRowCallback(int rowIndex);
        private delegate bool IsSelectedNodeCallback(TreeNode node);
        private delegate void AddIconCallback(Icon icon);

        #endregion
    }
}
