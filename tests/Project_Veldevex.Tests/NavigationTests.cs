/*
 * Checks how the main form turns typed text into navigations and how its toolbar buttons follow
 * tab history. Pages come from PageServer, which titles the page for a path p as "Page p", so
 * waiting on a tab title shows that a load finished. The Navigate test records URIs from the
 * current tab's NavigationStarting event and compares them, in call order, with the expected
 * addresses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Project_Veldevex.Services;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class NavigationTests
    {
        [Fact]
        public void AddressBar_GoOpensTheTypedUrlAndShowsItsTitle() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    string url = server.Root + "one";
                    // The private address bar is filled directly, and the Go button then sends its
                    // text.
                    Reflect.Get<ToolStripTextBox>(form, "addressBar").Text = url;
                    Browser.Button(form, "Go").PerformClick();
                    // PageServer titles the path "one" as "Page one".
                    await Ui.Until(() => Browser.Current(form).TabItem.Title == "Page one");
                    Assert.Equal(url, Reflect.Get<ToolStripTextBox>(form, "addressBar").Text);
                    Assert.Equal(url, Browser.Current(form).Url);
                }
                finally { Browser.Close(form); }
            }
        });

        [Fact]
        public void Navigate_ChoosesUrlHostOrSearch_AndIgnoresEmptyText() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            try
            {
                var requested = new List<string>();
                Browser.Current(form).WebView.CoreWebView2.NavigationStarting += (s, e) => requested.Add(e.Uri);
                var history = Reflect.Get<HistoryService>(form, "_historyService");
                var engine = BrowserConfig.CurrentEngine;

                // Whitespace-only text starts no navigation, which is why six calls wait for five
                // requests.
                form.Navigate("   ");
                // A dotted name, a bare localhost, an IP address and a host with a port each
                // become an https URL with a trailing slash.
                form.Navigate("news.site");
                form.Navigate("localhost");
                form.Navigate("127.0.0.1");
                form.Navigate("localhost:8080");
                form.Navigate("a b&c");
                await Ui.Until(() => requested.Count == 5);

                Assert.Equal(new[]
                {
                    "https://news.site/", "https://localhost/", "https://127.0.0.1/", "https://localhost:8080/",
                    engine.SearchUrlTemplate.Replace("{query}", "a%20b%26c")
                }, requested);
                // History stores the search text unescaped.
                Assert.Equal("a b&c", history.GetRecentSearches(1).Single().Query);
            }
            finally { Browser.Close(form); }
        });

        [Fact]
        public void BackForwardAndRefresh_MoveThroughHistoryAndToggleButtons() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    var back = Browser.Button(form, "←");
                    var forward = Browser.Button(form, "→");
                    var refresh = Browser.Button(form, "↻");
                    await Browser.LoadAsync(form, server.Root + "a");
                    await Browser.LoadAsync(form, server.Root + "b");
                    // After two loads only Back is enabled.
                    Assert.True(back.Enabled);
                    Assert.False(forward.Enabled);

                    back.PerformClick();
                    // Back loads page a and enables Forward; Forward then returns to b and
                    // disables itself again.
                    await Ui.Until(() => Browser.Current(form).WebView.Source.ToString() == server.Root + "a" && forward.Enabled);
                    forward.PerformClick();
                    await Ui.Until(() => Browser.Current(form).WebView.Source.ToString() == server.Root + "b" && !forward.Enabled);

                    refresh.PerformClick();
                    // The refresh button shows ✕ as soon as the reload starts and returns to ↻
                    // when it ends.
                    Assert.Equal("✕", refresh.Text);
                    await Ui.Until(() => refresh.Text == "↻");
                }
                finally { Browser.Close(form); }
            }
        });
    }
}
