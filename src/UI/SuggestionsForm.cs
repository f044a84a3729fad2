using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Project_Veldevex.Models;
using Project_Veldevex.Services;

namespace Project_Veldevex.UI
{
    public class SuggestionsForm : Form
    {
        private IContainer? components = null;
        private ListBox suggestionsList = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            suggestionsList = new DoubleBufferedListBox();
            SuspendLayout();
            // 
            // suggestionsList
            // 
            suggestionsList.BorderStyle = BorderStyle.None;
            suggestionsList.Dock = DockStyle.Fill;
            suggestionsList.DrawMode = DrawMode.OwnerDrawVariable;
            suggestionsList.Font = new Font("Segoe UI", 11F);
            suggestionsList.SelectionMode = SelectionMode.One;
            suggestionsList.TabIndex = 0;
            // 
            // SuggestionsForm
            // 
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(350, 300);
            ControlBox = false;
            Controls.Add(suggestionsList);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SuggestionsForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "Suggestions";
            ResumeLayout(false);
        }
        public ListBox SuggestionsListBox => suggestionsList;
        #region Cache
        private readonly ToolStripTextBox _addressBar;
        private readonly INavigationService _navigationService;
        private readonly IHistoryService _historyService;
        private readonly IThemeService _themeService;
        private readonly List<object> _displayItems = new();
        private readonly System.Windows.Forms.Timer _hideTimer;
        private DateTime _lastShownTime = DateTime.MinValue;
        private readonly Bitmap _pinBitmap;
        private readonly ImageList _imageList = new();
        private readonly HashSet<string> _loadingFavicons = new();
        private readonly HttpClient _httpClient = new();
        private float _currentDpi = 96f;
        private float _scaleFactor = 1.0f;
        private int _scaledItemHeight = BASE_ITEM_HEIGHT;
        private bool _isPositioned;
        private CancellationTokenSource _faviconCts = new();
        private const int BASE_ITEM_HEIGHT = 36;
        private Font? _titleFont;
        private Font? _descFont;
        private static readonly SuggestionItem[] StaticSuggestions = new[]
        {
            // Gaming
            new SuggestionItem("Game Jolt", "https://gamejolt.com/", "Indie game platform"),
            new SuggestionItem("itch.io", "https://itch.io/", "Indie game marketplace"),
            new SuggestionItem("ElleZo","https://official-site.example/","The Official Ellezo Website"),
            // Main sites
            new SuggestionItem("Google", "https://www.google.com", "Search the web"),
            new SuggestionItem("YouTube", "https://www.youtube.com", "Watch videos"),
            new SuggestionItem("Facebook", "https://www.facebook.com", "Social network"),
            new SuggestionItem("Twitter", "https://www.twitter.com", "Social media"),
            new SuggestionItem("Instagram", "https://www.instagram.com", "Photo sharing"),
            new SuggestionItem("Reddit", "https://www.reddit.com", "Social news"),
            new SuggestionItem("Wikipedia", "https://www.wikipedia.org", "Free encyclopedia"),
            new SuggestionItem("Amazon", "https://www.amazon.com", "Online shopping"),
            new SuggestionItem("Netflix", "https://www.netflix.com", "Streaming service"),
            new SuggestionItem("GitHub", "https://www.github.com", "Code hosting"),
            // Games
            new SuggestionItem("Minecraft", "https://www.minecraft.net", "Sandbox game"),
            new SuggestionItem("Fortnite", "https://www.epicgames.com/fortnite", "Battle royale game"),
            new SuggestionItem("Roblox", "https://www.roblox.com", "Game platform"),
            new SuggestionItem("Pokémon", "https://www.pokemon.com", "Pokémon official site"),
            // Additional sites
            new SuggestionItem("Microsoft", "https://www.microsoft.com"),
            new SuggestionItem("Apple", "https://www.apple.com"),
            new SuggestionItem("Spotify", "https://www.spotify.com"),
            new SuggestionItem("Discord", "https://www.discord.com"),
            new SuggestionItem("Khan Academy", "https://www.khanacademy.org"),
            new SuggestionItem("BBC News", "https://www.bbc.com/news"),
            new SuggestionItem("Welsavo", "https://community-social.example/", "Official Ellezo Social Media"),
            //Others
            new SuggestionItem("Fenroza", "https://server-hub.example/", "Fenroza Server Hub"),
        };
        #endregion

