/*
 * Checks a remote JSON manifest for a newer version, finds the matching zip asset in a release API
 * response, downloads it to the temp folder with throttled progress events, checks its SHA-256,
 * and after the user confirms starts an embedded updater executable and exits the app.
 * CheckForUpdateAsync fills _totalBytes, _expectedHash and _isUpdateMandatory, and
 * ProcessAvailableUpdateAsync fills _downloadUrl and _availableUpdateVersion. StartUpdateAsync
 * therefore works only after a check has succeeded. Every URL must be absolute HTTPS with a host
 * from AllowedDownloadHosts, and every temp path is resolved and checked to stay under the temp
 * directory.
 */
using Newtonsoft.Json.Linq;
using Project_Veldevex.Models;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Project_Veldevex.Services
{
    public class UpdateService : IUpdateService, IDisposable
    {
        /// <summary>
        /// The cap is 500 MiB, that is 524,288,000 bytes. It matches the 500 MB limit on the
        /// manifest's fileSizeMb and is checked before the download, against Content-Length, and on
        /// every chunk.
        /// </summary>
        private const long MaxAllowedFileSize = 500L * 1024L * 1024L;
        /// <summary>
        /// Used both as the read buffer size and as the FileStream buffer size.
        /// </summary>
        private const int DownloadBufferSize = 65536;
        /// <summary>
        /// Progress events fire at most once per interval, however fast chunks arrive.
        /// </summary>
        private const int ProgressReportIntervalMs = 200;
        /// <summary>
        /// A host is accepted if it equals an entry or is a subdomain of one, as decided by the
        /// suffix check in IsValidDownloadUrl.
        /// </summary>
        private static readonly string[] AllowedDownloadHosts = new[]
        {
            "github.com",
            "api.github.com",
            "objects.githubusercontent.com",
            "githubusercontent.com",
            "raw.githubusercontent.com",
            "gist.githubusercontent.com"
        };
        /// <summary>
        /// Compared as a BrowserVersion against the manifest's latestVersion, and also shown in the
        /// progress status text.
        /// </summary>
        private readonly string _currentVersionString = "26h2 build 11067";
        private string _downloadUrl;
        /// <summary>
        /// Set from the manifest's fileSizeMb and not from the server's Content-Length. It is the
        /// denominator of the download percentage.
        /// </summary>
        private long _totalBytes;
        private string _expectedHash;
        private bool _isUpdateMandatory;
        private bool _updateAvailable;
        private string _availableUpdateVersion;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// A new source is created for each StartUpdateAsync call, and CancelUpdate cancels the
        /// current one.
        /// </summary>
        private CancellationTokenSource _downloadCts;
        private bool _disposed;

        public event EventHandler<bool> UpdateAvailableChanged;
        public event EventHandler<UpdateProgressEventArgs> ProgressChanged;

        public bool UpdateAvailable => _updateAvailable;
        public string AvailableVersion => _availableUpdateVersion;

        public UpdateService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMinutes(2)
            };
        }

        public async Task<bool> CheckForUpdateAsync()
        {
            // With no update URLs configured the service reports no update and makes no request.
            if (!AppSettings.AreUpdateUrlsConfigured)
            {
                _updateAvailable = false;
                UpdateAvailableChanged?.Invoke(this, false);
                return false;
            }

            try
            {
                // Added on the first check only; later checks reuse them.
                if (!_httpClient.DefaultRequestHeaders.Contains("User-Agent"))
                {
                    _httpClient.DefaultRequestHeaders.Add("User-Agent", "Project-Veldevex-Updater/1.0");
                    _httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
                }

                // Throwing here and on the checks below lands in the catch at the end, which turns
                // every failure into "no update".
                if (!IsValidDownloadUrl(AppSettings.UpdateManifestUrl))
                {
                    throw new SecurityException("Manifest URL is not from a trusted source.");
                }

                var manifestJson = await _httpClient.GetStringAsync(AppSettings.UpdateManifestUrl).ConfigureAwait(false);
                var manifest = JObject.Parse(manifestJson);

                // Each missing field throws. sha256 must also be non-blank, because the download
                // cannot be verified without it.
                if (manifest["latestVersion"] == null)
                {
                    throw new InvalidDataException("Manifest missing required field: latestVersion");
                }
                if (manifest["fileSizeMb"] == null)
                {
                    throw new InvalidDataException("Manifest missing required field: fileSizeMb");
                }
                if (string.IsNullOrWhiteSpace(manifest["sha256"]?.ToString()))
                {
                    throw new InvalidDataException("Manifest missing required field: sha256");
                }

                var latest = new BrowserVersion(manifest["latestVersion"].ToString());
                var current = new BrowserVersion(_currentVersionString);

                // Only 1 to 500 is accepted. For example, 120 gives _totalBytes = 120 × 1024 ×
                // 1024 = 125,829,120.
                long fileSizeMb = manifest.Value<long>("fileSizeMb");
                if (fileSizeMb <= 0 || fileSizeMb > 500)
                {
                    throw new InvalidDataException($"Invalid file size in manifest: {fileSizeMb}MB");
                }

                _totalBytes = fileSizeMb * 1024 * 1024;
                // Size, hash and the mandatory flag are stored before the version comparison, so
                // they are overwritten even when no newer version exists.
                _expectedHash = manifest["sha256"].ToString().Trim();
                _isUpdateMandatory = manifest.Value<bool>("mandatory");

                // An equal or older version clears the available version and reports false.
                if (latest.CompareTo(current) <= 0)
                {
                    _updateAvailable = false;
                    _availableUpdateVersion = null;
                    UpdateAvailableChanged?.Invoke(this, false);
                    return false;
                }

                return await ProcessAvailableUpdateAsync(latest).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Network, parse and validation errors are all written to updater.log and then
                // reported as no update.
                LogError("CheckForUpdate", ex);
                _updateAvailable = false;
                UpdateAvailableChanged?.Invoke(this, false);
                return false;
            }
        }

        public async Task StartUpdateAsync()
        {
            // Created before validation, so CancelUpdate always has a source to cancel once
            // StartUpdateAsync has been called.
            _downloadCts = new CancellationTokenSource();
            // Fails unless ProcessAvailableUpdateAsync has already set a URL that passes the host
            // check.
            if (string.IsNullOrWhiteSpace(_downloadUrl) || !IsValidDownloadUrl(_downloadUrl))
            {
                throw new SecurityException("Cannot start update: Download URL failed security validation.");
            }

            if (string.IsNullOrWhiteSpace(_availableUpdateVersion))
            {
                throw new InvalidOperationException("Cannot start update: No version available.");
            }

            var tempDir    = Path.GetTempPath();
            // Built with the same sanitising as the release asset name, so the temp zip carries
            // the asset's file name.
            var safeVersion = SanitizeFileName(_availableUpdateVersion).Replace(' ', '_');
            var zipPath    = Path.Combine(tempDir, $"Veldevex_{safeVersion}.zip");
            var updaterPath = Path.Combine(tempDir, "BrowserUpdater.exe");

            ValidatePathInDirectory(zipPath, tempDir);
            ValidatePathInDirectory(updaterPath, tempDir);

            // Rejects an oversized manifest size before any file is written.
            if (_totalBytes > MaxAllowedFileSize)
            {
                throw new InvalidDataException($"Update file size ({_totalBytes} bytes) exceeds maximum allowed.");
            }

            try
            {
                // The order matters. The updater is extracted first, then the package is
                // downloaded, then the hash is checked. The user is only asked after the package
                // is verified.
                // Each step resumes on the caller's (UI) thread, which shows the dialogs below.
                await ExtractUpdaterResourceAsync(updaterPath, tempDir);
                await DownloadUpdateAsync(zipPath, _downloadCts.Token);
                await VerifyDownloadAsync(zipPath);

                DialogResult result = MessageBox.Show(
                    _isUpdateMandatory
                        ? $"A mandatory update to version {_availableUpdateVersion} is required.\n\nThe browser will close to install it. Continue?"
                        : $"Update to version {_availableUpdateVersion} is ready.\n\nThe browser will close to install it. Continue?",
                    "Update Ready",
                    MessageBoxButtons.YesNo,
                    _isUpdateMandatory ? MessageBoxIcon.Warning : MessageBoxIcon.Question);

                // Yes starts the updater and exits the app. No deletes both temp files and clears
                // availability, so another check is needed before StartUpdateAsync can run again.
                if (result == DialogResult.Yes)
                {
                    LaunchUpdater(updaterPath, zipPath);
                }
                else
                {
                    CleanupUpdateFiles(zipPath, updaterPath);
                    _updateAvailable = false;
                    UpdateAvailableChanged?.Invoke(this, false);
                }
            }
            catch (OperationCanceledException)
            {
                // Raised when CancelUpdate cancels the token during the download loop. The partial
                // zip and the extracted updater are then deleted.
                MessageBox.Show("Update download was cancelled.", "Update Cancelled", MessageBoxButtons.OK, MessageBoxIcon.Information);
                CleanupUpdateFiles(zipPath, updaterPath);
                _updateAvailable = false;
                UpdateAvailableChanged?.Invoke(this, false);
            }
            catch (Exception ex)
            {
                // Covers extraction, HTTP, size and hash failures. The files are deleted before
                // the error is logged.
                MessageBox.Show($"Update failed:\n{ex.Message}", "Update Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                CleanupUpdateFiles(zipPath, updaterPath);
                _updateAvailable = false;
                UpdateAvailableChanged?.Invoke(this, false);
                LogError("StartUpdate", ex);
            }
        }

        public void CancelUpdate()
        {
            // Null-conditional, so cancelling before any update has started does nothing.
            _downloadCts?.Cancel();
        }

        private async Task<bool> ProcessAvailableUpdateAsync(BrowserVersion latest)
        {
            // The release API address must pass the same HTTPS and host check as the manifest.
            if (!IsValidDownloadUrl(AppSettings.GithubApiLatestRelease))
            {
                throw new SecurityException("GitHub API URL is not from a trusted source.");
            }

            var releaseJson = await _httpClient.GetStringAsync(AppSettings.GithubApiLatestRelease).ConfigureAwait(false);
            var release     = JObject.Parse(releaseJson);

            // The expected asset name is built from the manifest version. Example: "1.2 beta"
            // becomes "Veldevex_1.2_beta.zip". The match ignores case.
            var safeVersion       = SanitizeFileName(latest.ToString()).Replace(' ', '_');
            var expectedAssetName = $"Veldevex_{safeVersion}.zip";

            var assets = release["assets"];
            if (assets == null)
            {
                throw new InvalidOperationException("No assets found in release.");
            }

            // Takes the first asset whose "name" matches, ignoring case. Assets without a name are
            // skipped.
            var zipAsset = assets.FirstOrDefault(a =>
            {
                var name = a["name"];
                return name != null && name.ToString().Equals(expectedAssetName, StringComparison.OrdinalIgnoreCase);
            });

            if (zipAsset == null)
            {
                throw new InvalidOperationException($"Asset '{expectedAssetName}' not found in release.");
            }

            // A missing browser_download_url gives null, which IsValidDownloadUrl rejects, so it
            // is reported through the same SecurityException.
            var downloadUrl = zipAsset["browser_download_url"]?.ToString();
            if (!IsValidDownloadUrl(downloadUrl))
            {
                throw new SecurityException($"Download URL rejected - not in whitelist: {downloadUrl}");
            }

            // Availability is recorded only here, after the asset is found and its URL passes the
            // check.
            _downloadUrl          = downloadUrl;
            _updateAvailable      = true;
            _availableUpdateVersion = latest.ToString();
            UpdateAvailableChanged?.Invoke(this, true);
            return true;
        }

        private static async Task ExtractUpdaterResourceAsync(string updaterPath, string tempDir)
        {
            var resourceName = "Project_Veldevex.BrowserUpdater.exe";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    // If the exact resource name is missing, the first embedded resource whose
                    // name ends in BrowserUpdater.exe, ignoring case, is used instead. If none
                    // matches, the method throws.
                    var altName = Assembly.GetExecutingAssembly().GetManifestResourceNames()
                        .FirstOrDefault(n => n.EndsWith("BrowserUpdater.exe", StringComparison.OrdinalIgnoreCase));
                    if (altName == null)
                    {
                        throw new InvalidOperationException("BrowserUpdater.exe not found as embedded resource.");
                    }
                    resourceName = altName;
                }

                // Opens a second stream by the resolved name. The first stream, which may be null,
                // is disposed by the outer using.
                using (var correctedStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (correctedStream == null)
                    {
                        throw new InvalidOperationException($"Updater resource '{resourceName}' not found in assembly.");
                    }

                    ValidatePathInDirectory(updaterPath, tempDir);
                    // FileMode.Create overwrites any updater copy left from an earlier run.
                    using (var fileStream = new FileStream(updaterPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await correctedStream.CopyToAsync(fileStream).ConfigureAwait(false);
                    }
                }
            }
        }

        private async Task DownloadUpdateAsync(string zipPath, CancellationToken cancellationToken)
        {
            var tempDir = Path.GetTempPath();
            ValidatePathInDirectory(zipPath, tempDir);

            // A stricter check than IsValidDownloadUrl. The host must contain a github.com or
            // githubusercontent.com string, the path must contain "/releases/" or "/download/",
            // and the query may not contain url=, redirect=, next= or return=.
            if (!ValidateDownloadUrlForRequest(_downloadUrl))
            {
                throw new SecurityException("Download URL failed security re-validation before request.");
            }

            var request = new HttpRequestMessage(HttpMethod.Get, _downloadUrl);

            // ResponseHeadersRead returns once headers arrive, so Content-Length can be checked
            // before the body is read. The body is then streamed instead of buffered in memory.
            using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();

                // Content-Length is optional. When it is absent, only the running total in
                // CopyStreamWithProgressAsync enforces the cap.
                var contentLength = response.Content.Headers.ContentLength;
                if (contentLength.HasValue)
                {
                    if (contentLength.Value > MaxAllowedFileSize)
                    {
                        throw new InvalidDataException($"Remote file size ({contentLength.Value} bytes) exceeds maximum allowed.");
                    }
                }

                using (var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, DownloadBufferSize, true))
                {
                    // The FileStream was opened for asynchronous I/O (last argument true) to suit
                    // the awaited writes in this loop.
                    await CopyStreamWithProgressAsync(contentStream, fileStream, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private async Task CopyStreamWithProgressAsync(Stream source, FileStream destination, CancellationToken cancellationToken)
        {
            long downloadedBytes  = 0;
            var  buffer           = new byte[DownloadBufferSize];
            int  bytesRead;
            var  stopwatch        = Stopwatch.StartNew();
            long lastBytes        = 0;
            long lastReportTime   = stopwatch.ElapsedMilliseconds;

            // ReadAsync returns 0 at the end of the stream, which ends the loop.
            while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await destination.WriteAsync(buffer, 0, bytesRead, cancellationToken).ConfigureAwait(false);
                downloadedBytes += bytesRead;

                // The total is checked after each chunk is written, so the file can exceed the cap
                // by at most one buffer before the exception. StartUpdateAsync then deletes it.
                if (downloadedBytes > MaxAllowedFileSize)
                {
                    throw new InvalidDataException($"Download exceeded maximum allowed size ({MaxAllowedFileSize} bytes). Aborting.");
                }

                long now = stopwatch.ElapsedMilliseconds;
                if (now - lastReportTime >= ProgressReportIntervalMs)
                {
                    // Integer math against the manifest size. Example: 62,914,560 of 125,829,120
                    // bytes gives 50. Percent is clamped to 100, but the status text shows the raw
                    // value.
                    int    percent      = (int)(downloadedBytes * 100 / _totalBytes);
                    // Speed is based only on bytes since the last report. Example: 2,097,152 bytes
                    // in 200 ms gives 10,485,760 B/s, which is shown as "10.0 MB/s".
                    double speed        = (double)(downloadedBytes - lastBytes) / (now - lastReportTime) * 1000;
                    string speedStr     = speed > 1024 * 1024 ? $"{speed / (1024.0 * 1024.0):0.0} MB/s" : $"{speed / 1024.0:0.0} KB/s";

                    if (ProgressChanged != null)
                    {
                        var args = new UpdateProgressEventArgs
                        {
                            Percent         = Math.Min(percent, 100),
                            StatusText      = $"Downloading {_currentVersionString} → {_availableUpdateVersion} ({percent}%) - {downloadedBytes / 1048576} MB / {_totalBytes / 1048576} MB - {speedStr}",
                            DownloadedBytes = downloadedBytes,
                            TotalBytes      = _totalBytes,
                            Speed           = speed
                        };

                        // Because of ConfigureAwait(false) this can run on a thread-pool thread,
                        // so a handler that updates UI has to marshal to the UI thread itself.
                        ProgressChanged(this, args);
                    }

                    // Resets the baseline so the next speed covers only the next interval.
                    lastReportTime = now;
                    lastBytes      = downloadedBytes;
                }
            }
        }

        private async Task VerifyDownloadAsync(string zipPath)
        {
            var tempDir = Path.GetTempPath();
            ValidatePathInDirectory(zipPath, tempDir);

            if (string.IsNullOrEmpty(_expectedHash))
            {
                throw new InvalidDataException("Cannot verify download: no expected SHA-256 hash available.");
            }

            // Task.Run moves the hash over the whole file off the calling thread.
            var computedHash = await Task.Run(() =>
            {
                using (var sha256 = SHA256.Create())
                using (var fileStream = File.OpenRead(zipPath))
                {
                    return sha256.ComputeHash(fileStream);
                }
            }).ConfigureAwait(false);

            // Produces uppercase hex without dashes. The comparison below ignores case, so the
            // manifest may give either case.
            var hashString = BitConverter.ToString(computedHash).Replace("-", "").ToUpperInvariant();

            if (!hashString.Equals(_expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"Download corrupted: hash mismatch. Expected: {_expectedHash}, Actual: {hashString}");
            }
        }

        private static void LaunchUpdater(string updaterPath, string zipPath)
        {
            var tempDir = Path.GetTempPath();

            ValidatePathInDirectory(updaterPath, tempDir);
            ValidatePathInDirectory(zipPath, tempDir);

            if (!File.Exists(updaterPath))
            {
                throw new FileNotFoundException("Updater executable not found.", updaterPath);
            }
            if (!File.Exists(zipPath))
            {
                throw new FileNotFoundException("Update package not found.", zipPath);
            }

            // The updater receives the running exe path and the zip path, each quoted, plus the
            // process id as its third argument.
            string currentExe = Assembly.GetEntryAssembly().Location;
            int currentPid = Process.GetCurrentProcess().Id;

            var psi = new ProcessStartInfo
            {
                FileName        = updaterPath,
                Arguments       = $"\"{currentExe}\" \"{zipPath}\" {currentPid}",
                UseShellExecute = false,
                CreateNoWindow  = true,
                WindowStyle     = ProcessWindowStyle.Hidden,
                WorkingDirectory = tempDir
            };
            // The app does not wait for the updater. It exits right after starting the updater.
            Process.Start(psi);
            Application.Exit();
        }

        private static void CleanupUpdateFiles(string zipPath, string updaterPath)
        {
            CleanupSingleFile(zipPath);
            CleanupSingleFile(updaterPath);
        }

        private static void CleanupSingleFile(string path)
        {
            // A blank path, a path outside the temp folder, or any error from deletion is skipped
            // silently, so cleanup never throws from inside StartUpdateAsync's catch blocks.
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var tempDir = Path.GetFullPath(Path.GetTempPath());
                var fullPath = Path.GetFullPath(path);

                if (!fullPath.StartsWith(tempDir, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void LogError(string context, Exception ex)
        {
            try
            {
                // Appends to updater.log in a Project_Veldevex folder under the roaming
                // application data folder. Any failure is swallowed, so logging cannot throw from
                // the callers' catch blocks.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Project_Veldevex");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "updater.log");

                var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{context}] {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}{Environment.NewLine}";
                File.AppendAllText(path, entry);
            }
            catch   
            {
            }
        }

        private static bool IsValidDownloadUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            // Requires an absolute HTTPS URL.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return false;
            }

            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var host = uri.Host.ToLowerInvariant();

            // The leading dot on the suffix means a subdomain such as "x.github.com" passes, while
            // "evilgithub.com" does not.
            return AllowedDownloadHosts.Any(allowed =>
                host == allowed || host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase));
        }

        private static bool ValidateDownloadUrlForRequest(string url)
        {
            if (!IsValidDownloadUrl(url))
            {
                return false;
            }

            try
            {
                var uri = new Uri(url);

                var host = uri.Host.ToLowerInvariant();
                var hasGithubHost = host.Contains("githubusercontent.com") ||
                                    host.Contains("github.com");

                if (!hasGithubHost)
                {
                    return false;
                }

                var path = uri.AbsolutePath.ToLowerInvariant();
                var isReleasePath = path.Contains("/releases/") || path.Contains("/download/");

                if (!isReleasePath)
                {
                    return false;
                }

                // Uri.Query includes the leading '?', so a length over 1 means a real query
                // string.
                if (!string.IsNullOrEmpty(uri.Query) && uri.Query.Length > 1)
                {
                    var query = uri.Query.ToLowerInvariant();
                    if (query.Contains("url=") || query.Contains("redirect=") ||
                        query.Contains("next=") || query.Contains("return="))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string SanitizeFileName(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                throw new ArgumentException("Input cannot be null or empty", nameof(input));
            }

            var sanitized = input;
            // Each invalid file-name character becomes '_', and the listed characters and ".." are
            // replaced as well. Example: "1.2 beta" is unchanged, because spaces are kept and the
            // callers swap them for '_'.
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                sanitized = sanitized.Replace(c, '_');
            }

            sanitized = sanitized
                .Replace("..", "_")
                .Replace("/", "_")
                .Replace("\\", "_")
                .Replace(":", "_")
                .Replace("|", "_")
                .Replace("?", "_")
                .Replace("*", "_")
                .Replace("<", "_")
                .Replace(">", "_")
                .Replace("\"", "_")
                .Replace("&", "_")
                .Replace("%", "_")
                .Replace("$", "_")
                .Replace("`", "_");

            // Long results are cut to 100 characters.
            if (sanitized.Length > 100)
            {
                sanitized = sanitized.Substring(0, 100);
            }

            return string.IsNullOrWhiteSpace(sanitized) ? "invalid_version" : sanitized;
        }

        private static void ValidatePathInDirectory(string fullPath, string expectedBaseDirectory)
        {
            // Both paths are resolved with GetFullPath before the prefix check. A ".." still
            // present after resolving, as in a name like "a..zip", is also rejected.
            var fullExpectedBase = Path.GetFullPath(expectedBaseDirectory);
            var fullActualPath = Path.GetFullPath(fullPath);

            if (!fullActualPath.StartsWith(fullExpectedBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new SecurityException($"Path validation failed: '{fullActualPath}' is outside of allowed directory '{fullExpectedBase}'");
            }

            if (fullActualPath.Contains(".."))
            {
                throw new SecurityException("Path validation failed: traversal sequence detected in final path");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes repeat calls do nothing. The client and token source are
            // disposed only when called from Dispose().
            if (!_disposed)
            {
                if (disposing)
                {
                    _httpClient?.Dispose();
                    _downloadCts?.Dispose();
                }
                _disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
