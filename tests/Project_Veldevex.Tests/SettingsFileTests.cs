/*
 * Tests how AppSettings and BrowserConfig read their XML files in the browser's data folder.
 * UrlSetting rewrites urls.xml with a single element and calls the private LoadUrlSettingOrDefault
 * with "fallback" as the default, so the returned string shows whether the stored value was
 * accepted. Each test restores its file afterwards, so other tests see the normal settings.
 */
using System;
using System.IO;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class SettingsFileTests
    {
        private static string UrlSetting(string key, string value)
        {
            File.WriteAllText(Browser.DataFile("urls.xml"), $"<UrlSettings><{key}>{value}</{key}></UrlSettings>");
            return (string)Reflect.Call(typeof(AppSettings), "LoadUrlSettingOrDefault", key, "fallback");
        }

        [Fact]
        public void UrlsXml_PlaceholdersAndUntrustedHostsAreNotUsed()
        {
            // Makes sure urls.xml exists, so its text can be saved here and restored in the
            // finally block.
            AppSettings.CreateDefaultUrlConfig();
            string original = File.ReadAllText(Browser.DataFile("urls.xml"));
            try
            {
                Assert.Equal("https://gist.githubusercontent.com/u/g/raw/c/version.json",
                    UrlSetting("UpdateManifestUrl", "https://gist.githubusercontent.com/u/g/raw/c/version.json"));
                // An update URL that still holds the YOUR_USER placeholder is replaced by the
                // default, and so is text that is not a URL.
                Assert.Equal("fallback", UrlSetting("UpdateManifestUrl", "https://gist.githubusercontent.com/YOUR_USER/g/raw/c/version.json"));
                Assert.Equal("fallback", UrlSetting("GithubApiLatestRelease", "not a url"));
                // DefaultHomePage accepts a host outside the update hosts.
                Assert.Equal("https://home.test/", UrlSetting("DefaultHomePage", "https://home.test/"));

                bool Trusted(string url) => (bool)Reflect.Call(typeof(AppSettings), "IsValidUpdateUrl", url);
                Assert.True(Trusted("https://api.github.com/repos/u/r/releases/latest"));
                Assert.True(Trusted("https://sub.objects.githubusercontent.com/x"));
                // IsValidUpdateUrl needs https and a GitHub host or subdomain. It refuses plain
                // http, a host that only begins with github.com and notgithub.com.
                Assert.False(Trusted("http://api.github.com/repos/u/r/releases/latest"));
                Assert.False(Trusted("https://github.com.evil.test/x"));
                Assert.False(Trusted("https://notgithub.com/x"));
            }
            finally { File.WriteAllText(Browser.DataFile("urls.xml"), original); }
        }

        [Fact]
        public void BrowserXml_UnknownEngineFallsBackToBing()
        {
            Assert.NotNull(BrowserConfig.SearchEngineName);
            try
            {
                File.WriteAllText(Browser.DataFile("browser.xml"), "<BrowserSettingsData><SearchEngineName>Altavista</SearchEngineName></BrowserSettingsData>");
                Reflect.Call(typeof(BrowserConfig), "Load");
                // An unknown engine name is kept as written, but CurrentEngine resolves to Bing's
                // home page.
                Assert.Equal("Altavista", BrowserConfig.SearchEngineName);
                Assert.Equal("https://www.bing.com/", BrowserConfig.CurrentEngine.HomeUrl);
                File.WriteAllText(Browser.DataFile("browser.xml"), "<broken");
                Reflect.Call(typeof(BrowserConfig), "Load");
                // Unreadable XML resets the name to Bing.
                Assert.Equal("Bing", BrowserConfig.SearchEngineName);
            }
            finally
            {
                // Deleting browser.xml and reloading puts back the default engine settings.
                File.Delete(Browser.DataFile("browser.xml"));
                Reflect.Call(typeof(BrowserConfig), "Load");
            }
        }
    }
}