        public SuggestionsForm(ToolStripTextBox addressBar, INavigationService navigationService,
            IHistoryService historyService, IThemeService themeService)
        {
            _addressBar = addressBar;
            _navigationService = navigationService;
            _historyService = historyService;
            _themeService = themeService;
            // A short 3-second timeout keeps slow favicon servers from holding entries in
            // _loadingFavicons for long.
            _httpClient.Timeout = TimeSpan.FromSeconds(3);
            _pinBitmap = CreatePinIcon();
            InitializeComponent();
            if (suggestionsList == null)
                throw new InvalidOperationException("InitializeComponent failed to create suggestionsList");
            using (var g = CreateGraphics())
            {
                UpdateDpiScale(g);
            }

            suggestionsList.ItemHeight = _scaledItemHeight;
            suggestionsList.DrawItem += SuggestionsList_DrawItem;
            // With OwnerDrawVariable, row height comes from this handler rather than ItemHeight,
            // so every row uses the current scaled height.
            suggestionsList.MeasureItem += (s, e) => e.ItemHeight = _scaledItemHeight;
            suggestionsList.MouseDown += SuggestionsList_MouseDown;
            suggestionsList.KeyDown += SuggestionsList_KeyDown;
            suggestionsList.MouseMove += SuggestionsList_MouseMove;
            InitializeImageList();
            _hideTimer = new System.Windows.Forms.Timer { Interval = 250 };
            _hideTimer.Tick += HideTimer_Tick;
            _hideTimer.Start();
            if (navigationService is Form form)
            {
                // Hides the drop-down as soon as the browser window deactivates, without waiting
                // for the next timer tick.
                form.Deactivate += (s, e) => { if (Visible) Hide(); };
            }

            UpdateThemeColors();

            // The designer code never creates components, so this block normally does not run. The
            // Disposed handler below frees the timer and image list either way.
            if (components != null)
            {
                components.Add(_hideTimer);
                components.Add(_imageList);
            }
            Disposed += (s, e) =>
            {
                // Cancelling first stops pending favicon work before the HttpClient it uses is
                // disposed.
                _faviconCts?.Cancel();
                _faviconCts?.Dispose();
                _httpClient?.Dispose();
                _pinBitmap?.Dispose();
                _hideTimer?.Dispose();
                _imageList?.Dispose();
                _titleFont?.Dispose();
                _descFont?.Dispose();
            };
        }

        private void UpdateDpiScale(Graphics g)
        {
            _currentDpi = g.DpiX;
            _scaleFactor = _currentDpi / 96.0f;
            // Row height scales linearly from 96 DPI. At 120 DPI the factor is 1.25 and the row is
            // 45 px; at 144 DPI it is 54 px. The result is truncated, not rounded.
            _scaledItemHeight = (int)(BASE_ITEM_HEIGHT * _scaleFactor);
            // Old fonts are disposed before new ones are made, so each DPI change replaces them
            // without leaking GDI handles.
            _titleFont?.Dispose();
            _descFont?.Dispose();
            _titleFont = new Font("Segoe UI", 11F * _scaleFactor, FontStyle.Regular);
            _descFont = new Font("Segoe UI", 9F * _scaleFactor);
        }

#if WINDOWS
        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            using (var g = CreateGraphics())
            {
                UpdateDpiScale(g);
            }

            // After a DPI change, the row height is updated, then the items are rebuilt so
            // MeasureItem runs again, and the form is placed under the address bar once more.
            suggestionsList.ItemHeight = _scaledItemHeight;
            UpdateSuggestionsList();
            PositionBelowAddressBar();
        }
