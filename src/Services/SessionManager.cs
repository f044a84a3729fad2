/*
 * Saves open browser tabs to an XML file in the user's application data folder and reads them back
 * to restore a session. SaveSession turns each non-settings tab into a TabEntry and overwrites the
 * file. LoadSession returns the stored SessionData or null, and ClearSession deletes the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Project_Veldevex.Services
{
    public static class SessionManager
    {
        /// <summary>
        /// Computed once, when the class is first used.
        /// </summary>
        private static readonly string SessionFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Project_Veldevex", "session.xml");

        public static void SaveSession(IList<WebView2Tab> tabs, int activeIndex)
        {
            var data = new SessionData();
            foreach (var tab in tabs)
            {
                // Settings tabs are left out of the saved list.
                if (!tab.IsSettingsTab)
                {
                    // Prefer the live source URL over the stored one.
                    string url = tab.WebView?.Source?.ToString();
                    if (string.IsNullOrEmpty(url))
                    {
                        url = tab.Url;
                    }

                    // The title falls back from the page's live document title to the tab's stored
                    // title, then to "New Tab".
                    string title = tab.WebView?.CoreWebView2?.DocumentTitle;
                    if (string.IsNullOrEmpty(title))
                    {
                        title = tab.Title ?? "New Tab";
                    }

                    data.Tabs.Add(new TabEntry { Url = url, Title = title });
                }
            }
            // Stored as passed in, with no adjustment for the settings tabs skipped above.
            data.ActiveIndex = activeIndex;

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SessionFilePath));
                var ser = new XmlSerializer(typeof(SessionData));
                // StreamWriter replaces any existing file. Write failures are ignored, so the
                // caller is not told when the session was not saved.
                using (var writer = new StreamWriter(SessionFilePath))
                {
                    ser.Serialize(writer, data);
                }
            }
            catch (Exception)
            {
            }
        }

        public static SessionData LoadSession()
        {
            try
            {
                if (File.Exists(SessionFilePath))
                {
                    var ser = new XmlSerializer(typeof(SessionData));
                    using (var reader = new StreamReader(SessionFilePath))
                    {
                        return (SessionData)ser.Deserialize(reader);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Null covers both a missing file and an unreadable or malformed one.
            return null;
        }

        public static void ClearSession()
        {
            try
            {
                if (File.Exists(SessionFilePath))
                {
                    File.Delete(SessionFilePath);
                }
            }
            catch { }
        }
    }

    [Serializable]
    public class SessionData
    {
        /// <summary>
        /// Initialised so SaveSession can add entries without a null check.
        /// </summary>
        public List<TabEntry> Tabs { get; set; } = new List<TabEntry>();
        public int ActiveIndex { get; set; }
    }

    [Serializable]
    public class TabEntry
    {
        public string Url { get; set; }
        public string Title { get; set; }
    }
}
