/*
 * Checks the history service and the address-bar suggestions built from it. Visits and searches
 * made in the browser are read back through a fresh HistoryService to see counts, titles and
 * recent searches saved. Title fallback and the limit of 50 kept searches are tested on the
 * service alone. The suggestions test fires the suggestions timer's tick handler directly,
 * inspects the pop-up list's items by their runtime type names, and opens one item by its index to
 * check that the tab navigates and the pop-up hides.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Project_Veldevex.Models;
using Project_Veldevex.Services;
using Project_Veldevex.UI;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class HistoryTests
    {
        /// <summary>
        /// Suggestion item types are matched by their runtime type name and read through
        /// reflection.
        /// </summary>
        private static bool IsSearchEntry(object item) =>
            item.GetType().Name == "SuggestionItem" && Reflect.Get<bool>(item, "IsSearchSuggestion");

        [Fact]
        public void PageLoadsAndSearches_AreCountedAndReadBackAtNextStart() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    string url = server.Root + "counted";
                    // The counted page is loaded twice with another page in between, so its visit
                    // count must be 2.
                    await Browser.LoadAsync(form, url);
                    await Browser.LoadAsync(form, server.Root + "other");
                    await Browser.LoadAsync(form, url);
                    form.NavigateSearch("history query");

                    var next = new HistoryService();
                    var visit = next.GetVisits().Single(v => v.Url == url);
                    Assert.Equal(2, visit.VisitCount);
                    Assert.Equal("Page counted", visit.Title);
                    Assert.Equal("history query", next.GetRecentSearches(1).Single().Query);
                }
                finally { Browser.Close(form); }
            }
        });

        [Fact]
        public void HistoryService_KeepsTitlesAndTheNewest50Searches()
        {
            var history = new HistoryService();
            // A null or empty title falls back to the URL, and a later real title replaces it.
            history.AddVisit("http://t.test/", null);
            history.AddVisit("http://t.test/", "");
            Assert.Equal("http://t.test/", history.GetVisits().Single(v => v.Url == "http://t.test/").Title);
            history.AddVisit("http://t.test/", "Titled");
            Assert.Equal("Titled", history.GetVisits().Single(v => v.Url == "http://t.test/").Title);

            // A search of only spaces is not recorded. Of the 55 numbered searches only the newest
            // 50 are kept, so q0 to q4 are dropped.
            history.AddSearch("  ");
            for (int i = 0; i < 55; i++) history.AddSearch("q" + i);
            var searches = new HistoryService().GetRecentSearches(100);
            Assert.Equal(50, searches.Count);
            Assert.DoesNotContain(searches, s => s.Query == "q0" || string.IsNullOrWhiteSpace(s.Query));
        }

        [Fact]
        public void Suggestions_ListVisitsSitesSearchAndRecentSearches_AndOpenTheChoice() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    await Browser.LoadAsync(form, server.Root + "suggested");
                    form.NavigateSearch("recent one");
                    var requested = new System.Collections.Generic.List<string>();
                    Browser.Current(form).WebView.CoreWebView2.NavigationStarting += (s, e) => requested.Add(e.Uri);

                    var addressBar = Reflect.Get<ToolStripTextBox>(form, "addressBar");
                    addressBar.Focus();
                    // The typed text matches nothing, so the list must still offer the visits, a
                    // search for the text and the recent search.
                    addressBar.Text = "zzqx";
                    // Calling the tick handler directly builds the suggestions at once instead of
                    // waiting for the timer.
                    Reflect.Call(form, "SuggestionsTimer_Tick", null, System.EventArgs.Empty);
                    var suggestions = Reflect.Get<SuggestionsForm>(form, "_suggestionsForm");
                    var items = suggestions.SuggestionsListBox.Items.Cast<object>().ToList();
                    Assert.True(suggestions.Visible);
                    Assert.True(addressBar.Focused);
                    // The first five visits appear in the same order as the history service
                    // returns them.
                    Assert.Equal(Reflect.Get<HistoryService>(form, "_historyService").GetVisits().Take(5).Select(v => v.Url),
                        items.OfType<VisitEntry>().Select(v => v.Url));
                    Assert.Contains(items, i => IsSearchEntry(i) && Reflect.Get<string>(i, "Title").Contains("zzqx"));
                    Assert.Contains(items, i => i.GetType().Name == "SearchSuggestionItem" && Reflect.Get<string>(i, "Query") == "recent one");

                    // Opening the search entry must start a search for the typed text and hide the
                    // pop-up.
                    Reflect.Call(suggestions, "NavigateToItem", items.FindIndex(IsSearchEntry));
                    await Ui.Until(() => requested.Any(u => u.Contains("zzqx")));
                    Assert.False(suggestions.Visible);

                    // Typing the start of a known site's name must offer that site as a
                    // suggestion.
                    addressBar.Text = "git";
                    Reflect.Call(form, "SuggestionsTimer_Tick", null, System.EventArgs.Empty);
                    Assert.Contains(suggestions.SuggestionsListBox.Items.Cast<object>(), i => i.GetType().Name == "SuggestionItem" && Reflect.Get<string>(i, "Url") == "https://www.github.com");
                }
                finally { Browser.Close(form); }
            }
        });
    }
}