#endif
        #region Hardcoded icons
        private static Bitmap CreatePinIcon()
        {
            var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                using (var pen = new Pen(Color.Red, 2))
                {
                    g.DrawLine(pen, 8, 2, 8, 10);
                    g.DrawEllipse(pen, 5, 10, 6, 6);
                }
            }

            return bmp;
        }

        private void InitializeImageList()
        {
            _imageList.ColorDepth = ColorDepth.Depth32Bit;
            _imageList.ImageSize = new Size(16, 16);
            var globeIcon = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(globeIcon))
            {
                g.Clear(Color.Transparent);
                using (var brush = new SolidBrush(Color.FromArgb(0, 120, 215)))
                {
                    g.FillEllipse(brush, 0, 0, 15, 15);
                }

                using (var pen = new Pen(Color.White, 1))
                {
                    g.DrawEllipse(pen, 0, 0, 15, 15);
                }
            }

            _imageList.Images.Add("globe", globeIcon);
            _imageList.Images.Add("pin", _pinBitmap);
            var searchIcon = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(searchIcon))
            {
                g.Clear(Color.Transparent);
                using (var pen = new Pen(Color.Gray, 2))
                {
                    g.DrawEllipse(pen, 2, 2, 8, 8);
                    g.DrawLine(pen, 9, 9, 14, 14);
                }
            }

            _imageList.Images.Add("search", searchIcon);
        }

        #endregion
        public void UpdateThemeColors()
        {
            if (suggestionsList == null) return;
            var isDark = _themeService.IsDarkMode;
            BackColor = isDark ? Color.FromArgb(45, 45, 45) : Color.White;
            suggestionsList.BackColor = isDark ? Color.FromArgb(45, 45, 45) : Color.White;
            suggestionsList.ForeColor = isDark ? Color.White : Color.Black;
        }
        public void ShowSuggestions(string query)
        {
            // Clearing the flag makes the next list update move the form under the address bar
            // again. Repeated keystrokes after that only change the height and keep the position.
            _isPositioned = false;
            UpdateThemeColors();
            _displayItems.Clear();
            AddHistoryItems();
            AddStaticSuggestions(query);
            AddRecentSearches();
            UpdateSuggestionsList();
        }

        private void AddHistoryItems()
        {
            var historySuggestions = _historyService.GetVisits().Take(5).ToList();
            if (historySuggestions.Count > 0)
            {
                _displayItems.AddRange(historySuggestions);
            }
            else
            {
                // This placeholder has no URL, so choosing it navigates nowhere and only hides the
                // form.
                _displayItems.Add(new SuggestionItem("✨ No history made yet", description: "Start browsing to see your favorite sites", isSearchSuggestion: false));
            }
        }
        private void AddStaticSuggestions(string query)
        {
            var staticMatches = GetStaticSuggestions(query);
            _displayItems.AddRange(staticMatches);
        }

        private void AddRecentSearches()
        {
            var recentSearches = _historyService.GetRecentSearches(3);
            if (recentSearches.Count > 0)
            {
                // The separator goes in only when there are recent searches, so the list never
                // ends with a lone separator.
                _displayItems.Add(new SeparatorItem());
                _displayItems.AddRange(
                    recentSearches.Select(s => new SearchSuggestionItem(s.Query)));
            }
        }

        private static List<SuggestionItem> GetStaticSuggestions(string? query)
        {
            // An empty or whitespace query shows the first 8 entries of the fixed list, in their
            // declared order.
            if (string.IsNullOrWhiteSpace(query))
                return StaticSuggestions.Take(8).ToList();
            var matches = StaticSuggestions
                .Where(s => s.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            s.Description?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(s => s.Title.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .ThenBy(s => s.Title)
                .Take(8)
                .ToList();
            // A web-search entry is added only when fewer than 3 sites match and the text does not
            // start with "http". The search entry counts outside the limit of 8, so a list with 2
            // matches grows to 3.
            if (matches.Count < 3 && !query.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(new SuggestionItem($"🔍 Search for '{query}'",
                    description: $"Search the web for '{query}'",
                    isSearchSuggestion: true));
            }

            return matches;
        }

        private static string? GetUrlFromItem(object item)
        {
            return item switch
            {
                VisitEntry visit => visit.Url,
                SuggestionItem { IsSearchSuggestion: false } suggestion => suggestion.Url,
                _ => null
            };
        }

        private bool ShouldLoadFavicon(string url)
        {
            return !string.IsNullOrEmpty(url) && !_loadingFavicons.Contains(url);
        }

        private void UpdateSuggestionsList()
        {
            if (suggestionsList == null) return;
            suggestionsList.BeginUpdate();
            suggestionsList.Items.Clear();
            foreach (var item in _displayItems)
            {
                suggestionsList.Items.Add(item);
            }

            suggestionsList.EndUpdate();
            if (_displayItems.Count > 0)
            {
                // Height is the row count times the scaled row height, plus 2 px, capped at 500.
                // For example, 12 rows at 36 px (96 DPI) give 434; at 144 DPI the rows are 54 px,
                // 648 + 2 exceeds 500, and the list scrolls.
                Height = Math.Min(_displayItems.Count * _scaledItemHeight + 2, 500);
                if (!_isPositioned)
                {
                    PositionBelowAddressBar();
                    _isPositioned = true;
                }

                if (!Visible)
                {
                    _lastShownTime = DateTime.Now;
                    base.Show();
                    // Mono shows a form activated whatever ShowWithoutActivation says: give the keyboard back.
                    _addressBar?.Control?.Focus();
                }

                SelectFirstValidItem();
                // Cancels favicon downloads from the previous list before new ones start, so late
                // results for an old query are dropped by the token checks in LoadFaviconAsync.
                // Their URLs leave the loading set now, so the new list can queue them again.
                _faviconCts?.Cancel();
                _faviconCts?.Dispose();
                _loadingFavicons.Clear();
                _faviconCts = new CancellationTokenSource();
                // Only URLs not already in _loadingFavicons are queued. This prevents a second
                // download for the same URL while one is in flight, and the entry is removed in
                // LoadFaviconAsync's finally block.
                var urlsToLoad = suggestionsList.Items.OfType<object>()
                    .Select(GetUrlFromItem)
                    .Where(ShouldLoadFavicon)
                    .ToList();
                foreach (var url in urlsToLoad)
                {
                    _loadingFavicons.Add(url);
                    // Fire-and-forget: the task is not awaited. LoadFaviconAsync catches its own
                    // exceptions, so a failed download cannot surface here.
                    LoadFaviconAsync(url!, _faviconCts.Token);
                }
            }
            else
            {
                Hide();
            }
        }

        private void SelectFirstValidItem()
        {
            if (suggestionsList == null) return;
            for (int i = 0; i < suggestionsList.Items.Count; i++)
            {
                // Separators are never selectable. If every row is a separator, the selection is
                // cleared.
                if (suggestionsList.Items[i] is not SeparatorItem)
                {
                    suggestionsList.SelectedIndex = i;
                    return;
                }
            }

            suggestionsList.SelectedIndex = -1;
        }

        public void PositionBelowAddressBar()
        {
            if (_addressBar?.Owner == null) return;
            var addressBarStrip = _addressBar.Owner;
            var addressBarBounds = _addressBar.Bounds;
            // When the ToolStrip item reports no width yet, the hosted control's bounds are used
            // instead. If both are zero the form stays where it is.
            if (addressBarBounds.Width <= 0 && _addressBar.Control != null)
            {
                addressBarBounds = _addressBar.Control.Bounds;
            }

            if (addressBarBounds.Width <= 0)
                return;
            try
            {
                var screenPoint = addressBarStrip.PointToScreen(new Point(addressBarBounds.Left, addressBarBounds.Bottom));
                Location = screenPoint;
                // The drop-down is at least 350 px wide even when the address bar is narrower.
                Width = Math.Max(addressBarBounds.Width, 350);
            }
            catch (Exception)
            {
                // If the screen point cannot be worked out, the form falls back to a point 50 px
                // inside the browser window's top-left corner.
                if (_navigationService is Form parentForm)
                {
                    Location = new Point(parentForm.Left + 50, parentForm.Top + 50);
                }
            }
        }
        #region DrawItems
        private void SuggestionsList_DrawItem(object? sender, DrawItemEventArgs e)
        {
            if (e.Index < 0 || e.Bounds.Width <= 0 || e.Bounds.Height <= 0) return;
            var item = suggestionsList.Items[e.Index];
            if (item is SeparatorItem)
            {
                DrawSeparator(e);
                return;
            }

            var isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            var hoverColor = _themeService.IsDarkMode 
                ? Color.FromArgb(80, 80, 80) 
                : Color.FromArgb(240, 240, 240);
            using (var bgBrush = new SolidBrush(isSelected ? hoverColor : suggestionsList.BackColor))
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
            }

            var (title, desc, isFrequent, icon) = GetItemDisplayData(item);
            float scale = _scaleFactor;
            int x = e.Bounds.Left + (int)(8 * scale);
            // The icon is centered vertically at a fixed 16 px, which is not DPI scaled. Only the
            // left margin (8 px) and the text column (32 px) scale.
            int y = e.Bounds.Top + (e.Bounds.Height - 16) / 2;
            if (icon != null)
            {
                // The image list hands out a new copy of an image on each read, so each is
                // disposed once drawn.
                using (icon) e.Graphics.DrawImage(icon, x, y, 16, 16);
                // The pin is drawn on top of the favicon for history entries visited 3 or more
                // times.
                if (isFrequent)
                    using (var pin = _imageList.Images["pin"]) e.Graphics.DrawImage(pin, x, y, 16, 16);
            }

            int txtX = e.Bounds.Left + (int)(32 * scale);
            int txtW = e.Bounds.Width - txtX - (int)(5 * scale);
            // Text is skipped when the text column is narrower than 20 px, or when the row is
            // shorter than a full scaled row, as with a partly visible row during resize.
            if (txtW < 20 || e.Bounds.Height < _scaledItemHeight) return;
            var titleCol = _themeService.IsDarkMode ? Color.White : Color.Black;
            var descCol = _themeService.IsDarkMode ? Color.LightGray : Color.Gray;
            var info = new TextDrawInfo(txtX, txtW, scale);
            DrawItemText(e, title, desc, titleCol, descCol, info);
        }

        private readonly struct TextDrawInfo(int x, int width, float scale)
        {
            public int X { get; } = x;
            public int Width { get; } = width;
            public float Scale { get; } = scale;
        }
        private (string title, string desc, bool isFrequent, Image? icon) GetItemDisplayData(object item)
        {
            string title = "";
            string desc = "";
            bool isFrequent = false;
            Image? icon = null;
            switch (item)
            {
                case VisitEntry visit:
                    title = visit.Title ?? "";
                    desc = visit.Url ?? "";
                    // Three or more visits mark an entry as frequent, which adds the pin overlay.
                    isFrequent = visit.VisitCount >= 3;
                    icon = GetFaviconForUrl(visit.Url) ?? _imageList.Images["globe"];
                    break;
                case SuggestionItem suggestion:
                    title = suggestion.Title ?? "";
                    desc = suggestion.Description ?? "";
                    if (suggestion.IsSearchSuggestion)
                    {
                        icon = _imageList.Images["search"];
                    }
                    else
                    {
                        icon = GetFaviconForUrl(suggestion.Url) ?? _imageList.Images["globe"];
                    }

                    break;
                case SearchSuggestionItem searchItem:
                    title = searchItem.Query ?? "";
                    desc = "Recent search";
                    icon = _imageList.Images["search"];
                    break;
            }

            return (title, desc, isFrequent, icon);
        }

        private void DrawSeparator(DrawItemEventArgs e)
        {
            using (var brush = new SolidBrush(suggestionsList.BackColor))
                e.Graphics.FillRectangle(brush, e.Bounds);
            using (var pen = new Pen(_themeService.IsDarkMode ? Color.FromArgb(100, 100, 100) : Color.LightGray))
            {
                e.Graphics.DrawLine(pen, e.Bounds.Left + 5,
                    e.Bounds.Top + e.Bounds.Height / 2, e.Bounds.Right - 5,
                    e.Bounds.Top + e.Bounds.Height / 2);
            }
        }

        private void DrawItemText(DrawItemEventArgs e, string title, string desc, Color titleCol, Color descCol,
            TextDrawInfo drawInfo)
        {
            using var stringFormat = new StringFormat(StringFormat.GenericTypographic);
            stringFormat.Trimming = StringTrimming.EllipsisCharacter;
            using (var brush = new SolidBrush(titleCol))
            {
                // The title sits 4 px from the top and is 20 px tall; the description sits 22 px
                // from the top and is 16 px tall, both scaled. At scale 1 the description ends at
                // 38 px, slightly past the 36 px row.
                int y = e.Bounds.Top + (int)(4 * drawInfo.Scale);
                var rect = new RectangleF(drawInfo.X, y, drawInfo.Width, 20 * drawInfo.Scale);
                if (rect.Height > 0f && rect.Width > 0f)
                {
                    e.Graphics.DrawString(title, _titleFont, brush, rect, stringFormat);
                }
            }

            if (!string.IsNullOrEmpty(desc))
            {
                using var brush = new SolidBrush(descCol);
                int y = e.Bounds.Top + (int)(22 * drawInfo.Scale);
                var rect = new RectangleF(drawInfo.X, y, drawInfo.Width, 16 * drawInfo.Scale);
                if (rect.Height > 0f && rect.Width > 0f)
                {
                    e.Graphics.DrawString(desc, _descFont, brush, rect, stringFormat);
                }
            }
        }
        #endregion

        private Image? GetFaviconForUrl(string? url)
        {
            if (string.IsNullOrEmpty(url)) return null;
            try
            {
                var uri = new Uri(url);
                var cacheKey = $"fav_{uri.Host}";
                return _imageList.Images.ContainsKey(cacheKey) ? _imageList.Images[cacheKey] : null;
            }
            catch
            {
                return null;
            }
        }
        
        private async Task<byte[]> GetByteArrayWithCancellationAsync(string requestUri,CancellationToken token)
        {
            using var response = await _httpClient.GetAsync(requestUri, token);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync();
        }

        private async Task LoadFaviconAsync(string url, CancellationToken token)
        {
            if (string.IsNullOrEmpty(url) || token.IsCancellationRequested)
                return;

            try
            {
                var uri = new Uri(url);
                string domain = uri.Host;
                string cacheKey = $"fav_{domain}";
                // Favicons are cached per host in the image list, so two URLs on the same host
                // share one icon and one download.
                if (_imageList.Images.ContainsKey(cacheKey)) return;
                Bitmap? favicon = await TryLoadFaviconFromDomain(uri, token);
                if (favicon == null && !token.IsCancellationRequested)
                {
                    favicon = await TryLoadFaviconFromGoogle(domain, token);
                }

                if (favicon != null && !token.IsCancellationRequested)
                {
                    // Icons from either source are scaled to 16×16 to match the image list size
                    // and the fixed 16 px draw size in SuggestionsList_DrawItem.
                    if (favicon.Width != 16 || favicon.Height != 16)
                    {
                        var resized = new Bitmap(favicon, new Size(16, 16));
                        favicon.Dispose();
                        favicon = resized;
                    }

                    // After an await, this line runs on the captured UI context because
                    // LoadFaviconAsync does not use ConfigureAwait(false). That is required for
                    // touching _imageList and invalidating the list.
                    _imageList.Images.Add(cacheKey, favicon);
                    // Only the rows whose host matches are repainted, so they can swap the globe
                    // for the new favicon.
                    InvalidateItemsForDomain(domain);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The entry is removed whether the download succeeds or fails, so a later list
                // update may retry a URL that failed. A cancelled one was removed at the cancel,
                // and the URL may be loading again for the new list.
                if (!token.IsCancellationRequested) _loadingFavicons.Remove(url);
            }
        }

        private async Task<Bitmap?> TryLoadFaviconFromDomain(Uri uri, CancellationToken token)
        {
            try
            {
                string faviconUrl = $"{uri.Scheme}://{uri.Authority}/favicon.ico";
                // ConfigureAwait(false) here affects only this helper's continuation. The caller's
                // await still resumes on the UI thread.
                var streamBytes = GetByteArrayWithCancellationAsync(faviconUrl, token)
                    .ConfigureAwait(false);
                // The stream stays open, as the image reads from it while it lives.
                var ms = new MemoryStream(await streamBytes);
                return Image.FromStream(ms) as Bitmap;
            }
            catch
            {
                return null;
            }
        }

        private async Task<Bitmap?> TryLoadFaviconFromGoogle(string domain, CancellationToken token)
        {
            try
            {
                // This fallback runs only when the site's own /favicon.ico fails or does not
                // decode as a bitmap.
                string googleUrl = $"https://www.google.com/s2/favicons?domain={domain}&sz=16";
                var streamBytes = await GetByteArrayWithCancellationAsync(googleUrl, token);
                var ms = new MemoryStream(streamBytes);
                return Image.FromStream(ms) as Bitmap;
            }
            catch
            {
                return null;
            }
        }

        private void InvalidateItemsForDomain(string domain)
        {
            if (suggestionsList == null) return;
            var indicesToInvalidate = suggestionsList.Items.OfType<object>()
                .Select((item, index) => new { item, index })
                .Where(x =>
                {
                    string? urlToCheck = null;
                    switch (x.item)
                    {
                        case VisitEntry visit:
                            urlToCheck = visit.Url;
                            break;
                        case SuggestionItem { IsSearchSuggestion: false } suggestion:
                            urlToCheck = suggestion.Url;
                            break;
                    }

                    if (string.IsNullOrEmpty(urlToCheck)) return false;
                    try
                    {
                        return new Uri(urlToCheck).Host == domain;
                    }
                    catch
                    {
                        return false;
                    }
                })
                .Select(x => x.index)
                .ToList();

            foreach (int index in indicesToInvalidate)
            {
                suggestionsList.Invalidate(suggestionsList.GetItemRectangle(index));
            }
        }
        #region Events
        private void SuggestionsList_MouseDown(object? sender, MouseEventArgs e)
        {
            if (suggestionsList == null) return;
            int index = suggestionsList.IndexFromPoint(e.Location);
            // Clicking a row selects it and navigates immediately on mouse down. Separator rows
            // ignore the click.
            if (index >= 0 && suggestionsList.Items[index] is not SeparatorItem)
            {
                suggestionsList.SelectedIndex = index;
                NavigateToItem(index);
            }
        }

        private void SuggestionsList_KeyDown(object? sender, KeyEventArgs e)
        {
            if (suggestionsList == null) return;
            switch (e.KeyCode)
            {
                case Keys.Return:
                    if (suggestionsList.SelectedIndex >= 0)
                        NavigateToItem(suggestionsList.SelectedIndex);
                    e.Handled = true;
                    break;
                case Keys.Escape:
                    Hide();
                    (_navigationService as Form)?.Focus();
                    e.Handled = true;
                    break;
                case Keys.Up:
                {
                    int upIndex = suggestionsList.SelectedIndex - 1;
                    // Arrow keys skip separator rows. At either end the selection stays put, with
                    // no wrap-around.
                    while (upIndex >= 0 && suggestionsList.Items[upIndex] is SeparatorItem)
                        upIndex--;

                    if (upIndex >= 0) suggestionsList.SelectedIndex = upIndex;
                    e.Handled = true;
                }
                    break;
                case Keys.Down:
                {
                    int downIndex = suggestionsList.SelectedIndex + 1;
                    while (downIndex < suggestionsList.Items.Count
                           && suggestionsList.Items[downIndex] is SeparatorItem)
                        downIndex++;

                    if (downIndex < suggestionsList.Items.Count)
                        suggestionsList.SelectedIndex = downIndex;
                    e.Handled = true;
                }
                    break;
            }
        }

        private void SuggestionsList_MouseMove(object? sender, MouseEventArgs e)
        {
            if (suggestionsList == null) return;
            int index = suggestionsList.IndexFromPoint(e.Location);
            // Hover moves the selection so that mouse and keyboard share one highlight. Separators
            // are skipped.
            if (index >= 0 && index != suggestionsList.SelectedIndex &&
                suggestionsList.Items[index] is not SeparatorItem)
            {
                suggestionsList.SelectedIndex = index;
            }
        }

        private void NavigateToItem(int idx)
        {
            if (suggestionsList == null || idx < 0 || idx >= suggestionsList.Items.Count) return;
            var item = suggestionsList.Items[idx];
            string? url = null;
            string? searchQuery = null;
            switch (item)
            {
                case VisitEntry visit:
                    url = visit.Url;
                    break;
                case SuggestionItem suggestion:
                    if (suggestion.IsSearchSuggestion)
                    {
                        const string searchPrefix = "🔍 Search for '";
                        var title = suggestion.Title;
                        // Recovers the query by stripping the "🔍 Search for '" prefix and the
                        // trailing quote that GetStaticSuggestions adds. For example, "🔍 Search
                        // for 'cats'" gives "cats". This depends on that title format staying the
                        // same.
                        searchQuery = title.StartsWith(searchPrefix, StringComparison.Ordinal)
                                      && title.EndsWith("'", StringComparison.Ordinal)
                                      && title.Length > searchPrefix.Length
                            ? title.Substring(searchPrefix.Length, title.Length - searchPrefix.Length - 1)
                            : title.Replace(searchPrefix, "").Replace("'", "");
                    }
                    else
                    {
                        url = suggestion.Url;
                    }

                    break;
                case SearchSuggestionItem searchItem:
                    searchQuery = searchItem.Query;
                    break;
            }

            // A URL takes priority. The search query is used only when the item has no URL, and
            // the form always hides afterward, even if neither applies.
            if (!string.IsNullOrEmpty(url))
            {
                _navigationService.Navigate(url);
            }
            else if (!string.IsNullOrEmpty(searchQuery))
            {
                _navigationService.NavigateSearch(searchQuery);
            }
            Hide();
        }

        private void HideTimer_Tick(object? sender, EventArgs e)
        {
            // Grace period after the form is shown: for 400 ms the tick does nothing, so a focus
            // shift caused by showing the form cannot hide it at once. With the 250 ms interval,
            // the first real check falls one or two ticks after showing.
            if ((DateTime.Now - _lastShownTime).TotalMilliseconds < 400) return;
            // When the navigation service is not a Form, or its form has lost focus, the drop-down
            // always hides. The address bar, list and mouse checks below run only while the
            // browser window holds focus.
            if (_navigationService is not Form form || (!form.Focused && !form.ContainsFocus))
            {
                if (Visible) Hide();
                return;
            }

            bool isAddressBarFocused = _addressBar?.Control?.Focused ?? false;
            bool isListFocused = ContainsFocus || suggestionsList?.Focused == true;
            // The cursor is tested against the form's screen bounds, so hovering over the list
            // keeps it open even though focus stays in the address bar.
            bool isMouseOver = Visible && Bounds.Contains(Cursor.Position);
            if (!isAddressBarFocused && !isListFocused && !isMouseOver)
            {
                Hide();
            }
        }
        #endregion
        /// <summary>
        /// The form is shown without taking focus, so the address bar keeps the keyboard while the
        /// user types and the list appears.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // Adds the WS_EX_TOPMOST (0x8) and WS_EX_TOOLWINDOW (0x80) extended styles, so the
                // drop-down stays above the browser window and gets no taskbar button or Alt+Tab
                // entry.
                cp.ExStyle |= 0x00000008 | 0x00000080;
                return cp;
            }
        }

        private sealed class SuggestionItem(
            string title,
            string? url = null,
            string? description = null,
            bool isSearchSuggestion = false)
        {
            public string Title { get; set; } = title;
            public string? Url { get; set; } = url;
            public string? Description { get; set; } = description;
            public bool IsSearchSuggestion { get; set; } = isSearchSuggestion;
        }

        private sealed class SearchSuggestionItem
        {
            public string Query { get; set; }

            public SearchSuggestionItem(string query)
            {
                Query = query;
            }
        }

        public sealed class SeparatorItem
        {
        }

        /// <summary>
        /// The ListBox subclass enables double buffering so owner-drawn rows do not flicker on
        /// hover and favicon repaints.
        /// </summary>
        private sealed class DoubleBufferedListBox : ListBox
        {
            public DoubleBufferedListBox()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.OptimizedDoubleBuffer |
                         ControlStyles.AllPaintingInWmPaint, true);
                UpdateStyles();
            }
        }
    }
}
