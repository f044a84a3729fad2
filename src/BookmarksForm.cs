/*
 * Shows the user's bookmarks as a tree with one root per folder holding its bookmarks, plus an
 * "Unfiled" root for bookmarks that no folder lists. The user can open, delete, clear, create
 * folders and move bookmarks between folders by drag and drop. Each node's Tag holds a string id
 * or null, and because folder and bookmark ids are both strings, the handlers tell the two kinds
 * apart by looking the id up in the bookmark service. Edits go to the service first, and then the
 * tree is either patched in place or rebuilt by LoadBookmarks. Favicons load asynchronously per
 * bookmark into a shared ImageList and replace the default globe when they arrive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Project_Veldevex.Models;
using Project_Veldevex.Services;
using Project_Veldevex.UI;

namespace Project_Veldevex
{
    public class BookmarksForm : Form
    {
        private readonly IBookmarkService _bookmarkService;
        private readonly INavigationService _navigationService;
        private readonly bool _darkMode;
        private IContainer components;
        private TreeView _treeView;
        private ToolStrip _toolStrip;
        private ToolStripButton _openButton;
        private ToolStripButton _deleteButton;
        private ToolStripButton _clearAllButton;
        private ToolStripButton _closeButton;
        private ToolStripButton _newFolderButton;
        private readonly FaviconHandler _faviconHandler;
        /// <summary>
        /// Shared 16x16 image list for all nodes: index 0 is the globe drawn by
        /// AddDefaultGlobeIcon, and later entries are favicons appended in the order they arrive.
        /// </summary>
        private readonly ImageList _faviconImageList;
        private readonly int _defaultIconIndex;
        /// <summary>
        /// Maps "fav_" plus the host to its ImageList index, so bookmarks on the same host share
        /// one image instead of adding another.
        /// </summary>
        private readonly Dictionary<string, int> _faviconIndexCache = new Dictionary<string, int>();
        /// <summary>
        /// Set only for bookmark nodes in TreeView_ItemDrag, and cleared after a handled drop or
        /// when the drag leaves the tree; DragDrop does nothing while it is null.
        /// </summary>
        private TreeNode _dragNode;

        public BookmarksForm(IBookmarkService bookmarkService, INavigationService navigationService, bool darkMode = true)
        {
            _bookmarkService = bookmarkService;
            _navigationService = navigationService;
            _darkMode = darkMode;
            _faviconHandler = new FaviconHandler();
            _faviconImageList = new ImageList
            {
                ImageSize = new Size(16, 16),
                ColorDepth = ColorDepth.Depth32Bit
            };
            // The list is still empty here, so the globe lands at index 0, which is the index
            // every node starts with.
            _defaultIconIndex = AddDefaultGlobeIcon();

            // InitializeComponent creates _treeView and the buttons, so the image list and the
            // handlers below can only be attached after it.
            InitializeComponent();

            // Force TreeView to use a 16x16 ImageList for favicons
            _treeView.ImageList = _faviconImageList;

            _closeButton.Click += (s, e) => Close();
            _openButton.Click += OpenButton_Click;
            _deleteButton.Click += DeleteButton_Click;
            _clearAllButton.Click += ClearAllButton_Click;
            _newFolderButton.Click += NewFolderButton_Click;
            _treeView.AfterSelect += TreeView_AfterSelect;
            _treeView.NodeMouseDoubleClick += TreeView_NodeMouseDoubleClick;
            _treeView.AllowDrop = true;
            _treeView.ItemDrag += TreeView_ItemDrag;
            _treeView.DragEnter += TreeView_DragEnter;
            _treeView.DragDrop += TreeView_DragDrop;
            _treeView.DragLeave += TreeView_DragLeave;

            // Runs after InitializeComponent so its colors override the ControlText fore color set
            // on each button there, and before LoadBookmarks fills the tree.
            ApplyTheme();
            LoadBookmarks();

            // Disposes the favicon handler and the shared image list when the form closes.
            FormClosed += (s, e) =>
            {
                _faviconHandler?.Dispose();
                _faviconImageList?.Dispose();
            };
        }

        /// <summary>
        /// Draws a blue filled circle with a white outline on a transparent 16x16 bitmap and stores
        /// it under the key "globe"; returning 0 holds because the constructor calls this before
        /// any other image is added.
        /// </summary>
        private int AddDefaultGlobeIcon()
        {
            Bitmap defaultIcon = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(defaultIcon))
            {
                g.Clear(Color.Transparent);
                using (var brush = new SolidBrush(Color.FromArgb(0, 120, 215)))
                    g.FillEllipse(brush, 0, 0, 15, 15);
                using (var pen = new Pen(Color.White, 1))
                    g.DrawEllipse(pen, 0, 0, 15, 15);
            }
            _faviconImageList.Images.Add("globe", defaultIcon);
            return 0;
        }

        /// <summary>
        /// Fetches one bookmark's favicon and puts it on its node; a null favicon, a URL that Uri
        /// cannot parse, or any other exception leaves the node on the globe. Callers discard the
        /// task, so nothing waits on it and nodes update in whatever order the fetches finish.
        /// </summary>
        private async System.Threading.Tasks.Task LoadFaviconForBookmarkAsync(BookmarkItem bookmark, TreeNode node)
        {
            try
            {
                System.Drawing.Image favicon = await _faviconHandler.GetFaviconAsync(bookmark.Url, null);

                if (favicon == null) return;

                // Host name as a stable cache key
                string host = new Uri(bookmark.Url).Host;
                string key = "fav_" + host;

                int index;
                if (!_faviconIndexCache.TryGetValue(key, out index))
                {
                    _faviconImageList.Images.Add(key, favicon);
                    // Add appends, so the new image is the last entry: with only the globe present
                    // it gets index 1.
                    index = _faviconImageList.Images.Count - 1;
                    _faviconIndexCache[key] = index;
                }

                // Marshal back to UI thread
                this.Invoke(new MethodInvoker(() =>
                {
                    // A node dropped by a reload, a delete or Clear All before its fetch finished
                    // no longer belongs to a TreeView and is skipped.
                    if (node.TreeView != null)
                        node.ImageIndex = node.SelectedImageIndex = index;
                }));
            }
            catch
            {
                // ignore – keep default globe
            }
        }

        /// <summary>
        /// Picks a dark or light palette from _darkMode and paints the form, the tree, the tool
        /// strip and each tool strip item with it; in dark mode the tool strip gets a slightly
        /// lighter gray than the tree.
        /// </summary>
        private void ApplyTheme()
        {
            Color backColor, foreColor, toolStripBack;
            if (_darkMode)
            {
                backColor = Color.FromArgb(32, 32, 32);
                foreColor = Color.White;
                toolStripBack = Color.FromArgb(45, 45, 45);
            }
            else
            {
                backColor = Color.FromArgb(240, 240, 240);
                foreColor = Color.Black;
                toolStripBack = Color.FromArgb(240, 240, 240);
            }

            this.BackColor = backColor;
            this.ForeColor = foreColor;
            _treeView.BackColor = backColor;
            _treeView.ForeColor = foreColor;
            _toolStrip.BackColor = toolStripBack;
            _toolStrip.ForeColor = foreColor;

            foreach (ToolStripItem item in _toolStrip.Items)
                item.ForeColor = foreColor;
        }

        /// <summary>
        /// Rebuilds the whole tree from the service. It adds an Unfiled root first, then one
        /// expanded root per folder holding that folder's bookmarks, then puts each bookmark that
        /// no folder lists under Unfiled. Each bookmark node starts its own favicon fetch. Unfiled
        /// is removed when it ends up empty, and the buttons are refreshed because the old
        /// selection is gone.
        /// </summary>
        private void LoadBookmarks()
        {
            _treeView.Nodes.Clear();
            // Unfiled is the only node with a null Tag, which makes DeleteButton_Click refuse it;
            // TreeView_DragDrop finds this node by its exact text.
            TreeNode unfiled = new TreeNode("📂 Unfiled") 
            { 
                Tag = null,
                ImageIndex = _defaultIconIndex,
                SelectedImageIndex = _defaultIconIndex
            };
            _treeView.Nodes.Add(unfiled);

            var folders = _bookmarkService.GetFolders();
            foreach (var folder in folders)
            {
                TreeNode folderNode = new TreeNode("📁 " + folder.Name) 
                { 
                    Tag = folder.Id,
                    ImageIndex = _defaultIconIndex,
                    SelectedImageIndex = _defaultIconIndex
                };
                _treeView.Nodes.Add(folderNode);
                var bookmarksInFolder = _bookmarkService.GetBookmarksInFolder(folder.Id);
                foreach (var bm in bookmarksInFolder)
                {
                    TreeNode bmNode = CreateBookmarkNode(bm);
                    folderNode.Nodes.Add(bmNode);
                    _ = LoadFaviconForBookmarkAsync(bm, bmNode);
                }
                folderNode.Expand();
            }

            var allBookmarks = _bookmarkService.GetBookmarks();
            // A bookmark is unfiled only if no folder's BookmarkIds contains its id: with folders
            // A{b1} and B{b2} and bookmarks b1, b2 and b3, only b3 goes here.
            var unfiledBookmarks = allBookmarks.Where(b => !folders.Any(f => f.BookmarkIds.Contains(b.Id))).ToList();
            foreach (var bm in unfiledBookmarks)
            {
                TreeNode bmNode = CreateBookmarkNode(bm);
                unfiled.Nodes.Add(bmNode);
                _ = LoadFaviconForBookmarkAsync(bm, bmNode);
            }

            if (unfiled.Nodes.Count == 0)
                unfiled.Remove();
            _treeView.ExpandAll();
            UpdateButtons();
        }

        /// <summary>
        /// Bookmark nodes carry the bookmark id in Tag and the URL as their tooltip, and they show
        /// the globe until a favicon arrives.
        /// </summary>
        private TreeNode CreateBookmarkNode(BookmarkItem bm)
        {
            return new TreeNode(bm.Title)
            {
                Tag = bm.Id,
                ImageIndex = _defaultIconIndex,
                SelectedImageIndex = _defaultIconIndex,
                ToolTipText = bm.Url
            };
        }

        /// <summary>
        /// Open is enabled only when the selected node's id matches an existing bookmark, so
        /// folders and Unfiled leave it off. Delete is enabled for any selection, including
        /// Unfiled, which DeleteButton_Click then answers with a message.
        /// </summary>
        private void UpdateButtons()
        {
            bool hasSelection = _treeView.SelectedNode != null;
            bool isBookmarkSelected = hasSelection && _treeView.SelectedNode.Tag is string id && _bookmarkService.GetBookmarks().Any(b => b.Id == id);
            _openButton.Enabled = isBookmarkSelected;
            _deleteButton.Enabled = hasSelection;
        }

        #region Event Handlers

        private void TreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            UpdateButtons();
        }

        /// <summary>
        /// Double-clicking a bookmark navigates to its URL and closes the form; a folder's id
        /// matches no bookmark, so nothing else happens for it here.
        /// </summary>
        private void TreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node.Tag is string id)
            {
                var bookmark = _bookmarkService.GetBookmarks().FirstOrDefault(b => b.Id == id);
                if (bookmark != null)
                {
                    _navigationService.Navigate(bookmark.Url);
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Same lookup as the double-click path, but driven by the current selection; the
        /// null-conditional covers the case where nothing is selected.
        /// </summary>
        private void OpenButton_Click(object sender, EventArgs e)
        {
            if (_treeView.SelectedNode?.Tag is string id)
            {
                var bookmark = _bookmarkService.GetBookmarks().FirstOrDefault(b => b.Id == id);
                if (bookmark != null)
                {
                    _navigationService.Navigate(bookmark.Url);
                    Close();
                }
            }
        }

        /// <summary>
        /// Tries the id first as a bookmark and then as a folder, each behind its own confirmation.
        /// Only a confirmed delete removes the node, and the tree is patched in place rather than
        /// reloaded. A null Tag, as on Unfiled, goes to the else branch.
        /// </summary>
        private void DeleteButton_Click(object sender, EventArgs e)
        {
            if (_treeView.SelectedNode == null) return;
            if (_treeView.SelectedNode.Tag is string id)
            {
                var bookmark = _bookmarkService.GetBookmarks().FirstOrDefault(b => b.Id == id);
                if (bookmark != null && MessageBox.Show("Delete bookmark '" + bookmark.Title + "'?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    _bookmarkService.RemoveBookmark(id);
                    _treeView.SelectedNode.Remove();
                    UpdateButtons();
                    return;
                }

                // Reached when the id matched no bookmark, or when the bookmark prompt was
                // answered No.
                var folder = _bookmarkService.GetFolders().FirstOrDefault(f => f.Id == id);
                if (folder != null && MessageBox.Show("Delete folder '" + folder.Name + "' and all its bookmarks?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    _bookmarkService.DeleteFolder(id);
                    _treeView.SelectedNode.Remove();
                    UpdateButtons();
                }
            }
            else
            {
                MessageBox.Show("Cannot delete this node.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Does nothing on an empty tree; after confirmation it clears the service and the tree
        /// together, and UpdateButtons then disables Open and Delete because nothing is selected.
        /// </summary>
        private void ClearAllButton_Click(object sender, EventArgs e)
        {
            if (_treeView.Nodes.Count == 0) return;
            if (MessageBox.Show("Delete all bookmarks and folders?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                _bookmarkService.ClearAll();
                _treeView.Nodes.Clear();
                UpdateButtons();
            }
        }

        /// <summary>
        /// Cancelling the dialog, or entering a blank or whitespace-only name, creates nothing. A
        /// new folder is appended as a root node and selected, which also fires AfterSelect.
        /// </summary>
        private void NewFolderButton_Click(object sender, EventArgs e)
        {
            string folderName = null;
            using (var dlg = new FolderNameDialog(_darkMode))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    folderName = dlg.FolderName;
            }

            if (!string.IsNullOrWhiteSpace(folderName))
            {
                BookmarkFolder folder = _bookmarkService.AddFolder(folderName, null);
                TreeNode node = new TreeNode("📁 " + folder.Name) 
                { 
                    Tag = folder.Id,
                    ImageIndex = _defaultIconIndex,
                    SelectedImageIndex = _defaultIconIndex
                };
                _treeView.Nodes.Add(node);
                _treeView.SelectedNode = node;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Only bookmark nodes start a drag, because folders and Unfiled fail the bookmark lookup.
        /// DoDragDrop does not return until the drop or the cancel is finished.
        /// </summary>
        private void TreeView_ItemDrag(object sender, ItemDragEventArgs e)
        {
            if (e.Item is TreeNode node && node.Tag is string id &&
                _bookmarkService.GetBookmarks().Any(b => b.Id == id))
            {
                _dragNode = node;
                DoDragDrop(node, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Shows the move cursor only for TreeNode payloads, so data dragged in from outside the
        /// tree is refused.
        /// </summary>
        private void TreeView_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TreeNode)))
                e.Effect = DragDropEffects.Move;
            else
                e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// A drop counts only on a folder node or on Unfiled; a drop on a bookmark, on empty space
        /// or on the dragged node itself changes nothing. Dragging b1 from folder F1 onto F2 calls
        /// RemoveBookmarkFromFolder(b1, F1) and then AddBookmarkToFolder(b1, F2). Dropping b1 on
        /// Unfiled only removes it from F1, and the rebuilt tree then lists it under Unfiled.
        /// </summary>
        private void TreeView_DragDrop(object sender, DragEventArgs e)
        {
            if (_dragNode == null) return;
            // DragEventArgs gives screen coordinates, but GetNodeAt needs client coordinates.
            Point pt = _treeView.PointToClient(new Point(e.X, e.Y));
            TreeNode targetNode = _treeView.GetNodeAt(pt);
            if (targetNode == null || targetNode == _dragNode) return;
            string targetFolderId = null;
            if (targetNode.Tag is string id && _bookmarkService.GetFolders().Any(f => f.Id == id))
                targetFolderId = id;
            else if (targetNode != _treeView.Nodes.OfType<TreeNode>().FirstOrDefault(n => n.Text == "📂 Unfiled"))
                return;
            if (_dragNode.Tag is string bookmarkId)
            {
                // The bookmark is taken out of the folder it was dragged from before being added
                // to the target; dropping on Unfiled just leaves it without a folder.
                if (_dragNode.Parent?.Tag is string sourceFolderId)
                    _bookmarkService.RemoveBookmarkFromFolder(bookmarkId, sourceFolderId);
                if (targetFolderId != null)
                    _bookmarkService.AddBookmarkToFolder(bookmarkId, targetFolderId);
                // Rebuilds rather than patches, since a move can also create or empty the Unfiled
                // root; BeginUpdate and EndUpdate stop the tree from repainting after each node.
                _treeView.BeginUpdate();
                LoadBookmarks();
                _treeView.EndUpdate();
                // The rebuild replaced every node, so the moved bookmark is looked up again and
                // reselected.
                var node = FindNodeByBookmarkId(bookmarkId, _treeView.Nodes);
                if (node != null) _treeView.SelectedNode = node;
                _dragNode = null;
            }
        }

        /// <summary>
        /// Depth-first search that returns the first node in tree order whose Tag equals id, or
        /// null when there is none.
        /// </summary>
        private static TreeNode FindNodeByBookmarkId(string id, TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Tag is string nodeId && nodeId == id)
                    return node;
                TreeNode found = FindNodeByBookmarkId(id, node.Nodes);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Leaving the tree clears the dragged node, and DragDrop then ignores the drop.
        /// </summary>
        private void TreeView_DragLeave(object sender, EventArgs e) => _dragNode = null;

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The tree is docked Fill and added before the tool strip, which a ToolStrip docks at the
        /// top by default, so the strip takes its 38 pixels first and the tree fills the rest. Open
        /// and Delete start disabled until UpdateButtons enables them.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(BookmarksForm));
            _treeView = new TreeView();
            _toolStrip = new ToolStrip();
            _openButton = new ToolStripButton();
            _deleteButton = new ToolStripButton();
            _newFolderButton = new ToolStripButton();
            _clearAllButton = new ToolStripButton();
            _closeButton = new ToolStripButton();
            _toolStrip.SuspendLayout();
            this.SuspendLayout();

            _treeView.Dock = DockStyle.Fill;
            _treeView.FullRowSelect = true;
            _treeView.HideSelection = false;
            _treeView.Location = new Point(0, 38);
            _treeView.Name = "_treeView";
            _treeView.Size = new Size(800, 412);
            _treeView.TabIndex = 0;
            _treeView.ShowRootLines = false;
            _treeView.HotTracking = false;
            _treeView.ImageIndex = -1;
            _treeView.SelectedImageIndex = -1;

            _toolStrip.AutoSize = false;
            _toolStrip.Items.AddRange(new ToolStripItem[] { _openButton, _deleteButton, _newFolderButton, _clearAllButton, _closeButton });
            _toolStrip.Location = new Point(0, 0);
            _toolStrip.Name = "_toolStrip";
            _toolStrip.Size = new Size(800, 38);
            _toolStrip.TabIndex = 1;

            _openButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            _openButton.Enabled = false;
            _openButton.Font = new Font("Segoe UI", 9F);
            _openButton.ForeColor = SystemColors.ControlText;
            _openButton.Name = "_openButton";
            _openButton.Size = new Size(40, 35);
            _openButton.Text = "Open";

            _deleteButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            _deleteButton.Enabled = false;
            _deleteButton.Font = new Font("Segoe UI", 9F);
            _deleteButton.ForeColor = SystemColors.ControlText;
            _deleteButton.Name = "_deleteButton";
            _deleteButton.Size = new Size(44, 35);
            _deleteButton.Text = "Delete";

            _newFolderButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            _newFolderButton.Font = new Font("Segoe UI", 9F);
            _newFolderButton.ForeColor = SystemColors.ControlText;
            _newFolderButton.Name = "_newFolderButton";
            _newFolderButton.Size = new Size(77, 35);
            _newFolderButton.Text = "New Folder";

            _clearAllButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            _clearAllButton.Font = new Font("Segoe UI", 9F);
            _clearAllButton.ForeColor = SystemColors.ControlText;
            _clearAllButton.Name = "_clearAllButton";
            _clearAllButton.Size = new Size(55, 35);
            _clearAllButton.Text = "Clear All";

            _closeButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
            _closeButton.Font = new Font("Segoe UI", 9F);
            _closeButton.ForeColor = SystemColors.ControlText;
            _closeButton.Name = "_closeButton";
            _closeButton.Size = new Size(40, 35);
            _closeButton.Text = "Close";

            ClientSize = new Size(800, 450);
            this.Controls.Add(_treeView);
            this.Controls.Add(_toolStrip);
            Icon = (Icon)resources.GetObject("$this.Icon");
            this.Name = "BookmarksForm";
            StartPosition = FormStartPosition.CenterParent;
            this.Text = "Bookmarks Manager";
            _toolStrip.ResumeLayout(false);
            _toolStrip.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
