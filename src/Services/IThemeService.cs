/*
 * Declares a dark or light theme contract: the current mode, a change event carrying a bool,
 * theming for WinForms controls and WebView2, and loading and saving the setting.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace Project_Veldevex.Services
{
    public interface IThemeService
    {
        bool IsDarkMode { get; }
        event EventHandler<bool> ThemeChanged;

        void ToggleDarkMode(bool? enabled = null);
        void ApplyTheme(Control control);
        void ApplyThemeToWebView(WebView2 webView);
        void LoadSetting();
        void SaveSetting();
    }
}
