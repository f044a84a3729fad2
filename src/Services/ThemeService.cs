/*
 * Keeps a dark-mode flag and persists it in a shared key=value settings file. It applies matching
 * colours to WinForms windows, toolbars, status bars, text boxes and WebView2 content. The
 * constructor loads the flag. ToggleDarkMode changes it, saves it and raises ThemeChanged, but
 * applies nothing itself. ApplyTheme and ApplyThemeToWebView read the flag at the moment they are
 * called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Project_Veldevex.UI;

namespace Project_Veldevex.Services
{
    public class ThemeService : IThemeService
    {
        private const string DarkModeSettingKey = "DarkModeEnabled";
        private readonly string _settingsPath;

        public event EventHandler<bool> ThemeChanged;

        public bool IsDarkMode => _darkModeEnabled;
        /// <summary>
        /// Dark until LoadSetting reads the file.
        /// </summary>
        private bool _darkModeEnabled = true;

        public ThemeService()
        {
            _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Project_Veldevex", "appsettings.txt");
            LoadSetting();
        }

        public void LoadSetting()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var lines = File.ReadAllLines(_settingsPath);
                    // Matches the key at the start of a line, case-sensitively; if no line has it,
                    // the current value stays.
                    var line = lines.FirstOrDefault(l => l.StartsWith(DarkModeSettingKey + "="));
                    if (line != null)
                    {
                        // A value that bool.Parse rejects throws, and the catch resets the flag to
                        // dark.
                        _darkModeEnabled = bool.Parse(line.Substring(DarkModeSettingKey.Length + 1));
                    }
                }
                else
                {
                    // With no file yet, dark mode is the default and the file is created holding
                    // it.
                    _darkModeEnabled = true;
                    SaveSetting();
                }
            }
            catch (Exception)
            {
                _darkModeEnabled = true;
            }
        }

        public void SaveSetting()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath));
                // Other keys in the file are read and written back, so only this key changes.
                // Lines that do not split into exactly two parts on '=' are not carried over.
                var settings = new Dictionary<string, string>();
                if (File.Exists(_settingsPath))
                {
                    foreach (var line in File.ReadAllLines(_settingsPath))
                    {
                        var parts = line.Split('=');
                        if (parts.Length == 2) settings[parts[0]] = parts[1];
                    }
                }
                settings[DarkModeSettingKey] = _darkModeEnabled.ToString();
                // Rewrites the whole file.
                using (var writer = new StreamWriter(_settingsPath))
                {
                    foreach (var setting in settings) writer.WriteLine($"{setting.Key}={setting.Value}");
                }
            }
            catch (Exception)
            {
            }
        }

        public void ToggleDarkMode(bool? enabled = null)
        {
            if (enabled == null) enabled = !_darkModeEnabled;
            // Requesting the current value does nothing: no save and no event.
            if (enabled == _darkModeEnabled) return;

            _darkModeEnabled = enabled.Value;
            SaveSetting();
            // The event fires after saving and carries the new value.
            ThemeChanged?.Invoke(this, _darkModeEnabled);
        }

        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        private enum BackdropType
        {
            None = 1,
            Mica = 2,
            Acrylic = 3,
            Tabbed = 4
        }

        public void ApplyTheme(Control control)
        {
            if (control == null) return;
            
            // Only a Form gets window-level attributes and colours. The recursion then styles its
            // descendants; a non-Form control passed in is not itself recoloured.
            ApplyDwmAttributes(control as Form);
            ApplyToChildControls(control);
        }

        private void ApplyDwmAttributes(Form form)
        {
            if (form == null || form.Handle == IntPtr.Zero) return;

            // The dark title bar attribute is set on Windows 10 or later, and the Mica backdrop
            // only from build 22000. Return codes from DwmSetWindowAttribute are ignored.
            if (Environment.OSVersion.Version.Major >= 10)
            {
                int useDarkMode = _darkModeEnabled ? 1 : 0;
                DwmSetWindowAttribute(form.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDarkMode, sizeof(int));

                if (Environment.OSVersion.Version.Build >= 22000)
                {
                    int backdropType = (int)BackdropType.Mica;
                    DwmSetWindowAttribute(form.Handle, DWMWA_SYSTEMBACKDROP_TYPE, ref backdropType, sizeof(int));
                }
            }

            form.BackColor = _darkModeEnabled ? Color.FromArgb(32, 32, 32) : Color.FromArgb(240, 240, 240);
            form.ForeColor = _darkModeEnabled ? Color.White : Color.FromArgb(30, 30, 30);
        }

        private void ApplyToChildControls(Control parent)
        {
            // Depth-first over every descendant.
            foreach (Control control in parent.Controls)
            {
                ApplyThemeToControl(control);
                if (control.HasChildren)
                {
                    ApplyToChildControls(control);
                }
            }
        }

        /// <summary>
        /// Controls of any other type keep their colours.
        /// </summary>
        private void ApplyThemeToControl(Control control)
        {
            // StatusStrip derives from ToolStrip, so it is left to its own branch below.
            if (control is ToolStrip toolStrip && control is not StatusStrip)
            {
                toolStrip.BackColor = _darkModeEnabled ? Color.FromArgb(45, 45, 45) : Color.FromArgb(255, 255, 255);
                toolStrip.ForeColor = _darkModeEnabled ? Color.White : Color.FromArgb(30, 30, 30);
                // A new renderer is created on each call so it carries the current mode.
                toolStrip.Renderer = new FluentToolStripRenderer(_darkModeEnabled);
            }
            else if (control is StatusStrip statusStrip)
            {
                statusStrip.BackColor = _darkModeEnabled ? Color.FromArgb(45, 45, 45) : Color.FromArgb(255, 255, 255);
                statusStrip.ForeColor = _darkModeEnabled ? Color.White : Color.FromArgb(30, 30, 30);
                statusStrip.Renderer = new FluentStatusStripRenderer(_darkModeEnabled);
            }
            else if (control is TextBoxBase textBox)
            {
                textBox.BackColor = _darkModeEnabled ? Color.FromArgb(62, 62, 62) : Color.FromArgb(220, 220, 220);
                textBox.ForeColor = _darkModeEnabled ? Color.White : Color.Black;
            }
        }

        public void ApplyThemeToWebView(WebView2 webView)
        {
            // Nothing happens until CoreWebView2 is initialised, so a view themed too early needs
            // another call later.
            if (webView?.CoreWebView2 != null)
            {
                try
                {
                    // Sets the preferred scheme on the view's profile; any error is swallowed.
                    webView.CoreWebView2.Profile.PreferredColorScheme = _darkModeEnabled ? CoreWebView2PreferredColorScheme.Dark : CoreWebView2PreferredColorScheme.Light;
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
