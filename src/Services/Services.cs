/*
 * Keeps the browser's local data in XML files under the user's application-data folder: visit and
 * search history, bookmarks with folders, and download history. Each store loads its file once in
 * its constructor, changes an in-memory list, and rewrites the whole file after every change. Read
 * and write errors are swallowed, so a bad or missing file gives empty data. Bookmark and download
 * changes are announced through events. A favicon fetcher tries the page's link tags, then the
 * site's /favicon.ico, then a public lookup service, and falls back to a drawn placeholder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Project_Veldevex.Models;

namespace Project_Veldevex.Services
{
    /// <summary>
    /// Both lists are read once in the constructor, and both files are rewritten together after
    /// every accepted add.
    /// </summary>
    public class HistoryService : IHistoryService
    {
        private readonly string _historyDir;
        private readonly string _visitsFile;
        private readonly string _searchesFile;
        private List<VisitEntry> _visits = new List<VisitEntry>();
        private List<SearchEntry> _searches = new List<SearchEntry>();

        public HistoryService()
        {
            _historyDir = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Project_Veldevex"
            );
            _visitsFile = Path.Combine(_historyDir, "visits.xml");
            _searchesFile = Path.Combine(_historyDir, "searches.xml");
            Load();
        }

        /// <summary>
        /// Most-visited first, with ties on VisitCount going to the more recent LastVisit. Returns
        /// a new list, so callers can reorder it without touching the stored order, but the entries
        /// themselves are shared.
        /// </summary>
        public List<VisitEntry> GetVisits()
            => _visits.OrderByDescending(v => v.VisitCount)
                      .ThenByDescending(v => v.LastVisit)
                      .ToList();

        /// <summary>
        /// Newest first. A count of zero or less gives an empty list, and a count above the stored
        /// number returns all entries.
        /// </summary>
        public List<SearchEntry> GetRecentSearches(int count)
            => _searches.OrderByDescending(s => s.Timestamp)
                        .Take(count)
                        .ToList();

        public void AddVisit(string url, string title)
        {
            if (string.IsNullOrEmpty(url)) return;

            // URLs match by exact, case-sensitive string equality, so a URL with and without a
            // trailing slash are counted as separate entries.
            var existing = _visits.FirstOrDefault(v => v.Url == url);
            if (existing != null)
            {
                existing.VisitCount++;
                existing.LastVisit = System.DateTime.Now;
                // A blank title never overwrites a known one, and a new entry with no title shows
                // its URL instead.
                if (!string.IsNullOrEmpty(title))
                    existing.Title = title;
            }
            else
            {
                _visits.Add(new VisitEntry
                {
                    Url = url,
                    Title = string.IsNullOrEmpty(title) ? url : title,
                    VisitCount = 1,
                    LastVisit = System.DateTime.Now
                });
            }
            Save();
        }

        public void AddSearch(string query)
        {
            // Whitespace-only queries are dropped; a repeated query is stored again as a separate
            // entry.
            if (string.IsNullOrWhiteSpace(query)) return;

            _searches.Add(new SearchEntry
            {
                Query = query,
                Timestamp = System.DateTime.Now
            });

            // Keep only last 50 searches
            if (_searches.Count > 50)
            {
                // The limit is checked on every add, so this is first reached on the 51st entry
                // and then trims exactly one, the oldest by Timestamp. The list is left
                // newest-first, and GetRecentSearches re-sorts it anyway.
                _searches = _searches
                    .OrderByDescending(s => s.Timestamp)
                    .Take(50)
                    .ToList();
            }
            Save();
        }

        private void Load()
        {
            try
            {
                Directory.CreateDirectory(_historyDir);

                if (File.Exists(_visitsFile))
                {
                    var serializer = new XmlSerializer(typeof(List<VisitEntry>));
                    // While parsing the history file, the reader refuses DTDs and resolves no
                    // external resources.
                    var settings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };

                    using (var reader = XmlReader.Create(_visitsFile, settings))
                    {
                        _visits = (List<VisitEntry>)serializer.Deserialize(reader);
                    }
                }
                if (File.Exists(_searchesFile))
                {
                    var serializer = new XmlSerializer(typeof(List<SearchEntry>));
                    var settings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };

                    using (var reader = XmlReader.Create(_searchesFile, settings))
                    {
                        _searches = (List<SearchEntry>)serializer.Deserialize(reader);
                    }
                }
            }
            catch
            {
                // Any failure resets both lists, even when the visits file loaded and only the
                // searches file was bad, so the two histories start empty together.
                _visits = new List<VisitEntry>();
                _searches = new List<SearchEntry>();
            }
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(_historyDir);
                var visitSerializer = new XmlSerializer(typeof(List<VisitEntry>));

                // StreamWriter truncates and rewrites the file. A failure in either write is
                // swallowed, so the in-memory lists keep the changes until a later save succeeds.
                using (var writer = new StreamWriter(_visitsFile))
                {
                    visitSerializer.Serialize(writer, _visits);
                }

                var searchSerializer = new XmlSerializer(typeof(List<SearchEntry>));

                using (var writer = new StreamWriter(_searchesFile))
                {
                    searchSerializer.Serialize(writer, _searches);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Root object of bookmarks.xml; folders and bookmarks are stored as two flat lists linked by
    /// ids.
    /// </summary>
    [System.Serializable]
    public class BookmarkData
    {
        public List<BookmarkItem> Bookmarks { get; set; } = new List<BookmarkItem>();
        public List<BookmarkFolder> Folders { get; set; } = new List<BookmarkFolder>();
    }

    /// <summary>
    /// Each method that changes data saves at once and then raises its event, so handlers run after
    /// the write has been attempted.
    /// </summary>
    public class BookmarkService : IBookmarkService
    {
        private readonly string _filePath;
        public event System.EventHandler<BookmarkItem> BookmarkAdded;
        public event System.EventHandler<BookmarkItem> BookmarkRemoved;
        public event System.EventHandler BookmarksCleared;
        public event System.EventHandler<BookmarkFolder> FolderAdded;
        public event System.EventHandler<BookmarkFolder> FolderRemoved;
        public event System.EventHandler<BookmarkFolder> FolderRenamed;

        private BookmarkData _data = new BookmarkData();

        public BookmarkService()
        {
            var folder = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Project_Veldevex"
            );
            System.IO.Directory.CreateDirectory(folder);
            _filePath = System.IO.Path.Combine(folder, "bookmarks.xml");
            Load();
        }

        /// <summary>
        /// Returns a copy of the list, so callers can't add or remove stored bookmarks directly;
        /// the BookmarkItem objects are shared.
        /// </summary>
        public List<BookmarkItem> GetBookmarks() => _data.Bookmarks.ToList();

        public void AddBookmark(string title, string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            // A URL that is already bookmarked (exact string match) is skipped silently and raises
            // no event, so this method never adds a second bookmark for the same URL.
            if (IsBookmarked(url)) return;

            var bookmark = new BookmarkItem
            {
                Id = System.Guid.NewGuid().ToString(),
                Title = string.IsNullOrWhiteSpace(title) ? url : title,
                Url = url,
                DateAdded = System.DateTime.Now
            };
            _data.Bookmarks.Add(bookmark);
            Save();

            BookmarkAdded?.Invoke(this, bookmark);
        }

        public void RemoveBookmark(string id)
        {
            var existing = _data.Bookmarks.FirstOrDefault(b => b.Id == id);
            if (existing != null)
            {
                _data.Bookmarks.Remove(existing);
                // Also remove from all folders
                foreach (var folder in _data.Folders)
                {
                    folder.BookmarkIds.Remove(id);
                }
                Save();

                BookmarkRemoved?.Invoke(this, existing);
            }
        }

        public void RemoveBookmarkByUrl(string url)
        {
            var existing = _data.Bookmarks.FirstOrDefault(b => b.Url == url);
            if (existing != null)
            {
                // Only the first bookmark with this exact URL is removed.
                RemoveBookmark(existing.Id);
            }
        }

        public bool IsBookmarked(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            return _data.Bookmarks.Any(b => b.Url == url);
        }

        public void ClearAll()
        {
            // Folders are cleared too, and only BookmarksCleared fires, with no BookmarkRemoved
            // for each item, so listeners must rebuild from scratch.
            _data.Bookmarks.Clear();
            _data.Folders.Clear();
            Save();
            BookmarksCleared?.Invoke(this, EventArgs.Empty);
        }

        public List<BookmarkFolder> GetFolders() => _data.Folders.ToList();

        public BookmarkFolder AddFolder(string name, string parentId = null)
        {
            // Blank names throw instead of returning null. parentId is stored without checking
            // that such a folder exists.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Folder name cannot be empty");
            var folder = new BookmarkFolder(name, parentId);
            _data.Folders.Add(folder);
            Save();
            FolderAdded?.Invoke(this, folder);
            return folder;
        }

        public void DeleteFolder(string folderId)
        {
            var folder = _data.Folders.FirstOrDefault(f => f.Id == folderId);
            if (folder == null) return;
            // Only the folder record is removed: the bookmarks it listed stay in Bookmarks, and
            // folders whose ParentId names it keep that ParentId.
            _data.Folders.Remove(folder);
            Save();
            FolderRemoved?.Invoke(this, folder);
        }

        public void RenameFolder(string folderId, string newName)
        {
            var folder = _data.Folders.FirstOrDefault(f => f.Id == folderId);
            if (folder == null) return;
            // newName is assigned as given.
            folder.Name = newName;
            Save();
            FolderRenamed?.Invoke(this, folder);
        }

        public List<BookmarkItem> GetBookmarksInFolder(string folderId)
        {
            var folder = _data.Folders.FirstOrDefault(f => f.Id == folderId);
            if (folder == null) return new List<BookmarkItem>();
            // Results follow the order of Bookmarks, not the folder's BookmarkIds, and ids with no
            // matching bookmark are skipped. An unknown folder gives an empty list.
            return _data.Bookmarks.Where(b => folder.BookmarkIds.Contains(b.Id)).ToList();
        }

        public void AddBookmarkToFolder(string bookmarkId, string folderId)
        {
            var folder = _data.Folders.FirstOrDefault(f => f.Id == folderId);
            if (folder == null) return;
            // A duplicate id is not added again, but Save still runs. The bookmark id is not
            // checked against Bookmarks.
            if (!folder.BookmarkIds.Contains(bookmarkId))
            {
                folder.BookmarkIds.Add(bookmarkId);
            }
            Save();
        }

        public void RemoveBookmarkFromFolder(string bookmarkId, string folderId)
        {
            var folder = _data.Folders.FirstOrDefault(f => f.Id == folderId);
            if (folder == null) return;
            folder.BookmarkIds.Remove(bookmarkId);
            Save();
        }

        /// <summary>
        /// Writes indented UTF-8 XML over the file. Any exception is swallowed, so a failed save
        /// leaves the change only in memory.
        /// </summary>
        public void Save()
        {
            try
            {
                var serializer = new XmlSerializer(typeof(BookmarkData));
                var settings = new XmlWriterSettings { Indent = true, IndentChars = "  ", Encoding = Encoding.UTF8 };
                using (var writer = XmlWriter.Create(_filePath, settings))
                {
                    serializer.Serialize(writer, _data);
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Replaces all in-memory data. A missing, unreadable or malformed file gives an empty
        /// store, and the ?? covers a null result from the deserializer.
        /// </summary>
        public void Load()
        {
            try
            {
                if (System.IO.File.Exists(_filePath))
                {
                    var serializer = new XmlSerializer(typeof(BookmarkData));
                    var settings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };
                    using (var reader = XmlReader.Create(_filePath, settings))
                    {
                        _data = (BookmarkData)serializer.Deserialize(reader) ?? new BookmarkData();
                    }
                }
                else
                {
                    _data = new BookmarkData();
                }
            }
            catch
            {
                _data = new BookmarkData();
            }
        }
    }

    /// <summary>
    /// Holds DownloadItem records, matched by their Id string and sorted by their Status string,
    /// and rewrites downloads.xml after each change.
    /// </summary>
    public class DownloadManager
    {
        private List<DownloadItem> _downloads;
        private readonly string _downloadHistoryPath;

        public event EventHandler<DownloadItem> DownloadAdded;
        public event EventHandler<DownloadItem> DownloadUpdated;

        public DownloadManager()
        {
            _downloads = new List<DownloadItem>();
            _downloadHistoryPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "Project_Veldevex",
                "downloads.xml"
            );
            LoadDownloadHistory();
        }

        public void AddDownload(DownloadItem download)
        {
            // The event fires before the save, so handlers run even if writing the file then
            // fails.
            _downloads.Add(download);
            DownloadAdded?.Invoke(this, download);
            SaveDownloadHistory();
        }

        /// <summary>
        /// The item is not looked up in the list, and the save writes the stored instances. A
        /// change is therefore persisted only when the passed item is an instance already in the
        /// list.
        /// </summary>
        public void UpdateDownload(DownloadItem download)
        {
            DownloadUpdated?.Invoke(this, download);
            SaveDownloadHistory();
        }

        public List<DownloadItem> GetDownloads()
        {
            // Returns a copy of the list. The items are shared, so edits to them show up here and
            // in the next save.
            return new List<DownloadItem>(_downloads);
        }

        public void ClearCompleted()
        {
            // Entries in any other status are kept, including the "Stopped" ones produced at load
            // time.
            _downloads.RemoveAll(d =>
                d.Status == "Completed" ||
                d.Status == "Failed" ||
                d.Status == "Cancelled");
            SaveDownloadHistory();
        }

        public void ClearAll()
        {
            _downloads.Clear();
            SaveDownloadHistory();
        }

        public bool RemoveDownload(string id)
        {
            // Removes every entry with this id and saves only when at least one was removed.
            int removed = _downloads.RemoveAll(d => d.Id == id);
            if (removed > 0)
            {
                SaveDownloadHistory();
                return true;
            }
            return false;
        }

        public DownloadItem GetDownloadById(string id)
        {
            return _downloads.FirstOrDefault(d => d.Id == id);
        }

        private void LoadDownloadHistory()
        {
            try
            {
                if (File.Exists(_downloadHistoryPath))
                {
                    var serializer = new XmlSerializer(typeof(List<DownloadItem>));
                    var settings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };

                    using (var reader = XmlReader.Create(_downloadHistoryPath, settings))
                    {
                        _downloads = (List<DownloadItem>)serializer.Deserialize(reader);
                    }
                    // Nothing can still be downloading after a restart, so in-progress entries
                    // become "Stopped" with EndTime set to the load time. "Cancelled" entries also
                    // become "Stopped" but keep their EndTime. ClearCompleted does not match
                    // "Stopped", so these entries survive it.
                    foreach (var download in _downloads)
                    {
                        if (download.Status == "Downloading" || download.Status == "Starting")
                        {
                            download.Status = "Stopped";
                            download.EndTime = DateTime.Now;
                        }
                        if (download.Status == "Cancelled")
                        {
                            download.Status = "Stopped";
                        }
                    }
                }
            }
            catch
            {
                _downloads = new List<DownloadItem>();
            }
        }

        public void SaveDownloadHistory()
        {
            try
            {
                // The constructor creates no folder, so saving creates it first.
                Directory.CreateDirectory(Path.GetDirectoryName(_downloadHistoryPath));
                var serializer = new XmlSerializer(typeof(List<DownloadItem>));

                using (var writer = new StreamWriter(_downloadHistoryPath))
                {
                    serializer.Serialize(writer, _downloads);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Looks up 16×16 favicons and caches each one under the favicon URL that succeeded. The images
    /// handed out are the cached instances and the shared default, so ClearCache and Dispose
    /// dispose images that callers may still be showing. Failed lookups are not cached and are
    /// retried on every call.
    /// </summary>
    public sealed class FaviconHandler : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly Dictionary<string, Image> _faviconCache;
        private readonly Image _defaultFavicon;

        public FaviconHandler()
        {
            // A 5-second timeout bounds each download; a timeout surfaces as an exception that
            // DownloadAndResizeFavicon turns into null.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(5)
            };
            _faviconCache = new Dictionary<string, Image>();
            _defaultFavicon = CreateDefaultFavicon();
        }

        /// <summary>
        /// Draws a grey disc with a one-pixel white rim. The ellipse spans 0 to 15, so the outline
        /// stays inside the 16-pixel bitmap. Each call returns a new bitmap that the caller owns.
        /// </summary>
        public static Image CreateDefaultFavicon()
        {
            Bitmap bitmap = new Bitmap(16, 16);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(100, 100, 100)))
                {
                    graphics.FillEllipse(brush, 0, 0, 15, 15);
                }
                using (Pen pen = new Pen(Color.White, 1f))
                {
                    graphics.DrawEllipse(pen, 0, 0, 15, 15);
                }
            }
            return bitmap;
        }

        public async Task<Image> GetFaviconAsync(string pageUrl, WebView2 webView = null)
        {
            if (string.IsNullOrEmpty(pageUrl))
                return _defaultFavicon;

            try
            {
                string faviconUrl = null;
                // ExecuteScriptAsync returns JSON, so a script result of null arrives as the text
                // "null" and is treated as no URL.
                if (webView != null)
                {
                    faviconUrl = await ExtractFaviconUrl(webView);
                    if (string.IsNullOrEmpty(faviconUrl) || faviconUrl == "null")
                        faviconUrl = null;
                }
                if (string.IsNullOrEmpty(faviconUrl))
                {
                    Uri uri = new Uri(pageUrl);
                    // Authority keeps any non-default port, so a page served on port 8080 yields
                    // /favicon.ico on port 8080 of the same host. A relative pageUrl makes new Uri
                    // throw, which the catch below turns into the default icon.
                    faviconUrl = $"{uri.Scheme}://{uri.Authority}/favicon.ico";
                }
                // The cache is checked only once the favicon URL is known, so pages on one site
                // that resolve to the same icon URL share one entry.
                if (_faviconCache.TryGetValue(faviconUrl, out var cachedFaviconValue))
                {
                    return cachedFaviconValue;
                }
                var favicon = await DownloadAndResizeFavicon(faviconUrl);
                if (favicon != null)
                {
                    _faviconCache[faviconUrl] = favicon;
                    return favicon;
                }
                // The fallback asks Google's public favicon service by host name only, and the
                // result is cached under that request URL.
                string pageHost = new Uri(pageUrl).Host;
                string googleUrl = $"https://www.google.com/s2/favicons?domain={pageHost}&sz=16";
                if (_faviconCache.TryGetValue(googleUrl, out var cachedFallbackValue))
                {
                    return cachedFallbackValue;
                }
                favicon = await DownloadAndResizeFavicon(googleUrl);
                if (favicon != null)
                {
                    _faviconCache[googleUrl] = favicon;
                    return favicon;
                }
                return _defaultFavicon;
            }
            catch (Exception)
            {
                // Any exception, such as UriFormatException for a malformed pageUrl, gives the
                // default icon.
                return _defaultFavicon;
            }
        }

        private async Task<Image> DownloadAndResizeFavicon(string url)
        {
            try
            {
                // ConfigureAwait(false) lets this method resume off the caller's context.
                // GetFaviconAsync awaits this method without it, so its own code still resumes on
                // its context.
                byte[] imageData = await _httpClient.GetByteArrayAsync(url).ConfigureAwait(false);
                using (var ms = new MemoryStream(imageData))
                {
                    Image original;
                    try
                    {
                        // GDI+ reports unreadable or unsupported image data with these exception
                        // types, OutOfMemoryException included, so here they mean "not an image"
                        // and give null.
                        original = Image.FromStream(ms);
                    }
                    catch (Exception ex) when (ex is ExternalException || ex is ArgumentException || ex is OutOfMemoryException)
                    {
                        return null;
                    }
                    using (original)
                    {
                        // Image.FromStream keeps reading from its stream, so the image is copied
                        // into a new 16×16 Bitmap before the stream and the original are disposed.
                        // Non-square icons are stretched.
                        return new Bitmap(original, new Size(16, 16));
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private static async Task<string> ExtractFaviconUrl(WebView2 webView)
        {
            try
            {
                // Tries the link selectors in order and returns the first href found. The href
                // property gives an absolute URL resolved against the page.
                string result = await webView.ExecuteScriptAsync(@"
                    (function() {
                        var selectors = [
                            'link[rel=""icon""]',
                            'link[rel=""shortcut icon""]',
                            'link[rel=""apple-touch-icon""]',
                            'link[rel=""apple-touch-icon-precomposed""]',
                            'link[rel=""fluid-icon""]',
                            'link[rel=""mask-icon""]'
                        ];
                        for (var i = 0; i < selectors.length; i++) {
                            var link = document.querySelector(selectors[i]);
                            if (link && link.href) {
                                return link.href;
                            }
                        }
                        return null;
                    })();
                ").ConfigureAwait(false);
                // Strips the JSON string quotes. A null result stays as the text "null" for the
                // caller to reject.
                return result.Trim('"');
            }
            catch
            {
                return null;
            }
        }

        public void ClearCache()
        {
            foreach (var image in _faviconCache.Values)
            {
                image.Dispose();
            }
            _faviconCache.Clear();
        }

        public void Dispose()
        {
            _httpClient?.Dispose();
            ClearCache();
            _defaultFavicon?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
