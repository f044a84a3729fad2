/*
 * Drives the bookmark manager window against the live browser, then checks the bookmark service on
 * its own. Private controls, fields and handlers are reached by name through Reflect. Each modal
 * dialog gets its reply from Ui.Answer before the click that opens it, because PerformClick runs
 * the handler at once. A drag is simulated by setting the form's private drag node and calling its
 * drop handler with a screen point inside the target node. The service test reads saved state back
 * through a fresh BookmarkService to prove that bookmarks are unique per URL and that removing one
 * also drops its folder links.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Project_Veldevex.Services;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class BookmarksTests
    {
        /// <summary>
        /// Searches only the top-level nodes and their direct children, in tree order, and matches
        /// on the end of the node text, so extra leading text on a node still matches. The first
        /// match wins, so a bookmark listed under several folders resolves to its first copy. First
        /// throws if nothing matches.
        /// </summary>
        private static TreeNode Node(BookmarksForm manager, string text) =>
            Reflect.Get<TreeView>(manager, "_treeView").Nodes.Cast<TreeNode>()
                .SelectMany(n => new[] { n }.Concat(n.Nodes.Cast<TreeNode>())).First(n => n.Text.EndsWith(text));

        /// <summary>
        /// Buttons are found by their private field name. Because the Click handler runs
        /// synchronously here, any dialog it opens must already have a reply registered.
        /// </summary>
        private static void Click(BookmarksForm manager, string button) =>
            Reflect.Get<ToolStripButton>(manager, button).PerformClick();

        /// <summary>Drags the bookmark (the one listed under folder "from", if given) onto the target.</summary>
        private static void Drop(BookmarksForm manager, string bookmark, string target, string from = null)
        {
            var tree = Reflect.Get<TreeView>(manager, "_treeView");
            var targetNode = Node(manager, target);
            // When from is given, the bookmark is taken from among that folder's children. This
            // picks a particular copy of a bookmark that sits in several folders, where Node alone
            // would return the first copy.
            var dragged = from == null ? Node(manager, bookmark) : Node(manager, from).Nodes.Cast<TreeNode>().First(n => n.Text.EndsWith(bookmark));
            // The event below carries null data, so the dragged node is supplied through the
            // form's private field instead.
            typeof(BookmarksForm).GetField("_dragNode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(manager, dragged);
            // DragEventArgs coordinates are in screen space, so a point 2 pixels inside the
            // target's top-left corner is converted from tree coordinates; a node with Bounds at
            // (20, 36) gives the tree point (22, 38) before conversion.
            var point = tree.PointToScreen(new Point(targetNode.Bounds.X + 2, targetNode.Bounds.Y + 2));
            Reflect.Call(manager, "TreeView_DragDrop", tree, new DragEventArgs(null, 0, point.X, point.Y, DragDropEffects.Move, DragDropEffects.Move));
        }

        [Fact]
        public void Manager_FoldersDragDeleteOpenAndClearAll() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            var service = Reflect.Get<BookmarkService>(form, "_bookmarkService");
            // The service keeps its data between runs, so it is emptied first and the single-item
            // assertions that follow hold.
            service.ClearAll();
            service.AddBookmark("Alpha", "http://127.0.0.1:1/alpha");
            service.AddBookmark("Beta", "http://127.0.0.1:1/beta");
            var manager = new BookmarksForm(service, form, true);
            try
            {
                manager.Show();
                // The padded name "  Work " is expected to come back trimmed as "Work".
                Ui.Answer(nameof(FolderNameDialog), DialogResult.OK, d => Reflect.Get<TextBox>(d, "_nameBox").Text = "  Work ");
                Click(manager, "_newFolderButton");
                // The second dialog is confirmed with an empty name box, and the Single check on
                // the next lines shows that no folder is created for it.
                Ui.Answer(nameof(FolderNameDialog), DialogResult.OK);
                Click(manager, "_newFolderButton");
                var folder = service.GetFolders().Single();
                Assert.Equal("Work", folder.Name);

                Drop(manager, "Alpha", "Work");
                Assert.Equal("Alpha", service.GetBookmarksInFolder(folder.Id).Single().Title);
                // Dropping onto "Unfiled" takes the bookmark out of the folder again.
                Drop(manager, "Alpha", "Unfiled");
                Assert.Empty(service.GetBookmarksInFolder(folder.Id));

                string alpha = service.GetBookmarks().Single(b => b.Title == "Alpha").Id;
                var home = service.AddFolder("Home");
                var play = service.AddFolder("Play");
                service.AddBookmarkToFolder(alpha, folder.Id);
                service.AddBookmarkToFolder(alpha, home.Id);
                // The folders were changed through the service behind the form's back, so the tree
                // is rebuilt before the next drag.
                Reflect.Call(manager, "LoadBookmarks");
                // Only the Home copy is moved, so Alpha ends up linked from Work and Play, in
                // folder order.
                Drop(manager, "Alpha", "Play", from: "Home");
                Assert.Equal(new[] { folder.Id, play.Id }, service.GetFolders().Where(f => f.BookmarkIds.Contains(alpha)).Select(f => f.Id));

                Reflect.Get<TreeView>(manager, "_treeView").SelectedNode = Node(manager, "Beta");
                // Deleting asks for confirmation first; Yes lets it go ahead.
                Ui.Answer("MessageBoxForm", DialogResult.Yes);
                Click(manager, "_deleteButton");
                Assert.DoesNotContain(service.GetBookmarks(), b => b.Title == "Beta");

                var requested = new System.Collections.Generic.List<string>();
                // Records each URI the current tab starts loading, so the open action can be
                // checked without waiting for the page.
                Browser.Current(form).WebView.CoreWebView2.NavigationStarting += (s, e) => requested.Add(e.Uri);
                Reflect.Get<TreeView>(manager, "_treeView").SelectedNode = Node(manager, "Alpha");
                Click(manager, "_openButton");
                // Opening a bookmark closes or hides the manager.
                Assert.True(manager.IsDisposed || !manager.Visible);
                await Ui.Until(() => requested.Contains("http://127.0.0.1:1/alpha"));

                manager = new BookmarksForm(service, form, false);
                manager.Show();
                Ui.Answer("MessageBoxForm", DialogResult.Yes);
                Click(manager, "_clearAllButton");
                Assert.Empty(service.GetBookmarks());
                Assert.Empty(service.GetFolders());
            }
            finally
            {
                manager.Close();
                Browser.Close(form);
            }
        });

        /// <summary>
        /// Runs without any window, on the service alone.
        /// </summary>
        [Fact]
        public void BookmarkService_KeepsOneBookmarkPerUrlAndCleansFolderLinks()
        {
            var service = new BookmarkService();
            service.ClearAll();
            // An empty title falls back to the URL. Adding the same URL again under "Again"
            // neither adds a second entry nor replaces the title.
            service.AddBookmark("", "http://a.test/");
            service.AddBookmark("Again", "http://a.test/");
            var bookmark = service.GetBookmarks().Single();
            Assert.Equal("http://a.test/", bookmark.Title);

            var folder = service.AddFolder("F");
            service.AddBookmarkToFolder(bookmark.Id, folder.Id);
            service.RemoveBookmarkByUrl("http://a.test/");
            // A fresh service reads the saved file, so this shows that removing the bookmark was
            // saved together with the cleared folder link.
            Assert.Empty(new BookmarkService().GetFolders().Single().BookmarkIds);
            // A name that is only whitespace is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => service.AddFolder(" "));
            service.ClearAll();
        }
    }
}
