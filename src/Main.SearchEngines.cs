/*
 * Holds a fixed table of search engines keyed by display name. Each entry has a home page and a
 * search URL template holding a {query} placeholder. Lookups by an unknown name return the Bing
 * entry, which is also the default name in BrowserSettingsData.
 */
using System.Collections.Generic;

namespace Project_Veldevex
{
    public class SearchEngine
    {
        public string Name
        {
            get; set;
        }
        public string HomeUrl
        {
            get; set;
        }
        public string SearchUrlTemplate
        {
            get; set;
        }
    }

    public static class SearchEngines
    {
        /// <summary>
        /// Keys equal each entry's Name and use the default comparer, so lookup is case-sensitive.
        /// For example, "google" misses and falls back to Bing.
        /// </summary>
        private static readonly Dictionary<string, SearchEngine> Engines = new Dictionary<string, SearchEngine>
        {
            ["Bing"] = new SearchEngine { Name = "Bing", HomeUrl = "https://www.bing.com/", SearchUrlTemplate = "https://www.bing.com/search?q={query}" },
            ["DuckDuckGo"] = new SearchEngine { Name = "DuckDuckGo", HomeUrl = "https://duckduckgo.com/", SearchUrlTemplate = "https://duckduckgo.com/?q={query}" },
            ["Ecosia"] = new SearchEngine { Name = "Ecosia", HomeUrl = "https://www.ecosia.org/", SearchUrlTemplate = "https://www.ecosia.org/search?q={query}" },
            ["Google"] = new SearchEngine { Name = "Google", HomeUrl = "https://www.google.com/", SearchUrlTemplate = "https://www.google.com/search?q={query}" },
            ["Mojeek"] = new SearchEngine { Name = "Mojeek", HomeUrl = "https://www.mojeek.com/", SearchUrlTemplate = "https://www.mojeek.com/search?q={query}" },
            ["Qwant"] = new SearchEngine { Name = "Qwant", HomeUrl = "https://www.qwant.com/?l=en", SearchUrlTemplate = "https://www.qwant.com/?q={query}&l=en" },
            ["1.org"] = new SearchEngine { Name = "1.org", HomeUrl = "https://1.org/", SearchUrlTemplate = "https://1.org/search?q={query}" }
        };

        /// <summary>
        /// TryGetValue avoids a KeyNotFoundException, and the indexer on "Bing" is safe because
        /// that key is in the table.
        /// </summary>
        public static SearchEngine GetByName(string name)
            => Engines.TryGetValue(name, out var e) ? e : Engines["Bing"];

        /// <summary>
        /// Returns the dictionary's live key collection, not a copy, and Dictionary does not
        /// promise any enumeration order.
        /// </summary>
        public static IEnumerable<string> GetAllNames() => Engines.Keys;
    }
}
