/*
 * Exercises the settings tab's message protocol. The settings page posts text commands such as
 * GET_SEARCH_ENGINE, and the browser posts back answers that start with a known prefix.
 * OpenSettingsAsync opens the tab from the gear button, and AskAsync pairs one command with its
 * answer; HotkeyTests reuses both. Tests count PostedWebMessages to prove that a message got no
 * answer. Settings changed through the page are static and shared, so tests that change them put
 * them back in finally blocks before closing the browser.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Project_Veldevex.Services;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class SettingsPageTests
    {
        internal static async Task<WebView2Tab> OpenSettingsAsync(MainForm form)
        {
            Browser.Button(form, "⚙").PerformClick();
            // The private _settingsTab field and its CoreWebView2 are null until the tab is
            // created and initialised, hence the null-conditional chain. The title "Settings"
            // marks the page as loaded.
            await Ui.Until(() => Reflect.Get<WebView2Tab>(form, "_settingsTab")?.WebView.CoreWebView2?.DocumentTitle == "Settings");
            return Reflect.Get<WebView2Tab>(form, "_settingsTab");
        }

        /// <summary>Plays the page's postMessage and waits for the browser's answer with that prefix.</summary>
        internal static async Task<string> AskAsync(CoreWebView2 page, string message, string answerPrefix)
        {
            // Only messages posted after this count are searched, so an older answer with the same
            // prefix cannot end the wait.
            int before = page.PostedWebMessages.Count;
            page.PostMessageFromPage(message);
            await Ui.Until(() => page.PostedWebMessages.Skip(before).Any(m => m.StartsWith(answerPrefix)));
            // If several matching answers arrived, the last one is returned.
            return page.PostedWebMessages.Skip(before).Last(m => m.StartsWith(answerPrefix));
        }

        [Fact]
        public void SettingsTab_AnswersThePageAndStopsWhenClosed() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            try
            {
                var tab = await OpenSettingsAsync(form);
                var page = tab.WebView.CoreWebView2;
                Assert.Equal("CURRENT_ENGINE:" + BrowserConfig.SearchEngineName, await AskAsync(page, "GET_SEARCH_ENGINE", "CURRENT_ENGINE:"));

                Browser.Tabs(form).RemoveTab(tab);
                // Removing the tab clears the form's _settingsTab reference.
                Assert.Null(Reflect.Get<WebView2Tab>(form, "_settingsTab"));
                int count = page.PostedWebMessages.Count;
                page.PostMessageFromPage("GET_SEARCH_ENGINE");
                // The closed tab's page is given 300 ms to answer, and an unchanged count shows
                // its messages are no longer handled.
                await Task.Delay(300);
                Assert.Equal(count, page.PostedWebMessages.Count);

                var again = await OpenSettingsAsync(form);
                // Reopening builds a new tab, and that tab answers again.
                Assert.NotSame(tab, again);
                await AskAsync(again.WebView.CoreWebView2, "GET_SEARCH_ENGINE", "CURRENT_ENGINE:");
            }
            finally { Browser.Close(form); }
        });

        [Fact]
        public void SettingsMessages_ChangeAndReportEngineCacheCloseAndGpuSettings() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            try
            {
                var page = (await OpenSettingsAsync(form)).WebView.CoreWebView2;
                page.PostMessageFromPage("SET_SEARCH_ENGINE:DuckDuckGo");
                // An unknown engine name is ignored, so DuckDuckGo stays selected.
                page.PostMessageFromPage("SET_SEARCH_ENGINE:Nowhere");
                Assert.Equal("CURRENT_ENGINE:DuckDuckGo", await AskAsync(page, "GET_SEARCH_ENGINE", "CURRENT_ENGINE:"));

                page.PostMessageFromPage("TOGGLE_CLEAR_CACHE_ON_EXIT:true");
                Assert.Equal("CACHE_SETTINGS:true", await AskAsync(page, "GET_CACHE_SETTINGS", "CACHE_SETTINGS:"));
                page.PostMessageFromPage("TOGGLE_ASK_BEFORE_CLOSING:false");
                page.PostMessageFromPage("TOGGLE_OPEN_PREVIOUS_TABS:true");
                // CLOSE_SETTINGS lists ask-before-closing first and open-previous-tabs second.
                Assert.Equal("CLOSE_SETTINGS:false,true", await AskAsync(page, "GET_CLOSE_SETTINGS", "CLOSE_SETTINGS:"));
                // The GPU toggle answers at once and is written to settings.xml.
                Assert.Equal("GPU_STATUS:off", await AskAsync(page, "TOGGLE_GPU_RENDERING:false", "GPU_STATUS:"));
                Assert.Contains("<UseGpuRendering>false</UseGpuRendering>", File.ReadAllText(Browser.DataFile("settings.xml")));

                // The GPU choice reaches the engine at the next start.
                var instance = typeof(BrowserEnvironment).GetProperty("Instance");
                var current = instance.GetValue(null);
                // Clearing the static Instance makes InitializeAsync build a fresh environment
                // from the current settings. The saved instance is put back afterwards, so the
                // running browser keeps the environment its tabs were created with.
                instance.SetValue(null, null);
                await BrowserEnvironment.InitializeAsync();
                Assert.Contains("--disable-gpu", BrowserEnvironment.Instance.AdditionalBrowserArguments);
                instance.SetValue(null, current);
            }
            finally
            {
                // Puts back the values that the other tests expect.
                BrowserConfig.SearchEngineName = "Bing";
                AppSettings.ClearCacheOnExit = false;
                AppSettings.AskBeforeClosingMultipleTabs = true;
                AppSettings.OpenPreviousTabs = false;
                AppSettings.UseGpuRendering = true;
                Browser.Close(form);
            }
        });

        [Fact]
        public void SettingsMessages_ClearCachePrivacyUpdateCheckManagersAndRefresh() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    // Loading a served page first leaves files in the engine's Cache folder, so
                    // the clear can be seen to remove them.
                    await Browser.LoadAsync(form, server.Root + "cached");
                    var web = Browser.Current(form).WebView.CoreWebView2;
                    var page = (await OpenSettingsAsync(form)).WebView.CoreWebView2;
                    string cache = Path.Combine(BrowserEnvironment.Instance.UserDataFolder, "Cache");
                    Assert.NotEmpty(Directory.GetFiles(cache));
                    Assert.Equal("CLEAR_CACHE_RESULT:success", await AskAsync(page, "CLEAR_BROWSER_CACHE", "CLEAR_CACHE_RESULT:"));
                    Assert.Empty(Directory.GetFiles(cache));

                    string strict = await AskAsync(page, "PRIVACY_SETTINGS:{\"protectionLevel\":\"Strict\"}", "{\"type\":\"updatePrivacy\"");
                    Assert.Contains("\"protectionLevel\":\"Strict\"", strict);
                    // Strict is applied to the profile of every open tab.
                    Assert.All(Browser.Tabs(form).Tabs, t => Assert.Equal(CoreWebView2TrackingPreventionLevel.Strict, t.WebView.CoreWebView2.Profile.PreferredTrackingPreventionLevel));
                    // Custom, with cookie blocking off and cryptominer blocking on, is echoed back
                    // with isCustom true and maps the web tab's profile to Basic.
                    string custom = await AskAsync(page, "PRIVACY_SETTINGS:{\"protectionLevel\":\"Custom\",\"customCookiesEnabled\":false,\"customCryptominersEnabled\":true}", "{\"type\":\"updatePrivacy\"");
                    Assert.Contains("\"customCookiesEnabled\":false", custom);
                    Assert.Contains("\"customCryptominersEnabled\":true", custom);
                    Assert.Contains("\"isCustom\":true", custom);
                    Assert.Equal(CoreWebView2TrackingPreventionLevel.Basic, web.Profile.PreferredTrackingPreventionLevel);
                    await AskAsync(page, "PRIVACY_SETTINGS:{\"protectionLevel\":\"Standard\"}", "{\"type\":\"updatePrivacy\"");
                    // Standard is stored in AppSettings.Privacy, which leaves later tests at that
                    // level.
                    Assert.Equal("Standard", AppSettings.Privacy.ProtectionLevel);

                    Assert.Contains("\"found\":false", await AskAsync(page, "CHECK_FOR_UPDATE", "{\"type\":\"updateCheckResult\""));

                    page.PostMessageFromPage("OPEN_DOWNLOAD_MANAGER");
                    await Ui.Until(() => Application.OpenForms.OfType<DownloadManagerForm>().Any());
                    // The download manager is closed directly. The bookmarks dialog is answered
                    // with Cancel through a Ui.Answer registered before it opens.
                    Application.OpenForms.OfType<DownloadManagerForm>().Single().Close();
                    Ui.Answer(nameof(BookmarksForm), DialogResult.Cancel);
                    page.PostMessageFromPage("OPEN_BOOKMARK_MANAGER");
                    await Ui.Until(() => Application.OpenForms.OfType<BookmarksForm>().Any());
                    await Ui.Until(() => !Application.OpenForms.OfType<BookmarksForm>().Any());

                    int loads = 0;
                    web.NavigationStarting += (s, e) => loads++;
                    page.PostMessageFromPage("REFRESH_ALL_TABS");
                    // A NavigationStarting on the web tab shows that REFRESH_ALL_TABS reloads it,
                    // while the settings page keeps its title.
                    await Ui.Until(() => loads == 1);
                    Assert.Equal("Settings", page.DocumentTitle);
                }
                finally { Browser.Close(form); }
            }
        });

        [Fact]
        public void SettingsMessages_UnknownOrMalformedAreIgnored() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            try
            {
                var page = (await OpenSettingsAsync(form)).WebView.CoreWebView2;
                // This first GET_GPU_SETTINGS sets the baseline count of posted messages.
                await AskAsync(page, "GET_GPU_SETTINGS", "GPU_STATUS:");
                int count = page.PostedWebMessages.Count;
                // The bad inputs are an unknown command, CAPTURE_HOTKEY without a part, unknown
                // actions and a non-boolean toggle value.
                foreach (var message in new[] { "HELLO", "CAPTURE_HOTKEY:Back", "CAPTURE_HOTKEY:Nope|key", "CLEAR_HOTKEY:Nope", "DARK_MODE_TOGGLE:maybe" })
                    page.PostMessageFromPage(message);
                await AskAsync(page, "GET_GPU_SETTINGS", "GPU_STATUS:");
                // The final GET_GPU_SETTINGS answer is the only new message, so none of the bad
                // inputs was answered, and no capture dialog opened.
                Assert.Equal(count + 1, page.PostedWebMessages.Count);
                Assert.Empty(Application.OpenForms.OfType<KeyCaptureForm>());

                // A web site opened in the settings tab gets no answer and changes nothing.
                using (var server = new PageServer())
                {
                    // Selecting the settings tab and loading a served page in it replaces the
                    // settings page.
                    Browser.Tabs(form).SelectTab(Reflect.Get<WebView2Tab>(form, "_settingsTab"));
                    await Browser.LoadAsync(form, server.Root + "site");
                    string engine = BrowserConfig.SearchEngineName;
                    page.PostMessageFromPage("SET_SEARCH_ENGINE:DuckDuckGo");
                    page.PostMessageFromPage("GET_GPU_SETTINGS");
                    await Task.Delay(300);
                    // After the site loads, commands posted through the same page get no answer
                    // and leave the engine unchanged.
                    Assert.Equal(count + 1, page.PostedWebMessages.Count);
                    Assert.Equal(engine, BrowserConfig.SearchEngineName);
                }
            }
            finally { Browser.Close(form); }
        });
    }
}
