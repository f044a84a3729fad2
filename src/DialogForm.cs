using System.Drawing;
using System.Windows.Forms;

namespace Project_Veldevex
{
    /// <summary>
    /// Small fixed dialog shared by the browser's prompts: a message on top, optional content in
    /// the middle and a row of buttons at the bottom, in the dark or light Fluent colours.
    /// </summary>
    public class DialogForm : Form
    {
        protected readonly Label MessageLabel;
        private readonly FlowLayoutPanel _buttonPanel;

        protected DialogForm(string title, string message, int height)
        {
            Text = title;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(420, height);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            _buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 44,
                Padding = new Padding(8)
            };
            MessageLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = 64,
                Padding = new Padding(12, 10, 12, 0),
                Text = message
            };
            Controls.Add(_buttonPanel);
            Controls.Add(MessageLabel);
        }

        /// <summary>Buttons are laid out right to left in the order they are added.</summary>
        protected Button AddButton(string text, DialogResult result)
        {
            var button = new Button { Text = text, DialogResult = result, AutoSize = true, FlatStyle = FlatStyle.Flat };
            _buttonPanel.Controls.Add(button);
            if (result == DialogResult.Cancel || result == DialogResult.No) CancelButton = button;
            else if (AcceptButton == null) AcceptButton = button;
            return button;
        }

        /// <summary>Fills the space between the message and the buttons.</summary>
        protected void AddContent(Control content)
        {
            content.Dock = DockStyle.Fill;
            Controls.Add(content);
            content.BringToFront();
        }

        public void ApplyFluentStyling(bool darkMode) => ApplyColors(this, darkMode);

        private static void ApplyColors(Control parent, bool darkMode)
        {
            if (parent is Button || parent is TextBox)
                parent.BackColor = darkMode ? Color.FromArgb(62, 62, 62) : Color.White;
            else
                parent.BackColor = darkMode ? Color.FromArgb(32, 32, 32) : Color.FromArgb(240, 240, 240);
            parent.ForeColor = darkMode ? Color.White : Color.Black;
            foreach (Control child in parent.Controls)
                ApplyColors(child, darkMode);
        }
    }
}
