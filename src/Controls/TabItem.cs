/*
 * Draws one tab of a tab strip: an icon, a title label and a close button placed by hand on
 * resize, over a background painted from selected, hovered and theme state. Left-button presses on
 * the tab, its icon or its label feed one small state machine that tells a click from a drag once
 * the pointer moves more than 5 pixels. Each outcome is reported through an event that carries the
 * tab itself. The close button only raises its own event; removing the tab is left to whoever
 * handles it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Project_Veldevex.Controls
{
    public class TabItem : UserControl
    {
        #region Fields
        private readonly SafePictureBox _iconBox;
        private readonly Label _titleLabel;
        private readonly Button _closeButton;
        private bool _isSelected;
        /// <summary>
        /// Set once the pointer passes the drag threshold during a press; on release it decides
        /// between DragEnded and Clicked.
        /// </summary>
        private bool _isDragging;
        private bool _darkMode = true;
        /// <summary>
        /// Press position in this tab's client coordinates, the origin for the threshold test.
        /// </summary>
        private Point _dragStart;
        /// <summary>
        /// True from a left press until its release; moves without it raise nothing.
        /// </summary>
        private bool _mouseDown;
        private bool _isHovered;
        #endregion

        #region Events
        /// <summary>
        /// Every event passes this tab as both sender and argument.
        /// </summary>
        public event EventHandler<TabItem> Clicked;
        public event EventHandler<TabItem> CloseClicked;
        public event EventHandler<TabItem> DragStarted;
        public event EventHandler<TabItem> DragMoved;
        public event EventHandler<TabItem> DragEnded;
        #endregion

        #region Properties
        public string Title
        {
            get => _titleLabel.Text;
            set => _titleLabel.Text = value;
        }

        public Image Icon
        {
            get => _iconBox.Image;
            // Null falls back to a new placeholder circle, so clearing the icon shows the
            // placeholder rather than an empty box.
            set => _iconBox.Image = value ?? CreateDefaultFavicon();
        }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                // Repaints so the background and border follow the new state.
                Invalidate();
            }
        }
        #endregion

        public TabItem()
        {
            // The 3-pixel top and bottom padding sets the band OnResize centres the children in: a
            // 36-pixel tab leaves 30 pixels.
            Padding = new Padding(0, 3, 0, 3);

            // Icon
            _iconBox = new SafePictureBox
            {
                Size = new Size(16, 16),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent,
                Image = CreateDefaultFavicon()
            };

            // Title label
            _titleLabel = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9F),
                ForeColor = Color.White,
                BackColor = Color.Transparent
            };

            // Close button
            _closeButton = new Button
            {
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = {
                    BorderSize = 0,
                    MouseOverBackColor = Color.FromArgb(100, 200, 200, 200)
                },
                BackColor = Color.Transparent,
                Text = "✕",
                Font = new Font("Segoe UI", 7F),
                ForeColor = Color.White,
                Size = new Size(20, 20),
                Cursor = Cursors.Hand
            };
            // The button's own mouse events are not forwarded, so pressing it neither selects nor
            // drags the tab.
            _closeButton.Click += (s, e) => CloseClicked?.Invoke(this, this);

            Controls.Add(_iconBox);
            Controls.Add(_titleLabel);
            Controls.Add(_closeButton);

            // Keeps the button above the label when a narrow tab's 10-pixel minimum label width
            // overlaps it.
            _closeButton.BringToFront();

            // Mouse events
            MouseDown += TabItem_MouseDown;
            MouseMove += TabItem_MouseMove;
            MouseUp += TabItem_MouseUp;

            // OnMouseDown and its siblings raise this tab's own mouse events, so presses on the
            // icon or label reach the same handlers as presses on the tab.
            _iconBox.MouseDown += (s, e) => OnMouseDown(e);
            _iconBox.MouseMove += (s, e) => OnMouseMove(e);
            _iconBox.MouseUp += (s, e) => OnMouseUp(e);

            _titleLabel.MouseDown += (s, e) => OnMouseDown(e);
            _titleLabel.MouseMove += (s, e) => OnMouseMove(e);
            _titleLabel.MouseUp += (s, e) => OnMouseUp(e);

            // Hover effects
            MouseEnter += (s, e) => { _isHovered = true; Invalidate(); };
            MouseLeave += (s, e) => { _isHovered = false; Invalidate(); };

            // Each child sets and clears the same flag as the tab, so the highlight stays while
            // the pointer is over the icon, label or close button.
            _iconBox.MouseEnter += (s, e) => { _isHovered = true; Invalidate(); };
            _iconBox.MouseLeave += (s, e) => { _isHovered = false; Invalidate(); };

            _titleLabel.MouseEnter += (s, e) => { _isHovered = true; Invalidate(); };
            _titleLabel.MouseLeave += (s, e) => { _isHovered = false; Invalidate(); };

            _closeButton.MouseEnter += (s, e) => { _isHovered = true; Invalidate(); };
            _closeButton.MouseLeave += (s, e) => { _isHovered = false; Invalidate(); };

            Size = new Size(200, 36);
            // ResizeRedraw repaints the whole tab on resize so the inset border tracks the new
            // size; double buffering avoids flicker when state changes repaint it.
            SetStyle(ControlStyles.UserPaint |
                    ControlStyles.ResizeRedraw |
                    ControlStyles.AllPaintingInWmPaint |
                    ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
        }

        /// <summary>
        /// For the default 200×36 tab the inner band is 30 pixels high: the icon lands at (6, 10),
        /// the close button at (176, 8), and the label spans x 28 to 172, 144 pixels wide.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            int h = Height;
            int w = Width;
            int top = Padding.Top;
            int innerHeight = h - Padding.Top - Padding.Bottom;

            // Icon: 6px left padding, vertically centered
            _iconBox.Location = new Point(6, top + (innerHeight - 16) / 2);

            // Close button: 4px right padding, vertically centered
            _closeButton.Location = new Point(w - 24, top + (innerHeight - 20) / 2);

            // Title label: between icon and close button, fills remaining space
            int labelLeft = 6 + 16 + 6; // 6px gap between icon and title
            int labelRight = w - 4 - 20 - 4; // 4px gap between close button and title
            // Tabs narrower than 66 pixels would leave under 10 pixels, so the label is held at 10
            // and starts to run under the close button.
            int labelWidth = Math.Max(labelRight - labelLeft, 10);

            _titleLabel.SetBounds(labelLeft, top, labelWidth, innerHeight);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Determine background color
            Color bgColor;
            // Selection outranks hover: a selected tab keeps its selected colour even under the
            // pointer.
            if (IsSelected)
                bgColor = _darkMode ? Color.FromArgb(62, 62, 62) : Color.FromArgb(200, 200, 200);
            else if (_isHovered)
                bgColor = _darkMode ? Color.FromArgb(52, 52, 52) : Color.FromArgb(220, 220, 220);
            else
                bgColor = _darkMode ? Color.FromArgb(45, 45, 45) : Color.FromArgb(240, 240, 240);

            using (var brush = new SolidBrush(bgColor))
                e.Graphics.FillRectangle(brush, ClientRectangle);

            // Selected border
            if (IsSelected)
            {
                // Selected tabs get a 1-pixel blue outline inset by one pixel from the edge.
                using (var borderPen = new Pen(Color.FromArgb(0, 120, 215), 1))
                {
                    var rect = new Rectangle(1, 1, Width - 2, Height - 2);
                    e.Graphics.DrawRectangle(borderPen, rect);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // children (icon, label, close button) paint themselves
        }

        /// <summary>
        /// Capturing the mouse keeps move and release events coming to this tab after the pointer
        /// leaves it, which a drag needs.
        /// </summary>
        private void TabItem_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Reads the screen position instead of e.Location because events forwarded from
                // the icon or label carry child-relative coordinates.
                _dragStart = PointToClient(Control.MousePosition);
                _isDragging = false;
                _mouseDown = true;
                Capture = true;
            }
        }

        private void TabItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && _mouseDown)
            {
                if (!_isDragging)
                {
                    var current = PointToClient(Control.MousePosition);
                    // The threshold is more than 5 pixels on either axis: moving 6 pixels right
                    // starts a drag, while 5 right and 5 down does not.
                    if (Math.Abs(current.X - _dragStart.X) > 5 ||
                        Math.Abs(current.Y - _dragStart.Y) > 5)
                    {
                        _isDragging = true;
                        // DragStarted fires once per press; the move that crosses the threshold
                        // raises no DragMoved, later moves do.
                        DragStarted?.Invoke(this, this);
                    }
                }
                else
                {
                    DragMoved?.Invoke(this, this);
                }
            }
        }

        private void TabItem_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                Capture = false;

                // A click is reported on release, and only if the press began here and never
                // became a drag.
                if (!_isDragging && _mouseDown)
                {
                    Clicked?.Invoke(this, this);
                }
                else if (_isDragging)
                {
                    _isDragging = false;
                    DragEnded?.Invoke(this, this);
                }

                _mouseDown = false;
            }
        }

        /// <summary>
        /// Only the dark-mode flag and the children's colours change here; the background colour is
        /// chosen again on the repaint this requests.
        /// </summary>
        public void UpdateTheme(bool darkMode)
        {
            _darkMode = darkMode;
            _titleLabel.ForeColor = darkMode ? Color.White : Color.Black;
            _closeButton.ForeColor = darkMode ? Color.White : Color.Black;
            _closeButton.FlatAppearance.MouseOverBackColor = darkMode
                ? Color.FromArgb(100, 200, 200, 200)
                : Color.FromArgb(100, 50, 50, 50);
            Invalidate();
        }

        /// <summary>
        /// Returns a new 16×16 bitmap on every call, a grey filled circle with a darker outline on
        /// a transparent background; the caller owns it.
        /// </summary>
        public static Image CreateDefaultFavicon()
        {
            var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                using (var brush = new SolidBrush(Color.FromArgb(160, 160, 160)))
                {
                    g.FillEllipse(brush, 1, 1, 14, 14);
                }
                using (var pen = new Pen(Color.FromArgb(120, 120, 120), 1))
                {
                    g.DrawEllipse(pen, 1, 1, 14, 14);
                }
            }
            return bmp;
        }
    }
}
