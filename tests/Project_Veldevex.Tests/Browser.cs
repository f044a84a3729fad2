using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Project_Veldevex.Tests
{
    /// <summary>Starts and closes the browser the way Program.Main joins it.</summary>
    public static class Browser
    {
        public static async Task<MainForm> StartAsync()
        {
            AppSettings.CreateDefaultUrlConfig();
            AppSettings.Initialize();
            AppSettings.CheckAndClearCacheIfDirty();
            using (var splash = new SplashScreenForm())
                Assert.Equal(DialogResult.OK, splash.ShowDialog());
            var form = new MainForm();
            form.Show();
            await Ui.Until(() => Tabs(form)?.CurrentTab?.WebView?.CoreWebView2 != null);
            return form;
        }

        /// <summary>A file in the browser's settings folder, ApplicationData/Project_Veldevex.</summary>
        public static string DataFile(string name) =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Project_Veldevex", name);

        public static TabManager Tabs(MainForm form) => Reflect.Get<TabManager>(form, "_tabManager");

        public static WebView2Tab Current(MainForm form) => Tabs(form).CurrentTab;

        public static ToolStripItem Button(MainForm form, string text) =>
            Reflect.Get<ToolStrip>(form, "_toolbar").Items.Cast<ToolStripItem>().First(i => i.Text == text);

        /// <summary>Opens a page in the current tab and waits for it to load.</summary>
        public static async Task LoadAsync(MainForm form, string url)
        {
            form.Navigate(url);
            await Ui.Until(() => Current(form).WebView.Source?.ToString() == url && !Reflect.Get<ToolStripProgressBar>(form, "progressBar").Visible);
        }

        public static void Close(MainForm form)
        {
            if (AppSettings.AskBeforeClosingMultipleTabs && Tabs(form).Tabs.Count(t => !t.IsSettingsTab) > 1)
                Ui.Answer(nameof(CloseConfirmationForm), DialogResult.OK);
            form.Close();
            // The program ends with its window; the tests' loop goes on, so a pending refresh of the
            // disposed suggestions pop-up is stopped.
            Reflect.Get<Timer>(form, "_suggestionsTimer").Stop();
        }
    }
}
