/*
 * Keeps the browser's saved settings in four XML files under a per-user application-data folder,
 * plus a flag file that detects unclean exits. Initialize loads the general settings, which in
 * turn load the privacy settings, and then loads the cache settings. Each loader falls back to
 * fresh defaults, and writes them to disk when its file is missing. Setters write their file at
 * once, and every save swallows its own errors. The three URL properties load lazily under one
 * lock and create the URL file from environment variables on first use, while
 * CheckAndClearCacheIfDirty at startup and MarkCleanExit at shutdown bracket each run with the
 * flag file.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.Linq;
using Microsoft.Web.WebView2.WinForms;

namespace Project_Veldevex
{
    /// <summary>
    /// URL configuration structure for external config file
    /// </summary>
    [Serializable]
    public class UrlSettings
    {
        /// <summary>
        /// Element names in urls.xml follow these property names, and ExtractValueByKey uses the
        /// same names as string keys, so renaming one means changing both.
        /// </summary>
        public string DefaultHomePage { get; set; }
        public string UpdateManifestUrl { get; set; }
        public string GithubApiLatestRelease { get; set; }
    }

    /// <summary>
    /// Application settings management.
    /// </summary>
    public static class AppSettings
    {
        // ============= STORAGE AND FILE PATHS =============
        private static readonly string SettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Project_Veldevex"
        );
        /// <summary>
        /// All files share SettingsDirectory; every save calls Directory.CreateDirectory first
        /// because the folder may not exist on first run.
        /// </summary>
        private static readonly string SettingsFilePath = Path.Combine(SettingsDirectory, "settings.xml");
        private static readonly string PrivacySettingsFilePath = Path.Combine(SettingsDirectory, "privacy.xml");
        private static readonly string UrlConfigFilePath = Path.Combine(SettingsDirectory, "urls.xml");
        private static readonly string CacheSettingsFilePath = Path.Combine(SettingsDirectory, "cache.xml");
        /// <summary>
        /// Holds the text running while the app runs; finding that text at the next start means
        /// MarkCleanExit was not reached.
        /// </summary>
        private static readonly string CleanExitFlagPath = Path.Combine(SettingsDirectory, "cleanexit.flag");

        // URL configuration cache for thread-safe access
        private static string _cachedDefaultHomePage = null;
        /// <summary>
        /// Null means not yet loaded; a URL that resolves to null stays null, so every later read
        /// takes the lock and rereads the file.
        /// </summary>
        private static string _cachedUpdateManifestUrl = null;
        private static string _cachedGithubApiLatestRelease = null;
        /// <summary>
        /// One lock shared by all three lazy URL getters, so their first loads and any file
        /// creation they trigger run one at a time.
        /// </summary>
        private static readonly object _urlLock = new object();

        private static string _downloadPath;
        public static string DownloadPath
        {
            get { return _downloadPath; }
            // Saves on every assignment, even for an unchanged value, unlike the boolean setters
            // below, which skip the write when the value is equal.
            set
            {
                _downloadPath = value;
                SaveSettings();
            }
        }

        // ============= PRIVACY SETTINGS =============
        private static PrivacySettings _privacySettings;
        public static PrivacySettings Privacy
        {
            get { return _privacySettings; }
            // Replacing the object writes privacy.xml at once; changing a field on the returned
            // object does not, until SavePrivacySettings is called.
            set
            {
                _privacySettings = value;
                SavePrivacySettings();
            }
        }

        // ============= GENERAL SETTINGS =============
        private static SettingsData _settingsData;
        private const string DefaultGoogleUrl = "https://www.google.com/";

        /// <summary>
        /// Gets the default home page URL from external config file with fallback.
        /// </summary>
        public static string DefaultHomePage
        {
            get
            {
                // Double-checked lock: the outer null test avoids locking once the value is
                // cached, and the inner test stops a thread that waited on the lock from loading a
                // second time.
                if (_cachedDefaultHomePage == null)
                {
                    lock (_urlLock)
                    {
                        if (_cachedDefaultHomePage == null)
                        {
                            EnsureUrlConfigExists();
                            // Falls back to the built-in home page constant when the file is
                            // absent or unreadable, or when it holds an empty or non-absolute
                            // value.
                            _cachedDefaultHomePage = LoadUrlSettingOrDefault("DefaultHomePage", DefaultGoogleUrl);
                        }
                    }
                }
                return _cachedDefaultHomePage;
            }
        }

        // ============= CACHE SETTINGS =============
        private static CacheSettings _cacheSettings;

        /// <summary>
        /// Gets the update manifest URL from external config file with validation.
        /// </summary>
        public static string UpdateManifestUrl
        {
            get
            {
                if (_cachedUpdateManifestUrl == null)
                {
                    lock (_urlLock)
                    {
                        if (_cachedUpdateManifestUrl == null)
                        {
                            EnsureUrlConfigExists();
                            // No fallback URL: with no usable entry this returns null, and
                            // AreUpdateUrlsConfigured then reports false.
                            _cachedUpdateManifestUrl = LoadUrlSettingOrDefault("UpdateManifestUrl", null);
                        }
                    }
                }
                return _cachedUpdateManifestUrl;
            }
        }

        public static bool ClearCacheOnExit
        {
            // Before LoadCacheSettings runs, the object is null and the getter reports false.
            get { return _cacheSettings?.ClearOnExit ?? false; }
            set
            {
                // Creates the object on demand, so the setter works even before Initialize.
                if (_cacheSettings == null) _cacheSettings = new CacheSettings();
                _cacheSettings.ClearOnExit = value;
                SaveCacheSettings();
            }
        }

        /// <summary>
        /// Gets the GitHub API latest release URL from external config file with validation.
        /// </summary>
        public static string GithubApiLatestRelease
        {
            get
            {
                if (_cachedGithubApiLatestRelease == null)
                {
                    lock (_urlLock)
                    {
                        if (_cachedGithubApiLatestRelease == null)
                        {
                            EnsureUrlConfigExists();
                            // Like the manifest URL this has no fallback, and a value holding a
                            // placeholder counts as missing.
                            _cachedGithubApiLatestRelease = LoadUrlSettingOrDefault("GithubApiLatestRelease", null);
                        }
                    }
                }
                return _cachedGithubApiLatestRelease;
            }
        }

        public static bool AskBeforeClosingMultipleTabs
        {
            // Defaults to true while settings are not loaded; the setter ignores assignments in
            // that state, so nothing is saved.
            get { return _settingsData?.AskBeforeClosingMultipleTabs ?? true; }
            set
            {
                if (_settingsData != null && _settingsData.AskBeforeClosingMultipleTabs != value)
                {
                    _settingsData.AskBeforeClosingMultipleTabs = value;
                    SaveSettings();
                }
            }
        }

        /// <summary>
        /// Checks if the URL configuration is valid and complete.
        /// </summary>
        public static bool AreUpdateUrlsConfigured
        {
            get
            {
                // Reading these properties triggers the lazy load, which may create urls.xml. Both
                // URLs must be present, absolute, HTTPS and on an allowed host, so an HTTP address
                // on an allowed host fails the scheme check.
                return !string.IsNullOrWhiteSpace(UpdateManifestUrl) &&
                       !string.IsNullOrWhiteSpace(GithubApiLatestRelease) &&
                       IsValidUpdateUrl(UpdateManifestUrl) &&
                       IsValidUpdateUrl(GithubApiLatestRelease);
            }
        }

        public static bool OpenPreviousTabs
        {
            get { return _settingsData?.OpenPreviousTabs ?? false; }
            set
            {
                if (_settingsData != null && _settingsData.OpenPreviousTabs != value)
                {
                    _settingsData.OpenPreviousTabs = value;
                    SaveSettings();
                }
            }
        }

        public static bool UseGpuRendering
        {
            get { return _settingsData?.UseGpuRendering ?? true; }
            set
            {
                if (_settingsData != null && _settingsData.UseGpuRendering != value)
                {
                    _settingsData.UseGpuRendering = value;
                    SaveSettings();
                }
            }
        }

        public static void Initialize()
        {
            // Order matters: LoadSettings also loads the privacy settings and, on failure, seeds
            // the cache settings with defaults, which LoadCacheSettings then replaces with the
            // file's contents.
            LoadSettings();
            LoadCacheSettings();

            // Validate URL configuration on startup
            if (!AreUpdateUrlsConfigured)
            {
                // The warning only goes to debugger output, and startup continues without update
                // URLs.
                try
                {
                    System.Diagnostics.Debug.WriteLine(
                        $"[WARNING] Update URLs are not properly configured. Check {UrlConfigFilePath}");
                }
                catch { /* Ignore */ }
            }
        }

        private static void LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsFilePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(SettingsData));
                    
                    // Rejects documents that carry a DTD and resolves no external resources; such
                    // a file throws, and the catch below falls back to defaults.
                    XmlReaderSettings readerSettings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };
                    
                    using (XmlReader reader = XmlReader.Create(SettingsFilePath, readerSettings))
                    {
                        _settingsData = (SettingsData)serializer.Deserialize(reader);
                    }
                }
                else
                {
                    // First run writes a file from defaults. _downloadPath is still unset at this
                    // point, so the saved file holds no download path until a later save stores
                    // the default chosen below.
                    _settingsData = new SettingsData();
                    SaveSettings();
                }

                _downloadPath = _settingsData.DownloadPath;
                if (string.IsNullOrEmpty(_downloadPath))
                {
                    SetDefaultDownloadPath();
                }

                // Runs after both the loaded and the default branch, so the folder exists before
                // downloads use it.
                EnsureDownloadPathExists();
                LoadPrivacySettings();
            }
            catch (Exception ex)
            {
                // Any failure, including a malformed file, leaves every setting at its default in
                // memory without overwriting the files on disk.
                _settingsData = new SettingsData();
                SetDefaultDownloadPath();
                _privacySettings = new PrivacySettings();
                _cacheSettings = new CacheSettings();
            }
        }

        public static void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                // Copies current values into the serialized object; the three boolean properties
                // read back from _settingsData itself, so only the download path actually changes
                // here.
                _settingsData.DownloadPath = _downloadPath;
                _settingsData.AskBeforeClosingMultipleTabs = AskBeforeClosingMultipleTabs; 
                _settingsData.OpenPreviousTabs = OpenPreviousTabs;
                _settingsData.UseGpuRendering = UseGpuRendering;
                
                XmlSerializer serializer = new XmlSerializer(typeof(SettingsData));
                // StreamWriter replaces the whole file. If _settingsData is null, the copy above
                // throws, the catch discards the exception, and nothing is written.
                using (StreamWriter writer = new StreamWriter(SettingsFilePath))
                {
                    serializer.Serialize(writer, _settingsData);
                }
            }
            catch (Exception ex)
            {
            }
        }

        // ============= PRIVACY SETTINGS MANAGEMENT =============
        private static void LoadPrivacySettings()
        {
            try
            {
                if (File.Exists(PrivacySettingsFilePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(PrivacySettings));
                    
                    XmlReaderSettings readerSettings = new XmlReaderSettings
                    {
                        DtdProcessing = DtdProcessing.Prohibit,
                        XmlResolver = null
                    };
                    
                    using (XmlReader reader = XmlReader.Create(PrivacySettingsFilePath, readerSettings))
                    {
                        _privacySettings = (PrivacySettings)serializer.Deserialize(reader);
                    }
                }
                else
                {
                    // Missing file: create defaults and write them, so the file exists on the next
                    // start.
                    _privacySettings = new PrivacySettings();
                    SavePrivacySettings();
                }
            }
            catch (Exception ex)
            {
                // A corrupt file, or one with a DTD, yields defaults in memory; the file itself is
                // left as it was.
                _privacySettings = new PrivacySettings();
            }
        }

        public static void SavePrivacySettings()
        {
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                XmlSerializer serializer = new XmlSerializer(typeof(PrivacySettings));
                using (StreamWriter writer = new StreamWriter(PrivacySettingsFilePath))
                {
                    serializer.Serialize(writer, _privacySettings);
                }
            }
            catch (Exception ex) { }
        }
        private static void LoadCacheSettings()
        {
            try
            {
                if (File.Exists(CacheSettingsFilePath))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(CacheSettings));
                    // Any read or parse failure falls to the catch below and leaves default cache
                    // settings.
                    using (StreamReader reader = new StreamReader(CacheSettingsFilePath))
                        _cacheSettings = (CacheSettings)serializer.Deserialize(reader);
                }
                else
                {
                    _cacheSettings = new CacheSettings();
                    SaveCacheSettings();
                }
            }
            catch { _cacheSettings = new CacheSettings(); }
        }

        private static void SaveCacheSettings()
        {
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                XmlSerializer serializer = new XmlSerializer(typeof(CacheSettings));
                using (StreamWriter writer = new StreamWriter(CacheSettingsFilePath))
                    serializer.Serialize(writer, _cacheSettings);
            }
            catch (Exception) { }
        }

        // ============= DOWNLOAD PATH MANAGEMENT =============
        private static void SetDefaultDownloadPath()
        {
            // Resolves to the Downloads folder under the user profile directory.
            _downloadPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads"
            );
        }

        private static void EnsureDownloadPathExists()
        {
            // Guards the case where _downloadPath is empty on entry, filling in the profile
            // Downloads folder before the existence check.
            if (string.IsNullOrEmpty(_downloadPath))
            {
                SetDefaultDownloadPath();
            }

            if (!Directory.Exists(_downloadPath))
            {
                try
                {
                    Directory.CreateDirectory(_downloadPath);
                }
                catch
                {
                    // If the configured folder cannot be created, the path reverts to the profile
                    // Downloads folder, which is neither checked nor created here, and the change
                    // is not saved.
                    SetDefaultDownloadPath();
                }
            }
        }

        // ============= URL CONFIGURATION MANAGEMENT =============

        private static void EnsureUrlConfigExists()
        {
            // Creates the file only when it is absent; an existing file is never rewritten, even
            // when its URLs are unusable.
            if (!File.Exists(UrlConfigFilePath))
            {
                CreateDefaultUrlConfig();
            }
        }

        /// <summary>
        /// Creates default URL configuration file using environment variables.
        /// </summary>
        public static void CreateDefaultUrlConfig()
        {
            // Public and re-checks for the file itself, so a direct call never overwrites an
            // existing file.
            try
            {
                Directory.CreateDirectory(SettingsDirectory);
                
                // Prevent overwriting if file already exists
                if (File.Exists(UrlConfigFilePath))
                {
                    return;
                }

                // Unset variables leave fields null, which makes the matching URLs null;
                // XmlSerializer omits null string elements, so reading later yields null and the
                // getters fall back.
                var config = ReadConfigurationFromEnvironment();
                var urlSettings = new UrlSettings
                {
                    DefaultHomePage = DefaultGoogleUrl,
                    UpdateManifestUrl = BuildManifestUrl(config),
                    GithubApiLatestRelease = BuildApiUrl(config)
                };

                // Save default configuration
                SaveUrlSettingsToFile(urlSettings);
            }
            catch (Exception)
            {
            }
        }

        private static void SaveUrlSettingsToFile(UrlSettings urlSettings)
        {
            var serializer = new XmlSerializer(typeof(UrlSettings));

            var writerSettings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = Encoding.UTF8
            };

            // XmlWriter.Create replaces any existing file; exceptions propagate to
            // CreateDefaultUrlConfig, which swallows them.
            using (var writer = XmlWriter.Create(UrlConfigFilePath, writerSettings))
            {
                serializer.Serialize(writer, urlSettings);
            }
        }

        /// <summary>
        /// A missing file returns defaultValue, and so does any exception from reading, such as a
        /// malformed file.
        /// </summary>
        private static string LoadUrlSettingOrDefault(string key, string defaultValue)
        {
            try
            {
                if (File.Exists(UrlConfigFilePath))
                {
                    return ReadUrlSettingFromFile(key, defaultValue);
                }
            }
            catch (Exception ex)
            {
                return defaultValue;
            }
            return defaultValue;
        }

        /// <summary>
        /// Deserializes the whole file for each key requested, so each of the three getters reads
        /// the file separately.
        /// </summary>
        private static string ReadUrlSettingFromFile(string key, string defaultValue)
        {
            var serializer = new XmlSerializer(typeof(UrlSettings));

            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };

            using (var reader = XmlReader.Create(UrlConfigFilePath, readerSettings))
            {
                var loadedSettings = (UrlSettings)serializer.Deserialize(reader);
                var value = ExtractValueByKey(loadedSettings, key);

                // An empty or non-absolute value falls through to defaultValue after the reader is
                // disposed.
                if (IsValidSettingValue(value, key))
                {
                    return value;
                }
            }
            return defaultValue;
        }

        private static string ExtractValueByKey(UrlSettings urlSettings, string key)
        {
            switch (key)
            {
                // DefaultHomePage is not checked for placeholders, unlike the two update URLs.
                case "DefaultHomePage":
                    return urlSettings.DefaultHomePage;
                case "UpdateManifestUrl":
                    // Don't return URLs that contain template placeholders
                    return ContainsTemplatePlaceholder(urlSettings.UpdateManifestUrl) ? null : urlSettings.UpdateManifestUrl;
                case "GithubApiLatestRelease":
                    return ContainsTemplatePlaceholder(urlSettings.GithubApiLatestRelease) ? null : urlSettings.GithubApiLatestRelease;
                // An unknown key yields null, which IsValidSettingValue rejects, so the caller's
                // default is used.
                default:
                    return null;
            }
        }

        private static bool ContainsTemplatePlaceholder(string value)
        {
            // Case-sensitive match: a value containing YOUR_USER counts as unset, but one
            // containing your_user does not.
            return value != null && value.Contains("YOUR_");
        }

        private static bool IsValidSettingValue(string value, string key)
        {
            // A value without a scheme, such as a bare host name, fails the absolute-URI parse
            // below, and the caller's default is used.
            if (string.IsNullOrWhiteSpace(value)) return false;
            
            bool isPublicFacingUrl = (key == "DefaultHomePage" || 
                                    key == "UpdateManifestUrl" || 
                                    key == "GithubApiLatestRelease");

            if (isPublicFacingUrl)
            {
                // Every key, listed or not, ends in the same absolute-URI test; scheme and host
                // are checked later, and only for the update URLs, by IsValidUpdateUrl.
                return Uri.TryCreate(value, UriKind.Absolute, out var uri);
            }

            return Uri.TryCreate(value, UriKind.Absolute, out var _);
        }

        /// <summary>
        /// Holds values read from environment variables; any of them is null when its variable is
        /// unset.
        /// </summary>
        private struct RepositoryConfig
        {
            public string Username;
            public string GistId;
            public string CommitHash;
            public string RepoName;
        }

        private static RepositoryConfig ReadConfigurationFromEnvironment()
        {
            return new RepositoryConfig
            {
                Username = Environment.GetEnvironmentVariable("VELDEVEX_GITHUB_USER"),
                GistId = Environment.GetEnvironmentVariable("VELDEVEX_GIST_ID"),
                CommitHash = Environment.GetEnvironmentVariable("VELDEVEX_GIST_COMMIT"),
                RepoName = Environment.GetEnvironmentVariable("VELDEVEX_REPO_NAME")
            };
        }

        private static string BuildManifestUrl(RepositoryConfig config)
        {
            // All three parts are required; one missing part makes the manifest URL null rather
            // than a partial path.
            if (string.IsNullOrWhiteSpace(config.Username) ||
                string.IsNullOrWhiteSpace(config.GistId) ||
                string.IsNullOrWhiteSpace(config.CommitHash))
            {
                return null;
            }

            // Worked example: username u, gist id g and commit c give the path
            // u/g/raw/c/version.json on the gist raw-content host.
            string gistPath = $"{config.Username}/{config.GistId}/raw/{config.CommitHash}/version.json";
            return "https://gist.githubusercontent.com/" + gistPath;
        }

        private static string BuildApiUrl(RepositoryConfig config)
        {
            // Needs only the user name and the repository name; the gist variables play no part
            // here.
            if (string.IsNullOrWhiteSpace(config.Username) || string.IsNullOrWhiteSpace(config.RepoName))
            {
                return null;
            }

            return $"https://api.github.com/repos/{config.Username}/{config.RepoName}/releases/latest";
        }

        private static bool IsValidUpdateUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
            
            // Only HTTPS passes, and the scheme comparison ignores case.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return false;

            // Hosts match exactly or by a dot-separated suffix: api.github.com matches, as does
            // x.github.com, but notgithub.com fails because the suffix test needs the leading dot.
            string host = uri.Host.ToLowerInvariant();
            var allowedDomains = new[] { "github.com", "api.github.com", "raw.githubusercontent.com", "gist.githubusercontent.com", "objects.githubusercontent.com" };
            return allowedDomains.Any(allowed => host == allowed || host.EndsWith("." + allowed, StringComparison.Ordinal));
        }

        public static void CheckAndClearCacheIfDirty()
        {
            try
            {
                if (File.Exists(CleanExitFlagPath))
                {
                    // Vlag is nog aanwezig → app is vorig keer niet netjes afgesloten
                    string status = File.ReadAllText(CleanExitFlagPath).Trim();
                    // Only the exact text running, after trimming, triggers the wipe; any other
                    // content just removes the flag.
                    if (status == "running")
                    {
                        // Verwijder WebView2 cache geforceerd
                        string cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Project_Veldevex", "WebView2Cache");
                        // The cache folder lives under local application data, apart from the
                        // roaming settings folder.
                        if (Directory.Exists(cachePath))
                        {
                            // If this delete throws, the flag is neither removed nor rewritten and
                            // stays running, so the next start tries the wipe again.
                            Directory.Delete(cachePath, true);
                        }
                        File.Delete(CleanExitFlagPath);
                    }
                    else
                    {
                        // Anders vlag verwijderen
                        File.Delete(CleanExitFlagPath);
                    }
                }

                // Marks this run as in progress. The write needs the settings folder to exist,
                // which the Save methods reached from Initialize create; a failure is only logged.
                File.WriteAllText(CleanExitFlagPath, "running");
            }
            catch (Exception ex)
            {
                try
                {
                    System.Diagnostics.Debug.WriteLine($"[WARN] AppSettings.CheckAndClearCacheIfDirty: {ex.Message}");
                }
                catch { /* Ignore */ }
            }
        }

        public static void MarkCleanExit()
        {
            try
            {
                // Removing the flag lets the next CheckAndClearCacheIfDirty skip the cache wipe;
                // errors are ignored, so a failed delete causes a wipe at the next start.
                if (File.Exists(CleanExitFlagPath))
                {
                    File.Delete(CleanExitFlagPath);
                }
            }
            catch { }
        }

        public static void ApplyPrivacySettings(WebView2 webView)
        {
            // Returns early until CoreWebView2 is initialized and has a profile.
            if (webView?.CoreWebView2?.Profile == null) return;
            try
            {
                var profile = webView.CoreWebView2.Profile;
                // Only Strict maps to strict prevention; Standard, Custom and any other or null
                // value all use Basic. A null _privacySettings throws here and the exception is
                // swallowed, leaving the profile unchanged.
                switch (_privacySettings.ProtectionLevel)
                {
                    case "Standard":
                        profile.PreferredTrackingPreventionLevel = Microsoft.Web.WebView2.Core.CoreWebView2TrackingPreventionLevel.Basic;
                        break;
                    case "Strict":
                        profile.PreferredTrackingPreventionLevel = Microsoft.Web.WebView2.Core.CoreWebView2TrackingPreventionLevel.Strict;
                        break;
                    case "Custom":
                        profile.PreferredTrackingPreventionLevel = Microsoft.Web.WebView2.Core.CoreWebView2TrackingPreventionLevel.Basic;
                        break;
                    default:
                        profile.PreferredTrackingPreventionLevel = Microsoft.Web.WebView2.Core.CoreWebView2TrackingPreventionLevel.Basic;
                        break;
                }
            }
            catch (Exception) { }
        }
    }
}
