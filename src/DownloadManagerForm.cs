/*
 * Lists the downloads held by an IDownloadService in a details ListView, one row per download, and
 * lets the user stop, restart, delete or clear them and open their files or folders. Rows are
 * built once from the service at start-up. After that they stay current through the service's
 * DownloadAdded and DownloadUpdated events and a one-second timer that rewrites the progress cells
 * of visible rows. _itemMap links each download Id to its row, and _selectedDownloads mirrors the
 * selection and drives which toolbar buttons are enabled. File icons live in one ImageList, keyed
 * either by file category or by "file_" plus a full path, and their indexes are memoized in
 * _iconIndexCache. Closing the form stops the timer and detaches the service events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Project_Veldevex.Services;
using Timer = System.Windows.Forms.Timer;

namespace Project_Veldevex;

public class DownloadManagerForm : Form
{
    private IContainer? components;
    private ImageList _fileTypeIcons;
    private ListView _downloadsListView;
    private ToolStrip _toolStrip;
    private ToolStripButton _restartButton;
    private ToolStripButton _stopButton;
    private ToolStripButton _deleteButton;
    private ToolStripButton _stopAllButton;
    private ToolStripButton _deleteAllButton;
    private ToolStripButton _clearCompletedButton;
    private ToolStripButton _openFolderButton;
    private ToolStripButton _changeLocationButton;
    private TableLayoutPanel _mainLayout;

    private readonly IDownloadService _downloadService;
    /// <summary>
    /// Maps an icon key (a category such as "pdf", or "file_" plus a full path) to its index in
    /// _fileTypeIcons. Entries are only ever added. This code also only adds images to the
    /// ImageList, never removes them, so a cached index keeps pointing at the same image.
    /// </summary>
    private readonly Dictionary<string, int> _iconIndexCache;
    /// <summary>
    /// Download Id to row. Events update a row through this map without scanning the list, and
    /// AddDownloadItem uses it to skip duplicates. Every add, remove and clear of the list's items
    /// must also update this map, or later updates go to the wrong row or are lost.
    /// </summary>
    private readonly Dictionary<string, ListViewItem> _itemMap = new();
    /// <summary>
    /// Snapshot of the DownloadItem objects behind the selected rows, rebuilt on each selection
    /// change; the toolbar buttons act on this list. The list view has MultiSelect off, so it holds
    /// at most one item.
    /// </summary>
    private readonly List<DownloadItem> _selectedDownloads;
    private readonly MainForm _mainForm;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread; it drives UpdateProgressDisplay.
    /// </summary>
    private readonly Timer _updateTimer;

    /// <summary>
    /// Set only by the theming constructor; when only the parameterless constructor runs, these
    /// keep their default value.
    /// </summary>
    private readonly Color _backgroundColor;
    private readonly Color _surfaceColor;
    private readonly Color _textColor;
    private const string DefaultIconKey = "default";
    private const string ExplorerExe = "explorer.exe";

    /// <summary>
    /// Builds the controls only. The readonly service fields are set to null! to satisfy the
    /// compiler, and no columns, handlers or timer are set up here. The other constructor chains to
    /// this one, so the controls exist before InitializeRuntime touches them.
    /// </summary>
    public DownloadManagerForm()
    {
        _iconIndexCache = new Dictionary<string, int>();
        _selectedDownloads = [];
        _downloadService = null!;
        _mainForm = null!;
        _httpClient = null!;
        _updateTimer = null!;
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so InitializeComponent has already run. It then picks the palette and
    /// creates the timer, which is not started yet. Service and form are assigned before
    /// InitializeRuntime because loading rows and subscribing to events both use the service.
    /// </summary>
    public DownloadManagerForm(IDownloadService downloadService, MainForm mainForm, bool darkMode = true) : this()
    {
        _downloadService = downloadService;
        _mainForm = mainForm;

        if (darkMode)
        {
            _backgroundColor = Color.FromArgb(25, 25, 40);
            _surfaceColor = Color.FromArgb(35, 35, 50);
            _textColor = Color.FromArgb(220, 220, 220);
        }
        else
        {
            _backgroundColor = Color.FromArgb(240, 240, 240);
            _surfaceColor = Color.FromArgb(255, 255, 255);
            _textColor = Color.FromArgb(30, 30, 30);
        }

        // Owned by the form and disposed in OnFormClosed.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // A 1000 ms interval means progress, speed and remaining-time text refresh once per
        // second.
        _updateTimer = new Timer { Interval = 1000 };
        InitializeRuntime();
    }

    /// <summary>
    /// The order matters. Columns go in before rows are loaded, and icons are registered before
    /// rows ask for icon indexes. Events are subscribed only after the initial load.
    /// </summary>
    private void InitializeRuntime()
    {
        if (DesignMode) return;

        // This column order fixes the sub-item indexes used throughout the form: 1 size, 2 status,
        // 3 progress, 4 bandwidth, 5 remaining, 6 start time.
        _downloadsListView.Columns.AddRange(
        [
            new ColumnHeader { Text = "File", Width = 250 },
            new ColumnHeader { Text = "Size", Width = 100 },
            new ColumnHeader { Text = "Status", Width = 120 },
            new ColumnHeader { Text = "Progress", Width = 200 },
            new ColumnHeader { Text = "Bandwidth", Width = 120 },
            new ColumnHeader { Text = "Remaining", Width = 120 },
            new ColumnHeader { Text = "Last Try", Width = 150 }
        ]);

        _restartButton.Click += RestartButton_Click;
        _stopButton.Click += StopButton_Click;
        _deleteButton.Click += DeleteButton_Click;
        _stopAllButton.Click += StopAllButton_Click;
        _deleteAllButton.Click += DeleteAllButton_Click;
        _clearCompletedButton.Click += ClearCompletedButton_Click;
        _openFolderButton.Click += OpenFolderButton_Click;
        _changeLocationButton.Click += ChangeLocationButton_Click;
        _downloadsListView.SelectedIndexChanged += DownloadsListView_SelectedIndexChanged;
        _downloadsListView.MouseDoubleClick += DownloadsListView_MouseDoubleClick;
        _downloadsListView.MouseDown += DownloadsListView_MouseDown;
        // Column widths are recomputed when the list resizes and also when the form resizes (see
        // the Resize hookup below).
        _downloadsListView.Resize += DownloadManagerForm_Resize;

        ApplyFluentStyling();
        InitializeFileIcons();
        LoadDownloads();
        // Sends its message only if the list's native handle already exists; otherwise the call
        // does nothing.
        EnableDoubleBuffering();

        // AddDownloadItem skips Ids already in _itemMap, so a download that was both loaded and
        // then announced gets only one row.
        _downloadService.DownloadAdded += OnDownloadAdded;
        _downloadService.DownloadUpdated += OnDownloadUpdated;
        // Runs on the UI thread, so UpdateProgressDisplay touches the controls without Invoke.
        _updateTimer.Tick += (s, e) => UpdateProgressDisplay();
        _updateTimer.Start();

        MinimumSize = new Size(900, 500);
        Resize += DownloadManagerForm_Resize;
    }

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    private static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// Turns on native double buffering for the list, which reduces flicker while its cells are
    /// rewritten every second.
    /// </summary>
    private void EnableDoubleBuffering()
    {
        if (_downloadsListView?.IsHandleCreated != true || DesignMode) return;

        const int LVM_SETEXTENDEDLISTVIEWSTYLE = 0x1036;
        const int LVS_EX_DOUBLEBUFFER = 0x00010000;
        // For LVM_SETEXTENDEDLISTVIEWSTYLE, wParam is the mask and lParam is the value. Passing
        // the same flag in both switches on double buffering and leaves the other extended styles
        // as they were.
        SendMessage(_downloadsListView.Handle, LVM_SETEXTENDEDLISTVIEWSTYLE, LVS_EX_DOUBLEBUFFER, LVS_EX_DOUBLEBUFFER);
    }

    private void ApplyFluentStyling()
    {
        if (DesignMode) return;

        BackColor = _backgroundColor;
        ForeColor = _textColor;

        _toolStrip.BackColor = _surfaceColor;
        _toolStrip.ForeColor = _textColor;

        _downloadsListView.BackColor = _backgroundColor;
        _downloadsListView.ForeColor = _textColor;
    }

    /// <summary>
    /// Pre-registers the category keys that GetIconKeyForExtension returns. The "image" key uses
    /// the .jpg icon for every image extension, and likewise for video and audio. If any lookup
    /// throws, the catch makes sure the default and exe keys exist; keys added before the failure
    /// stay. AddIconToImageList ignores keys that already exist, so the fallback cannot create
    /// duplicates.
    /// </summary>
    private void InitializeFileIcons()
    {
        if (DesignMode) return;

        try
        {
            AddIconToImageList("folder", CreateFolderIcon());
            AddIconToImageList(DefaultIconKey, CreateDefaultFileIcon());
            AddIconToImageList("exe", GetDefaultExeIcon());
            AddIconToImageList("txt", GetExtensionIcon(".txt"));
            AddIconToImageList("pdf", GetExtensionIcon(".pdf"));
            AddIconToImageList("zip", GetExtensionIcon(".zip"));
            AddIconToImageList("image", GetExtensionIcon(".jpg"));
            AddIconToImageList("video", GetExtensionIcon(".mp4"));
            AddIconToImageList("audio", GetExtensionIcon(".mp3"));
        }
        catch (Exception)
        {
            AddIconToImageList(DefaultIconKey, CreateDefaultFileIcon());
            AddIconToImageList("exe", CreateDefaultExeIcon());
        }
    }

    /// <summary>
    /// Draws a 24x24 folder: a body rectangle plus a small tab on top. The size matches the
    /// ImageList's ImageSize. The caller owns the returned bitmap.
    /// </summary>
    private static Bitmap CreateFolderIcon()
    {
        var bitmap = new Bitmap(24, 24);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.Transparent);

        using var brush = new SolidBrush(Color.FromArgb(255, 200, 100));
        using var pen = new Pen(Color.FromArgb(200, 150, 50), 1);

        graphics.FillRectangle(brush, 4, 6, 16, 12);
        graphics.DrawRectangle(pen, 4, 6, 16, 12);

        graphics.FillRectangle(brush, 6, 4, 8, 4);
        graphics.DrawRectangle(pen, 6, 4, 8, 4);

        return bitmap;
    }

    /// <summary>
    /// Icon.ExtractAssociatedIcon needs a real file, so this creates an empty temp file and gives
    /// it the wanted extension to get the shell's icon for that type. Path.ChangeExtension swaps
    /// the random name's extension, for example "k3j2x9qa.tmz" with ".pdf" becomes "k3j2x9qa.pdf".
    /// Any failure returns the drawn default icon.
    /// </summary>
    private static Bitmap GetExtensionIcon(string extension)
    {
        var tempPath = Path.GetTempPath();
        var tempFileName = Path.GetRandomFileName();
        var tempFilePath = Path.Combine(tempPath, tempFileName);
        var tempFileWithExtension = Path.ChangeExtension(tempFilePath, extension);

        try
        {
            // The file is written under the random name first and then moved. If the move fails,
            // the finally block still deletes the first path.
            File.WriteAllBytes(tempFilePath, []);
            File.Move(tempFilePath, tempFileWithExtension);

            using var icon = Icon.ExtractAssociatedIcon(tempFileWithExtension);
            // ToBitmap makes a bitmap the caller keeps, while the Icon itself is disposed by the
            // using. A null icon falls back to the drawn default.
            return icon?.ToBitmap() ?? CreateDefaultFileIcon();
        }
        catch (Exception)
        {
            return CreateDefaultFileIcon();
        }
        finally
        {
            // Each delete has its own try, so a failure on the first path does not skip the
            // second. Cleanup errors are swallowed so they cannot replace the returned bitmap.
            try { if (File.Exists(tempFilePath)) File.Delete(tempFilePath); } catch { }
            try { if (File.Exists(tempFileWithExtension)) File.Delete(tempFileWithExtension); } catch { }
        }
    }

    /// <summary>
    /// Uses the icon of cmd.exe in the system directory as the generic executable icon. If that
    /// file is missing or extraction fails, it falls back to the drawn exe icon.
    /// </summary>
    private static Bitmap GetDefaultExeIcon()
    {
        try
        {
            var cmdPath = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            if (File.Exists(cmdPath))
            {
                using var icon = Icon.ExtractAssociatedIcon(cmdPath);
                return icon?.ToBitmap() ?? CreateDefaultExeIcon();
            }
        }
        catch (Exception) { }
        return CreateDefaultExeIcon();
    }

    /// <summary>
    /// Drawn fallback for executables: a blue 16x16 square with a white border and "exe" centred in
    /// the 24x24 bitmap.
    /// </summary>
    private static Bitmap CreateDefaultExeIcon()
    {
        var bitmap = new Bitmap(24, 24);
        using var graphics = Graphics.FromImage(bitmap);
        using var brush = new SolidBrush(Color.FromArgb(0, 120, 215));
        using var pen = new Pen(Color.White, 2);
        using var font = new Font("Arial", 8, FontStyle.Bold);
        using var textBrush = new SolidBrush(Color.White);

        graphics.Clear(Color.Transparent);
        graphics.FillRectangle(brush, 4, 4, 16, 16);
        graphics.DrawRectangle(pen, 4, 4, 16, 16);

        var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString("exe", font, textBrush, new Rectangle(4, 4, 16, 16), format);

        return bitmap;
    }

    /// <summary>
    /// Takes the icon of the actual file on disk, so a downloaded program can show its own embedded
    /// icon rather than the category icon.
    /// </summary>
    private static Bitmap GetFileIcon(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                using var icon = Icon.ExtractAssociatedIcon(filePath);
                return icon?.ToBitmap() ?? CreateDefaultFileIcon();
            }
        }
        catch (Exception) { }
        return CreateDefaultFileIcon();
    }

    /// <summary>
    /// Drawn fallback used wherever shell icon lookup fails: a blue square marked "F", in the same
    /// layout as the exe icon.
    /// </summary>
    private static Bitmap CreateDefaultFileIcon()
    {
        var bitmap = new Bitmap(24, 24);
        using var graphics = Graphics.FromImage(bitmap);

        graphics.Clear(Color.Transparent);

        using (var brush = new SolidBrush(Color.FromArgb(0, 120, 215)))
            graphics.FillRectangle(brush, 4, 4, 16, 16);

        using (var pen = new Pen(Color.White, 2))
            graphics.DrawRectangle(pen, 4, 4, 16, 16);

        using (var brush = new SolidBrush(Color.White))
        using (var font = new Font("Arial", 8, FontStyle.Bold))
        {
            var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };

            graphics.DrawString("F", font, brush, new Rectangle(4, 4, 16, 16), format);
        }

        return bitmap;
    }


    /// <summary>
    /// The first image added under a key wins, and later adds with that key are ignored. This keeps
    /// both the image and any index already cached for the key unchanged.
    /// </summary>
    private void AddIconToImageList(string key, Image icon)
    {
        if (!_fileTypeIcons.Images.ContainsKey(key))
            _fileTypeIcons.Images.Add(key, icon);
    }


    /// <summary>
    /// Resolves a name to a category icon, for example "Report.PDF" gives ".pdf", then key "pdf",
    /// and "song.flac" gives key "audio". An unknown extension such as ".docx" maps to the default
    /// key. A null or empty name returns the default index directly without caching; IndexOfKey
    /// gives -1 if that key is missing.
    /// </summary>
    private int GetIconIndexForFileName(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return _fileTypeIcons.Images.IndexOfKey(DefaultIconKey);

        // Path.GetExtension keeps the leading dot, and the lower-casing lets the switch in
        // GetIconKeyForExtension match names of any case.
        var extension = Path.GetExtension(fileName).ToLower();
        var iconKey = GetIconKeyForExtension(extension);

        if (!_iconIndexCache.ContainsKey(iconKey))
        {
            try
            {
                // If a category key is missing (for example after InitializeFileIcons fell back),
                // the icon for this file's extension is stored under the category. The first file
                // seen in a category then sets the icon for the whole category, e.g. a ".png" for
                // "image".
                if (!_fileTypeIcons.Images.ContainsKey(iconKey))
                {
                    var extensionIcon = GetExtensionIcon(extension);
                    _fileTypeIcons.Images.Add(iconKey, extensionIcon);
                }
                _iconIndexCache[iconKey] = _fileTypeIcons.Images.IndexOfKey(iconKey);
            }
            catch (Exception)
            {
                // The failure is cached as the default index, so later calls for this category do
                // not retry the lookup.
                _iconIndexCache[iconKey] = _fileTypeIcons.Images.IndexOfKey(DefaultIconKey);
            }
        }

        return _iconIndexCache[iconKey];
    }

    /// <summary>
    /// For an existing file, its own icon is stored under "file_" plus the full path, so each
    /// completed file can show a distinct icon. Missing or empty paths fall back to the category
    /// icon for the file name.
    /// </summary>
    private int GetIconIndexForFilePath(string filePath)
    {
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            return GetIconIndexForFileName(Path.GetFileName(filePath));

        var cacheKey = "file_" + filePath;
        if (!_iconIndexCache.ContainsKey(cacheKey))
        {
            try
            {
                if (!_fileTypeIcons.Images.ContainsKey(cacheKey))
                {
                    var fileIcon = GetFileIcon(filePath);
                    _fileTypeIcons.Images.Add(cacheKey, fileIcon);
                }
                _iconIndexCache[cacheKey] = _fileTypeIcons.Images.IndexOfKey(cacheKey);
            }
            catch (Exception)
            {
                // On failure the category index is returned without caching anything, so the next
                // call for this path tries again.
                return GetIconIndexForFileName(Path.GetFileName(filePath));
            }
        }

        return _iconIndexCache[cacheKey];
    }

    /// <summary>
    /// Expects the lower-cased, dot-prefixed form that Path.GetExtension returns. Any other form,
    /// or an empty string, gets the default key.
    /// </summary>
    private static string GetIconKeyForExtension(string extension)
    {
        if (string.IsNullOrEmpty(extension))
            return DefaultIconKey;

        return extension switch
        {
            ".exe" or ".msi" or ".bat" or ".cmd" => "exe",
            ".txt" or ".log" or ".ini" or ".xml" or ".json" or ".cfg" => "txt",
            ".pdf" => "pdf",
            ".zip" or ".rar" or ".7z" or ".tar" or ".gz" => "zip",
            ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".svg" or ".ico" => "image",
            ".mp4" or ".avi" or ".mkv" or ".mov" or ".wmv" or ".flv" => "video",
            ".mp3" or ".aac" or ".wav" or ".wma" or ".ogg" or ".flac" => "audio",
            _ => DefaultIconKey
        };
    }


    /// <summary>
    /// Rebuilds the whole list from the service, newest StartTime first, and clears _itemMap along
    /// with the items so they stay in step. EndUpdate sits in a finally block so drawing resumes
    /// even if the service call throws.
    /// </summary>
    private void LoadDownloads()
    {
        if (DesignMode) return;

        _downloadsListView.BeginUpdate();
        _itemMap.Clear();
        _downloadsListView.Items.Clear();

        try
        {
            var downloads = _downloadService.GetDownloads()
                .OrderByDescending(d => d.StartTime)
                .ToList();

            foreach (var download in downloads)
            {
                var item = CreateListViewItem(download);
                _downloadsListView.Items.Add(item);
                _itemMap[download.Id] = item;
            }


            foreach (ListViewItem item in _downloadsListView.Items)
            {
                if (item.Tag is DownloadItem download)
                {
                    item.SubItems[2].ForeColor = GetStatusColor(download.Status);
                }
            }
        }
        finally
        {
            _downloadsListView.EndUpdate();
        }
    }

    /// <summary>
    /// Sub-items are added in column order, so their indexes match the columns. Completed downloads
    /// whose file exists get their own file icon; all others get the category icon.
    /// UseItemStyleForSubItems is false so that the status cell's own ForeColor takes effect.
    /// </summary>
    private ListViewItem CreateListViewItem(DownloadItem download)
    {
        var item = new ListViewItem(download.FileName)
        {
            ImageIndex = (download.Status == "Completed" && File.Exists(download.FilePath))
                ? GetIconIndexForFilePath(download.FilePath)
                : GetIconIndexForFileName(download.FileName),
            Tag = download,
            UseItemStyleForSubItems = false
        };

        item.SubItems.Add(download.SizeFormatted);
        item.SubItems.Add(download.Status);
        item.SubItems.Add($"{download.ProgressPercentage:0.0}%");
        // Bandwidth shows only while a download is running with a positive speed. For example, an
        // AverageSpeed of 153600 divided by 1024 shows as "150.0 KB/s"; otherwise the cell shows
        // "-".
        item.SubItems.Add(download.Status == "Downloading" && download.AverageSpeed > 0
            ? $"{download.AverageSpeed / 1024:0.0} KB/s"
            : "-");
        item.SubItems.Add(download.TimeRemainingFormatted);
        // The Last Try column is filled from StartTime here only; later updates do not rewrite it.
        item.SubItems.Add(download.StartTime.ToString("yyyy-MM-dd HH:mm"));

        // For completed .exe and .msi files, UpdateCompletedExeIcon loads the file's own icon. If
        // the initializer above already cached that icon, the method returns at once.
        if (download.Status == "Completed")
        {

            if (download.FileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                download.FileName.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
            {
                UpdateCompletedExeIcon(download, item);
            }
        }

        item.SubItems[2].ForeColor = GetStatusColor(download.Status);
        return item;
    }

    /// <summary>
    /// The service may raise these events on any thread; the methods they call marshal themselves
    /// onto the UI thread.
    /// </summary>
    private void OnDownloadAdded(object? sender, DownloadItem e) => AddDownloadItem(e);
    private void OnDownloadUpdated(object? sender, DownloadItem e) => UpdateDownloadItem(e);

    /// <summary>
    /// Invoke runs the same method synchronously on the UI thread when called from elsewhere. A
    /// known Id is ignored. New rows are appended at the end, whereas LoadDownloads puts the newest
    /// first.
    /// </summary>
    private void AddDownloadItem(DownloadItem download)
    {
        if (InvokeRequired) { Invoke(() => AddDownloadItem(download)); return; }
        if (_itemMap.ContainsKey(download.Id)) return;

        var item = CreateListViewItem(download);
        _downloadsListView.BeginUpdate();
        _downloadsListView.Items.Add(item);
        _itemMap[download.Id] = item;
        _downloadsListView.EndUpdate();
    }

    /// <summary>
    /// Rewrites cells 1 to 5 of an existing row in place. Updates for Ids with no row, such as
    /// removed entries, are dropped. Once the download is completed and its file exists, the row
    /// switches to the file's own icon, and it is reassigned only when the index actually changes.
    /// </summary>
    private void UpdateDownloadItem(DownloadItem download)
    {
        if (InvokeRequired) { Invoke(() => UpdateDownloadItem(download)); return; }
        if (!_itemMap.TryGetValue(download.Id, out var item)) return;

        item.SubItems[1].Text = download.SizeFormatted;
        item.SubItems[2].Text = download.Status;
        item.SubItems[3].Text = $"{download.ProgressPercentage:0.0}%";
        item.SubItems[4].Text = download.Status == "Downloading" && download.AverageSpeed > 0
            ? $"{download.AverageSpeed / 1024:0.0} KB/s"
            : "-";
        item.SubItems[5].Text = download.TimeRemainingFormatted;
        item.SubItems[2].ForeColor = GetStatusColor(download.Status);

        if (download.Status == "Completed" && File.Exists(download.FilePath))
        {
            var iconIndex = GetIconIndexForFilePath(download.FilePath);
            if (item.ImageIndex != iconIndex)
                item.ImageIndex = iconIndex;
        }
        // A selected row's new state may enable Restart or disable Stop.
        if (item.Selected) UpdateButtonStates();
    }

    /// <summary>
    /// Removes the row and its map entry together, then refreshes the button states, since the
    /// removed row may have been the selection.
    /// </summary>
    private void RemoveDownloadItem(string id)
    {
        if (InvokeRequired) { Invoke(() => RemoveDownloadItem(id)); return; }
        if (_itemMap.TryGetValue(id, out var item))
        {
            _downloadsListView.BeginUpdate();
            _downloadsListView.Items.Remove(item);
            _itemMap.Remove(id);
            _downloadsListView.EndUpdate();
            UpdateButtonStates();
        }
    }

    /// <summary>
    /// Every second, rewrites progress, bandwidth and remaining time from the DownloadItem stored
    /// in each row's Tag, so changes to that object show up between events. Only rows whose bounds
    /// intersect the list's client area are touched; scrolled-out rows keep their last text until
    /// they become visible. Status text and colour are left to UpdateDownloadItem.
    /// </summary>
    private void UpdateProgressDisplay()
    {
        if (DesignMode || _downloadsListView.Items.Count == 0) return;

        _downloadsListView.BeginUpdate();
        try
        {
            foreach (ListViewItem item in _downloadsListView.Items)
            {
                var bounds = item.GetBounds(ItemBoundsPortion.Entire);
                if (_downloadsListView.ClientRectangle.IntersectsWith(bounds))
                {
                    if (item.Tag is DownloadItem download)
                    {
                        item.SubItems[3].Text = $"{download.ProgressPercentage:0.0}%";
                        if (download.Status == "Downloading" && download.AverageSpeed > 0)
                        {
                            item.SubItems[4].Text = $"{download.AverageSpeed / 1024:0.0} KB/s";
                            item.SubItems[5].Text = download.TimeRemainingFormatted;
                        }
                        else
                        {
                            // Remaining time is blanked here as well, so between events a row that
                            // is not actively downloading shows "-" in both cells.
                            item.SubItems[4].Text = "-";
                            item.SubItems[5].Text = "-";
                        }
                    }
                }
            }
        }
        finally
        {
            _downloadsListView.EndUpdate();
        }
    }

    /// <summary>
    /// Restart is enabled when any selected download is Stopped, Failed, Cancelled or Paused, the
    /// same set RestartDownload accepts. Stop needs a download that is running, and Delete needs
    /// any selection. The "All" buttons are never disabled here.
    /// </summary>
    private void UpdateButtonStates()
    {
        var hasSelection = _selectedDownloads.Count > 0;

        var hasStoppedOrFailed = _selectedDownloads.Any(d =>
            d.Status == "Stopped" ||
            d.Status == "Failed" ||
            d.Status == "Cancelled" ||
            d.Status == "Paused");

        var hasDownloading = _selectedDownloads.Any(d => d.Status == "Downloading");

        _restartButton.Enabled = hasSelection && hasStoppedOrFailed;
        _stopButton.Enabled = hasSelection && hasDownloading;
        _deleteButton.Enabled = hasSelection;
    }

    /// <summary>
    /// Rebuilds the snapshot from the rows' Tag objects, so the toolbar acts on the current
    /// selection.
    /// </summary>
    private void DownloadsListView_SelectedIndexChanged(object? sender, EventArgs e)
    {
        _selectedDownloads.Clear();
        foreach (ListViewItem item in _downloadsListView.SelectedItems)
            if (item.Tag is DownloadItem download)
                _selectedDownloads.Add(download);

        UpdateButtonStates();
    }

    /// <summary>
    /// A right-click on a row selects it (with MultiSelect off, this replaces the previous
    /// selection) and opens that row's menu at the click point. A right-click on empty space does
    /// nothing.
    /// </summary>
    private void DownloadsListView_MouseDown(object? sender, MouseEventArgs e)
    {
        var selectedItem = _downloadsListView.GetItemAt(e.X, e.Y);
        if (selectedItem != null && e.Button == MouseButtons.Right)
        {
            selectedItem.Selected = true;
            ShowContextMenu(selectedItem, e.Location);
        }
    }

    /// <summary>
    /// Each menu item is enabled from this row's status and file state at the moment of the click.
    /// </summary>
    private void ShowContextMenu(ListViewItem item, Point location)
    {
        if (item.Tag is not DownloadItem download) return;

        var openFileItem = new ToolStripMenuItem("Open File")
        {
            Enabled = download.Status == "Completed" && File.Exists(download.FilePath)
        };

        // Enabled when the file exists or at least its directory does.
        var openFolderItem = new ToolStripMenuItem("Open Containing Folder")
        {
            Enabled = File.Exists(download.FilePath) ||
                         Directory.Exists(Path.GetDirectoryName(download.FilePath))
        };

        // Restart removes this entry and creates a new one through RestartDownload.
        var restartItem = new ToolStripMenuItem("Restart Download (Removes This Entry)")
        {
            Enabled = download.Status == "Stopped" ||
                          download.Status == "Failed" ||
                          download.Status == "Cancelled" ||
                          download.Status == "Paused"
        };

        var stopItem = new ToolStripMenuItem("Stop Download")
        {
            Enabled = download.Status == "Downloading"
        };

        // Delete is allowed in every state; DeleteDownload stops a running transfer first.
        var deleteItem = new ToolStripMenuItem("Delete Download")
        {
            Enabled = true
        };

        openFileItem.Click += (s, ev) => OpenFile(download);
        openFolderItem.Click += (s, ev) => OpenFolder(download);
        restartItem.Click += (s, ev) => RestartDownload(download);
        stopItem.Click += (s, ev) => StopDownload(download);
        deleteItem.Click += (s, ev) => DeleteDownload(download);

        // A new menu and new handlers are built on every right-click, each closing over this row's
        // download. The menu is disposed once closed, after a clicked item has run.
        var contextMenu = new ContextMenuStrip();
        contextMenu.Closed += (s, ev) => BeginInvoke(() => contextMenu.Dispose());
        contextMenu.Items.AddRange(
        [
            openFileItem,
            openFolderItem,
            new ToolStripSeparator(),
            restartItem,
            stopItem,
            deleteItem
        ]);

        contextMenu.Show(_downloadsListView, location);
    }

    /// <summary>
    /// Iterates over a copy, because restarting removes rows and the selection list may be rebuilt
    /// during the loop. Each download asks for its own confirmation, and ones in other states are
    /// skipped by RestartDownload.
    /// </summary>
    private void RestartButton_Click(object? sender, EventArgs e)
    {
        foreach (var download in _selectedDownloads.ToList())
            RestartDownload(download);
    }

    /// <summary>
    /// Only running downloads from the selection are stopped. One confirmation covers all of them,
    /// and the default button is No because, as the message tells the user, stopping resets
    /// progress.
    /// </summary>
    private void StopButton_Click(object? sender, EventArgs e)
    {
        var downloadingItems = _selectedDownloads
            .Where(d => d.Status == "Downloading")
            .ToList();

        if (downloadingItems.Count == 0) return;

        var message = downloadingItems.Count == 1
            ? $"⚠️ WARNING: Stopping this download will cancel it and reset progress to 0%!\n\nFile: {downloadingItems[0].FileName}\n\nAre you sure?"
            : $"⚠️ WARNING: Stopping {downloadingItems.Count} downloads will cancel them and reset progress to 0%!\n\nAre you sure?";

        var result = MessageBox.Show(message,
            "Confirm Stop Download",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (result == DialogResult.Yes)
        {
            foreach (var download in downloadingItems)
                StopDownload(download);
        }
    }

    /// <summary>
    /// After confirmation, deletes from a copy of the selection, because each deletion removes a
    /// row and can change the selection list mid-loop.
    /// </summary>
    private void DeleteButton_Click(object? sender, EventArgs e)
    {
        if (_selectedDownloads.Count == 0) return;

        var message = _selectedDownloads.Count == 1
                          ? $"Are you sure you want to delete '{_selectedDownloads[0].FileName}'?"
                          : $"Are you sure you want to delete {_selectedDownloads.Count} selected downloads?";

        var result = MessageBox.Show(message,
            "Confirm Delete",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (result == DialogResult.Yes)
            foreach (var download in _selectedDownloads.ToList())
                DeleteDownload(download);
    }

    /// <summary>
    /// Acts on every running download known to the service, not on the selection, with No as the
    /// default answer.
    /// </summary>
    private void StopAllButton_Click(object? sender, EventArgs e)
    {
        var downloadingItems = _downloadService.GetDownloads()
            .Where(d => d.Status == "Downloading")
            .ToList();

        if (downloadingItems.Count == 0) return;

        var result = MessageBox.Show(
            $"⚠️ WARNING: Stopping all {downloadingItems.Count} active downloads will cancel them and reset progress to 0%!\n\nAre you sure?",
            "Confirm Stop All Downloads",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);

        if (result == DialogResult.Yes)
        {
            foreach (var download in downloadingItems)
                StopDownload(download);
        }
    }

    /// <summary>
    /// Stops running downloads before the service clears them. The list and map are then emptied
    /// directly rather than row by row.
    /// </summary>
    private void DeleteAllButton_Click(object? sender, EventArgs e)
    {
        var downloads = _downloadService.GetDownloads();
        if (downloads.Count == 0) return;

        var result = MessageBox.Show(
            $"Are you sure you want to delete ALL {downloads.Count} downloads? This cannot be undone.",
            "Confirm Delete All",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (result == DialogResult.Yes)
        {
            foreach (var download in downloads.Where(d => d.Status == "Downloading"))
                StopDownload(download);

            _downloadService.ClearAll();
            _downloadsListView.BeginUpdate();
            _downloadsListView.Items.Clear();
            _itemMap.Clear();
            _downloadsListView.EndUpdate();
            UpdateButtonStates();
        }
    }

    /// <summary>
    /// Collects the Ids before calling ClearCompleted so the matching rows can be removed
    /// afterwards. Stopped and Paused downloads are not part of this set and keep their rows.
    /// </summary>
    private void ClearCompletedButton_Click(object? sender, EventArgs e)
    {
        var completedDownloads = _downloadService.GetDownloads()
            .Where(d => d.Status == "Completed" ||
                        d.Status == "Failed" ||
                        d.Status == "Cancelled")
            .ToList();

        if (completedDownloads.Count == 0) return;

        var result = MessageBox.Show(
            $"Are you sure you want to clear {completedDownloads.Count} completed/failed downloads?",
            "Confirm Clear",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (result == DialogResult.Yes)
        {
            _downloadService.ClearCompleted();

            var idsToRemove = completedDownloads.Select(d => d.Id).ToList();

            _downloadsListView.BeginUpdate();
            foreach (var id in idsToRemove)
            {
                if (_itemMap.TryGetValue(id, out var item))
                {
                    _downloadsListView.Items.Remove(item);
                    _itemMap.Remove(id);
                }
            }
            _downloadsListView.EndUpdate();
            UpdateButtonStates();
        }
    }

    /// <summary>
    /// Opens the folder of the first selected download. With no selection it opens the configured
    /// download path if that exists; otherwise it does nothing.
    /// </summary>
    private void OpenFolderButton_Click(object? sender, EventArgs e)
    {
        if (_selectedDownloads.Count > 0)
            OpenFolder(_selectedDownloads[0]);
        else if (Directory.Exists(AppSettings.DownloadPath))
            Process.Start(ExplorerExe, AppSettings.DownloadPath);
    }

    /// <summary>
    /// Saves the new path in AppSettings. Existing rows keep their own FilePath.
    /// </summary>
    private void ChangeLocationButton_Click(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select new download location",
            SelectedPath = AppSettings.DownloadPath
        };
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            AppSettings.DownloadPath = dialog.SelectedPath;
            AppSettings.SaveSettings();
            MessageBox.Show($"Download location changed to:\n{AppSettings.DownloadPath}",
                "Location Changed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Double-clicking a row opens a completed file that still exists; any other row opens its
    /// folder instead.
    /// </summary>
    private void DownloadsListView_MouseDoubleClick(object? sender, MouseEventArgs e)
    {
        var item = _downloadsListView.GetItemAt(e.X, e.Y);
        if (item?.Tag is DownloadItem download)
        {
            if (download.Status == "Completed" && File.Exists(download.FilePath))
                OpenFile(download);
            else
                OpenFolder(download);
        }
    }

    /// <summary>
    /// Re-checks the status, so a toolbar selection in another state is skipped without a dialog.
    /// The fields needed for the new entry are copied before the old entry is removed from the
    /// service and the list. The new entry gets a fresh Guid so it cannot collide with the old Id
    /// in _itemMap. When _mainForm is null, the old entry is still removed and no new one is
    /// created.
    /// </summary>
    private void RestartDownload(DownloadItem d)
    {
        if (d.Status != "Stopped" &&
        d.Status != "Failed" &&
        d.Status != "Cancelled" &&
        d.Status != "Paused")
            return;

        var result = MessageBox.Show(
            $"Restarting this download will:\n\n" +
            $"1. Remove the current entry\n" +
            $"2. Start a fresh download from 0%\n" +
            $"3. Create a new entry\n\n" +
            $"File: {d.FileName}\n\n" +
            $"Do you want to continue?",
            "Confirm Restart Download",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (result == DialogResult.Yes)
        {
            var originalId = d.Id;
            var originalFilePath = d.FilePath;
            var fileName = d.FileName;
            var url = d.Url;
            var totalBytes = d.TotalBytes;
            var contentType = d.ContentType;

            _downloadService.RemoveDownload(originalId);
            RemoveDownloadItem(originalId);

            if (_mainForm != null)
            {
                var newDownloadId = Guid.NewGuid().ToString();
                var newDownload = new DownloadItem
                {
                    Id = newDownloadId,
                    FileName = fileName,
                    FilePath = originalFilePath,
                    Url = url,
                    TotalBytes = totalBytes,
                    ContentType = contentType,
                    Status = "Starting"
                };

                _mainForm.RestartDownloadAsync(newDownload);
            }
        }
    }

    /// <summary>
    /// Acts only on running downloads. After Stop, the item is handed back to the service so its
    /// recorded state matches.
    /// </summary>
    private void StopDownload(DownloadItem d)
    {
        if (d.Status == "Downloading")
        {
            d.Stop();
            _downloadService.UpdateDownload(d);
        }
    }

    /// <summary>
    /// Stops a running transfer first, then removes the entry from the service and finally from the
    /// list.
    /// </summary>
    private void DeleteDownload(DownloadItem d)
    {
        if (d.Status == "Downloading") d.Stop();
        _downloadService.RemoveDownload(d.Id);
        RemoveDownloadItem(d.Id);
    }

    /// <summary>
    /// Does nothing if the file is missing. Errors from starting the process are shown in a message
    /// box.
    /// </summary>
    private static void OpenFile(DownloadItem d)
    {
        if (File.Exists(d.FilePath))
        {
            try
            {
                Process.Start(d.FilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Cannot open file: {ex.Message}",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// Tries the file's own directory first, then the configured download path, and does nothing if
    /// neither exists. An empty FilePath goes straight to the configured path.
    /// </summary>
    private static void OpenFolder(DownloadItem d)
    {
        if (!string.IsNullOrEmpty(d.FilePath))
        {
            var folderPath = Path.GetDirectoryName(d.FilePath);
            if (Directory.Exists(folderPath))
            {
                try
                {
                    Process.Start(ExplorerExe, folderPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Cannot open folder: {ex.Message}",
                        "Error",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            else if (Directory.Exists(AppSettings.DownloadPath))
            {
                Process.Start(ExplorerExe, AppSettings.DownloadPath);
            }
        }
        else if (Directory.Exists(AppSettings.DownloadPath))
        {
            Process.Start(ExplorerExe, AppSettings.DownloadPath);
        }
    }

    /// <summary>
    /// Splits the client width minus 20 pixels by fixed shares, and the last column takes whatever
    /// is left. For example, a width of 1020 gives a total of 1000, split into 250, 80, 120, 220,
    /// 100 and 100, which leaves 130 for Last Try. The minimum widths win on narrow lists, so the
    /// columns can then add up to more than the visible width. The Columns.Count check skips layout
    /// before InitializeRuntime has added the columns.
    /// </summary>
    private void DownloadManagerForm_Resize(object? sender, EventArgs e)
    {
        if (_downloadsListView == null || _downloadsListView.Columns.Count == 0) return;
        var totalWidth = _downloadsListView.ClientSize.Width - 20;
        if (totalWidth <= 0) return;

        var fileWidth = (int)(totalWidth * 0.25);
        var sizeWidth = (int)(totalWidth * 0.08);
        var statusWidth = (int)(totalWidth * 0.12);
        var progressWidth = (int)(totalWidth * 0.22);
        var bandwidthWidth = (int)(totalWidth * 0.1);
        var remainingWidth = (int)(totalWidth * 0.1);
        var lastTryWidth = totalWidth - fileWidth - sizeWidth - statusWidth -
                            progressWidth - bandwidthWidth - remainingWidth;

        _downloadsListView.Columns[0].Width = Math.Max(fileWidth, 150);
        _downloadsListView.Columns[1].Width = Math.Max(sizeWidth, 60);
        _downloadsListView.Columns[2].Width = Math.Max(statusWidth, 80);
        _downloadsListView.Columns[3].Width = Math.Max(progressWidth, 150);
        _downloadsListView.Columns[4].Width = Math.Max(bandwidthWidth, 80);
        _downloadsListView.Columns[5].Width = Math.Max(remainingWidth, 80);
        _downloadsListView.Columns[6].Width = Math.Max(lastTryWidth, 100);
    }

    /// <summary>
    /// Stops the timer and detaches from the service so its events no longer reach a closed form.
    /// The null checks cover the parameterless constructor, which leaves these fields null.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        _updateTimer?.Stop();
        _updateTimer?.Dispose();
        _httpClient?.Dispose();
        _itemMap.Clear();
        if (_downloadService != null)
        {
            _downloadService.DownloadAdded -= OnDownloadAdded;
            _downloadService.DownloadUpdated -= OnDownloadUpdated;
        }
    }

    /// <summary>
    /// Matches statuses case-insensitively. Unlisted statuses, such as "Starting", use the theme's
    /// text colour.
    /// </summary>
    private Color GetStatusColor(string status)
    {
        if (string.Equals(status, "Downloading", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(0, 200, 100);
        if (string.Equals(status, "Completed", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(0, 150, 255);
        if (string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(255, 80, 80);
        if (string.Equals(status, "Cancelled", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(200, 200, 200);
        if (string.Equals(status, "Stopped", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "Paused", StringComparison.OrdinalIgnoreCase))
            return Color.FromArgb(255, 180, 0);
        return _textColor;
    }

    /// <summary>
    /// Returns early when both the cache and the ImageList already hold this file's key. Otherwise
    /// it loads the icon, stores it only if the key is new, caches the index and applies it to the
    /// row. The row update runs on the UI thread via Invoke if needed, and any failure leaves the
    /// row's icon as it was.
    /// </summary>
    private void UpdateCompletedExeIcon(DownloadItem download, ListViewItem item)
    {
        if (DesignMode) return;

        if (!File.Exists(download.FilePath)) return;

        var cacheKey = "file_" + download.FilePath;

        if (_iconIndexCache.ContainsKey(cacheKey) && _fileTypeIcons.Images.ContainsKey(cacheKey))
            return;

        try
        {
            var fileIcon = GetFileIcon(download.FilePath);

            if (!_fileTypeIcons.Images.ContainsKey(cacheKey))
            {
                _fileTypeIcons.Images.Add(cacheKey, fileIcon);
            }

            _iconIndexCache[cacheKey] = _fileTypeIcons.Images.IndexOfKey(cacheKey);

            if (InvokeRequired)
            {
                Invoke(() =>
                {
                    item.ImageIndex = _iconIndexCache[cacheKey];
                    _downloadsListView.Refresh();
                });
            }
            else
            {
                item.ImageIndex = _iconIndexCache[cacheKey];
                _downloadsListView.Refresh();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// The ImageList was created with the components container, so it is disposed here along with
    /// the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lays out a one-column table with the toolbar in an auto-sized row and the list filling the
    /// rest. Restart, Stop and Delete start disabled until a selection enables them. The list uses
    /// single selection, full-row select and the 24x24, 32-bit icon list as its small images.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        var resources = new ComponentResourceManager(typeof(DownloadManagerForm));
        _fileTypeIcons = new ImageList(components);
        _toolStrip = new ToolStrip();
        _restartButton = new ToolStripButton();
        _stopButton = new ToolStripButton();
        _deleteButton = new ToolStripButton();
        _stopAllButton = new ToolStripButton();
        _deleteAllButton = new ToolStripButton();
        _clearCompletedButton = new ToolStripButton();
        _openFolderButton = new ToolStripButton();
        _changeLocationButton = new ToolStripButton();
        _downloadsListView = new ListView();
        _mainLayout = new TableLayoutPanel();
        _toolStrip.SuspendLayout();
        _mainLayout.SuspendLayout();
        SuspendLayout();

        _fileTypeIcons.ColorDepth = ColorDepth.Depth32Bit;
        _fileTypeIcons.ImageSize = new Size(24, 24);
        _fileTypeIcons.TransparentColor = Color.Transparent;

        _toolStrip.AutoSize = false;
        _toolStrip.Dock = DockStyle.Fill;
        _toolStrip.GripStyle = ToolStripGripStyle.Hidden;
        _toolStrip.Items.AddRange(
        [
            _restartButton,
            _stopButton,
            _deleteButton,
            _stopAllButton,
            _deleteAllButton,
            _clearCompletedButton,
            _openFolderButton,
            _changeLocationButton
        ]);
        _toolStrip.Location = new Point(0, 0);
        _toolStrip.Name = "_toolStrip";
        _toolStrip.Padding = new Padding(8, 2, 8, 2);
        _toolStrip.Size = new Size(984, 45);
        _toolStrip.TabIndex = 0;

        _restartButton.BackColor = Color.Transparent;
        _restartButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _restartButton.Enabled = false;
        _restartButton.Font = new Font("Segoe UI", 9F);
        _restartButton.ForeColor = Color.FromArgb(0, 120, 215);
        _restartButton.Margin = new Padding(2);
        _restartButton.Name = "_restartButton";
        _restartButton.Padding = new Padding(8, 4, 8, 4);
        _restartButton.Size = new Size(76, 37);
        _restartButton.Text = "▶ Restart";
        _restartButton.ToolTipText = "Restart selected download (removes old entry)";

        _stopButton.BackColor = Color.Transparent;
        _stopButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _stopButton.Enabled = false;
        _stopButton.Font = new Font("Segoe UI", 9F);
        _stopButton.ForeColor = Color.FromArgb(0, 120, 215);
        _stopButton.Margin = new Padding(2);
        _stopButton.Name = "_stopButton";
        _stopButton.Padding = new Padding(8, 4, 8, 4);
        _stopButton.Size = new Size(66, 37);
        _stopButton.Text = "⏸ Stop";
        _stopButton.ToolTipText = "Stop selected download";

        _deleteButton.BackColor = Color.Transparent;
        _deleteButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _deleteButton.Enabled = false;
        _deleteButton.Font = new Font("Segoe UI", 9F);
        _deleteButton.ForeColor = Color.FromArgb(220, 80, 80);
        _deleteButton.Margin = new Padding(2);
        _deleteButton.Name = "_deleteButton";
        _deleteButton.Padding = new Padding(8, 4, 8, 4);
        _deleteButton.Size = new Size(75, 37);
        _deleteButton.Text = "🗑 Delete";
        _deleteButton.ToolTipText = "Delete selected download";

        _stopAllButton.BackColor = Color.Transparent;
        _stopAllButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _stopAllButton.Font = new Font("Segoe UI", 9F);
        _stopAllButton.ForeColor = Color.FromArgb(0, 120, 215);
        _stopAllButton.Margin = new Padding(2);
        _stopAllButton.Name = "_stopAllButton";
        _stopAllButton.Padding = new Padding(8, 4, 8, 4);
        _stopAllButton.Size = new Size(83, 37);
        _stopAllButton.Text = "⏸ Stop All";
        _stopAllButton.ToolTipText = "Stop all active downloads";

        _deleteAllButton.BackColor = Color.Transparent;
        _deleteAllButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _deleteAllButton.Font = new Font("Segoe UI", 9F);
        _deleteAllButton.ForeColor = Color.FromArgb(220, 80, 80);
        _deleteAllButton.Margin = new Padding(2);
        _deleteAllButton.Name = "_deleteAllButton";
        _deleteAllButton.Padding = new Padding(8, 4, 8, 4);
        _deleteAllButton.Size = new Size(92, 37);
        _deleteAllButton.Text = "🗑 Delete All";
        _deleteAllButton.ToolTipText = "Delete all downloads";

        _clearCompletedButton.BackColor = Color.Transparent;
        _clearCompletedButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _clearCompletedButton.Font = new Font("Segoe UI", 9F);
        _clearCompletedButton.ForeColor = Color.FromArgb(0, 120, 215);
        _clearCompletedButton.Margin = new Padding(2);
        _clearCompletedButton.Name = "_clearCompletedButton";
        _clearCompletedButton.Padding = new Padding(8, 4, 8, 4);
        _clearCompletedButton.Size = new Size(116, 37);
        _clearCompletedButton.Text = "Clear Completed";
        _clearCompletedButton.ToolTipText = "Clear all completed downloads";

        _openFolderButton.BackColor = Color.Transparent;
        _openFolderButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _openFolderButton.Font = new Font("Segoe UI", 9F);
        _openFolderButton.ForeColor = Color.FromArgb(0, 120, 215);
        _openFolderButton.Margin = new Padding(2);
        _openFolderButton.Name = "_openFolderButton";
        _openFolderButton.Padding = new Padding(8, 4, 8, 4);
        _openFolderButton.Size = new Size(107, 37);
        _openFolderButton.Text = "📁 Open Folder";
        _openFolderButton.ToolTipText = "Open download folder";

        _changeLocationButton.BackColor = Color.Transparent;
        _changeLocationButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        _changeLocationButton.Font = new Font("Segoe UI", 9F);
        _changeLocationButton.ForeColor = Color.FromArgb(0, 120, 215);
        _changeLocationButton.Margin = new Padding(2);
        _changeLocationButton.Name = "_changeLocationButton";
        _changeLocationButton.Padding = new Padding(8, 4, 8, 4);
        _changeLocationButton.Size = new Size(132, 37);
        _changeLocationButton.Text = "📂 Change Location";
        _changeLocationButton.ToolTipText = "Change download location";

        _downloadsListView.BorderStyle = BorderStyle.None;
        _downloadsListView.Dock = DockStyle.Fill;
        _downloadsListView.FullRowSelect = true;
        _downloadsListView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        _downloadsListView.HideSelection = false;
        _downloadsListView.Location = new Point(3, 48);
        _downloadsListView.MultiSelect = false;
        _downloadsListView.Name = "_downloadsListView";
        _downloadsListView.Size = new Size(978, 510);
        _downloadsListView.SmallImageList = _fileTypeIcons;
        _downloadsListView.TabIndex = 1;
        _downloadsListView.UseCompatibleStateImageBehavior = false;
        _downloadsListView.View = View.Details;

        _mainLayout.ColumnCount = 1;
        _mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
        _mainLayout.Controls.Add(_toolStrip, 0, 0);
        _mainLayout.Controls.Add(_downloadsListView, 0, 1);
        _mainLayout.Dock = DockStyle.Fill;
        _mainLayout.Location = new Point(0, 0);
        _mainLayout.Margin = new Padding(0);
        _mainLayout.Name = "_mainLayout";
        _mainLayout.RowCount = 2;
        _mainLayout.RowStyles.Add(new RowStyle());
        _mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        _mainLayout.Size = new Size(984, 561);
        _mainLayout.TabIndex = 0;

        ClientSize = new Size(984, 561);
        Controls.Add(_mainLayout);
        Icon = (Icon)resources.GetObject("$this.Icon");
        Name = "DownloadManagerForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Download Manager";
        _toolStrip.ResumeLayout(false);
        _toolStrip.PerformLayout();
        _mainLayout.ResumeLayout(false);
        ResumeLayout(false);
    }
}
