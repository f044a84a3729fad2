// Stand-in for the Edge WebView2 engine (Microsoft.Web.WebView2.Core), which cannot run on this
// machine. It holds only the types and members the browser uses, with the real package's
// signatures. Pages are fetched with HttpClient (or read from disk for file: URIs) and shown as
// plain text; no script runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2TrackingPreventionLevel { None, Basic, Balanced, Strict }
    public enum CoreWebView2PreferredColorScheme { Auto, Light, Dark }
    public enum CoreWebView2FaviconImageFormat { Png, Jpeg }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public enum CoreWebView2DownloadInterruptReason { None, NetworkFailed = 12, UserCanceled = 26 }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds { DiskCache = 256 }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string userDataFolder, string arguments)
        {
            UserDataFolder = userDataFolder;
            AdditionalBrowserArguments = arguments;
            Profile = new CoreWebView2Profile(Path.Combine(userDataFolder, "Cache"));
        }

        public string UserDataFolder { get; }

        /// <summary>What the options asked of the browser process (stand-in only).</summary>
        public string AdditionalBrowserArguments { get; }

        internal CoreWebView2Profile Profile { get; }

        /// <summary>
        /// This stub ignores browserExecutableFolder, which the engine uses to choose a fixed
        /// runtime, and it only stores the option arguments, so the GPU and disk-cache flags change
        /// nothing here.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string folder = userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                Path.GetFileName(AppDomain.CurrentDomain.FriendlyName) + ".WebView2");
            Directory.CreateDirectory(folder);
            return Task.FromResult(new CoreWebView2Environment(folder, options?.AdditionalBrowserArguments));
        }
    }

    public class CoreWebView2Profile
    {
        private readonly string _cacheFolder;

        internal CoreWebView2Profile(string cacheFolder) => _cacheFolder = cacheFolder;

        /// <summary>
        /// This stub stores both preferences but never reads them, while the engine applies them to
        /// the pages it loads.
        /// </summary>
        public CoreWebView2TrackingPreventionLevel PreferredTrackingPreventionLevel { get; set; } = CoreWebView2TrackingPreventionLevel.Balanced;
        public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }

        /// <summary>
        /// Each committed page's HTML goes into one file named by the SHA-256 of its address,
        /// directly in the Cache folder, whereas the engine keeps its cache in its own layout.
        /// </summary>
        internal void Store(string uri, string body)
        {
            Directory.CreateDirectory(_cacheFolder);
            using (var sha = SHA256.Create())
            {
                string name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(uri))).Replace("-", "");
                File.WriteAllText(Path.Combine(_cacheFolder, name), body ?? "");
            }
        }

        public async Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            // As with the engine, the clear completes later, through the caller's message loop.
            await Task.Yield();
            if ((dataKinds & CoreWebView2BrowsingDataKinds.DiskCache) != 0 && Directory.Exists(_cacheFolder))
            {
                foreach (var file in Directory.GetFiles(_cacheFolder)) File.Delete(file);
            }
        }
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2InitializationCompletedEventArgs(Exception error) => InitializationException = error;
        public bool IsSuccess => InitializationException == null;
        public Exception InitializationException { get; }
    }

    /// <summary>
    /// Unlike the engine's arguments, these have no Cancel property, so a handler here cannot stop
    /// a navigation.
    /// </summary>
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;
        public string Uri { get; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) => IsSuccess = success;
        public bool IsSuccess { get; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs() { }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message, string source)
        {
            _message = message;
            Source = source;
        }
        /// <summary>The address of the document that posted the message.</summary>
        public string Source { get; }
        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs(CoreWebView2DownloadOperation operation, string resultFilePath)
        {
            DownloadOperation = operation;
            ResultFilePath = resultFilePath;
        }
        public CoreWebView2DownloadOperation DownloadOperation { get; }
        public string ResultFilePath { get; set; }
        /// <summary>
        /// This stub never reads Handled, which in the engine hides the default download dialog,
        /// and it has no Cancel property, which the engine's arguments do have.
        /// </summary>
        public bool Handled { get; set; }
    }

    public class CoreWebView2DownloadOperation
    {
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        internal CoreWebView2DownloadOperation(string uri, string mimeType, long? length)
        {
            Uri = uri;
            MimeType = mimeType;
            TotalBytesToReceive = (ulong?)length;
        }

        public string Uri { get; }
        public string MimeType { get; }
        public ulong? TotalBytesToReceive { get; }
        public long BytesReceived { get; private set; }
        public CoreWebView2DownloadState State { get; private set; } = CoreWebView2DownloadState.InProgress;
        public CoreWebView2DownloadInterruptReason InterruptReason { get; private set; }

        public event EventHandler<object> BytesReceivedChanged;
        public event EventHandler<object> StateChanged;

        public void Cancel() => _cts.Cancel();

        /// <summary>The stand-in takes no interrupted download up again (the engine can, for some).</summary>
        public bool CanResume => false;
        public void Resume() => throw new InvalidOperationException("This download cannot be resumed.");

        internal async Task RunAsync(HttpResponseMessage response, string path)
        {
            try
            {
                using (response)
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var target = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    var buffer = new byte[16384];
                    int read;
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, _cts.Token)) > 0)
                    {
                        await target.WriteAsync(buffer, 0, read, _cts.Token);
                        BytesReceived += read;
                        BytesReceivedChanged?.Invoke(this, null);
                    }
                }
                State = CoreWebView2DownloadState.Completed;
            }
            catch (Exception) when (_cts.IsCancellationRequested)
            {
                Interrupt(CoreWebView2DownloadInterruptReason.UserCanceled);
            }
            catch (Exception)
            {
                Interrupt(CoreWebView2DownloadInterruptReason.NetworkFailed);
            }
            StateChanged?.Invoke(this, null);
        }

        private void Interrupt(CoreWebView2DownloadInterruptReason reason)
        {
            State = CoreWebView2DownloadState.Interrupted;
            InterruptReason = reason;
        }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly CoreWebView2Environment _environment;
        private readonly SynchronizationContext _ui;
        private readonly Action<string, string> _show;
        private readonly List<(string Uri, string Html)> _history = new List<(string, string)>();
        private readonly List<string> _postedMessages = new List<string>();
        private int _index = -1;
        private CancellationTokenSource _loadCts;

        internal CoreWebView2(CoreWebView2Environment environment, Action<string, string> show)
        {
            _environment = environment;
            _show = show;
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public string Source => _index >= 0 ? _history[_index].Uri : "about:blank";
        public string DocumentTitle { get; private set; } = "";
        public CoreWebView2Profile Profile => _environment.Profile;
        public bool CanGoBack => _index > 0;
        public bool CanGoForward => _index < _history.Count - 1;

        /// <summary>What the page has been sent through PostWebMessageAsString, in order (stand-in only).</summary>
        public IReadOnlyList<string> PostedWebMessages => _postedMessages;

        public void Navigate(string uri) => Start(new Uri(uri).AbsoluteUri, null, -1);
        public void NavigateToString(string htmlContent) => Start("about:blank", htmlContent ?? "", -1);
        public void GoBack() { if (CanGoBack) Start(_history[_index - 1].Uri, _history[_index - 1].Html, _index - 1); }
        public void GoForward() { if (CanGoForward) Start(_history[_index + 1].Uri, _history[_index + 1].Html, _index + 1); }
        public void Reload() { if (_index >= 0) Start(_history[_index].Uri, _history[_index].Html, _index); }
        public void Stop() => _loadCts?.Cancel();

        /// <summary>
        /// This stub always returns the JSON text null and never runs the script, while the engine
        /// runs it and returns its result as JSON.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
        /// <summary>
        /// This stub always returns a null stream, while the engine returns the page's favicon
        /// image.
        /// </summary>
        public Task<Stream> GetFaviconAsync(CoreWebView2FaviconImageFormat format) => Task.FromResult<Stream>(null);

        /// <summary>
        /// The engine delivers the string to the page's script, but here it is only appended to
        /// PostedWebMessages.
        /// </summary>
        public void PostWebMessageAsString(string webMessageAsString) => _postedMessages.Add(webMessageAsString);

        /// <summary>
        /// Plays the page's window.chrome.webview.postMessage(message): raises WebMessageReceived on
        /// the UI thread (stand-in only).
        /// </summary>
        public void PostMessageFromPage(string message)
        {
            string source = Source;
            _ui.Post(_ => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message, source)), null);
        }

        internal void Close() => _loadCts?.Cancel();

        /// <summary>historyIndex is the entry a back/forward/reload returns to, or -1 for a new entry.</summary>
        private void Start(string uri, string html, int historyIndex)
        {
            _loadCts?.Cancel();
            var cts = _loadCts = new CancellationTokenSource();
            _ui.Post(_ => _ = LoadAsync(uri, html, historyIndex, cts.Token), null);
        }

        private async Task LoadAsync(string uri, string html, int historyIndex, CancellationToken token)
        {
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs(uri));
            try
            {
                string finalUri = uri;
                if (html == null)
                {
                    var target = new Uri(uri);
                    if (target.IsFile)
                    {
                        html = File.ReadAllText(target.LocalPath);
                    }
                    else
                    {
                        var response = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Get, target), HttpCompletionOption.ResponseHeadersRead, token);
                        if (IsDownload(response))
                        {
                            StartDownload(response, uri);
                            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false));
                            return;
                        }
                        using (response)
                        {
                            if (!response.IsSuccessStatusCode)
                                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}");
                            html = await response.Content.ReadAsStringAsync();
                            finalUri = response.RequestMessage.RequestUri.AbsoluteUri;
                        }
                    }
                }
                token.ThrowIfCancellationRequested();
                Commit(finalUri, html, historyIndex);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
            }
            catch (Exception ex)
            {
                // As the engine does, a failed load (not a stopped one) commits an error page.
                if (!token.IsCancellationRequested)
                    Commit(uri, "<title>Can't reach this page</title><p>" + WebUtility.HtmlEncode(uri) + "</p><p>" + WebUtility.HtmlEncode(ex.Message) + "</p>", historyIndex);
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false));
            }
        }

        private void Commit(string uri, string html, int historyIndex)
        {
            if (historyIndex < 0)
            {
                _history.RemoveRange(_index + 1, _history.Count - _index - 1);
                _history.Add((uri, uri == "about:blank" ? html : null));
                historyIndex = _history.Count - 1;
            }
            bool changed = Source != uri;
            _index = historyIndex;
            Profile.Store(uri, html);
            var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            DocumentTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : uri;
            _show(DocumentTitle, PageText(html));
            if (changed) SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
        }

        private static string PageText(string html)
        {
            string text = Regex.Replace(html, @"<(script|style|title)[^>]*>.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = Regex.Replace(text, @"<(br|/p|/div|/h\d|/li|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            return string.Join(Environment.NewLine, lines);
        }

        private static bool IsDownload(HttpResponseMessage response)
        {
            if (response.Content.Headers.ContentDisposition?.DispositionType == "attachment") return true;
            string type = response.Content.Headers.ContentType?.MediaType;
            return response.IsSuccessStatusCode && type != null && !type.StartsWith("text/") && !type.Contains("html") && !type.Contains("xml");
        }

        private void StartDownload(HttpResponseMessage response, string uri)
        {
            var headers = response.Content.Headers;
            string name = (headers.ContentDisposition?.FileNameStar ?? headers.ContentDisposition?.FileName)?.Trim('"');
            if (string.IsNullOrEmpty(name)) name = Path.GetFileName(new Uri(uri).LocalPath);
            if (string.IsNullOrEmpty(name)) name = "download";
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            var operation = new CoreWebView2DownloadOperation(uri, headers.ContentType?.MediaType, headers.ContentLength);
            var args = new CoreWebView2DownloadStartingEventArgs(operation, Path.Combine(folder, name));
            DownloadStarting?.Invoke(this, args);
            Directory.CreateDirectory(Path.GetDirectoryName(args.ResultFilePath));
            _ = operation.RunAsync(response, args.ResultFilePath);
        }
    }
}
