/*
 * Plain data records for bookmarks, folders, visit history and search history, with public
 * settable properties that XmlSerializer writes and reads. A folder refers to its bookmarks by
 * their Id strings instead of holding the items. A tab record pairs a tab control with its
 * WebView2 and that page's state.
 */
using System;
using System.Collections.Generic;

namespace Project_Veldevex.Models
{
    [Serializable]
    public class BookmarkFolder
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public DateTime DateCreated { get; set; } = DateTime.Now;
        public string ParentId { get; set; }
        /// <summary>
        /// Holds BookmarkItem.Id values; the bookmark service strips an id from every folder when
        /// that bookmark is deleted.
        /// </summary>
        public List<string> BookmarkIds { get; set; } = new List<string>();

        /// <summary>
        /// XmlSerializer needs this parameterless constructor; the Id and DateCreated defaults are
        /// then replaced by the stored values.
        /// </summary>
        public BookmarkFolder() { }
        public BookmarkFolder(string name, string parentId = null)
        {
            Name = name;
            ParentId = parentId;
        }
    }

    [Serializable]
    public class SearchEntry
    {
        public string Query { get; set; }
        public DateTime Timestamp { get; set; }
    }

    [Serializable]
    public class VisitEntry
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public int VisitCount { get; set; }
        public DateTime LastVisit { get; set; }
    }

    [Serializable]
    public class BookmarkItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Title { get; set; }
        public string Url { get; set; }
        public DateTime DateAdded { get; set; } = DateTime.Now;
    }

    public class WebView2Tab
    {
        public Project_Veldevex.Controls.TabItem TabItem { get; set; }
        public Microsoft.Web.WebView2.WinForms.WebView2 WebView { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool IsSettingsTab { get; set; }
        public bool IsRefreshing { get; set; }
        public bool IsViewportInitialized { get; set; }
    }
}
