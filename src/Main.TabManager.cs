/*
 * Manages browser tabs, each pairing a tab strip item with a WebView2 control placed in the
 * content panel. CreateNewTab adds the item and a hidden view, starts core initialization without
 * waiting, and selects the tab unless it is a settings tab. The strip's TabSelected event then
 * sets the current tab and shows only its view. Core navigation events update the tab's Url and
 * Title and are forwarded as the manager's own events. Closing from the strip and Dispose both go
 * through RemoveTab.
 */
using Microsoft.Web.WebView2.Core;
using Project_Veldevex.Controls;
using Project_Veldevex.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Project_Veldevex
{
    public class TabManager : IDisposable
    {
        /// <summary>
        /// Kept in creation order, and RemoveTab picks the last entry as the new current tab.
        /// </summary>
        private readonly List<WebView2Tab> _tabs = new List<WebView2Tab>();
        private readonly TabStrip _tabStrip;
        private readonly Panel _contentPanel;
        private readonly ThemeService _themeService;
        private readonly CoreWebView2Environment _environment;
        /// <summary>
        /// Set only by OnTabSelected and RemoveTab, and null until the first selection.
        /// </summary>
        private WebView2Tab _currentTab;
        private bool _disposed;

        public event EventHandler<WebView2Tab> ActiveTabChanged;
        public event EventHandler<WebView2Tab> NavigationStarting;
        public event EventHandler<WebView2Tab> NavigationCompleted;
        public event EventHandler<WebView2Tab> SourceChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<WebView2Tab> TabRemoved;

        public IReadOnlyList<WebView2Tab> Tabs => _tabs.AsReadOnly();
        public WebView2Tab CurrentTab => _currentTab;

        public TabManager(TabStrip tabStrip, Panel contentPanel, ThemeService themeService, CoreWebView2Environment environment)
        {
            _tabStrip = tabStrip ?? throw new ArgumentNullException(nameof(tabStrip));
            _contentPanel = contentPanel ?? throw new ArgumentNullException(nameof(contentPanel));
            _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
            _environment = environment ?? throw new ArgumentNullException(nameof(environment));

            _tabStrip.TabSelected += OnTabSelected;
            _tabStrip.TabClosing += OnTabClosing;
            _tabStrip.NewTabRequested += OnNewTabRequested;
        }

        public WebView2Tab CreateNewTab(string title, string url, bool isSettingsTab = false)
        {
            // The strip item is created with a null icon.
            var tabItem = _tabStrip.AddTab(title, null);
            var webView = new Microsoft.Web.WebView2.WinForms.WebView2
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            };

            var tab = new WebView2Tab
            {
                TabItem = tabItem,
                WebView = webView,
                Title = title,
                Url = url,
                IsSettingsTab = isSettingsTab
            };

            _tabs.Add(tab);
            _contentPanel.Controls.Add(webView);
            // Views start hidden, and OnTabSelected makes exactly one visible.
            webView.Visible = false;

            // Not awaited, so the tab is returned before its CoreWebView2 exists. Callers must not
            // assume WebView.CoreWebView2 is ready, and initialization errors appear only in debug
            // output.
            _ = InitializeWebViewAsync(tab, url);

            // Settings tabs are created without being selected.
            if (!isSettingsTab) SelectTab(tab);
            return tab;
        }

        private async Task InitializeWebViewAsync(WebView2Tab tab, string url)
        {
            try
            {
                if (_environment != null)
                    await tab.WebView.EnsureCoreWebView2Async(_environment);

                // The handlers are attached before Navigate below, so the first navigation's
                // events reach them.
                tab.WebView.CoreWebView2.NavigationStarting += (s, e) =>
                {
                    tab.Url = e.Uri;
                    NavigationStarting?.Invoke(this, tab);
                };
                tab.WebView.CoreWebView2.NavigationCompleted += (s, e) =>
                {
                    // Only a null DocumentTitle keeps the old title, so an empty document title
                    // replaces it with an empty string.
                    tab.Title = tab.WebView.CoreWebView2.DocumentTitle ?? tab.Title;
                    tab.TabItem.Title = tab.Title;
                    NavigationCompleted?.Invoke(this, tab);
                };
                tab.WebView.CoreWebView2.SourceChanged += (s, e) =>
                {
                    // A null Source gives a null Url.
                    tab.Url = tab.WebView.Source?.ToString();
                    SourceChanged?.Invoke(this, tab);
                };
                tab.WebView.CoreWebView2.DownloadStarting += (s, e) =>
                    DownloadStarting?.Invoke(this, e);

                // A null or empty url leaves the new view blank.
                if (!string.IsNullOrEmpty(url))
                    tab.WebView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"TabManager.InitializeWebViewAsync: {ex}");
            }
        }

        private void OnTabSelected(object sender, TabItem tabItem)
        {
            // Maps the strip item back to its tab by reference, and an item not in _tabs is
            // ignored.
            var tab = _tabs.FirstOrDefault(t => t.TabItem == tabItem);
            if (tab == null) return;

            _currentTab = tab;
            foreach (var t in _tabs)
                t.WebView.Visible = (t == tab);

            ActiveTabChanged?.Invoke(this, tab);
        }

        private void OnTabClosing(object sender, TabItem tabItem)
        {
            var tab = _tabs.FirstOrDefault(t => t.TabItem == tabItem);
            if (tab != null) RemoveTab(tab);
        }

        private void OnNewTabRequested(object sender, EventArgs e)
        {
            CreateNewTab("New Tab", BrowserConfig.CurrentEngine.HomeUrl);
        }

        public void RemoveTab(WebView2Tab tab)
        {
            // A second call for the same tab returns here, so Dispose and a strip close cannot
            // remove a tab twice.
            if (tab == null || !_tabs.Contains(tab)) return;

            // The tab leaves the list before TabRemoved fires, so handlers see the remaining tabs
            // only.
            _tabs.Remove(tab);
            _tabStrip.RemoveTab(tab.TabItem);
            _contentPanel.Controls.Remove(tab.WebView);

            // The view is disposed also when its core was not created yet.
            if (tab.WebView != null)
            {
                // Exceptions from Dispose are swallowed so removal completes and TabRemoved still
                // fires.
                try { tab.WebView.Dispose(); } catch { }
            }

            TabRemoved?.Invoke(this, tab);

            // Falls back to the last remaining tab, or to null when none remain. This only updates
            // the field: it does not change visibility or raise ActiveTabChanged.
            if (_currentTab == tab)
                _currentTab = _tabs.LastOrDefault();
        }

        public void RefreshWebViewSizes()
        {
            if (_contentPanel == null) return;
            foreach (var tab in _tabs)
                tab.WebView.Size = _contentPanel.ClientSize;
        }

        public void ApplyTheme() => _tabStrip.UpdateTheme(_themeService.IsDarkMode);

        /// <summary>Aplica uma ação a todos os WebView2 geridos por este TabManager.</summary>
        public void ApplyToAllWebViews(Action<Microsoft.Web.WebView2.WinForms.WebView2> action)
        {
            if (action == null) return;
            // Runs on every view, including ones whose core is not initialized yet.
            foreach (var wv in _tabs.Select(tab => tab.WebView))
                action(wv);
        }

        /// <summary>
        /// Only resizes the views, and the new DPI value is not used here.
        /// </summary>
        public void OnDpiChanged(int newDpi)
        {
            RefreshWebViewSizes();
        }

        /// <summary>
        /// A null tab or strip item is ignored, and a null image restores the default favicon.
        /// </summary>
        public static void UpdateFavicon(WebView2Tab tab, Image image)
        {
            if (tab?.TabItem == null) return;
            if (image != null)
                tab.TabItem.Icon = image;
            else
                tab.TabItem.Icon = TabItem.CreateDefaultFavicon();
        }

        public void SelectTab(WebView2Tab tab)
        {
            // Only asks the strip to select, while _currentTab and view visibility change in
            // OnTabSelected.
            if (tab?.TabItem != null)
                _tabStrip.SelectTab(tab.TabItem);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes a second Dispose call do nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Unsubscribing first keeps strip events raised during teardown from reaching
                    // this manager.
                    _tabStrip.TabSelected -= OnTabSelected;
                    _tabStrip.TabClosing -= OnTabClosing;
                    _tabStrip.NewTabRequested -= OnNewTabRequested;

                    // ToList copies the list because RemoveTab removes from _tabs, and enumerating
                    // _tabs directly would throw InvalidOperationException.
                    foreach (var tab in _tabs.ToList())
                        RemoveTab(tab);

                    _tabs.Clear();
                }
                _disposed = true;
            }
        }
    }

    /// <summary>
    /// Mutable per-tab state, with Url and Title rewritten by TabManager's core event handlers.
    /// </summary>
    public class WebView2Tab
    {
        public TabItem TabItem { get; set; }
        public Microsoft.Web.WebView2.WinForms.WebView2 WebView { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool IsSettingsTab { get; set; }
        public bool IsRefreshing { get; set; }
    }
}
