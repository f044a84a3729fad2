using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class SettingsPageTests
    {
        internal static async Task<WebView2Tab> OpenSettingsAsync(MainForm form)
        {
            Browser.Button(form, "⚙").PerformClick();
            await Ui.Until(() => Reflect.Get<WebView2Tab>(form, "_settingsTab")?.WebView.CoreWebView2?.DocumentTitle == "Settings");
            return Reflect.Get<WebView2Tab>(form, "_settingsTab");
        }

        /// <summary>Plays the page's postMessage and waits for the browser's answer with that prefix.</summary>
        internal static async Task<string> AskAsync(CoreWebView2 page, string message, string answerPrefix)
        {
            int before = page.PostedWebMessages.Count;
            page.PostMessageFromPage(message);
            await Ui.Until(() => page.PostedWebMessages.Skip(before).Any(m => m.StartsWith(answerPrefix)));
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
                Assert.Null(Reflect.Get<WebView2Tab>(form, "_settingsTab"));
                int count = page.PostedWebMessages.Count;
                page.PostMessageFromPage("GET_SEARCH_ENGINE");
                await Task.Delay(300);
                Assert.Equal(count, page.PostedWebMessages.Count);

                var again = await OpenSettingsAsync(form);
                Assert.NotSame(tab, again);
                await AskAsync(again.WebView.CoreWebView2, "GET_SEARCH_ENGINE", "CURRENT_ENGINE:");
            }
            finally { Browser.Close(form); }
        });
    }
}
