/*
 * Keeps the chosen search engine name in browser.xml under the user's roaming application-data
 * folder. The static constructor loads it once, before any member is used. Load writes a default
 * file when none exists. The setter rewrites the file only when the name actually changes. Save
 * failures go only to debug output, so the in-memory value stays current even when the disk write
 * fails.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Project_Veldevex
{
    [Serializable]
    public class BrowserSettingsData
    {
        /// <summary>
        /// The default matches the fallback entry that SearchEngines.GetByName returns.
        /// </summary>
        public string SearchEngineName
        {
            get; set;
        } = "Bing";
    }

    public static class BrowserConfig
    {
        private static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Project_Veldevex");
        private static readonly string SettingsFile = Path.Combine(SettingsDirectory, "browser.xml");

        /// <summary>
        /// Every Load path assigns _data, either from the file or as fresh defaults.
        /// </summary>
        private static BrowserSettingsData _data;

        static BrowserConfig() => Load();

        public static string SearchEngineName
        {
            get => _data.SearchEngineName;
            set
            {
                // An equal value skips Save, so assigning the same name again does not rewrite the
                // file.
                if (_data.SearchEngineName != value)
                {
                    _data.SearchEngineName = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// A name missing from the table, such as one from an edited file, resolves to the Bing
        /// entry.
        /// </summary>
        public static SearchEngine CurrentEngine
            => SearchEngines.GetByName(SearchEngineName);

        private static void Load()
        {
            // Any exception, including one from malformed XML, goes to the catch below. The catch
            // keeps defaults in memory and leaves the existing file untouched.
            try
            {
                if (File.Exists(SettingsFile))
                {
                    var ser = new XmlSerializer(typeof(BrowserSettingsData));
                    using (var reader = new StreamReader(SettingsFile))
                    {
                        _data = (BrowserSettingsData)ser.Deserialize(reader);
                    }
                }
                else
                {
                    _data = new BrowserSettingsData();
                    Save(); // devolve o arquivo com valores padrões
                }
            }
            catch
            {
                _data = new BrowserSettingsData(); // fallback seguro
            }
        }

        private static void Save()
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, and it is needed before the
                // first write on a new profile.
                Directory.CreateDirectory(SettingsDirectory);
                var ser = new XmlSerializer(typeof(BrowserSettingsData));
                using (var writer = new StreamWriter(SettingsFile))
                {
                    ser.Serialize(writer, _data);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"BrowserConfig.Save: {ex}");
            }
        }
    }
}
