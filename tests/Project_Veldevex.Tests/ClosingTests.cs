/*
 * Covers what the browser does when its window closes and when it starts again. The close prompt
 * must count only ordinary tabs, Cancel must keep the window, and OK with reopening must save the
 * session so the next start restores the pages in order with the same selected tab. Another test
 * checks that closing stops an unfinished download and empties the engine cache when that setting
 * is on. AppSettings is static and shared, so each test resets the settings it changes in finally.
 * The last test works only on files: the clean-exit flag and the cache folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Project_Veldevex.Services;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class ClosingTests
    {
        [Fact]
        public void Closing_AsksWithSeveralTabs_CancelKeeps_OkSavesTheSessionForNextStart() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                MainForm next = null;
                try
                {
                    await Browser.LoadAsync(form, server.Root + "kept1");
                    // A settings tab sits between the pages, and the prompt later reports "3
                    // tabs", so settings tabs are not counted.
                    await SettingsPageTests.OpenSettingsAsync(form);
                    foreach (var page in new[] { "kept2", "kept3" })
                    {
                        Browser.Tabs(form).CreateNewTab("New Tab", server.Root + page);
                        await Ui.Until(() => Browser.Current(form).WebView.Source?.ToString() == server.Root + page);
                    }
                    // The tabs are kept1, settings, kept2 and kept3, so index 2 selects kept2.
                    // Without the settings tab, kept2 is restored at index 1, which the Same check
                    // below expects.
                    Browser.Tabs(form).SelectTab(Browser.Tabs(form).Tabs[2]);

                    // By default the prompt has asking ticked and reopening unticked; Cancel must
                    // leave the window open and undisposed.
                    Ui.Answer(nameof(CloseConfirmationForm), DialogResult.Cancel, d =>
                    {
                        Assert.Contains("3 tabs", Reflect.Get<Label>(d, "MessageLabel").Text);
                        Assert.True(Reflect.Get<CheckBox>(d, "_askCheckBox").Checked);
                        Assert.False(Reflect.Get<CheckBox>(d, "_reopenCheckBox").Checked);
                    });
                    form.Close();
                    Assert.False(form.IsDisposed);
                    Assert.True(form.Visible);

                    // Ticking reopen before OK turns on OpenPreviousTabs.
                    Ui.Answer(nameof(CloseConfirmationForm), DialogResult.OK, d => Reflect.Get<CheckBox>(d, "_reopenCheckBox").Checked = true);
                    form.Close();
                    Assert.True(AppSettings.OpenPreviousTabs);
                    // A clean close removes cleanexit.flag.
                    Assert.False(File.Exists(Browser.DataFile("cleanexit.flag")));

                    next = await Browser.StartAsync();
                    var tabs = Browser.Tabs(next).Tabs;
                    // The restored tabs load asynchronously, so the test waits until their URLs
                    // match the saved order.
                    await Ui.Until(() => tabs.Select(t => t.Url).SequenceEqual(new[] { "kept1", "kept2", "kept3" }.Select(p => server.Root + p)));
                    Assert.Same(tabs[1], Browser.Current(next));
                    // The session file is consumed by the restart.
                    Assert.False(File.Exists(Browser.DataFile("session.xml")));
                }
                finally
                {
                    // Turned off again so that later starts in other tests do not reopen these
                    // tabs.
                    AppSettings.OpenPreviousTabs = false;
                    if (!form.IsDisposed) Browser.Close(form);
                    if (next != null) Browser.Close(next);
                }
            }
        });

        [Fact]
        public void Closing_StopsDownloadsAndClearsTheCacheWhenAsked() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                var service = Reflect.Get<DownloadService>(form, "_downloadService");
                await Browser.LoadAsync(form, server.Root + "cachedpage");
                string cache = Path.Combine(BrowserEnvironment.Instance.UserDataFolder, "Cache");
                // Loading the page must leave files in the engine cache, or the emptiness check
                // after closing would prove nothing.
                Assert.NotEmpty(Directory.GetFiles(cache));
                // A random suffix keeps the file name unique between runs.
                string name = "slow" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".bin";
                form.Navigate(server.Root + name);
                // Waits until bytes have arrived, so the download is still running when the window
                // closes.
                await Ui.Until(() => service.GetDownloads().Any(d => d.FileName == name && d.ReceivedBytes > 0));
                AppSettings.ClearCacheOnExit = true;
                try
                {
                    // Open download manager windows are closed first, leaving only the main window
                    // to close.
                    foreach (var manager in Application.OpenForms.OfType<DownloadManagerForm>().ToList()) manager.Close();
                    Browser.Close(form);
                    // A fresh DownloadManager reads the saved history, where the interrupted
                    // download must be marked Stopped.
                    Assert.Equal("Stopped", new DownloadManager().GetDownloads().Single(d => d.FileName == name).Status);
                    Assert.Empty(Directory.GetFiles(cache));
                }
                finally { AppSettings.ClearCacheOnExit = false; }
            }
        });

        [Fact]
        public void StartAfterACrash_WipesTheEngineCache()
        {
            AppSettings.CreateDefaultUrlConfig();
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Project_Veldevex", "WebView2Cache");
            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "left-over"), "x");
            // A flag that still says "running" means the last run did not exit cleanly. The check
            // then wipes the cache but leaves the flag's text as it is.
            File.WriteAllText(Browser.DataFile("cleanexit.flag"), "running");
            AppSettings.CheckAndClearCacheIfDirty();
            Assert.False(File.Exists(Path.Combine(cache, "left-over")));
            Assert.Equal("running", File.ReadAllText(Browser.DataFile("cleanexit.flag")));

            Directory.CreateDirectory(cache);
            File.WriteAllText(Path.Combine(cache, "kept"), "x");
            // After a clean exit has been marked, the check must keep the cache files.
            AppSettings.MarkCleanExit();
            AppSettings.CheckAndClearCacheIfDirty();
            Assert.True(File.Exists(Path.Combine(cache, "kept")));
        }
    }
}
