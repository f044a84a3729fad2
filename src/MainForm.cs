using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Project_Veldevex.Controls;
using Project_Veldevex.Models;
using Project_Veldevex.Services;
using Project_Veldevex.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Project_Veldevex
{
    public class MainForm : Form, INavigationService
    {
        private delegate void MessageHandler(string message);
        private const string CurrentVersionString = "26h2 build 11067";
        private const string FontNameSegoeUI = "Segoe UI";
        private const string ErrorDialogTitle = "Error";
        private const string StatusReady = "Ready";
        private readonly TabStrip _tabStrip;
        private readonly DoubleBufferedPanel _contentPanel;
        private ToolStripTextBox addressBar;
        private ToolStripProgressBar progressBar;
        private ToolStripStatusLabel statusLabel;
        private ToolStrip _toolbar;
        private StatusStrip _statusBar;
        private ToolStripButton _backButton;
        private ToolStripButton _forwardButton;
        private ToolStripButton _refreshButton;
        private ToolStripButton _updateButton;
        private ToolStripButton _downloadButton;
        private ToolStripProgressBar _updateProgressBar;
        private ToolStripStatusLabel _updateStatusLabel;
        private TabManager _tabManager;
        private readonly DownloadService _downloadService;
        private readonly UpdateService _updateService;
        private readonly ThemeService _themeService;
        private readonly PrivacyService _privacyService;
        private readonly HistoryService _historyService;
        private readonly FaviconHandler _faviconHandler;
        private readonly BookmarkService _bookmarkService;
        private Project_Veldevex.UI.SuggestionsForm _suggestionsForm;
        private readonly Timer _suggestionsTimer;
        private CoreWebView2Environment _webViewEnvironment;
        private string _settingsImageBase64;
        private string _settingsDarkImageBase64;
        private bool _downloadManagerOpen;
        private WebView2Tab _settingsTab;
        private bool _showPrivacyRefreshWarning;
        private ToolStripButton _bookmarkButton;
        private readonly GlobalKeyboardHook _keyboardHook;

        private readonly Dictionary<string, MessageHandler> _messageHandlers;

        private volatile bool _capturingHotkey = false;

        // ---------- Message handler dispatch tables ----------
        private readonly Dictionary<string, Action> _exactMessageHandlers;
        private readonly List<(string Prefix, Action<string> Handler)> _prefixHandlers;

        #region InitializeComponent
        private System.ComponentModel.IContainer components = null;

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.SuspendLayout();
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.Text = "Modern Browser";
            this.ResumeLayout(false);
        }
        #endregion

        public MainForm()
        {
            InitializeComponent();
            _tabStrip = new TabStrip
            {
                Dock = DockStyle.Top,
                Height = 42,
                BackColor = Color.Transparent
            };

            this.DoubleBuffered = true;
            // Form-level double buffering reduces flicker during resize while WebViews are re-laid
            // out.
            this.SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();

            _contentPanel = new DoubleBufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(32, 32, 32),
                Padding = Padding.Empty,
                BorderStyle = BorderStyle.None
            };

            _faviconHandler = new FaviconHandler();
            _downloadService = new DownloadService();
            _updateService = new UpdateService();
            _themeService = new ThemeService();
            _privacyService = new PrivacyService();
            _historyService = new HistoryService();

            // The 300 ms debounce restarts on every key event, so suggestions appear only after
            // typing pauses for that long.
            _suggestionsTimer = new Timer { Interval = 300 };

            _bookmarkService = new BookmarkService();

            _downloadService.DownloadAdded += OnDownloadAdded;
            _downloadService.DownloadUpdated += OnDownloadUpdated;
            _updateService.UpdateAvailableChanged += OnUpdateAvailableChanged;
            _updateService.ProgressChanged += OnUpdateProgressChanged;
            _themeService.ThemeChanged += OnThemeChanged;
            _bookmarkService.BookmarkAdded += (s, e) => UpdateBookmarkButtonState();
            _bookmarkService.BookmarkRemoved += (s, e) => UpdateBookmarkButtonState();

            // Keys are compared case-insensitively. These handlers run in the WebView message
            // callback and marshal to the UI thread themselves where they show dialogs.
            _messageHandlers = new Dictionary<string, MessageHandler>(StringComparer.OrdinalIgnoreCase)
            {
                ["OPEN_DOWNLOAD_MANAGER"] = new MessageHandler(HandleOpenDownloadManager),
                ["OPEN_BOOKMARK_MANAGER"] = new MessageHandler(HandleOpenBookmarkManager),
                ["CHECK_FOR_UPDATE"] = new MessageHandler(HandleCheckForUpdate),
                ["REFRESH_ALL_TABS"] = new MessageHandler(HandleRefreshAllTabs)
            };

            // ---------- Build exact match dispatch table ----------
            _exactMessageHandlers = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
            {
                ["GET_SEARCH_ENGINE"] = () =>
                {
                    var engineName = BrowserConfig.SearchEngineName;
                    // The page takes the text after the first ':' as the engine name, so an engine
                    // name containing ':' would be cut short.
                    _settingsTab?.WebView?.CoreWebView2?.PostWebMessageAsString("CURRENT_ENGINE:" + engineName);
                },
                ["GET_HOTKEYS"] = () => SendHotkeysToSettingsTab(),
                ["GET_CACHE_SETTINGS"] = () =>
                {
                    var clearCacheOnExit = AppSettings.ClearCacheOnExit;
                    // Booleans are lower-cased because the page compares against the exact text
                    // 'true'.
                    _settingsTab?.WebView?.CoreWebView2?.PostWebMessageAsString("CACHE_SETTINGS:" + clearCacheOnExit.ToString().ToLower());
                },
                ["CLEAR_BROWSER_CACHE"] = () => ClearBrowserCacheAsync(),
                ["GET_CLOSE_SETTINGS"] = () => SendCloseSettingsToSettingsTab(),
                ["GET_GPU_SETTINGS"] = () => SendGpuSettingsToSettingsTab()
            };

            // ---------- Build prefix match dispatch table ----------
            _prefixHandlers = new List<(string Prefix, Action<string> Handler)>
            {
                ("SET_SEARCH_ENGINE:", HandleSetSearchEngine),
                ("CAPTURE_HOTKEY:", HandleCaptureHotkey),
                ("CLEAR_HOTKEY:", HandleClearHotkey),
                ("TOGGLE_CLEAR_CACHE_ON_EXIT:", HandleToggleClearCacheOnExit),
                ("TOGGLE_ASK_BEFORE_CLOSING:", HandleToggleAskBeforeClosing),
                ("TOGGLE_OPEN_PREVIOUS_TABS:", HandleToggleOpenPreviousTabs),
                ("DARK_MODE_TOGGLE:", HandleDarkModeToggle),
                ("PRIVACY_SETTINGS:", HandlePrivacySettings),
                ("TOGGLE_GPU_RENDERING:", HandleToggleGpuRendering)
            };



            // The global hook is installed during construction, so hotkeys work before any tab
            // exists. ExecuteHotkeyAction uses null-conditionals on _tabManager for that reason.
            _keyboardHook = GlobalKeyboardHook.Instance;
            GlobalKeyboardHook.Instance.KeyPressed += OnGlobalKeyPressed;
            GlobalKeyboardHook.Instance.Hook();



            // Images must be loaded before any settings page is generated, because
            // BuildSettingsHeader reads the cached base64 strings.
            LoadSettingsImages();

            InitializeCustomComponents();
            // Applied after the controls exist so that the theme service can reach the toolbar and
            // status bar.
            _themeService.ApplyTheme(this);

            this.PerformLayout();
            _contentPanel.PerformLayout();

            this.Resize += MainForm_Resize;
            // The constructor does not wait for initialization. A failure is reported through
            // BeginInvoke because this continuation runs on a thread-pool thread.
            InitializeAsync().ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    BeginInvoke(new Action(() =>
                        MessageBox.Show("Initialization failed: " + t.Exception?.InnerException?.Message, ErrorDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error)));
                }
            }, TaskScheduler.Default);
            FormClosing += MainForm_FormClosing;
            Shown += MainForm_Shown;
        }

#if WINDOWS
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            // Lets tabs rescale to the new monitor DPI. Before initialization the manager is null
            // and nothing happens.
            _tabManager?.OnDpiChanged(e.DeviceDpiNew);
        }
