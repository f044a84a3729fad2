/*
 * A small fixed dialog waits for one key press, stores it in CapturedKey and closes with
 * DialogResult.OK once a key is accepted. In modifier-only mode it accepts only Ctrl, Shift or Alt
 * and returns the matching modifier flag. Otherwise it ignores bare modifier and Windows keys and
 * returns the next key together with any modifiers held down. If the window is closed without an
 * accepted key, CapturedKey stays Keys.None.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Project_Veldevex
{
    public class KeyCaptureForm : Form
    {
        private readonly bool _allowModifierOnly;
        private IContainer components;
        private Label label;

        public Keys CapturedKey { get; private set; }

        public KeyCaptureForm(bool allowModifierOnly = false)
        {
            _allowModifierOnly = allowModifierOnly;
            InitializeComponent();
            // KeyPreview lets the form's KeyDown handler see keys before the label or any focused
            // control does.
            KeyPreview = true;
            this.KeyDown += KeyCaptureForm_KeyDown;

            if (_allowModifierOnly)
                label.Text = "Press a modifier key (Ctrl, Shift, or Alt)";
            else
                label.Text = "Press any key on your keyboard";
        }

        /// <summary>
        /// In modifier-only mode the modifier key codes become modifier flags, for example ShiftKey
        /// becomes Keys.Shift and Menu becomes Keys.Alt; any other key is ignored and the dialog
        /// stays open.
        /// </summary>
        private void KeyCaptureForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (_allowModifierOnly)
            {
                Keys captured = Keys.None;
                if (e.KeyCode == Keys.ControlKey) captured = Keys.Control;
                else if (e.KeyCode == Keys.ShiftKey) captured = Keys.Shift;
                else if (e.KeyCode == Keys.Menu) captured = Keys.Alt;

                if (captured != Keys.None)
                {
                    CapturedKey = captured;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            else
            {
                // Bare modifiers and Windows keys are swallowed so the dialog keeps waiting;
                // holding Ctrl and Shift and then pressing F captures KeyData as Keys.F |
                // Keys.Control | Keys.Shift.
                if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey ||
                    e.KeyCode == Keys.Menu || e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin)
                {
                    e.Handled = true;
                    return;
                }
                CapturedKey = e.KeyData;
                e.Handled = true;
                e.SuppressKeyPress = true;
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        /// <summary>
        /// Must be called by the owner after construction; it uses the same dark and light grays as
        /// BookmarksForm.
        /// </summary>
        public void ApplyFluentStyling(bool darkMode)
        {
            if (darkMode)
            {
                this.BackColor = Color.FromArgb(32, 32, 32);
                this.ForeColor = Color.White;
                label.BackColor = Color.FromArgb(32, 32, 32);
                label.ForeColor = Color.White;
            }
            else
            {
                this.BackColor = Color.FromArgb(240, 240, 240);
                this.ForeColor = Color.Black;
                label.BackColor = Color.FromArgb(240, 240, 240);
                label.ForeColor = Color.Black;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            label = new Label();
            this.SuspendLayout();

            label.Dock = DockStyle.Fill;
            label.Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Point, 0);
            label.Location = new Point(0, 0);
            label.Name = "label";
            label.Size = new Size(350, 120);
            label.TabIndex = 0;
            label.Text = "Click on any Key on your Keyboard";
            label.TextAlign = ContentAlignment.MiddleCenter;

            this.AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(350, 120);
            this.Controls.Add(label);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            KeyPreview = true;
            MaximizeBox = false;
            MinimizeBox = false;
            this.Name = "KeyCaptureForm";
            StartPosition = FormStartPosition.CenterParent;
            this.Text = "Set Hotkey";
            this.ResumeLayout(false);
        }
    }
}
