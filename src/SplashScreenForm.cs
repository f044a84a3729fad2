using System;
using System.Drawing;
using System.Windows.Forms;

namespace Project_Veldevex
{
    /// <summary>
    /// Borderless start window: shows the browser's name while the shared WebView2 environment is
    /// created, then closes with OK so that the main window starts.
    /// </summary>
    public class SplashScreenForm : Form
    {
        public SplashScreenForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 180);
            BackColor = Color.FromArgb(32, 32, 32);
            ForeColor = Color.White;
            Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "Project Veldevex",
                Font = new Font("Segoe UI", 20F),
                TextAlign = ContentAlignment.MiddleCenter
            });
            Shown += SplashScreenForm_Shown;
        }

        private async void SplashScreenForm_Shown(object sender, EventArgs e)
        {
            await BrowserEnvironment.InitializeAsync();
            DialogResult = DialogResult.OK;
        }
    }
}