#endif

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _tabStrip?.UpdateLayout();
            _contentPanel?.PerformLayout();
            _tabManager?.RefreshWebViewSizes();
        }

        private async Task InitializeAsync()
        {
            // The rest of this method resumes on the UI thread, which must create tabs and controls.
            await InitializeWebViewEnvironmentAsync();

            _tabManager = new TabManager(_tabStrip, _contentPanel, _themeService, _webViewEnvironment);
            _tabManager.ActiveTabChanged += OnActiveTabChanged;
            _tabManager.NavigationStarting += OnTabNavigationStarting;
            _tabManager.NavigationCompleted += OnTabNavigationCompleted;
            _tabManager.SourceChanged += OnTabSourceChanged;
            _tabManager.DownloadStarting += OnDownloadStarting;
            _tabManager.TabRemoved += OnSettingsTabRemoved;
            _tabManager.ApplyTheme();


            bool openedPreviousSession = false;
            if (AppSettings.OpenPreviousTabs)
            {
                // The saved session is cleared after it is restored, so a crash later in this run
                // does not replay the same tabs on the next start. MainForm_FormClosing writes a
                // fresh one.
                var session = SessionManager.LoadSession();
                if (session != null && session.Tabs.Count > 0)
                {
                    foreach (var entry in session.Tabs)
                    {
                        _tabManager.CreateNewTab(entry.Title ?? NewTabTitle, entry.Url, isSettingsTab: false);
                    }
                    // Guards against a saved index that is -1 or beyond the restored tab list.
                    if (session.ActiveIndex >= 0 && session.ActiveIndex < _tabManager.Tabs.Count)
                    {
                        var activeTab = _tabManager.Tabs[session.ActiveIndex];
                        _tabStrip.SelectTab(activeTab.TabItem);
                    }
                    openedPreviousSession = true;

                    SessionManager.ClearSession();
                }
            }
            // An empty or missing session falls back to a single home tab, so the browser never
            // starts with no tabs.
            if (!openedPreviousSession)
            {
                _tabManager.CreateNewTab(NewTabTitle, BrowserConfig.CurrentEngine.HomeUrl, isSettingsTab: false);
            }

            _tabStrip.UpdateLayout();
            InitializeSuggestions();

            _downloadService.CleanupStuckDownloads();

            // 3600000 ms is one hour. The timer is a local, and its Tick handler holds the form,
            // so it runs for the life of the form.
            var autoUpdateTimer = new Timer { Interval = 3600000 };
            autoUpdateTimer.Tick += AutoUpdateTimer_Tick;
            autoUpdateTimer.Start();

            // Not awaited. Results arrive through UpdateAvailableChanged and ProgressChanged,
            // which marshal themselves to the UI thread.
            _updateService.CheckForUpdateAsync();

            _tabManager?.RefreshWebViewSizes();
        }

        private async Task InitializeWebViewEnvironmentAsync()
        {
            // A shared environment from BrowserEnvironment takes precedence, so all WebViews use
            // one browser process and one user data folder.
            if (BrowserEnvironment.Instance != null)
            {
                _webViewEnvironment = BrowserEnvironment.Instance;
                return;
            }
            if (_webViewEnvironment != null)
                return;
            var cachePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Project_Veldevex", "WebView2Cache");
            var options = new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--disk-cache-size=209715200 --disable-software-rasterizer --enable-gpu-rasterization --ignore-gpu-blocklist"
            };
            // A null browser folder selects the installed WebView2 runtime. The cache path is
            // under LocalApplicationData, shared by every tab.
            _webViewEnvironment = await CoreWebView2Environment.CreateAsync(null, cachePath, options);
        }

        private void InitializeSuggestions()
        {
            try
            {
                _suggestionsForm = new UI.SuggestionsForm(addressBar, this, _historyService, _themeService);
                _suggestionsTimer.Tick += SuggestionsTimer_Tick;
                addressBar.KeyDown += AddressBar_KeyDown_Extended;
                addressBar.KeyUp += AddressBar_KeyUp;
                addressBar.GotFocus += AddressBar_GotFocus;
                addressBar.LostFocus += AddressBar_LostFocus;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// True only when a current tab has an initialized WebView that reports history in that
        /// direction.
        /// </summary>
        public bool CanGoBack => _tabManager?.CurrentTab?.WebView?.CoreWebView2?.CanGoBack == true;
        public bool CanGoForward => _tabManager?.CurrentTab?.WebView?.CoreWebView2?.CanGoForward == true;

        public void Navigate(string url)
        {
            var tab = _tabManager?.CurrentTab;
            if (tab?.WebView?.CoreWebView2 == null) return;

            url = url?.Trim();
            if (string.IsNullOrEmpty(url)) return;

            // Text that already parses as an absolute URI is used as is, unless its "scheme" is a
            // host, as in "example.com:80" or "localhost:8080": that is a host with a port.
            if (Uri.TryCreate(url, UriKind.Absolute, out var absolute) && !IsLikelyHostname(absolute.Scheme))
            {
                tab.WebView.CoreWebView2.Navigate(url);
                return;
            }

            if (IsLikelyHostname(url) || absolute != null)
            {
                string withScheme = "https://" + url;
                if (Uri.TryCreate(withScheme, UriKind.Absolute, out _))
                {
                    tab.WebView.CoreWebView2.Navigate(withScheme);
                    return;
                }

            }

            NavigateSearch(url);
        }

        private static bool IsLikelyHostname(string input)
        {
            // Treated as a host: "localhost", text containing a dot and no space (such as
            // "news.site"), or an IP address. Text like "hello world" goes to search.
            if (string.Equals(input, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;
            if (input.Contains('.') && !input.Contains(' '))
                return true;
            if (IPAddress.TryParse(input, out _))
                return true;
            return false;
        }

        public void NavigateSearch(string query)
        {
            var tab = _tabManager?.CurrentTab;
            if (tab?.WebView?.CoreWebView2 != null)
            {
                // The query is percent-encoded before it replaces {query}, so "a b&c" becomes
                // "a%20b%26c" in the URL.
                string searchUrl = BrowserConfig.CurrentEngine.SearchUrlTemplate.Replace("{query}", Uri.EscapeDataString(query));
                tab.WebView.CoreWebView2.Navigate(searchUrl);
                _historyService.AddSearch(query);
            }
        }

        public void GoBack() => _tabManager?.CurrentTab?.WebView?.CoreWebView2?.GoBack();
        public void GoForward() => _tabManager?.CurrentTab?.WebView?.CoreWebView2?.GoForward();

        public void RefreshCurrentTab()
        {
            var tab = _tabManager?.CurrentTab;
            if (tab == null) return;

            // The button toggles between reloading and stopping. IsRefreshing is cleared on
            // NavigationCompleted and on a source change.
            if (tab.IsRefreshing)
            {
                tab.IsRefreshing = false;
                UpdateRefreshButtonState();
                tab.WebView?.CoreWebView2?.Stop();
            }
            else
            {
                tab.IsRefreshing = true;
                UpdateRefreshButtonState();
                tab.WebView?.CoreWebView2?.Reload();
            }
        }

        public void Stop() => _tabManager?.CurrentTab?.WebView?.CoreWebView2?.Stop();
        private void UpdateRefreshButtonState()
        {
            if (_tabManager?.CurrentTab != null)
            {
                _refreshButton.Text = _tabManager.CurrentTab.IsRefreshing ? "✕" : "↻";
            }
        }
        private void OnActiveTabChanged(object sender, WebView2Tab tab)
        {
            if (tab?.WebView != null)
            {
                addressBar.Text = tab.WebView.Source?.ToString() ?? "";
                Text = (tab.WebView.CoreWebView2?.DocumentTitle ?? NewTabTitle) + " - Project Veldevex";
                UpdateNavButtons();

                UpdateRefreshButtonState();
                UpdateBookmarkButtonState();

            }
        }

        private void OnTabNavigationStarting(object sender, WebView2Tab tab)
        {
            if (tab == _tabManager.CurrentTab)
            {
                statusLabel.Text = "Loading...";
                progressBar.Visible = true;
                progressBar.Style = ProgressBarStyle.Marquee;
            }
        }

        private void OnTabNavigationCompleted(object sender, WebView2Tab tab)
        {
            tab.IsRefreshing = false;
            if (tab == _tabManager.CurrentTab)
            {
                progressBar.Visible = false;
                statusLabel.Text = StatusReady;
                UpdateNavButtons();

                UpdateRefreshButtonState();
                UpdateBookmarkButtonState();

            }
            // Only real page loads are recorded. The settings tab and tabs with no URL are skipped
            // for history, title and favicon.
            if (!tab.IsSettingsTab && !string.IsNullOrEmpty(tab.Url))
            {
                // The visit is recorded with the tab's previous title, before it is updated from
                // DocumentTitle just below.
                _historyService.AddVisit(tab.Url, tab.Title);
                string title = tab.WebView.CoreWebView2?.DocumentTitle;
                if (string.IsNullOrEmpty(title)) title = NewTabTitle;
                tab.Title = title;
                tab.TabItem.Title = title;
                // Fire-and-forget. The favicon lookup handles its own errors and marshals back to
                // the UI thread.
                LoadFaviconAsync(tab);
            }
        }

        private async Task LoadFaviconAsync(WebView2Tab tab)
        {
            if (tab?.WebView?.CoreWebView2 == null) return;
            // The WebView's favicon is tried twice with a 500 ms gap because it is often not ready
            // right after navigation. After that the handler is tried, and finally the icon is
            // reset to null.
            if (await TryGetWebViewFaviconAsync(tab)) return;
            await Task.Delay(500);
            if (await TryGetWebViewFaviconAsync(tab)) return;
            try
            {
                var fav = await _faviconHandler.GetFaviconAsync(tab.Url, tab.WebView).ConfigureAwait(false);
                if (fav != null)
                {
                    SafeInvoke(() => TabManager.UpdateFavicon(tab, fav));
                    return;
                }
            }
            catch (Exception) { }
            SafeInvoke(() => TabManager.UpdateFavicon(tab, null));
        }

        private async Task<bool> TryGetWebViewFaviconAsync(WebView2Tab tab)
        {
            try
            {
                if (tab?.WebView?.CoreWebView2 == null) return false;
                // Returns true only when an image was decoded. Any failure, including an invalid
                // image stream, reports false so the caller can retry. The stream is left open for
                // the favicon, which reads from it while it lives.
                var stream = await tab.WebView.CoreWebView2.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
                if (stream != null)
                {
                    var favicon = System.Drawing.Image.FromStream(stream);
                    SafeInvoke(() => TabManager.UpdateFavicon(tab, favicon));
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Does nothing once the form is disposed or disposing, so late async work from closing
        /// tabs is dropped instead of throwing.
        /// </summary>
        private void SafeInvoke(Action action)
        {
            if (IsDisposed || Disposing) return;
            if (InvokeRequired) Invoke(action);
            else action();
        }
        private void OnTabSourceChanged(object sender, WebView2Tab tab)
        {
            if (tab == _tabManager.CurrentTab)
            {
                addressBar.Text = tab.WebView?.Source?.ToString() ?? "";

                if (tab.IsRefreshing)
                {
                    tab.IsRefreshing = false;
                    UpdateRefreshButtonState();
                }
            }
            // The URL is stored for every tab, including background tabs. The address bar is only
            // touched for the current tab.
            tab.Url = tab.WebView?.Source?.ToString();
        }
        private void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
                _downloadService.HandleDownloadStarting(e);
        }

        private void OnDownloadAdded(object sender, DownloadItem item)
        {
            // Opens the manager on the first new download only. The flag is reset when that window
            // closes.
            if (!_downloadManagerOpen) ShowDownloadManager();
        }

        private void OnDownloadUpdated(object sender, DownloadItem item)
        {
        }

        private void ShowDownloadManager()
        {
            var form = new DownloadManagerForm(_downloadService, this, _themeService.IsDarkMode);
            form.FormClosed += (s, args) => _downloadManagerOpen = false;
            form.StartPosition = FormStartPosition.CenterParent;
            form.Show(this);
            form.BringToFront();
            form.Activate();
            _downloadManagerOpen = true;
        }

        private void OnUpdateAvailableChanged(object sender, bool available)
        {
            // Update events can come from a worker thread, so the handler re-enters itself on the
            // UI thread.
            if (InvokeRequired)
            {
                Invoke(new Action(() => OnUpdateAvailableChanged(sender, available)));
                return;
            }

            if (available)
            {
                _updateButton.Visible = true;
                _updateButton.Text = "⬇ Update " + _updateService.AvailableVersion;
                _updateButton.ToolTipText = "Update to version " + _updateService.AvailableVersion + " is available";
                statusLabel.Text = "Update " + _updateService.AvailableVersion + " is available";
            }
            else
            {
                _updateButton.Visible = false;
                statusLabel.Text = StatusReady;
            }
        }
        private void OnUpdateProgressChanged(object sender, UpdateProgressEventArgs e)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => OnUpdateProgressChanged(sender, e)));
                return;
            }

            _updateProgressBar.Visible = true;
            // e.Percent must be within 0 to 100, or setting the progress bar's Value throws.
            _updateProgressBar.Value = e.Percent;
            _updateStatusLabel.Visible = true;
            _updateStatusLabel.Text = e.StatusText;
        }

        private void OnThemeChanged(object sender, bool isDark)
        {
            // Order matters: the form and WebViews are themed first, then tabs, the settings page,
            // suggestions and toolbar colours.
            _themeService.ApplyTheme(this);
            ApplyThemeToAllWebViews();
            _tabManager?.ApplyTheme();
            SendThemeToSettingsTab(isDark);
            _suggestionsForm?.UpdateThemeColors();
            UpdateToolbarTheme();

        }

        private void ApplyThemeToAllWebViews()
        {
            _tabManager?.ApplyToAllWebViews(wv => _themeService.ApplyThemeToWebView(wv));
        }

        private void BackButton_Click(object sender, EventArgs e) => GoBack();
        private void ForwardButton_Click(object sender, EventArgs e) => GoForward();
        private void RefreshButton_Click(object sender, EventArgs e) => RefreshCurrentTab();
        private void HomeButton_Click(object sender, EventArgs e)
        {
            using (var dialog = new HomeConfirmationDialog(BrowserConfig.CurrentEngine.HomeUrl))
            {
                dialog.ApplyFluentStyling(_themeService.IsDarkMode);
                if (dialog.ShowDialog(this) == DialogResult.Yes)
                {
                    Navigate(BrowserConfig.CurrentEngine.HomeUrl);
                }
            }
        }
        private void NewTabButton_Click(object sender, EventArgs e) => _tabManager?.CreateNewTab(NewTabTitle, BrowserConfig.CurrentEngine.HomeUrl, false);
        private void GoButton_Click(object sender, EventArgs e) => Navigate(addressBar.Text);
        private void UpdateButton_Click(object sender, EventArgs e) => _updateService.StartUpdateAsync();
        private void AboutButton_Click(object sender, EventArgs e)
        {
            using (var aboutForm = new AboutForm(_themeService.IsDarkMode, CurrentVersionString))
            {
                aboutForm.ShowDialog(this);
            }
        }


        private void SupportButton_Click(object sender, EventArgs e)
        {
            using (var supportForm = new SupportForm(_themeService.IsDarkMode))
            {
                supportForm.ShowDialog(this);
            }
        }

        private async void SettingsButton_Click(object sender, EventArgs e)
        {
            await CreateSettingsTab();
        }

        private const string NewTabTitle = "New Tab";
        /// <summary>
        /// Toggles the bookmark for the current page's URL, with Untitled used when the page has no
        /// title.
        /// </summary>
        private void BookmarkButton_Click(object sender, EventArgs e)
        {
            var tab = _tabManager?.CurrentTab;
            if (tab?.WebView?.CoreWebView2 == null) return;
            string url = tab.WebView.Source?.ToString();
            if (string.IsNullOrEmpty(url)) return;

            string title = tab.WebView.CoreWebView2.DocumentTitle ?? "Untitled";
            if (_bookmarkService.IsBookmarked(url))
            {
                _bookmarkService.RemoveBookmarkByUrl(url);
                statusLabel.Text = "Bookmark removed.";
            }
            else
            {
                _bookmarkService.AddBookmark(title, url);
                statusLabel.Text = "Bookmark added.";
            }
            UpdateBookmarkButtonState();
        }
        private void UpdateBookmarkButtonState()
        {
            if (_bookmarkButton == null) return;
            var tab = _tabManager?.CurrentTab;
            if (tab?.WebView?.CoreWebView2 == null)
            {
                _bookmarkButton.Text = "☆";
                _bookmarkButton.Enabled = false;
                return;
            }
            _bookmarkButton.Enabled = true;
            string url = tab.WebView.Source?.ToString();
            // A tab with no source URL always shows as not bookmarked.
            bool isBookmarked = !string.IsNullOrEmpty(url) && _bookmarkService.IsBookmarked(url);
            _bookmarkButton.Text = isBookmarked ? "★" : "☆";
        }

        private void OpenBookmarksManager(object sender, EventArgs e)
        {
            using (var form = new BookmarksForm(_bookmarkService, this, _themeService.IsDarkMode))
            {
                form.ShowDialog(this);
            }
        }



        private void AddressBar_KeyDown_Extended(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                _suggestionsForm?.Hide();
                Navigate(addressBar.Text);
                e.Handled = true;
                e.SuppressKeyPress = true;
                return;
            }


            else if (e.KeyCode == Keys.Escape)
            {
                _suggestionsForm?.Hide();
                return;
            }

            else if (e.KeyCode == Keys.Down)
            {
                if (_suggestionsForm?.Visible == true)
                {
                    // The first Down press moves focus into the list and selects the first item.
                    // Later presses are left to the list box itself.
                    if (!_suggestionsForm.SuggestionsListBox.Focused)
                    {
                        _suggestionsForm.SuggestionsListBox.Focus();
                        _suggestionsForm.SuggestionsListBox.SelectedIndex = 0;
                        e.Handled = true;
                    }
                    return;
                }
            }
            // Stop then Start restarts the 300 ms debounce. A key that reaches this point also
            // pushes the suggestion refresh back.
            _suggestionsTimer?.Stop();
            _suggestionsTimer?.Start();
        }

        private void AddressBar_KeyUp(object sender, KeyEventArgs e)
        {
            // Return and Escape already hid the popup in KeyDown, so they must not restart the
            // timer and reopen it.
            if (e.KeyCode != Keys.Return && e.KeyCode != Keys.Escape)
            {
                _suggestionsTimer?.Stop();
                _suggestionsTimer?.Start();
            }
        }

        private void AddressBar_GotFocus(object sender, EventArgs e)
        {
            _suggestionsTimer?.Stop();
            _suggestionsTimer?.Start();
        }

        private void AddressBar_LostFocus(object sender, EventArgs e)
        {
        }

        private void SuggestionsTimer_Tick(object sender, EventArgs e)
        {
            _suggestionsTimer.Stop();
            string currentText = addressBar.Text.Trim();
            _suggestionsForm?.ShowSuggestions(currentText);
            // The popup is shown only when it is hidden and the trimmed text is non-empty. When it
            // is already visible it is only repositioned, because the address bar may have moved.
            if (_suggestionsForm != null && !_suggestionsForm.Visible && !string.IsNullOrWhiteSpace(currentText))
            {
                _suggestionsForm.PositionBelowAddressBar();
                _suggestionsForm.Show();
            }
            else if (_suggestionsForm?.Visible == true)
            {
                _suggestionsForm.PositionBelowAddressBar();
            }
        }

        private void OnSettingsWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Only the generated page (NavigateToString gives it the origin about:blank) is
                // answered; a web site the settings tab was navigated to is not.
                if (e.Source != "about:blank") return;
                // TryGetWebMessageAsString is used so that a non-string message produces no text
                // here and returns early, instead of going through dispatch.
                string message = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(message)) return;

                // ---------- Exact match lookup ----------
                if (_exactMessageHandlers.TryGetValue(message, out var exactHandler))
                {
                    exactHandler();
                    return;
                }

                // ---------- Exact match with complex dispatch (MessageHandler) ----------
                if (_messageHandlers.TryGetValue(message, out var handler))
                {
                    handler(message);
                    return;
                }

                // ---------- Prefix match ----------
                foreach (var (prefix, prefixHandler) in _prefixHandlers)
                {
                    if (message.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        prefixHandler(message);
                        return;
                    }
                }
            }
            catch (Exception){ }
        }

        /// <summary>
        /// These senders find the settings tab by its IsSettingsTab flag and post on the UI thread.
        /// If no settings tab is open, nothing is sent.
        /// </summary>
        private void SendThemeToSettingsTab(bool isDark)
        {
            this.BeginInvoke((Action)(() =>
            {
                try
                {
                    var tabs = _tabManager?.Tabs;
                    var tab = tabs?.FirstOrDefault(t => t.IsSettingsTab);
                    if (tab?.WebView?.CoreWebView2 == null)
                        return;
                    var msg = JsonConvert.SerializeObject(new { type = "updateTheme", dark = isDark });
                    tab.WebView.CoreWebView2.PostWebMessageAsString(msg);
                }
                catch (Exception) { }
            }));
        }

        private void SendPrivacyToSettingsTab()
        {
            this.BeginInvoke((Action)(() =>
            {
                try
                {
                    var tab = _tabManager?.Tabs?.FirstOrDefault(t => t.IsSettingsTab);
                    if (tab?.WebView?.CoreWebView2 == null) return;

                    PrivacySettings p = _privacyService.Settings;
                    var msg = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        type = "updatePrivacy",
                        protectionLevel = p.ProtectionLevel,
                        customCookiesEnabled = p.CustomCookiesEnabled,
                        customTrackingContentEnabled = p.CustomTrackingContentEnabled,
                        customCryptominersEnabled = p.CustomCryptominersEnabled,
                        customKnownFingerprintersEnabled = p.CustomKnownFingerprintersEnabled,
                        customSuspectedFingerprintersEnabled = p.CustomSuspectedFingerprintersEnabled,
                        isCustom = p.IsCustom
                    });
                    tab.WebView.CoreWebView2.PostWebMessageAsString(msg);
                }
                catch (Exception) { }
            }));
        }
        private void SendCloseSettingsToSettingsTab()
        {
            this.BeginInvoke((Action)(() =>
            {
                try
                {
                    var tab = _tabManager?.Tabs?.FirstOrDefault(t => t.IsSettingsTab);
                    if (tab?.WebView?.CoreWebView2 == null) return;
                    // The format is CLOSE_SETTINGS:ask,open with lowercase booleans, for example
                    // "CLOSE_SETTINGS:true,false". The page splits on ':' and then ','.
                    var msg = "CLOSE_SETTINGS:" + AppSettings.AskBeforeClosingMultipleTabs.ToString().ToLower() + "," +
                              AppSettings.OpenPreviousTabs.ToString().ToLower();
                    tab.WebView.CoreWebView2.PostWebMessageAsString(msg);
                }
                catch (Exception) { }
            }));
        }
        private void SendGpuSettingsToSettingsTab()
        {
            this.BeginInvoke((Action)(() =>
            {
                try
                {
                    var tab = _tabManager?.Tabs?.FirstOrDefault(t => t.IsSettingsTab);
                    if (tab?.WebView?.CoreWebView2 == null) return;
                    bool useGpu = AppSettings.UseGpuRendering;
                    tab.WebView.CoreWebView2.PostWebMessageAsString("GPU_STATUS:" + (useGpu ? "on" : "off"));
                }
                catch (Exception) { }
            }));
        }
        private void HandleToggleGpuRendering(string message)
        {
            var valueStr = message.Substring("TOGGLE_GPU_RENDERING:".Length);
            // Only the text "true" or "false" (in any case) changes the setting. The change takes
            // effect only after a restart, as the status text says.
            if (bool.TryParse(valueStr, out bool useGpu))
            {
                AppSettings.UseGpuRendering = useGpu;
                SendGpuSettingsToSettingsTab();
                statusLabel.Text = "GPU Rendering set to " + (useGpu ? "On" : "Off") + ". Restart required for changes to take effect.";
            }
        }
        private const string HotkeyActionNewTab = "NewTab";
        private const string HotkeyActionBack = "Back";
        private const string HotkeyActionForward = "Forward";
        private const string HotkeyActionRefresh = "Refresh";
        private const string HotkeyActionBookmark = "Bookmark";
        private const string HotkeyActionSettings = "Settings";
        private const string HotkeyActionBookmarkManager = "BookmarkManager";
        private const string HotkeyActionHome = "Home";
        private const string HotkeyActionSupport = "Support";
        private const string HotkeyActionDownloadManager = "DownloadManager";
        private const string HotkeyActionAbout = "About";
        private static readonly string[] HotkeyActions = new[]
        {
    HotkeyActionNewTab, HotkeyActionBack, HotkeyActionForward, HotkeyActionRefresh,
    HotkeyActionBookmark, HotkeyActionSettings, HotkeyActionBookmarkManager, HotkeyActionHome,
    HotkeyActionSupport, HotkeyActionDownloadManager, HotkeyActionAbout
};
        [Serializable]
        public class HotkeySettings
        {
            public List<HotkeyAssignment> Assignments { get; set; } = new List<HotkeyAssignment>();

            public Keys GetKeyForAction(string action)
            {
                // Action names are matched case-sensitively. A file that contains duplicate
                // entries for one action resolves to the first of them.
                var assignment = Assignments.Find(a => a.Action == action);
                return assignment?.Key ?? Keys.None;
            }

            public void SetKeyForAction(string action, Keys key)
            {
                // Updates an existing entry in place, so each action keeps at most one assignment
                // written through this method.
                var assignment = Assignments.Find(a => a.Action == action);
                if (assignment != null)
                    assignment.Key = key;
                else
                    Assignments.Add(new HotkeyAssignment { Action = action, Key = key });
            }
        }

        [Serializable]
        public class HotkeyAssignment
        {
            public string Action { get; set; }
            public Keys Key { get; set; }
        }
        public static class HotkeyConfig
        {
            private static readonly string SettingsDir =
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Project_Veldevex");
            private static readonly string SettingsFile = Path.Combine(SettingsDir, "hotkeys.xml");

            private static HotkeySettings _settings;
            public static HotkeySettings Settings => _settings;
            /// <summary>
            /// The static constructor loads the file on first use, so Settings is never null once
            /// the class has been touched.
            /// </summary>
            static HotkeyConfig()
            {
                Load();
            }

            public static void Load()
            {
                try
                {
                    if (File.Exists(SettingsFile))
                    {
                        var serializer = new XmlSerializer(typeof(HotkeySettings));
                        using (var reader = new StreamReader(SettingsFile))
                        {
                            _settings = (HotkeySettings)serializer.Deserialize(reader);
                        }
                    }
                    else
                    {
                        _settings = new HotkeySettings();
                        // No defaults – all actions start with Keys.None
                    }
                }
                catch
                {
                    _settings = new HotkeySettings();
                }
            }

            public static void Save()
            {
                try
                {
                    Directory.CreateDirectory(SettingsDir);
                    var serializer = new XmlSerializer(typeof(HotkeySettings));
                    using (var writer = new StreamWriter(SettingsFile))
                    {
                        serializer.Serialize(writer, _settings);
                    }
                }
                catch (Exception) { }
            }

            public static Keys GetKey(string action)
            {
                return _settings.GetKeyForAction(action);
            }

            public static void SetKey(string action, Keys key)
            {
                // Every change is written to disk at once. If Save fails, the in-memory value
                // still applies for the rest of this run.
                _settings.SetKeyForAction(action, key);
                Save();
            }
        }
        private void SendHotkeysToSettingsTab()
        {
            this.BeginInvoke((Action)(() =>
            {
                try
                {
                    var tab = _tabManager?.Tabs?.FirstOrDefault(t => t.IsSettingsTab);
                    if (tab?.WebView?.CoreWebView2 == null) return;

                    // Each value is sent as "modifier, key", so Control|N arrives as "Control, N".
                    // The page's updateHotkeys splits on the comma and puts the first part in the
                    // modifier box. A value with two modifiers has three parts, so it falls into
                    // the page's single-part branch.
                    var hotkeyMap = HotkeyActions.ToDictionary(a => a, a =>
                    {
                        var (modifier, key) = FormatHotkey(HotkeyConfig.GetKey(a));
                        return modifier + ", " + key;
                    });
                    var json = Newtonsoft.Json.JsonConvert.SerializeObject(hotkeyMap);
                    tab.WebView.CoreWebView2.PostWebMessageAsString("HOTKEYS_UPDATE:" + json);
                }
                catch (Exception) { }
            }));
        }
        private void HandleCaptureHotkey(string message)
        {
            string[] parts = message.Substring("CAPTURE_HOTKEY:".Length).Split('|');
            // The message format is CAPTURE_HOTKEY:action|part. Any other shape, and any action
            // outside HotkeyActions, is dropped without a reply.
            if (parts.Length != 2) return;
            string action = parts[0];
            string part = parts[1];
            if (!HotkeyActions.Contains(action)) return;

            // Any part other than "modifier" is treated as the key part.
            bool isModifier = part.Equals("modifier", StringComparison.OrdinalIgnoreCase);

            this.BeginInvoke((Action)(() =>
            {
                // The flag is set before the dialog opens and cleared in finally. A cancelled or
                // failed capture therefore never leaves global hotkeys switched off.
                _capturingHotkey = true;
                _keyboardHook?.Unhook();

                try
                {
                    using (var captureForm = new KeyCaptureForm(isModifier))
                    {
                        captureForm.ApplyFluentStyling(_themeService.IsDarkMode);
                        if (captureForm.ShowDialog(this) == DialogResult.OK)
                        {
                            Keys captured = captureForm.CapturedKey;
                            SaveHotkeyFromCapture(action, isModifier, captured);
                        }
                    }
                }
                finally
                {
                    _keyboardHook?.Hook();
                    _capturingHotkey = false;
                }
            }));
        }

        private void SaveHotkeyFromCapture(string action, bool isModifier, Keys captured)
        {
            Keys currentFull = HotkeyConfig.GetKey(action);
            if (isModifier)
                SaveModifierHotkey(action, captured, currentFull);
            else
                SaveKeyHotkey(action, captured, currentFull);
        }

        private void SaveModifierHotkey(string action, Keys captured, Keys current)
        {
            // Only a single modifier flag is accepted here. A combination such as Control|Shift,
            // or any non-modifier key, leaves the stored shortcut unchanged.
            if (captured != Keys.Control && captured != Keys.Shift && captured != Keys.Alt)
                return;
            // Keeps the key part of the existing shortcut and replaces only the modifier bits. For
            // example, a current value of Control|F5 with a captured Shift gives Shift|F5.
            Keys newFull = (current & ~(Keys.Control | Keys.Shift | Keys.Alt)) | captured;
            HotkeyConfig.SetKey(action, newFull);
            SendSingleHotkeyUpdate(action, newFull);
        }

        private void SaveKeyHotkey(string action, Keys captured, Keys current)
        {
            // Rejects both forms of a lone modifier: the Keys.Control/Shift/Alt flags and the
            // physical ControlKey/ShiftKey/Menu key codes. Storing either of these as the key part
            // would produce a shortcut that has no real key.
            if (captured == Keys.Control || captured == Keys.Shift || captured == Keys.Alt ||
                captured == Keys.ControlKey || captured == Keys.ShiftKey || captured == Keys.Menu)
                return;
            // Keeps the stored modifier bits and swaps in the captured key part. For example, a
            // current value of Alt|N with a captured F2 gives Alt|F2. Any modifier flags on the
            // captured value are stripped first, so the capture dialog cannot change the modifier.
            Keys currentModifiers = current & (Keys.Control | Keys.Shift | Keys.Alt);
            Keys keyPart = captured & ~(Keys.Control | Keys.Shift | Keys.Alt);
            Keys newFull = currentModifiers | keyPart;
            HotkeyConfig.SetKey(action, newFull);
            SendSingleHotkeyUpdate(action, newFull);
        }

        private void HandleClearHotkey(string message)
        {
            string action = message.Substring("CLEAR_HOTKEY:".Length);
            // Names outside HotkeyActions are ignored, so the page cannot write arbitrary entries
            // into hotkeys.xml.
            if (HotkeyActions.Contains(action))
            {
                HotkeyConfig.SetKey(action, Keys.None);
                SendSingleHotkeyUpdate(action, Keys.None);
            }
        }

        private static (string modifier, string key) FormatHotkey(Keys fullKey)
        {
            // An unassigned action reports "None" for both boxes, and the settings page relies on
            // that text.
            if (fullKey == Keys.None)
                return ("None", "None");

            // Splits the value into its modifier flags and its key code. Enum ToString on combined
            // flags gives text like "Shift, Control", which the settings page shows as it stands.
            Keys modifiers = fullKey & (Keys.Shift | Keys.Control | Keys.Alt);
            Keys keyOnly = fullKey & ~(Keys.Shift | Keys.Control | Keys.Alt);
            string modifier = modifiers != Keys.None ? modifiers.ToString() : "None";
            string key = keyOnly != Keys.None ? keyOnly.ToString() : "None";
            return (modifier, key);
        }

        private void SendSingleHotkeyUpdate(string action, Keys fullKey)
        {
            this.BeginInvoke((Action)(() =>
            {
                try
                {
                    var tab = _tabManager?.Tabs?.FirstOrDefault(t => t.IsSettingsTab);
                    if (tab?.WebView?.CoreWebView2 == null) return;

                    var (modStr, keyStr) = FormatHotkey(fullKey);
                    var update = Newtonsoft.Json.JsonConvert.SerializeObject(new
                    {
                        action = action,
                        modifier = modStr,
                        key = keyStr
                    });
                    tab.WebView.CoreWebView2.PostWebMessageAsString("HOTKEY_UPDATED:" + update);
                }
                catch (Exception) { }
            }));
        }

        private void OnGlobalKeyPressed(object sender, Keys fullKey)
        {
            // Key presses are ignored while the capture dialog is open. Otherwise the key being
            // recorded could also trigger whatever action is currently bound to it.
            if (_capturingHotkey)
                return;
            try
            {
                foreach (var action in HotkeyActions)
                {
                    // Compares the whole value, modifiers included. The first action in
                    // HotkeyActions order wins, so if two actions share a key, only the earlier
                    // one ever fires.
                    if (HotkeyConfig.GetKey(action) == fullKey)
                    {
                        // The hook callback may run outside the form's message loop, so the action
                        // is marshalled to the UI thread. BeginInvoke does not block the hook
                        // while the action runs.
                        BeginInvoke((Action)(() => ExecuteHotkeyAction(action)));
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogError("OnGlobalKeyPressed", ex);
            }
        }

        private static void LogError(string context, Exception ex)
        {
            try
            {
                var logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Project_Veldevex");
                Directory.CreateDirectory(logDir);
                var logPath = Path.Combine(logDir, "hook_errors.log");
                var logLine = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{context}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}\n{new string('-', 50)}\n";
                File.AppendAllText(logPath, logLine);
            }
            catch
            {
                // Never let the logger itself crash the application
            }
        }
        private void ExecuteHotkeyAction(string action)
        {
            switch (action)
            {
                case HotkeyActionNewTab:
                    _tabManager?.CreateNewTab(NewTabTitle, BrowserConfig.CurrentEngine.HomeUrl, isSettingsTab: false);
                    break;
                case HotkeyActionBack: GoBack(); break;
                case HotkeyActionForward: GoForward(); break;
                case HotkeyActionRefresh: RefreshCurrentTab(); break;
                case HotkeyActionBookmark: BookmarkButton_Click(null, EventArgs.Empty); break;
                case HotkeyActionSettings: CreateSettingsTab(); break;
                case HotkeyActionBookmarkManager: OpenBookmarksManager(null, EventArgs.Empty); break;
                case HotkeyActionHome: HomeButton_Click(null, EventArgs.Empty); break;
                case HotkeyActionSupport: SupportButton_Click(null, EventArgs.Empty); break;
                case HotkeyActionDownloadManager: ShowDownloadManager(); break;
                case HotkeyActionAbout: AboutButton_Click(null, EventArgs.Empty); break;
            }
        }


        // ---------- Message handler implementations ----------
        private void HandleOpenDownloadManager(string message)
        {
            // Invoke blocks the message callback until the window has been shown.
            Invoke(new Action(() => ShowDownloadManager()));
        }

        private void HandleOpenBookmarkManager(string message)
        {
            // The modal dialog runs inside Invoke, so the WebView message handler waits until the
            // dialog closes.
            Invoke(new Action(() =>
            {
                using (var bookmarksForm = new BookmarksForm(_bookmarkService, this, _themeService.IsDarkMode))
                {
                    bookmarksForm.ShowDialog(this);
                }
            }));
        }

        private void HandleCheckForUpdate(string message)
        {
            CheckForUpdateAndNotifyAsync();
        }

        private void HandleDarkModeToggle(string message)
        {
            var valueStr = message.Substring("DARK_MODE_TOGGLE:".Length);
            if (bool.TryParse(valueStr, out bool isDark))
                _themeService.ToggleDarkMode(isDark);
        }

        /// <summary>
        /// Hides the privacy warning for future page builds and reloads every non-settings tab, so
        /// the settings page keeps its state.
        /// </summary>
        private void HandleRefreshAllTabs(string message)
        {
            Invoke(new Action(() =>
            {
                ClearWarningFlags();
                ReloadAllTabs();
            }));
        }

        private void HandlePrivacySettings(string message)
        {
            var json = message.Substring("PRIVACY_SETTINGS:".Length);
            _privacyService.UpdateFromJson(json);
            _tabManager?.ApplyToAllWebViews(wv => _privacyService.ApplyToWebView(wv));
            // Set so that a settings page generated later during this tab's lifetime still shows
            // the refresh warning.
            _showPrivacyRefreshWarning = true;
            // The updated settings are echoed back so the page shows what the privacy service
            // actually accepted.
            Invoke(new Action(() => SendPrivacyToSettingsTab()));
        }

        private void HandleSetSearchEngine(string message)
        {
            var engineName = message.Substring("SET_SEARCH_ENGINE:".Length);
            // Only known engine names are accepted, so the page cannot set an arbitrary search
            // template.
            if (SearchEngines.GetAllNames().Contains(engineName))
            {
                BrowserConfig.SearchEngineName = engineName;
                if (statusLabel != null && !statusLabel.IsDisposed)
                {
                    statusLabel.Text = $"Search engine changed to {engineName}";
                    var timer = new System.Windows.Forms.Timer { Interval = 3000 };
                    timer.Tick += (s, args) =>
                    {
                        // After 3000 ms the label is reset to Ready only if no other message has
                        // replaced this one. Each timer disposes itself after its single tick.
                        if (statusLabel != null && !statusLabel.IsDisposed &&
                            statusLabel.Text == $"Search engine changed to {engineName}")
                        {
                            statusLabel.Text = StatusReady;
                        }
                        timer.Stop();
                        timer.Dispose();
                    };
                    timer.Start();
                }
            }
        }

        private static void HandleToggleClearCacheOnExit(string message)
        {
            var valueStr = message.Substring("TOGGLE_CLEAR_CACHE_ON_EXIT:".Length);
            if (bool.TryParse(valueStr, out bool value))
                AppSettings.ClearCacheOnExit = value;
        }

        private static void HandleToggleAskBeforeClosing(string message)
        {
            var valueStr = message.Substring("TOGGLE_ASK_BEFORE_CLOSING:".Length);
            if (bool.TryParse(valueStr, out bool value))
                AppSettings.AskBeforeClosingMultipleTabs = value;
        }

        private static void HandleToggleOpenPreviousTabs(string message)
        {
            var valueStr = message.Substring("TOGGLE_OPEN_PREVIOUS_TABS:".Length);
            if (bool.TryParse(valueStr, out bool value))
                AppSettings.OpenPreviousTabs = value;
        }


        private void ClearWarningFlags() => _showPrivacyRefreshWarning = false;

        private void ReloadAllTabs()
        {
            // The settings tab is skipped so its unsaved page state and message hookup survive the
            // reload.
            foreach (var tab in _tabManager.Tabs.Where(t => !t.IsSettingsTab && t.WebView?.CoreWebView2 != null))
                tab.WebView.CoreWebView2.Reload();
        }

        private async Task CheckForUpdateAndNotifyAsync()
        {
            try
            {
                bool found = await _updateService.CheckForUpdateAsync().ConfigureAwait(false);
                // Runs through Invoke because the await above continues off the UI thread.
                Invoke(new Action(() =>
                {
                    var tab = _tabManager?.Tabs?.FirstOrDefault(t => t.IsSettingsTab);
                    if (tab?.WebView?.CoreWebView2 != null)
                    {
                        // Built by hand because the version string contains no quotes. A failed
                        // check is reported to the page as "not found".
                        string json = "{\"type\":\"updateCheckResult\",\"found\":" + (found ? "true" : "false") + ",\"currentVersion\":\"" + CurrentVersionString + "\"}";
                        tab.WebView.CoreWebView2.PostWebMessageAsString(json);
                    }
                }));
            }
            catch (Exception)
            {
                Invoke(new Action(() =>
                {
                    var tab = _tabManager?.Tabs?.FirstOrDefault(t => t.IsSettingsTab);
                    if (tab?.WebView?.CoreWebView2 != null)
                    {
                        string json = "{\"type\":\"updateCheckResult\",\"found\":false,\"currentVersion\":\"" + CurrentVersionString + "\"}";
                        tab.WebView.CoreWebView2.PostWebMessageAsString(json);
                    }
                }));
            }
        }

        // ---------- Clear data handlers ----------
        private async Task ClearBrowserCacheAsync()
        {
            try
            {
                // Any initialized tab's profile is used. Tabs created from the shared environment
                // normally share the profile whose disk cache is cleared.
                var tab = _tabManager?.Tabs?.FirstOrDefault(t => t.WebView?.CoreWebView2 != null)
                         ?? _settingsTab;
                if (tab?.WebView?.CoreWebView2 == null)
                {
                    SendCacheClearResult(false);
                    return;
                }
                var profile = tab.WebView.CoreWebView2.Profile;
                if (profile == null)
                {
                    SendCacheClearResult(false);
                    return;
                }
                // Only the disk cache is cleared. Cookies, history and other browsing data are
                // left alone.
                await profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.DiskCache);
                SendCacheClearResult(true);
            }
            catch (Exception)
            {
                SendCacheClearResult(false);
            }
        }
        private void SendCacheClearResult(bool success)
        {
            string result = success ? "success" : "error";
            // Posted to the UI thread because the await above may resume elsewhere. The result
            // goes to the settings tab only, if one exists.
            BeginInvoke((Action)(() =>
            {
                try { _settingsTab?.WebView?.CoreWebView2?.PostWebMessageAsString("CLEAR_CACHE_RESULT:" + result); }
                catch (Exception) { }
            }));
        }

        // ---------- Tab removal event handler ----------
        private void OnSettingsTabRemoved(object sender, WebView2Tab removedTab)
        {
            // Only removal of the tracked settings tab matters. The handler is detached so the
            // disposed WebView is not left subscribed.
            if (removedTab == _settingsTab)
            {
                if (_settingsTab?.WebView?.CoreWebView2 != null)
                {
                    _settingsTab.WebView.CoreWebView2.WebMessageReceived -= OnSettingsWebMessageReceived;
                }
                _settingsTab = null;
                _showPrivacyRefreshWarning = false;
            }
        }

        // ---------- Settings tab with WebView2 initialization guard ----------
        private async Task CreateSettingsTab()
        {
            if (_tabManager == null) return;
            try
            {
                // Only one settings tab is kept. If it is still open it is selected, and a stale
                // reference to a closed tab falls through and a new tab is built.
                if (_settingsTab != null && _tabManager.Tabs.Contains(_settingsTab))
                {
                    _tabStrip.SelectTab(_settingsTab.TabItem);
                    return;
                }
                _showPrivacyRefreshWarning = false;
                // isSettingsTab is true, and the content comes from NavigateToString below,
                // not from a URL.
                var tab = _tabManager.CreateNewTab(HotkeyActionSettings, null, true);
                string localPath = Path.Combine(Application.StartupPath, "Screenshot_2026-08-22_041931-removebg-preview.png");
                System.Drawing.Image faviconImg = null;
                if (File.Exists(localPath))
                {
                    // The bytes are copied into a MemoryStream so the file is not held open. The
                    // stream stays open, as the Image needs it for its whole life.
                    var ms = new MemoryStream(File.ReadAllBytes(localPath));
                    faviconImg = System.Drawing.Image.FromStream(ms);
                }
                else
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    string resourceName = "Project_Veldevex.Resources.Screenshot_2026-08-22_041931-removebg-preview.png";
                    var stream = asm.GetManifestResourceStream(resourceName);
                    if (stream != null)
                        faviconImg = System.Drawing.Image.FromStream(stream);
                }
                if (faviconImg != null) tab.TabItem.Icon = faviconImg;
                _settingsTab = tab;


                if (tab.WebView.CoreWebView2 == null)
                {
                    var tcs = new TaskCompletionSource<bool>();
                    EventHandler<CoreWebView2InitializationCompletedEventArgs> handler = null;
                    // The handler removes itself when it runs, so a later re-initialization cannot
                    // complete an already finished TaskCompletionSource.
                    handler = (s, args) =>
                    {
                        tab.WebView.CoreWebView2InitializationCompleted -= handler;
                        tcs.TrySetResult(args.IsSuccess);
                    };
                    tab.WebView.CoreWebView2InitializationCompleted += handler;
                    // Waits up to 10000 ms (10 s) for WebView2 to finish initializing. A timeout
                    // and a failed initialization both throw, which lands in the settings error
                    // dialog.
                    if (await Task.WhenAny(tcs.Task, Task.Delay(10000)) != tcs.Task || !await tcs.Task)
                        throw new InvalidOperationException("WebView2 failed to initialize in time");
                }

                if (tab.WebView.CoreWebView2 != null)
                {
                    // The message handler is attached before the HTML is loaded, so the page's
                    // DOMContentLoaded requests are already handled when they arrive.
                    tab.WebView.CoreWebView2.WebMessageReceived += OnSettingsWebMessageReceived;
                    SendThemeToSettingsTab(_themeService.IsDarkMode);
                    SendPrivacyToSettingsTab();
                    SendHotkeysToSettingsTab();
                    SendCloseSettingsToSettingsTab();
                    SendGpuSettingsToSettingsTab();
                }
                // The page is generated from current state, then its DOMContentLoaded requests
                // pull live values again (engine, hotkeys, cache, close and GPU settings).
                tab.WebView.NavigateToString(GenerateSettingsHtml());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Settings error: " + ex.Message, ErrorDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------- Settings HTML generation ----------
        private string GenerateSettingsHtml()
        {
            string themeClass = _themeService.IsDarkMode ? "dark-mode" : "light-mode";
            string headerHtml = BuildSettingsHeader();
            string appearanceSection = BuildAppearanceSection();

            string privacySection = BuildPrivacySection();
            string browserSection = BrowserSectionHtml;
            string hotkeysSection = HotkeysSectionHtml;

            return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset='UTF-8'>
    <title>Settings</title>
    <style>{SettingsStyle}</style>
</head>
<body class='{themeClass}'>
    {headerHtml}
    {browserSection}
    {appearanceSection}
    {privacySection}
    {hotkeysSection}
    {SettingsScript}
</body>
</html>";
        }

        private string BuildSettingsHeader()
        {
            // Both images are emitted, and the stylesheet shows the dark or light one according to
            // the body class. The plain-text header is used only when neither image loaded.
            string darkImageHtml = !string.IsNullOrEmpty(_settingsDarkImageBase64)
                ? $"<img class='dark-image' src='data:image/png;base64,{_settingsDarkImageBase64}' style='max-width:100%;max-height:100px;'>"
                : "";
            string lightImageHtml = !string.IsNullOrEmpty(_settingsImageBase64)
                ? $"<img class='light-image' src='data:image/png;base64,{_settingsImageBase64}' style='max-width:100%;max-height:100px;'>"
                : "";

            if (!string.IsNullOrEmpty(darkImageHtml) || !string.IsNullOrEmpty(lightImageHtml))
            {
                return $"<div style='text-align:center;margin-bottom:20px'>{darkImageHtml}{lightImageHtml}</div>";
            }
            else
            {
                return "<div class='settings-header'>Settings</div>";
            }
        }

        private string BuildAppearanceSection()
        {
            bool isDark = _themeService.IsDarkMode;
            string toggleChecked = isDark ? "checked" : "";
            return $@"
    <div class='settings-section'>
        <div class='settings-section-title'>Appearance</div>
        <div style='display:flex;align-items:center;justify-content:space-between;margin-bottom:20px;padding:15px;border-radius:8px;border:1px solid; transition: background 0.2s;'
             class='{(isDark ? "dark-mode" : "light-mode")}'>
            <div>
                <strong style='font-size:16px;'>Dark Mode</strong>
                <div style='font-size:12px; {(isDark ? "color:#aaa" : "color:#666")}'>Switch between light and dark theme</div>
            </div>
            <label class='toggle-container'>
                <input type='checkbox' id='darkModeToggle' {toggleChecked} onchange='toggleDarkMode()'>
                <span class='toggle-slider'></span>
            </label>
        </div>
        <div class='refresh-warning' id='darkModeRefreshWarning' style='display:none;'>
            <strong>Refresh Required:</strong> To apply the new theme, refresh all tabs.<br>
            <button class='refresh-button' onclick='refreshAllTabs()' style='background:#0078d7;color:white;border:none;padding:8px 16px;border-radius:4px;margin-top:5px;'>Refresh All Tabs</button>
        </div>
    </div>";
        }

        private string BuildPrivacySection()
        {
            PrivacySettings ps = _privacyService.Settings;
            // The refresh warning is shown only if privacy changed since this settings tab was
            // created.
            string warningDisplay = _showPrivacyRefreshWarning ? "block" : "none";

            string standardRadio = BuildStandardProtectionSection(ps);
            string strictRadio = BuildStrictProtectionSection(ps);
            string customRadio = BuildCustomProtectionSection(ps);

            return $@"
    <div class='settings-section'>
        <div class='settings-section-title' style='color:#0078d7;'>Privacy & Security</div>
        <div class='refresh-warning' id='refreshWarning' style='display:{warningDisplay};'>
            <strong>Refresh Required:</strong> To apply these privacy settings, refresh all tabs.<br>
            <button class='refresh-button' onclick='refreshAllTabs()' style='background:#0078d7;color:white;border:none;padding:8px 16px;border-radius:4px;margin-top:5px;'>Refresh All Tabs</button>
        </div>

        {standardRadio}
        {strictRadio}
        {customRadio}

        <!-- Clear Cache Section -->
        <div style='margin-top:25px; border-top:1px solid #444; padding-top:15px;'>
            <div style='display:flex; align-items:center; flex-wrap:wrap; gap:10px;'>
                <button class='settings-button' onclick='clearBrowserCache()' id='clearCacheBtn'>Clear Browser Cache</button>
                <span id='clearCacheSpinner' style='display:none; width:20px; height:20px; border:3px solid #ccc; border-top-color: #00bcd4; border-radius:50%; animation:spin 1s linear infinite;'></span>
                <span id='clearCacheCheckmark' style='display:none; color:#90ee90; font-weight:bold;'>✓ Cache Cleared!</span>
                <span id='clearCacheError' style='display:none; color:#ff6b6b; font-weight:bold;'>✗ Failed to clear cache</span>
            </div>
        </div>

        <!-- Clear Cache on Exit Toggle -->
        <div style='display:flex; align-items:center; justify-content:space-between; margin-top:15px; padding:10px; border:1px solid #555; border-radius:4px;'>
            <div>
                <strong>Clear Browsing Cache Upon Browser exit</strong>
                <div style='font-size:12px; color:#aaa;'>Automatically clear cache when you close the browser.</div>
            </div>
            <label class='toggle-container'>
                <input type='checkbox' id='clearCacheOnExitToggle' onchange='toggleClearCacheOnExit()'>
                <span class='toggle-slider'></span>
            </label>
        </div>
    </div>";
        }

        private const string CheckedLiteral = "checked";

        private static string BuildStandardProtectionSection(PrivacySettings ps)
        {
            string standardChecked = ps.ProtectionLevel == "Standard" ? CheckedLiteral : "";
            return $@"
        <div class='privacy-option'>
            <div class='privacy-option-title'>
                <input type='radio' id='standardOption' name='privacyLevel' value='Standard' {standardChecked} onchange='updatePrivacySettings()'>
                <label for='standardOption'><strong>Standard Protection</strong></label>
            </div>
            <div class='privacy-option-description'>Balanced protection for everyday browsing.</div>
            <ul class='privacy-feature-list'>
                <li>Blocks Social Media Trackers</li>
                <li>Blocks Cross-Site Cookies</li>
                <li>Blocks Tracking Content in Private Windows</li>
                <li>Blocks Cryptominers</li>
                <li>Blocks Fingerprinters</li>
                <li>Total Cookie Protection</li>
            </ul>
        </div>";
        }

        private static string BuildStrictProtectionSection(PrivacySettings ps)
        {
            string strictChecked = ps.ProtectionLevel == "Strict" ? CheckedLiteral : "";
            return $@"
        <div class='privacy-option'>
            <div class='privacy-option-title'>
                <input type='radio' id='strictOption' name='privacyLevel' value='Strict' {strictChecked} onchange='updatePrivacySettings()'>
                <label for='strictOption'><strong>Strict Protection</strong></label>
            </div>
            <div class='privacy-option-description'>Maximum protection. May break some sites.</div>
            <div class='strict-warning'><strong>Warning:</strong> May cause websites to not display correctly.</div>
            <ul class='privacy-feature-list'>
                <li>All Standard protections PLUS:</li>
                <li>Blocks Tracking Content in ALL windows</li>
                <li>Blocks Known & Suspected Fingerprinters</li>
            </ul>
        </div>";
        }

        private static string BuildCustomProtectionSection(PrivacySettings ps)
        {
            string customChecked = ps.ProtectionLevel == "Custom" ? CheckedLiteral : "";
            // The custom toggles are shown from IsCustom, while the radio button is checked from
            // ProtectionLevel.
            string customDisplay = ps.IsCustom ? "block" : "none";
            string customToggles = BuildCustomTogglesHtml(ps);
            return $@"
        <div class='privacy-option'>
            <div class='privacy-option-title'>
                <input type='radio' id='customOption' name='privacyLevel' value='Custom' {customChecked} onchange='updatePrivacySettings()'>
                <label for='customOption'><strong>Custom Protection</strong></label>
            </div>
            <div class='privacy-option-description'>Customize your privacy settings.</div>
            <div class='custom-toggles' id='customToggles' style='display:{customDisplay};'>
                {customToggles}
            </div>
        </div>";
        }

        private static string BuildCustomTogglesHtml(PrivacySettings ps)
        {
            var toggles = new[]
            {
        ("Enable Cookies", "customCookies", ps.CustomCookiesEnabled),
        ("Block Tracking Content", "customTracking", ps.CustomTrackingContentEnabled),
        ("Block Cryptominers", "customCrypto", ps.CustomCryptominersEnabled),
        ("Block Known Fingerprinters", "customKnownFinger", ps.CustomKnownFingerprintersEnabled),
        ("Block Suspected Fingerprinters", "customSuspectedFinger", ps.CustomSuspectedFingerprintersEnabled)
    };
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (var t in toggles)
            {
                string checkedAttr = t.Item3 ? CheckedLiteral : "";
                sb.AppendLine($@"
                <div class='toggle-item'>
                    <span class='toggle-label'>{t.Item1}</span>
                    <label class='custom-toggle'>
                        <input type='checkbox' id='{t.Item2}' {checkedAttr} onchange='updateCustomSetting()'>
                        <span class='custom-toggle-slider'></span>
                    </label>
                </div>");
            }
            return sb.ToString();
        }

        // ---------- Settings header images ----------
        private void LoadSettingsImages()
        {
            _settingsImageBase64 = null;
            _settingsDarkImageBase64 = null;
            try
            {
                string darkPath = Path.Combine(Application.StartupPath, "Untitled88.png");
                if (File.Exists(darkPath))
                {
                    _settingsDarkImageBase64 = Convert.ToBase64String(File.ReadAllBytes(darkPath));
                }
                string lightPath = Path.Combine(Application.StartupPath, "Untitled89.png");
                if (File.Exists(lightPath))
                {
                    _settingsImageBase64 = Convert.ToBase64String(File.ReadAllBytes(lightPath));
                }

                // Files next to the executable take priority. Embedded resources are searched only
                // when a file is missing, and fill only the missing slot.
                if (_settingsDarkImageBase64 == null || _settingsImageBase64 == null)
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    foreach (string resourceName in asm.GetManifestResourceNames())
                    {
                        if (_settingsDarkImageBase64 == null && resourceName.Contains("Untitled88"))
                        {
                            using (var stream = asm.GetManifestResourceStream(resourceName))
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                _settingsDarkImageBase64 = Convert.ToBase64String(ms.ToArray());
                            }
                            continue;
                        }
                        if (_settingsImageBase64 == null && resourceName.Contains("Untitled89"))
                        {
                            using (var stream = asm.GetManifestResourceStream(resourceName))
                            using (var ms = new MemoryStream())
                            {
                                stream.CopyTo(ms);
                                _settingsImageBase64 = Convert.ToBase64String(ms.ToArray());
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        // ---------- Toolbar, tab strip, content and status bar layout ----------
        private void InitializeCustomComponents()
        {
            bool isDark = _themeService.IsDarkMode;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                BackColor = isDark ? Color.FromArgb(32, 32, 32) : Color.FromArgb(240, 240, 240)
            };
            // Row heights are 38 px for the toolbar, 34 px for the tab strip, the remaining space
            // for content, and 24 px for the status bar.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));

            var toolbar = new ToolStrip
            {
                Dock = DockStyle.Fill,
                GripStyle = ToolStripGripStyle.Hidden,
                BackColor = isDark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(255, 255, 255),
                ForeColor = isDark ? Color.White : Color.FromArgb(30, 30, 30),
                Renderer = new FluentToolStripRenderer(isDark),
                Padding = new Padding(5, 2, 5, 2)
            };

            var newTabButton = CreateFluentButton("＋", NewTabTitle);
            newTabButton.Click += NewTabButton_Click;
            toolbar.Items.Add(newTabButton);

            _backButton = CreateFluentButton("←", "Back");
            _backButton.Click += BackButton_Click;
            toolbar.Items.Add(_backButton);

            _forwardButton = CreateFluentButton("→", "Forward");
            _forwardButton.Click += ForwardButton_Click;
            toolbar.Items.Add(_forwardButton);

            _refreshButton = CreateFluentButton("↻", "Refresh");
            _refreshButton.Click += RefreshButton_Click;
            toolbar.Items.Add(_refreshButton);

            var homeButton = CreateFluentButton("⌂", "Go to Home");
            homeButton.Click += HomeButton_Click;
            toolbar.Items.Add(homeButton);

            _bookmarkButton = CreateFluentButton("☆", "Bookmark this page");
            _bookmarkButton.Click += BookmarkButton_Click;
            toolbar.Items.Add(_bookmarkButton);

            addressBar = new ToolStripTextBox
            {
                AutoSize = false,
                Size = new Size(400, 30),
                BackColor = isDark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(220, 220, 220),
                ForeColor = isDark ? Color.White : Color.Black,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font(FontNameSegoeUI, 9f, FontStyle.Regular, GraphicsUnit.Point)
            };
            // Mono lays toolbar items out by the hosted control's preferred size, which is 0 wide
            // for a text box; a minimum size keeps the 400 px there too.
            addressBar.Control.MinimumSize = addressBar.Size;
            toolbar.Items.Add(addressBar);

            var goButton = CreateFluentButton("Go", "Navigate to URL");
            goButton.Click += GoButton_Click;
            toolbar.Items.Add(goButton);

            var settingsButton = CreateFluentButton("⚙", "Settings");
            settingsButton.Click += SettingsButton_Click;
            toolbar.Items.Add(settingsButton);

            var bookmarksManagerButton = CreateFluentButton("📑", "Manage Bookmarks");
            bookmarksManagerButton.Click += OpenBookmarksManager;
            toolbar.Items.Add(bookmarksManagerButton);

            var supportButton = CreateFluentButton("❓", "Support");
            supportButton.Click += SupportButton_Click;
            toolbar.Items.Add(supportButton);

            _downloadButton = CreateFluentButton("📥", "Download Manager");
            _downloadButton.Click += (s, e) => ShowDownloadManager();
            toolbar.Items.Add(_downloadButton);

            var aboutButton = CreateFluentButton("About", "About Project Veldevex");
            aboutButton.Alignment = ToolStripItemAlignment.Right;
            aboutButton.Click += AboutButton_Click;
            toolbar.Items.Add(aboutButton);

            _updateButton = new ToolStripButton
            {
                Text = "⬇ Update",
                ToolTipText = "An update is available",
                ForeColor = Color.FromArgb(0, 150, 0),
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = new Font(FontNameSegoeUI, 9f, FontStyle.Bold),
                Margin = new Padding(5, 2, 5, 2),
                Visible = false,
                Alignment = ToolStripItemAlignment.Right
            };
            _updateButton.Click += UpdateButton_Click;
            toolbar.Items.Add(_updateButton);

            _toolbar = toolbar;

            var statusStrip = new StatusStrip
            {
                Dock = DockStyle.Fill,
                BackColor = isDark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(255, 255, 255),
                ForeColor = isDark ? Color.White : Color.FromArgb(30, 30, 30),
                Renderer = new FluentStatusStripRenderer(isDark),
                Padding = new Padding(5, 0, 5, 0)
            };

            progressBar = new ToolStripProgressBar
            {
                Style = ProgressBarStyle.Continuous,
                Visible = false,
                ForeColor = Color.FromArgb(0, 120, 215)
            };
            statusStrip.Items.Add(progressBar);

            statusLabel = new ToolStripStatusLabel
            {
                Text = StatusReady,
                ForeColor = isDark ? Color.White : Color.FromArgb(30, 30, 30),
                Font = new Font(FontNameSegoeUI, 9f, FontStyle.Regular, GraphicsUnit.Point)
            };
            statusStrip.Items.Add(statusLabel);

            _updateProgressBar = new ToolStripProgressBar
            {
                Style = ProgressBarStyle.Continuous,
                Visible = false,
                ForeColor = Color.FromArgb(0, 120, 215),
                Width = 150
            };
            statusStrip.Items.Add(_updateProgressBar);

            _updateStatusLabel = new ToolStripStatusLabel
            {
                Text = "",
                ForeColor = isDark ? Color.White : Color.FromArgb(30, 30, 30),
                Font = new Font(FontNameSegoeUI, 9f, FontStyle.Regular),
                Visible = false
            };
            statusStrip.Items.Add(_updateStatusLabel);

            _statusBar = statusStrip;

            _contentPanel.Dock = DockStyle.Fill;
            _contentPanel.Margin = Padding.Empty;
            _contentPanel.Padding = Padding.Empty;

            layout.Controls.Add(_toolbar, 0, 0);
            layout.Controls.Add(_tabStrip, 0, 1);
            layout.Controls.Add(_contentPanel, 0, 2);
            layout.Controls.Add(_statusBar, 0, 3);

            _toolbar.Dock = DockStyle.Fill;
            _tabStrip.Dock = DockStyle.Fill;
            _contentPanel.Dock = DockStyle.Fill;
            _statusBar.Dock = DockStyle.Fill;

            this.SuspendLayout();
            this.Controls.Add(layout);
            this.ResumeLayout(true);
            this.PerformLayout();

            UpdateToolbarTheme();
        }

        private void UpdateToolbarTheme()
        {
            bool isDark = _themeService.IsDarkMode;
            Color foreColor = isDark ? Color.White : Color.Black;
            foreach (ToolStripItem item in _toolbar.Items)
            {
                // The update button keeps its own green colour in every theme.
                if (item is ToolStripButton button && button != _updateButton)
                {
                    button.ForeColor = foreColor;
                }
            }
            if (_bookmarkButton != null)
            {
                _bookmarkButton.ForeColor = foreColor;
            }
            if (addressBar != null)
            {
                addressBar.BackColor = isDark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(220, 220, 220);
                addressBar.ForeColor = isDark ? Color.White : Color.Black;
            }
        }

        private static ToolStripButton CreateFluentButton(string text, string tooltip)
        {
            return new ToolStripButton
            {
                Text = text,
                ToolTipText = tooltip,
                ForeColor = Color.White,
                DisplayStyle = ToolStripItemDisplayStyle.Text,
                Font = new Font(FontNameSegoeUI, 9f, FontStyle.Regular, GraphicsUnit.Point),
                Margin = new Padding(5, 2, 5, 2)
            };
        }

        private void UpdateNavButtons()
        {
            _backButton.Enabled = CanGoBack;
            _forwardButton.Enabled = CanGoForward;
        }

        private void AutoUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (!_updateService.UpdateAvailable)
            {
                _updateService.CheckForUpdateAsync();
            }
        }

        public async Task RestartDownloadAsync(DownloadItem d)
        {
            try
            {
                if (string.IsNullOrEmpty(d.Url))
                {
                    Invoke(new Action(() =>
                        MessageBox.Show("Cannot restart download: URL is empty", ErrorDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error)));
                    return;
                }

                // Uses the current tab, or opens one at the download URL if there is none. The
                // script needs a loaded document to attach the link to.
                var tab = _tabManager.CurrentTab ?? _tabManager.CreateNewTab(NewTabTitle, d.Url, false);
                if (tab.WebView?.CoreWebView2 == null)
                {
                    await tab.WebView.EnsureCoreWebView2Async(_webViewEnvironment);
                }

                var restarted = new DownloadItem
                {
                    Id = Guid.NewGuid().ToString(),
                    FileName = d.FileName,
                    FilePath = d.FilePath,
                    TotalBytes = d.TotalBytes,
                    ReceivedBytes = 0L,
                    Status = "Starting",
                    StartTime = DateTime.Now,
                    Url = d.Url,
                    ContentType = d.ContentType
                };
                // The old entry is replaced by a new one with a fresh Id, zero bytes received, and
                // the same URL and path.
                _downloadService.RemoveDownload(d.Id);
                _downloadService.AddDownload(restarted);

                // The URL and file name are serialized as JSON string literals so that quotes or
                // backslashes in them cannot break out of the script.
                string urlLiteral = JsonConvert.SerializeObject(d.Url);
                string fileNameLiteral = JsonConvert.SerializeObject(Path.GetFileName(d.FilePath));
                // Clicking a hidden anchor with a download attribute starts the download through
                // WebView2. The anchor is removed after 100 ms.
                string script = "var a=document.createElement('a');a.href=" + urlLiteral + ";a.download=" + fileNameLiteral + ";a.style.display='none';document.body.appendChild(a);a.click();setTimeout(function(){document.body.removeChild(a);},100);";
                await tab.WebView.CoreWebView2.ExecuteScriptAsync(script).ConfigureAwait(false);

                Invoke(new Action(() => statusLabel.Text = "Restarted download: " + d.FileName));
            }
            catch (Exception ex)
            {
                Invoke(new Action(() =>
                    MessageBox.Show("Restart error: " + ex.Message, ErrorDialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Error)));
            }
        }

        private void MainForm_Resize(object sender, EventArgs e)
        {
            _tabManager?.RefreshWebViewSizes();
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // A 200 ms delayed layout pass after Shown lets the tab strip and WebViews settle at
            // their final size. The continuation runs off the UI thread, so it invokes back.
            Task.Delay(200).ContinueWith(_ =>
            {
                if (InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        _tabStrip?.UpdateLayout();
                        _contentPanel?.PerformLayout();
                        _tabManager?.RefreshWebViewSizes();
                    }));
                    return;
                }
                _tabStrip?.UpdateLayout();
                _contentPanel?.PerformLayout();
                _tabManager?.RefreshWebViewSizes();
            });
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The settings tab is not counted, so the browser plus the settings page alone does
            // not trigger the confirmation. Before initialization there are no tabs yet.
            int openTabCount = _tabManager?.Tabs.Count(t => !t.IsSettingsTab) ?? 0;
            if (AppSettings.AskBeforeClosingMultipleTabs && openTabCount > 1)
            {
                using (var confirmForm = new CloseConfirmationForm(openTabCount, AppSettings.AskBeforeClosingMultipleTabs, AppSettings.OpenPreviousTabs, _themeService.IsDarkMode))
                {
                    if (confirmForm.ShowDialog(this) != DialogResult.OK)
                    {
                        e.Cancel = true;
                        return;
                    }
                    // Choices from the confirmation dialog are saved before the session logic
                    // below reads OpenPreviousTabs.
                    AppSettings.AskBeforeClosingMultipleTabs = confirmForm.AskBeforeClosing;
                    AppSettings.OpenPreviousTabs = confirmForm.OpenPreviousTabs;
                    AppSettings.SaveSettings();
                    if (_settingsTab != null && _tabManager.Tabs.Contains(_settingsTab))
                    {
                        SendCloseSettingsToSettingsTab();
                    }
                }
            }

            // SessionManager leaves the settings tab out, so the active index counts the other tabs
            // only. InitializeAsync restores every saved tab by its title and URL; closed before it
            // ran, the saved session is kept as it is.
            if (AppSettings.OpenPreviousTabs && _tabManager != null)
            {
                var tabs = _tabManager.Tabs.ToList();
                // IndexOf returns -1 when there is no current tab, and InitializeAsync then skips
                // selecting an active tab.
                int activeIndex = tabs.Where(t => !t.IsSettingsTab).ToList().IndexOf(_tabManager.CurrentTab);
                SessionManager.SaveSession(tabs, activeIndex);
            }
            else if (!AppSettings.OpenPreviousTabs)
            {
                SessionManager.ClearSession();
            }

            _downloadService.StopAllDownloads();
            _suggestionsForm?.Dispose();
            _faviconHandler?.Dispose();
            _updateService?.Dispose();
            GlobalKeyboardHook.Instance.Dispose();
            _bookmarkService?.Save();

            if (AppSettings.ClearCacheOnExit)
            {
                try
                {
                    // The engine finishes the clear through the message loop, so messages are
                    // pumped until it is done, before the tab manager is disposed below.
                    var clear = ClearBrowserCacheAsync();
                    while (!clear.IsCompleted) Application.DoEvents();
                }
                catch { }
            }

            // Runs after shutdown work has started but before the tab manager is disposed.
            AppSettings.MarkCleanExit();

            // Handlers are removed before the manager is disposed, so tab teardown does not raise
            // events back into a closing form.
            if (_tabManager != null)
            {
                _tabManager.TabRemoved -= OnSettingsTabRemoved;
                _tabManager.ActiveTabChanged -= OnActiveTabChanged;
                _tabManager.NavigationStarting -= OnTabNavigationStarting;
                _tabManager.NavigationCompleted -= OnTabNavigationCompleted;
                _tabManager.SourceChanged -= OnTabSourceChanged;
                _tabManager.DownloadStarting -= OnDownloadStarting;
                _tabManager.Dispose();
            }

            if (_settingsTab?.WebView?.CoreWebView2 != null)
            {
                _settingsTab.WebView.CoreWebView2.WebMessageReceived -= OnSettingsWebMessageReceived;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Each data-value must match a name in SearchEngines, or SET_SEARCH_ENGINE is ignored on
        /// the C# side.
        /// </summary>
        private static readonly string BrowserSectionHtml = @"
    <div class='settings-section'>
        <div class='settings-section-title'>Browser Settings</div>
        <div style='margin-bottom:20px;'>
            <label style='display:block; margin-bottom:8px; font-weight:500;'>Default Search Engine</label>
            <div class='custom-dropdown' id='searchEngineDropdown'>
                <div class='dropdown-selected' id='dropdownSelected' onclick='toggleDropdown()'>
                    <img class='engine-favicon' id='selectedFavicon' src='' alt=''>
                    <span id='selectedText'>Bing</span>
                    <span class='dropdown-arrow'>▼</span>
                </div>
                <div class='dropdown-options' id='dropdownOptions'>
                    <div class='dropdown-option' data-value='Bing' onclick='selectEngine(this)'>
                        <img class='engine-favicon' src='https://www.bing.com/favicon.ico' alt='Bing'>
                        <span>Bing</span>
                    </div>
                    <div class='dropdown-option' data-value='DuckDuckGo' onclick='selectEngine(this)'>
                        <img class='engine-favicon' src='https://icons.duckduckgo.com/ip3/duckduckgo.com.ico' alt='DuckDuckGo'>
                        <span>DuckDuckGo</span>
                    </div>
                    <div class='dropdown-option' data-value='Ecosia' onclick='selectEngine(this)'>
                        <img class='engine-favicon' src='https://cdn-static.ecosia.org/static/icons/favicon.ico' alt='Ecosia'>
                        <span>Ecosia</span>
                    </div>
                    <div class='dropdown-option' data-value='Google' onclick='selectEngine(this)'>
                        <img class='engine-favicon' src='https://www.google.com/favicon.ico' alt='Google'>
                        <span>Google</span>
                    </div>
                    <div class='dropdown-option' data-value='Mojeek' onclick='selectEngine(this)'>
                        <img class='engine-favicon' src='https://www.mojeek.com/favicon.ico' alt='Mojeek'>
                        <span>Mojeek</span>
                    </div>
                    <div class='dropdown-option' data-value='Qwant' onclick='selectEngine(this)'>
                        <img class='engine-favicon' src='https://www.qwant.com/favicon.ico' alt='Qwant'>
                        <span>Qwant</span>
                    </div>
                    <div class='dropdown-option' data-value='1.org' onclick='selectEngine(this)'>
                        <img class='engine-favicon' src='https://1.org/favicon.ico' alt='1.org'>
                        <span>1.org</span>
                    </div>
                </div>
            </div>
            <div style='margin-top:12px; font-size:12px; color:#aaa;'>Your home page and address bar searches will use the selected engine.</div>
        </div>
        <div style='display:flex; gap:10px; flex-wrap:wrap; align-items:center;'>
            <button class='settings-button' onclick='openDownloadManager()'>Download Manager</button>
            <button class='settings-button' onclick='openBookmarkManager()'>Bookmark Manager</button>
            <button class='settings-button' onclick='checkForUpdate()' id='checkUpdateBtn'>Check for Update</button>
            <span id='updateSpinner' style='display:none; width:20px; height:20px; border:3px solid #ccc; border-top-color: #00bcd4; border-radius:50%; animation:spin 1s linear infinite;'></span>
            <span id='updateCheckmark' style='display:none; color:#90ee90; font-weight:bold;'>✓ Update Found !</span>
            <span id='updateLatest' style='display:none; color:#00aa00; font-weight:bold;'>✓ You're already on the latest update !</span>
        </div>

        <!-- ========== GPU Rendering Toggle ========== -->
        <div style='margin-top:20px; padding-top:15px; border-top:1px solid #444;'>
            <div style='display:flex; align-items:center; justify-content:space-between; padding:10px; border:1px solid #555; border-radius:4px; margin-bottom:10px;'>
                <div>
                    <strong>GPU Rendering</strong>
                    <div style='font-size:12px; color:#aaa;'>Use GPU acceleration for rendering. Toggle off to use CPU/software rendering.</div>
                    <div id='gpuStatusLabel' style='font-size:12px; margin-top:4px;'></div>
                    <!-- Restart notice – hidden initially, shown only when toggled, auto-hides after 5s -->
                    <div id='gpuRestartNotice' style='color:red; font-size:12px; margin-top:6px; font-weight:bold; display:none;'>
                        ⚠️ Restart the browser for this change to take effect.
                    </div>
                </div>
                <label class='toggle-container'>
                    <input type='checkbox' id='gpuRenderingToggle' onchange='toggleGpuRendering()'>
                    <span class='toggle-slider'></span>
                </label>
            </div>
        </div>
        <!-- ========== END GPU RENDERING ========== -->

        <!-- ========== Close Behavior Toggles ========== -->
        <div style='margin-top:20px; padding-top:15px; border-top:1px solid #444;'>
            <div style='display:flex; align-items:center; justify-content:space-between; padding:10px; border:1px solid #555; border-radius:4px; margin-bottom:10px;'>
                <div>
                    <strong>Ask before closing multiple tabs</strong>
                    <div style='font-size:12px; color:#aaa;'>Show a confirmation dialog when closing the browser with multiple tabs open.</div>
                </div>
                <label class='toggle-container'>
                    <input type='checkbox' id='askBeforeClosingToggle' onchange='toggleAskBeforeClosing()'>
                    <span class='toggle-slider'></span>
                </label>
            </div>
            <div style='display:flex; align-items:center; justify-content:space-between; padding:10px; border:1px solid #555; border-radius:4px;'>
                <div>
                    <strong>Open Previous Tabs</strong>
                    <div style='font-size:12px; color:#aaa;'>Restore your tabs from the previous session when the browser starts.</div>
                </div>
                <label class='toggle-container'>
                    <input type='checkbox' id='openPreviousTabsToggle' onchange='toggleOpenPreviousTabs()'>
                    <span class='toggle-slider'></span>
                </label>
            </div>
        </div>
        <!-- ========== END NEW ========== -->
    </div>";

        /// <summary>
        /// The list is filled by updateHotkeys after the page asks for it with GET_HOTKEYS.
        /// </summary>
        private static readonly string HotkeysSectionHtml = @"
    <div class='settings-section'>
        <div class='settings-section-title'>Keyboard Shortcuts</div>
        <div style='margin-bottom:12px; color:#aaa; font-size:13px;'>Click a box to set a hotkey. Click the trash icon to remove it.</div>
        <div id='hotkeyList'>
            <!-- Populated by JavaScript -->
        </div>
    </div>";
        /// <summary>
        /// This script and the C# handlers share the message protocol. Each prefix or JSON type
        /// posted from one side must match a branch on the other.
        /// </summary>
        private static readonly string SettingsScript = @"
<script>
// Variable for hiding the GPU restart notice after a delay
var _gpuNoticeTimeout;

function applyTheme(dark) {
    var body = document.body;
    if (dark) {
        body.classList.remove('light-mode');
        body.classList.add('dark-mode');
        document.getElementById('darkModeToggle').checked = true;
    } else {
        body.classList.remove('dark-mode');
        body.classList.add('light-mode');
        document.getElementById('darkModeToggle').checked = false;
    }
}

function loadCurrentSearchEngine() {
    window.chrome.webview.postMessage('GET_SEARCH_ENGINE');
}

function toggleDropdown() {
    var options = document.getElementById('dropdownOptions');
    options.classList.toggle('show');
}

function selectEngine(element) {
    var value = element.getAttribute('data-value');
    var favicon = element.querySelector('img').src;
    var text = element.querySelector('span').textContent;
    
    document.getElementById('selectedText').textContent = text;
    document.getElementById('selectedFavicon').src = favicon;
    document.getElementById('dropdownOptions').classList.remove('show');
    window.chrome.webview.postMessage('SET_SEARCH_ENGINE:' + value);
    var selected = document.getElementById('dropdownSelected');
    selected.style.backgroundColor = '#4caf50';
    setTimeout(function() { selected.style.backgroundColor = ''; }, 300);
}

document.addEventListener('click', function(e) {
    var dropdown = document.getElementById('searchEngineDropdown');
    if (!dropdown.contains(e.target)) {
        document.getElementById('dropdownOptions').classList.remove('show');
    }
});

window.addEventListener('DOMContentLoaded', function() {
    loadCurrentSearchEngine();
    window.chrome.webview.postMessage('GET_HOTKEYS');
    window.chrome.webview.postMessage('GET_CACHE_SETTINGS');
    window.chrome.webview.postMessage('GET_CLOSE_SETTINGS');
    window.chrome.webview.postMessage('GET_GPU_SETTINGS'); // NEW
});

window.chrome.webview.addEventListener('message', function(event) {
    var data = event.data;
    if (typeof data === 'string') {
        if (data.startsWith('CURRENT_ENGINE:')) {
            var engine = data.split(':')[1];
            var options = document.querySelectorAll('.dropdown-option');
            options.forEach(function(opt) {
                if (opt.getAttribute('data-value') === engine) {
                    document.getElementById('selectedText').textContent = opt.querySelector('span').textContent;
                    document.getElementById('selectedFavicon').src = opt.querySelector('img').src;
                }
            });
            return;
        }
        if (data.startsWith('HOTKEYS_UPDATE:')) {
            var json = data.substring('HOTKEYS_UPDATE:'.length);
            var map = JSON.parse(json);
            updateHotkeys(map);
            return;
        }
        if (data.startsWith('HOTKEY_UPDATED:')) {
            var json = data.substring('HOTKEY_UPDATED:'.length);
            var obj = JSON.parse(json);
            updateSingleHotkey(obj.action, obj.modifier, obj.key);
            return;
        }
        if (data.startsWith('CACHE_SETTINGS:')) {
            var val = data.split(':')[1] === 'true';
            setCacheOnExitToggle(val);
            return;
        }
        if (data.startsWith('CLEAR_CACHE_RESULT:')) {
            var result = data.split(':')[1];
            var spinner = document.getElementById('clearCacheSpinner');
            var btn = document.getElementById('clearCacheBtn');
            var checkmark = document.getElementById('clearCacheCheckmark');
            var error = document.getElementById('clearCacheError');
            spinner.style.display = 'none';
            btn.disabled = false;
            if (result === 'success') {
                checkmark.style.display = 'inline-block';
                setTimeout(function() { checkmark.style.display = 'none'; }, 3000);
            } else {
                error.style.display = 'inline-block';
                setTimeout(function() { error.style.display = 'none'; }, 3000);
            }
            return;
        }
        if (data.startsWith('CLOSE_SETTINGS:')) {
            var parts = data.split(':')[1].split(',');
            var ask = parts[0] === 'true';
            var open = parts[1] === 'true';
            updateCloseSettings(ask, open);
            return;
        }
        // NEW: GPU status update
        if (data.startsWith('GPU_STATUS:')) {
            var val = data.split(':')[1] === 'on';
            document.getElementById('gpuRenderingToggle').checked = val;
            updateGpuStatus(val);
            return;
        }
        try {
            var msg = JSON.parse(data);
            if (msg.type === 'updateCheckResult') {
                var btn = document.getElementById('checkUpdateBtn');
                var spinner = document.getElementById('updateSpinner');
                var checkmark = document.getElementById('updateCheckmark');
                var latest = document.getElementById('updateLatest');
                spinner.style.display = 'none';
                btn.disabled = false;
                if (msg.found) {
                    checkmark.style.display = 'inline-block';
                    setTimeout(function() { checkmark.style.display = 'none'; }, 3000);
                } else {
                    latest.innerHTML = '✓ You\'re already on the latest update ! (version ' + msg.currentVersion + ')';
                    latest.style.display = 'inline-block';
                    setTimeout(function() { latest.style.display = 'none'; }, 3000);
                }
                return;
            } else if (msg.type === 'updateTheme') {
                applyTheme(msg.dark);
                return;
            } else if (msg.type === 'updatePrivacy') {
                updatePrivacyUI(msg);
                return;
            }
        } catch (e) {
            // Not JSON, ignore
        }
    }
    if (typeof data === 'string' && data.startsWith('SET_THEME:')) {
        var dark = data.split(':')[1] === 'dark';
        applyTheme(dark);
    }
});

function updatePrivacyUI(settings) {
    var std = document.getElementById('standardOption');
    var str = document.getElementById('strictOption');
    var cus = document.getElementById('customOption');
    std.checked = (settings.protectionLevel === 'Standard');
    str.checked = (settings.protectionLevel === 'Strict');
    cus.checked = (settings.protectionLevel === 'Custom');

    var toggles = document.getElementById('customToggles');
    if (toggles) {
        toggles.style.display = settings.isCustom ? 'block' : 'none';
    }

    document.getElementById('customCookies').checked = settings.customCookiesEnabled;
    document.getElementById('customTracking').checked = settings.customTrackingContentEnabled;
    document.getElementById('customCrypto').checked = settings.customCryptominersEnabled;
    document.getElementById('customKnownFinger').checked = settings.customKnownFingerprintersEnabled;
    document.getElementById('customSuspectedFinger').checked = settings.customSuspectedFingerprintersEnabled;
}

function openDownloadManager() {
    window.chrome.webview.postMessage('OPEN_DOWNLOAD_MANAGER');
}

function openBookmarkManager() {
    window.chrome.webview.postMessage('OPEN_BOOKMARK_MANAGER');
}

function checkForUpdate() {
    var btn = document.getElementById('checkUpdateBtn');
    var spinner = document.getElementById('updateSpinner');
    var checkmark = document.getElementById('updateCheckmark');
    var latest = document.getElementById('updateLatest');
    btn.disabled = true;
    spinner.style.display = 'inline-block';
    checkmark.style.display = 'none';
    latest.style.display = 'none';
    window.chrome.webview.postMessage('CHECK_FOR_UPDATE');
}

function toggleDarkMode() {
    var t = document.getElementById('darkModeToggle');
    window.chrome.webview.postMessage('DARK_MODE_TOGGLE:' + t.checked);
    var warn = document.getElementById('darkModeRefreshWarning');
    if (warn) warn.style.display = 'block';
}

function refreshAllTabs() {
    var darkWarn = document.getElementById('darkModeRefreshWarning');
    if (darkWarn) darkWarn.style.display = 'none';
    var privWarn = document.getElementById('refreshWarning');
    if (privWarn) privWarn.style.display = 'none';
    window.chrome.webview.postMessage('REFRESH_ALL_TABS');
}

function updatePrivacySettings() {
    var std = document.getElementById('standardOption');
    var str = document.getElementById('strictOption');
    var cus = document.getElementById('customOption');
    var toggles = document.getElementById('customToggles');
    toggles.style.display = cus.checked ? 'block' : 'none';

    var sel = '';
    if(std.checked) sel = 'Standard';
    if(str.checked) sel = 'Strict';
    if(cus.checked) sel = 'Custom';

    var ck = document.getElementById('customCookies').checked;
    var tk = document.getElementById('customTracking').checked;
    var cr = document.getElementById('customCrypto').checked;
    var kf = document.getElementById('customKnownFinger').checked;
    var sf = document.getElementById('customSuspectedFinger').checked;

    window.chrome.webview.postMessage('PRIVACY_SETTINGS:' + JSON.stringify({
        protectionLevel: sel,
        customCookiesEnabled: ck,
        customTrackingContentEnabled: tk,
        customCryptominersEnabled: cr,
        customKnownFingerprintersEnabled: kf,
        customSuspectedFingerprintersEnabled: sf
    }));

    var warn = document.getElementById('refreshWarning');
    if (warn) warn.style.display = 'block';
}

function updateCustomSetting() {
    if(!document.getElementById('customOption').checked) return;
    
    var ck = document.getElementById('customCookies').checked;
    var tk = document.getElementById('customTracking').checked;
    var cr = document.getElementById('customCrypto').checked;
    var kf = document.getElementById('customKnownFinger').checked;
    var sf = document.getElementById('customSuspectedFinger').checked;

    window.chrome.webview.postMessage('PRIVACY_SETTINGS:' + JSON.stringify({
        protectionLevel: 'Custom',
        customCookiesEnabled: ck,
        customTrackingContentEnabled: tk,
        customCryptominersEnabled: cr,
        customKnownFingerprintersEnabled: kf,
        customSuspectedFingerprintersEnabled: sf
    }));
}

// ---------- Hotkey functions ----------
function updateHotkeys(hotkeyMap) {
    var container = document.getElementById('hotkeyList');
    if (!container) return;
    var html = '';
    var actions = {
    'NewTab': 'Add a new tab',
    'Back': 'Back',
    'Forward': 'Forward',
    'Refresh': 'Refresh page',
    'Bookmark': 'Bookmark page',
    'Settings': 'Open Settings',
    'BookmarkManager': 'Open Bookmark Manager',
    'Home': 'Go to Home',
    'Support': 'Open Support',
    'DownloadManager': 'Open Download Manager',
    'About': 'About Project Veldevex'
};
    for (var action in actions) {
        if (!actions.hasOwnProperty(action)) continue;
        var fullKey = hotkeyMap[action] || 'None';
        var modifier = 'None';
        var key = 'None';
        if (fullKey !== 'None') {
            var parts = fullKey.split(',');
            if (parts.length === 2) {
                modifier = parts[0].trim();
                key = parts[1].trim();
            } else {
                modifier = fullKey;
                key = '';
            }
        }
        html += '<div class=""hotkey-item"">' +
                '<span class=""hotkey-label"">' + actions[action] + '</span>' +
                '<div class=""hotkey-buttons"">' +
                '<button class=""hotkey-box modifier-box"" data-action=""' + action + '"" data-part=""modifier"" onclick=""captureHotkey(this)"">' + modifier + '</button>' +
                '<span class=""hotkey-plus"">+</span>' +
                '<button class=""hotkey-box key-box"" data-action=""' + action + '"" data-part=""key"" onclick=""captureHotkey(this)"">' + key + '</button>' +
                '<button class=""hotkey-trash"" data-action=""' + action + '"" onclick=""clearHotkey(this)"" title=""Remove hotkey"">🗑</button>' +
                '</div>' +
                '</div>';
    }
    container.innerHTML = html;
}

function updateSingleHotkey(action, modifier, key) {
    var items = document.querySelectorAll('.hotkey-item');
    for (var i = 0; i < items.length; i++) {
        var item = items[i];
        var label = item.querySelector('.hotkey-label');
        if (label.textContent.trim() === getActionLabel(action)) {
            var boxes = item.querySelectorAll('.hotkey-box');
            if (boxes.length >= 2) {
                boxes[0].textContent = modifier;
                boxes[1].textContent = key;
            }
            break;
        }
    }
}

function getActionLabel(action) {
    var map = {
        'NewTab': 'Add a new tab',
        'Back': 'Back',
        'Forward': 'Forward',
        'Refresh': 'Refresh page',
        'Bookmark': 'Bookmark page',
        'Settings': 'Open Settings',
        'BookmarkManager': 'Open Bookmark Manager',
        'Home': 'Go to Home',
        'Support': 'Open Support',
        'DownloadManager': 'Open Download Manager',
        'About': 'About Project Veldevex'
    };
    return map[action] || action;
}

function captureHotkey(button) {
    var action = button.getAttribute('data-action');
    var part = button.getAttribute('data-part');
    window.chrome.webview.postMessage('CAPTURE_HOTKEY:' + action + '|' + part);
}

function clearHotkey(button) {
    var action = button.getAttribute('data-action');
    window.chrome.webview.postMessage('CLEAR_HOTKEY:' + action);
}

// ---------- Cache functions ----------
function clearBrowserCache() {
    var btn = document.getElementById('clearCacheBtn');
    var spinner = document.getElementById('clearCacheSpinner');
    var checkmark = document.getElementById('clearCacheCheckmark');
    var error = document.getElementById('clearCacheError');
    btn.disabled = true;
    spinner.style.display = 'inline-block';
    checkmark.style.display = 'none';
    error.style.display = 'none';
    window.chrome.webview.postMessage('CLEAR_BROWSER_CACHE');
}

function toggleClearCacheOnExit() {
    var checked = document.getElementById('clearCacheOnExitToggle').checked;
    window.chrome.webview.postMessage('TOGGLE_CLEAR_CACHE_ON_EXIT:' + checked);
}

function setCacheOnExitToggle(checked) {
    document.getElementById('clearCacheOnExitToggle').checked = checked;
}

// ---------- Close Behavior functions ----------
function loadCloseSettings() {
    window.chrome.webview.postMessage('GET_CLOSE_SETTINGS');
}

function toggleAskBeforeClosing() {
    var checked = document.getElementById('askBeforeClosingToggle').checked;
    window.chrome.webview.postMessage('TOGGLE_ASK_BEFORE_CLOSING:' + checked);
}

function toggleOpenPreviousTabs() {
    var checked = document.getElementById('openPreviousTabsToggle').checked;
    window.chrome.webview.postMessage('TOGGLE_OPEN_PREVIOUS_TABS:' + checked);
}

function updateCloseSettings(askBeforeClosing, openPreviousTabs) {
    document.getElementById('askBeforeClosingToggle').checked = askBeforeClosing;
    document.getElementById('openPreviousTabsToggle').checked = openPreviousTabs;
}

// ---------- GPU functions (with dynamic restart notice) ----------
function toggleGpuRendering() {
    var checked = document.getElementById('gpuRenderingToggle').checked;
    window.chrome.webview.postMessage('TOGGLE_GPU_RENDERING:' + checked);
    
    // Show the restart notice
    var notice = document.getElementById('gpuRestartNotice');
    notice.style.display = 'block';
    
    // Clear any previous timeout
    clearTimeout(_gpuNoticeTimeout);
    // Auto-hide after 5 seconds
    _gpuNoticeTimeout = setTimeout(function() {
        notice.style.display = 'none';
    }, 5000);
}

function updateGpuStatus(useGpu) {
    var label = document.getElementById('gpuStatusLabel');
    if (useGpu) {
        label.textContent = 'Project Veldevex is currently using GPU Rendering';
        label.style.color = 'red';
    } else {
        label.textContent = 'Project Veldevex is currently using CPU Rendering';
        label.style.color = 'green';
    }
}
</script>";

        /// <summary>
        /// The dark and light rules key off the body class, which applyTheme switches on each
        /// updateTheme message.
        /// </summary>
        private static readonly string SettingsStyle = @"
        body {
            font-family:'Segoe UI',sans-serif;
            margin:0;
            padding:20px;
            transition: background-color 0.2s, color 0.2s;
        }
        body.dark-mode {
            background:#202020;
            color:#fff;
        }
        body.light-mode {
            background:#f0f0f0;
            color:#000;
        }
        .settings-header {
            font-size:24px;
            font-weight:600;
            margin-bottom:20px;
            padding-bottom:10px;
            border-bottom:1px solid;
        }
        .dark-mode .settings-header { border-bottom-color:#444; }
        .light-mode .settings-header { border-bottom-color:#ccc; }

        .settings-section {
            margin-bottom:30px;
            padding:15px;
            border-radius:8px;
            box-shadow:0 2px 8px rgba(0,0,0,0.1);
            transition: background 0.2s;
        }
        .dark-mode .settings-section {
            background:#2a2a2a;
            box-shadow:0 2px 8px rgba(0,0,0,0.3);
        }
        .light-mode .settings-section {
            background:#fff;
            box-shadow:0 2px 8px rgba(0,0,0,0.1);
        }

        .settings-section-title {
            font-size:18px;
            font-weight:500;
            margin-bottom:15px;
            color:#0078d7;
        }

        .settings-button {
            background:#0078d7;
            color:white;
            border:none;
            padding:10px 20px;
            border-radius:4px;
            cursor:pointer;
            font-size:14px;
            transition: background-color 0.2s ease;
        }
        .settings-button:hover { background:#005a9e; }
        .settings-button:disabled {
            opacity:0.6;
            cursor:not-allowed;
        }

        @keyframes spin {
            0% { transform: rotate(0deg); }
            100% { transform: rotate(360deg); }
        }

        .toggle-container {
            position:relative;
            display:inline-block;
            width:60px;
            height:30px;
            margin-left:10px;
        }
        .toggle-container input { opacity:0; width:0; height:0; }
        .toggle-slider {
            position:absolute;
            cursor:pointer;
            top:0; left:0; right:0; bottom:0;
            background:#ccc;
            transition:.4s;
            border-radius:34px;
            display:flex;
            align-items:center;
            padding:3px;
        }
        .toggle-slider:before {
            position:absolute;
            content:'';
            height:24px;
            width:24px;
            left:3px;
            bottom:3px;
            background:white;
            transition:.4s;
            border-radius:50%;
            box-shadow:0 2px 4px rgba(0,0,0,0.2);
        }
        input:checked + .toggle-slider { background:#0078d7; }
        input:checked + .toggle-slider:before { transform:translateX(30px); }
        .toggle-slider:after {
            content:'OFF';
            color:white;
            font-size:10px;
            font-weight:bold;
            position:absolute;
            right:8px;
        }
        input:checked + .toggle-slider:after { content:'ON'; left:8px; right:auto; }

        .privacy-option {
            margin-bottom:15px;
            padding:15px;
            border-left:4px solid #0078d7;
            border-radius:4px;
            transition: background 0.2s;
        }
        .dark-mode .privacy-option { background:#333; }
        .light-mode .privacy-option { background:#f8f8f8; }

        .privacy-option-title {
            display:flex;
            align-items:center;
            margin-bottom:10px;
            font-weight:500;
        }
        .privacy-option-description {
            font-size:14px;
            margin-left:24px;
        }
        .dark-mode .privacy-option-description { color:#aaa; }
        .light-mode .privacy-option-description { color:#666; }

        .privacy-feature-list {
            margin-left:24px;
            font-size:13px;
        }
        .dark-mode .privacy-feature-list { color:#bbb; }
        .light-mode .privacy-feature-list { color:#555; }

        .strict-warning {
            border-radius:4px;
            padding:10px;
            margin:10px 0;
        }
        .dark-mode .strict-warning {
            background:#332222;
            color:#ff6b6b;
            border:1px solid #664444;
        }
        .light-mode .strict-warning {
            background:#f8d7da;
            color:#721c24;
            border:1px solid #f5c6cb;
        }

        .refresh-warning {
            border-radius:4px;
            padding:10px;
            margin-bottom:15px;
            display:none;
        }
        .dark-mode .refresh-warning {
            background:#333;
            color:#ffcc00;
            border:1px solid #666;
        }
        .light-mode .refresh-warning {
            background:#fff3cd;
            color:#856404;
            border:1px solid #ffeaa7;
        }

        .custom-toggles {
            margin-top:15px;
            padding:15px;
            border-radius:4px;
            transition: background 0.2s;
        }
        .dark-mode .custom-toggles { background:#2a2a2a; }
        .light-mode .custom-toggles { background:#f0f0f0; }

        .toggle-item {
            display:flex;
            justify-content:space-between;
            align-items:center;
            margin-bottom:10px;
            padding:8px;
            border-bottom:1px solid;
        }
        .dark-mode .toggle-item { border-bottom-color:#444; }
        .light-mode .toggle-item { border-bottom-color:#ddd; }

        .custom-toggle {
            position:relative;
            width:50px;
            height:26px;
            margin-left:auto;
        }
        .custom-toggle input { opacity:0; width:0; height:0; }
        .custom-toggle-slider {
            position:absolute;
            cursor:pointer;
            top:0; left:0; right:0; bottom:0;
            background:#ccc;
            transition:.4s;
            border-radius:26px;
        }
        .custom-toggle-slider:before {
            position:absolute;
            content:'';
            height:20px;
            width:20px;
            left:3px;
            bottom:3px;
            background:white;
            transition:.4s;
            border-radius:50%;
        }
        input:checked + .custom-toggle-slider { background:#0078d7; }
        input:checked + .custom-toggle-slider:before { transform:translateX(24px); }

        .dark-image, .light-image { display: none; }
        .dark-mode .dark-image { display: inline-block; }
        .light-mode .light-image { display: inline-block; }

        .settings-dropdown {
            background: #2a2a2a;
            color: #fff;
            border: 1px solid #444;
            transition: all 0.2s ease;
        }
        .light-mode .settings-dropdown {
            background: #fff;
            color: #000;
            border: 1px solid #ccc;
        }
        .settings-dropdown:hover {
            border-color: #0078d7;
        }

        /* Custom Dropdown Styles */
        .custom-dropdown {
            position: relative;
            width: 100%;
            user-select: none;
        }
        
        .dropdown-selected {
            display: flex;
            align-items: center;
            padding: 10px 14px;
            border-radius: 6px;
            border: 1px solid #555;
            cursor: pointer;
            transition: all 0.2s ease;
            background: #2a2a2a;
            color: #fff;
        }
        
        .light-mode .dropdown-selected {
            background: #fff;
            color: #000;
            border-color: #ccc;
        }
        
        .dropdown-selected:hover {
            border-color: #0078d7;
        }
        
        .engine-favicon {
            width: 16px;
            height: 16px;
            margin-right: 10px;
            object-fit: contain;
        }
        
        .dropdown-arrow {
            margin-left: auto;
            font-size: 10px;
            transition: transform 0.2s;
        }
        
        .dropdown-options {
            position: absolute;
            top: 100%;
            left: 0;
            right: 0;
            margin-top: 4px;
            border-radius: 6px;
            border: 1px solid #555;
            background: #2a2a2a;
            max-height: 280px;
            overflow-y: auto;
            z-index: 1000;
            display: none;
            box-shadow: 0 4px 12px rgba(0,0,0,0.3);
        }
        
        .light-mode .dropdown-options {
            background: #fff;
            border-color: #ccc;
            box-shadow: 0 4px 12px rgba(0,0,0,0.15);
        }
        
        .dropdown-options.show {
            display: block;
        }
        
        .dropdown-option {
            display: flex;
            align-items: center;
            padding: 10px 14px;
            cursor: pointer;
            transition: background 0.15s;
            color: #fff;
        }
        
        .light-mode .dropdown-option {
            color: #000;
        }
        
        .dropdown-option:hover {
            background: #0078d7;
            color: #fff;
        }
        
        .light-mode .dropdown-option:hover {
            background: #0078d7;
            color: #fff;
        }
        
        .dropdown-option:active {
            background: #005a9e;
        }

        /* Hotkey styles */
        .hotkey-item {
            display: flex;
            justify-content: space-between;
            align-items: center;
            padding: 8px 0;
            border-bottom: 1px solid;
        }
        .dark-mode .hotkey-item { border-bottom-color: #444; }
        .light-mode .hotkey-item { border-bottom-color: #ddd; }

        .hotkey-label {
            font-size: 14px;
        }
        .hotkey-buttons {
            display: flex;
            align-items: center;
            gap: 6px;
        }
        .hotkey-box {
            background: #0078d7;
            color: white;
            border: none;
            padding: 6px 12px;
            border-radius: 4px;
            cursor: pointer;
            font-family: 'Segoe UI', sans-serif;
            font-size: 14px;
            min-width: 60px;
            text-align: center;
            transition: background 0.15s;
        }
        .hotkey-box:hover { background: #005a9e; }
        .hotkey-box:active { background: #003d6e; }
        .hotkey-plus {
            color: #888;
            font-weight: bold;
            font-size: 16px;
            user-select: none;
        }
        .hotkey-trash {
            background: transparent;
            border: none;
            color: #ff4444;
            font-size: 18px;
            cursor: pointer;
            padding: 0 4px;
            transition: transform 0.1s;
        }
        .hotkey-trash:hover { transform: scale(1.2); }
        .hotkey-trash:active { transform: scale(0.9); }
        .modifier-box {
            background: #6c757d;
        }
        .modifier-box:hover { background: #5a6268; }
        .key-box {
            background: #0078d7;
        }
        .key-box:hover { background: #005a9e; }
    ";

    }
}
