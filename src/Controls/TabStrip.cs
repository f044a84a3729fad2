/*
 * Hosts a horizontal row of TabItem controls inside a fill-docked panel, with a "+" button placed
 * after the last tab. The _tabs list is the order of record: layout positions tabs left to right
 * in list order, and drag reordering moves entries in both the list and the panel's child
 * collection. Selection lives in one field; adding a tab selects it, and removing the selected tab
 * selects the last remaining one. Tab events are wired on add and unwired on remove, and the strip
 * turns them into its own selection, close and new-tab events, with a timer that scrolls the panel
 * while a dragged tab is held near either edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace Project_Veldevex.Controls
{
    public class TabStrip : UserControl
    {
        #region Fields
        /// <summary>
        /// List order is display order; layout walks it left to right and drag reordering rewrites
        /// it.
        /// </summary>
        private readonly List<TabItem> _tabs = new List<TabItem>();
        private readonly Panel _tabsContainer;
        private readonly Button _newTabButton;
        private TabItem _selectedTab;
        private bool _darkMode = true;
        private bool _isDragging;
        private TabItem _dragTab;
        /// <summary>
        /// Client size seen by the last full layout; resetting it to Size.Empty forces the next
        /// UpdateLayout to run unless the client area is itself 0×0.
        /// </summary>
        private Size _lastLayoutSize = Size.Empty;
        /// <summary>
        /// Runs only while a tab is dragged; its Tag holds the scroll direction, -1 left, 1 right,
        /// 0 idle.
        /// </summary>
        private readonly Timer _autoScrollTimer;
        /// <summary>
        /// Width in pixels of the band at each container edge where a held drag scrolls, and below
        /// it the pixels scrolled per 50-millisecond tick, about 200 per second.
        /// </summary>
        private const int SCROLL_MARGIN = 20;
        private const int SCROLL_STEP = 10;
        #endregion

        #region Events
        public event EventHandler<TabItem> TabSelected;
        public event EventHandler<TabItem> TabClosing;
        public event EventHandler TabClosed;
        public event EventHandler NewTabRequested;
        #endregion

        #region Properties
        /// <summary>
        /// A read-only view over the live list, so it shows later adds, removals and reorders.
        /// </summary>
        public IReadOnlyList<TabItem> Tabs => _tabs.AsReadOnly();
        public TabItem SelectedTab => _selectedTab;
        /// <summary>
        /// -1 when nothing is selected, including when the strip is empty.
        /// </summary>
        public int SelectedIndex => _selectedTab != null ? _tabs.IndexOf(_selectedTab) : -1;
        #endregion

        public TabStrip()
        {
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);

            // Scroll bars are stripped from this panel; the strip scrolls it by setting
            // HorizontalScroll.Value in code.
            _tabsContainer = new NoScrollPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent
            };

            _newTabButton = new Button
            {
                Text = "+",
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 },
                BackColor = Color.Transparent,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 12F, FontStyle.Bold),
                Size = new Size(30, 28),
                Cursor = Cursors.Hand
            };
            _newTabButton.Click += (s, e) => NewTabRequested?.Invoke(this, EventArgs.Empty);

            Controls.Add(_tabsContainer);
            Controls.Add(_newTabButton);
            // The container fills the strip, so the button must sit above it to be seen.
            _newTabButton.BringToFront();

            _autoScrollTimer = new Timer { Interval = 50 };
            _autoScrollTimer.Tick += AutoScrollTimer_Tick;

            Resize += (s, e) => UpdateLayout();

            // With no tabs yet this only parks the new-tab button at (5, 5).
            UpdateLayout();
        }

        public void UpdateTheme(bool darkMode)
        {
            _darkMode = darkMode;
            BackColor = darkMode ? Color.FromArgb(45, 45, 45) : Color.FromArgb(240, 240, 240);
            _newTabButton.ForeColor = darkMode ? Color.White : Color.Black;
            foreach (var tab in _tabs)
                tab.UpdateTheme(darkMode);
            Invalidate();
        }

        /// <summary>
        /// The new tab is themed and wired before it joins the list, then the strip is laid out
        /// again and the tab is selected, which raises TabSelected; a null icon gives the
        /// placeholder circle.
        /// </summary>
        public TabItem AddTab(string title, Image icon = null)
        {
            var tab = new TabItem
            {
                Title = title,
                Icon = icon,
                IsSelected = false
            };
            tab.UpdateTheme(_darkMode);
            tab.Clicked += OnTabClicked;
            tab.CloseClicked += OnTabCloseClicked;
            tab.DragStarted += OnTabDragStarted;
            tab.DragMoved += OnTabDragMoved;
            tab.DragEnded += OnTabDragEnded;

            _tabs.Add(tab);
            _tabsContainer.SuspendLayout();
            _tabsContainer.Controls.Add(tab);
            _tabsContainer.ResumeLayout(false);

            // The client size has not changed, so the cache must be cleared for the new tab to be
            // placed.
            _lastLayoutSize = Size.Empty;
            UpdateLayout();
            SelectTab(tab);

            return tab;
        }

        /// <summary>
        /// Tabs not in the strip are ignored. The tab is unwired, removed from list and panel, then
        /// disposed, so callers must not use it afterwards; TabClosed is raised last, after any new
        /// selection and layout.
        /// </summary>
        public void RemoveTab(TabItem tab)
        {
            if (!_tabs.Contains(tab)) return;

            // Clearing the field first makes the check below pick a replacement only when the
            // selected tab was the one removed.
            if (tab == _selectedTab)
                _selectedTab = null;

            tab.Clicked -= OnTabClicked;
            tab.CloseClicked -= OnTabCloseClicked;
            tab.DragStarted -= OnTabDragStarted;
            tab.DragMoved -= OnTabDragMoved;
            tab.DragEnded -= OnTabDragEnded;

            _tabsContainer.SuspendLayout();

            _tabs.Remove(tab);
            _tabsContainer.Controls.Remove(tab);
            _tabsContainer.ResumeLayout(false);

            tab.Dispose();

            if (_tabs.Count > 0)
            {
                // The replacement is the last remaining tab, not a neighbour: closing the selected
                // tab at index 1 of 4 selects the tab now at index 2.
                if (_selectedTab == null || !_tabs.Contains(_selectedTab))
                    SelectTab(_tabs[_tabs.Count - 1]);
            }
            else
            {
                _selectedTab = null;
            }

            _lastLayoutSize = Size.Empty;
            UpdateLayout();

            TabClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Null or foreign tabs are ignored. Reselecting the current tab still scrolls it into view
        /// and raises TabSelected again.
        /// </summary>
        public void SelectTab(TabItem tab)
        {
            if (tab == null || !_tabs.Contains(tab)) return;

            if (_selectedTab != null)
                _selectedTab.IsSelected = false;

            _selectedTab = tab;
            tab.IsSelected = true;
            ScrollIntoView(tab);
            TabSelected?.Invoke(this, tab);
        }

        /// <summary>
        /// No wrap-around: nothing happens on the last tab or with no selection.
        /// </summary>
        public void SelectNextTab()
        {
            var idx = SelectedIndex;
            if (idx >= 0 && idx < _tabs.Count - 1)
                SelectTab(_tabs[idx + 1]);
        }

        /// <summary>
        /// Likewise nothing happens on the first tab or with no selection.
        /// </summary>
        public void SelectPreviousTab()
        {
            var idx = SelectedIndex;
            if (idx > 0)
                SelectTab(_tabs[idx - 1]);
        }

        /// <summary>
        /// With a 300-pixel view at scroll 0, a tab spanning 400 to 500 sets the scroll to 220,
        /// leaving 20 pixels past its right edge; a tab starting at 50 while scrolled to 100 sets
        /// it to 40, 10 pixels before its left edge.
        /// </summary>
        private void ScrollIntoView(TabItem tab)
        {
            if (tab == null) return;
            var bounds = tab.Bounds;
            var container = _tabsContainer;

            int tabLeft = bounds.X;
            int tabRight = tabLeft + bounds.Width;
            int viewLeft = container.HorizontalScroll.Value;
            int viewRight = viewLeft + container.ClientSize.Width;

            // Scroll right if tab right is off-screen
            if (tabRight > viewRight)
            {
                container.HorizontalScroll.Value = Math.Min(tabRight - container.ClientSize.Width + 20, container.HorizontalScroll.Maximum);
            }
            // Scroll left if tab left is off-screen
            else if (tabLeft < viewLeft)
            {
                container.HorizontalScroll.Value = Math.Max(tabLeft - 10, 0);
            }

            // Force layout to sync
            container.PerformLayout();
        }

        /// <summary>
        /// Tabs share the width left after the new-tab button and padding, clamped to 100–220
        /// pixels and vertically centred. With an 800-pixel strip and 3 tabs the share is (762 -
        /// 10) / 3 = 250, clamped to 220; with 10 tabs it is 75, raised to 100, so the row runs
        /// past the visible width.
        /// </summary>
        public void UpdateLayout()
        {
            // Skip if size unchanged and not forced
            if (ClientSize == _lastLayoutSize && _tabs.Count > 0)
                return;
            _lastLayoutSize = ClientSize;

            // An empty strip always reaches this branch, since the skip above needs at least one
            // tab.
            if (_tabs.Count == 0)
            {
                _newTabButton.Location = new Point(5, 5);
                return;
            }

            int tabHeight = 36;
            int newTabButtonWidth = 30;
            int padding = 4;
            int tabAreaWidth = ClientSize.Width - newTabButtonWidth - padding * 2;
            int tabWidth = Math.Min(220, Math.Max(100, (tabAreaWidth - 10) / Math.Max(1, _tabs.Count)));

            int startX = padding;
            int y = (ClientSize.Height - tabHeight) / 2;

            foreach (var tab in _tabs)
            {
                tab.Size = new Size(tabWidth, tabHeight);
                tab.Location = new Point(startX, y);
                startX += tabWidth;
            }

            // The new-tab button follows the last tab, so it moves right as tabs are added and
            // past the strip's right edge once they overflow.
            _newTabButton.Location = new Point(startX + padding, (ClientSize.Height - 28) / 2);
            _newTabButton.Height = 28;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var pen = new Pen(Color.FromArgb(80, 80, 80), 1))
            {
                // A 1-pixel rule along the bottom edge separates the strip from what lies below.
                e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
            }
        }

        private void OnTabClicked(object sender, TabItem tab)
        {
            SelectTab(tab);
        }

        private void OnTabCloseClicked(object sender, TabItem tab)
        {
            // TabClosing fires while the tab is still in Tabs, before RemoveTab disposes it.
            TabClosing?.Invoke(this, tab);
            RemoveTab(tab);
        }

        private void OnTabDragStarted(object sender, TabItem tab)
        {
            // Tag 0 lets the timer tick without scrolling until a move near an edge sets a
            // direction.
            _isDragging = true;
            _dragTab = tab;
            _autoScrollTimer.Tag = 0;
            _autoScrollTimer.Start();
        }

        private void OnTabDragMoved(object sender, TabItem tab)
        {
            if (!_isDragging || _dragTab == null) return;

            // Pointer position in the container's coordinates, the same space as the tabs' Bounds.
            var mousePos = _tabsContainer.PointToClient(Control.MousePosition);
            if (mousePos.X < SCROLL_MARGIN)
            {
                _autoScrollTimer.Tag = -1;
                _autoScrollTimer.Start();
            }
            else if (mousePos.X > _tabsContainer.ClientSize.Width - SCROLL_MARGIN)
            {
                _autoScrollTimer.Tag = 1;
                _autoScrollTimer.Start();
            }
            else
            {
                _autoScrollTimer.Stop();
            }

            // Hovering the dragged tab over another moves it to that index: dragging tab 0 over
            // tab 2 turns A, B, C into B, C, A. Over its own slot or empty space nothing moves.
            int draggedIndex = _tabs.IndexOf(_dragTab);
            int newIndex = GetTabIndexAt(mousePos);

            if (newIndex >= 0 && newIndex != draggedIndex)
            {
                var movedTab = _tabs[draggedIndex];
                _tabs.RemoveAt(draggedIndex);
                _tabs.Insert(newIndex, movedTab);
                // Keeps the panel's child order in step with the list.
                _tabsContainer.Controls.SetChildIndex(movedTab, newIndex);
                _lastLayoutSize = Size.Empty;
                UpdateLayout();
            }
        }

        private void OnTabDragEnded(object sender, TabItem tab)
        {
            _isDragging = false;
            _dragTab = null;
            // Stops edge scrolling and forces a layout so every tab settles in its list-order
            // slot.
            _autoScrollTimer.Stop();
            _lastLayoutSize = Size.Empty;
            UpdateLayout();
        }

        /// <summary>
        /// Returns the first tab whose bounds hold the point, or -1 for gaps, the area past the
        /// last tab, or anything outside.
        /// </summary>
        private int GetTabIndexAt(Point pt)
        {
            for (int i = 0; i < _tabs.Count; i++)
            {
                if (_tabs[i].Bounds.Contains(pt))
                    return i;
            }
            return -1;
        }

        private void AutoScrollTimer_Tick(object sender, EventArgs e)
        {
            // Stops itself once the drag has ended, so a late tick does nothing.
            if (!_isDragging || _dragTab == null)
            {
                _autoScrollTimer.Stop();
                return;
            }

            int direction = 0;
            // A Tag that is not an int counts as no direction and is reset to 0.
            if (_autoScrollTimer.Tag is int dir)
                direction = dir;
            else
                _autoScrollTimer.Tag = 0;

            if (direction == 0) return;

            int newScroll = _tabsContainer.HorizontalScroll.Value + direction * SCROLL_STEP;
            // Clamped to 0 through the scroll maximum: scrolled to 5 and moving left, the value
            // becomes 0, not -5.
            newScroll = Math.Max(0, Math.Min(newScroll, _tabsContainer.HorizontalScroll.Maximum));
            _tabsContainer.HorizontalScroll.Value = newScroll;
            _tabsContainer.PerformLayout();
        }

        /// <summary>
        /// Clears the horizontal and vertical scroll bar styles from the native window, so no bars
        /// show while the strip still sets HorizontalScroll.Value from code.
        /// </summary>
        private sealed class NoScrollPanel : Panel
        {
            protected override CreateParams CreateParams
            {
                get
                {
                    var cp = base.CreateParams;
                    cp.Style &= ~0x00100000; // WS_HSCROLL
                    cp.Style &= ~0x00200000; // WS_VSCROLL
                    return cp;
                }
            }
        }
    }
}
