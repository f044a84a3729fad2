/*
 * Declares a bookmark store contract with flat bookmark operations, nested folders, and explicit
 * Save and Load for persistence. Its events let listeners follow additions, removals, clears and
 * folder changes.
 */
using System;
using System.Collections.Generic;
using Project_Veldevex.Models;

namespace Project_Veldevex.Services
{
    public interface IBookmarkService
    {
        event EventHandler<BookmarkItem> BookmarkAdded;
        event EventHandler<BookmarkItem> BookmarkRemoved;
        event EventHandler BookmarksCleared;
        event EventHandler<BookmarkFolder> FolderAdded;
        event EventHandler<BookmarkFolder> FolderRemoved;
        event EventHandler<BookmarkFolder> FolderRenamed;

        List<BookmarkItem> GetBookmarks();
        void AddBookmark(string title, string url);
        void RemoveBookmark(string id);
        void RemoveBookmarkByUrl(string url);
        bool IsBookmarked(string url);
        void ClearAll();

        List<BookmarkFolder> GetFolders();
        /// <summary>
        /// parentId defaults to null, so callers may omit the parent; the created folder is
        /// returned to the caller.
        /// </summary>
        BookmarkFolder AddFolder(string name, string parentId = null);
        void DeleteFolder(string folderId);
        void RenameFolder(string folderId, string newName);
        List<BookmarkItem> GetBookmarksInFolder(string folderId);
        void AddBookmarkToFolder(string bookmarkId, string folderId);
        void RemoveBookmarkFromFolder(string bookmarkId, string folderId);

        void Save();
        void Load();
    }
}
