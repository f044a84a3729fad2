/*
 * Checks toolbar actions, theming, favicons and crash logging against the running browser. Most
 * tests start the full window with Browser.StartAsync, often against a local PageServer, press
 * toolbar buttons found by their text, and close the window in finally so the next test starts
 * fresh. Dialog replies are registered beforehand with Ui.Answer, whose callback can also read the
 * dialog's contents before it closes. Results are checked in live controls and in files in the
 * settings folder, partly through fresh service instances that read those files. The dark-mode
 * test restarts the browser to see the setting kept and restores the starting theme at the end.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Project_Veldevex.Services;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class BrowserJobTests
    {
        [Fact]
        public void Home_YesGoesToTheHomeUrl_NoStays() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    await Browser.LoadAsync(form, server.Root + "here");
                    string message = null;
                    // The No reply must leave the page alone, and the callback captures the dialog
                    // text so the prompt can be checked for the home URL.
                    Ui.Answer(nameof(HomeConfirmationDialog), DialogResult.No, d => message = Reflect.Get<Label>(d, "MessageLabel").Text);
                    Browser.Button(form, "⌂").PerformClick();
                    Assert.Contains(BrowserConfig.CurrentEngine.HomeUrl, message);
                    // The short pause gives a wrongly started navigation time to appear; checking
                    // the address at once would pass even if a home load were about to begin.
                    await Task.Delay(300);
                    Assert.Equal(server.Root + "here", Browser.Current(form).WebView.Source.ToString());

                    Ui.Answer(nameof(HomeConfirmationDialog), DialogResult.Yes);
                    Browser.Button(form, "⌂").PerformClick();
                    // The second argument gives this wait a larger timeout than the earlier waits.
                    await Ui.Until(() => Browser.Current(form).WebView.Source.ToString() == BrowserConfig.CurrentEngine.HomeUrl, 30000);
                }
                finally { Browser.Close(form); }
            }
        });

        [Fact]
        public void BookmarkButton_AddsThenRemovesTheCurrentPage() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    string url = server.Root + "mark";
                    await Browser.LoadAsync(form, url);
                    // The same item reference is kept, because the button's text changes to a
                    // filled star once the page is bookmarked, and a second lookup by "☆" would no
                    // longer find it.
                    var star = Browser.Button(form, "☆");
                    star.PerformClick();
                    Assert.Equal("★", star.Text);
                    // The bookmark is checked both in the raw bookmarks.xml and through a fresh
                    // service; its title is the one the test server's page for this path reports.
                    Assert.Contains(url, File.ReadAllText(Browser.DataFile("bookmarks.xml")));
                    Assert.Contains(new BookmarkService().GetBookmarks(), b => b.Url == url && b.Title == "Page mark");

                    // A second click on the filled star removes the bookmark again and clears it
                    // from the saved file.
                    star.PerformClick();
                    Assert.Equal("☆", star.Text);
                    Assert.DoesNotContain(url, File.ReadAllText(Browser.DataFile("bookmarks.xml")));
                }
                finally { Browser.Close(form); }
            }
        });

        [Fact]
        public void AboutAndSupport_OpenInTheThemeAndClose() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            try
            {
                // Color.Empty matches neither expected colour, so the assertion fails if the
                // dialog callback never ran.
                Color back = Color.Empty;
                Ui.Answer(nameof(AboutForm), DialogResult.OK, d => back = d.BackColor);
                Browser.Button(form, "About").PerformClick();
                // The expected background follows the current theme: dark gives (32, 32, 32) and
                // light gives (240, 240, 240).
                Assert.Equal(Reflect.Get<ThemeService>(form, "_themeService").IsDarkMode ? Color.FromArgb(32, 32, 32) : Color.FromArgb(240, 240, 240), back);

                string folder = null;
                Ui.Answer(nameof(SupportForm), DialogResult.Cancel, d => folder = d.Controls.OfType<TextBox>().Single().Text);
                Browser.Button(form, "❓").PerformClick();
                // The directory part of any DataFile path is the settings folder itself, which the
                // support dialog shows in its only text box.
                Assert.Equal(Path.GetDirectoryName(Browser.DataFile("x")), folder);
                // After both replies, no dialog window may remain open.
                Assert.Empty(Application.OpenForms.OfType<DialogForm>());
            }
            finally { Browser.Close(form); }
        });

        [Fact]
        public void Favicon_ComesFromTheSiteElseTheDefaultIcon() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    var tab = Browser.Current(form);
                    await Browser.LoadAsync(form, server.Root + "icon");
                    // Waits until the tab icon is a bitmap whose pixel at (8, 8) is red, meaning
                    // the site's own favicon has replaced the placeholder.
                    await Ui.Until(() => tab.TabItem.Icon is Bitmap b && b.GetPixel(8, 8).ToArgb() == Color.Red.ToArgb(), 15000);

                    // With no icon given, UpdateFavicon falls back to the default icon, which is
                    // not red at that pixel.
                    TabManager.UpdateFavicon(tab, null);
                    Assert.NotEqual(Color.Red.ToArgb(), ((Bitmap)tab.TabItem.Icon).GetPixel(8, 8).ToArgb());
                }
                finally { Browser.Close(form); }
            }
        });

        [Fact]
        public void DarkModeToggle_SwitchesWindowPagesAndSettingsAndIsKeptAtNextStart() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            var theme = Reflect.Get<ThemeService>(form, "_themeService");
            // The starting theme is remembered so that finally can put it back for later tests.
            bool dark = theme.IsDarkMode;
            try
            {
                var page = (await SettingsPageTests.OpenSettingsAsync(form)).WebView.CoreWebView2;
                // Sends the toggle message to the settings page and waits for its reply whose text
                // begins with the updateTheme message.
                string answer = await SettingsPageTests.AskAsync(page, "DARK_MODE_TOGGLE:" + (!dark).ToString().ToLower(), "{\"type\":\"updateTheme\"");
                Assert.Contains("\"dark\":" + (!dark).ToString().ToLower(), answer);
                // The expected colours are those of the opposite theme; for example, starting in
                // light mode means the form must now be (32, 32, 32).
                Assert.Equal(dark ? Color.FromArgb(240, 240, 240) : Color.FromArgb(32, 32, 32), form.BackColor);
                Assert.Equal(dark ? Color.FromArgb(255, 255, 255) : Color.FromArgb(45, 45, 45), Reflect.Get<ToolStrip>(form, "_toolbar").BackColor);
                Assert.All(Browser.Tabs(form).Tabs, t => Assert.Equal(dark ? CoreWebView2PreferredColorScheme.Light : CoreWebView2PreferredColorScheme.Dark,
                    t.WebView.CoreWebView2.Profile.PreferredColorScheme));
                // The new setting must be written to appsettings.txt and read back by a fresh
                // ThemeService.
                Assert.Contains("DarkModeEnabled=" + !dark, File.ReadAllText(Browser.DataFile("appsettings.txt")));
                Assert.Equal(!dark, new ThemeService().IsDarkMode);

                Browser.Close(form);
                // After a restart the tab title colour follows the saved theme: black in light
                // mode, white in dark mode.
                form = await Browser.StartAsync();
                Assert.Equal(dark ? Color.Black : Color.White, Reflect.Get<Label>(Browser.Current(form).TabItem, "_titleLabel").ForeColor);
            }
            finally
            {
                // Runs against whichever window is current, possibly the restarted one, so the
                // theme is restored even if an assertion failed.
                Reflect.Get<ThemeService>(form, "_themeService").ToggleDarkMode(dark);
                Browser.Close(form);
            }
        });

        [Fact]
        public void CrashLog_RecordsTheExceptionInCrashLog()
        {
            // Program is looked up by name in the browser's assembly, and its private LogError is
            // called with a source label and an exception.
            Reflect.Call(typeof(MainForm).Assembly.GetType("Project_Veldevex.Program"), "LogError", "Application.ThreadException", new InvalidOperationException("boom"));
            // Each log line has the form "[source] ExceptionType: message".
            Assert.Contains("[Application.ThreadException] InvalidOperationException: boom", File.ReadAllText(Browser.DataFile("crash.log")));
        }
    }
}
