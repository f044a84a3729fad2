using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Project_Veldevex.Tests
{
    /// <summary>Runs test code on one STA thread with a WinForms message loop, as the browser runs.</summary>
    public static class Ui
    {
        /// <summary>
        /// Created once, the first time Ui is used; every Run posts to this context.
        /// </summary>
        private static readonly SynchronizationContext Context = Start();

        private static SynchronizationContext Start()
        {
            // The new thread assigns context, and ready.Wait below orders that write before the
            // return reads it.
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                // Application.Run with no form keeps the loop going for the life of the process,
                // and IsBackground still lets the process exit.
                Application.Run();
            }) { IsBackground = true };
            // The apartment must be set before Start, because WinForms and the WebView controls
            // need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context;
        }

        public static void Run(Func<Task> body, int timeoutMs = 60000)
        {
            var done = new TaskCompletionSource<bool>();
            // The async lambda runs on the UI thread, and its awaits resume there because of the
            // context.
            Context.Post(async _ =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
            }, null);
            // Blocks the calling thread, and a failing body surfaces from Wait as an
            // AggregateException that wraps the test's exception.
            if (!done.Task.Wait(timeoutMs)) throw new TimeoutException("UI test body did not finish");
        }

        /// <summary>
        /// Awaited on the UI thread, so the condition can read controls. It checks every 20 ms and
        /// throws once more than timeoutMs has passed, 10 seconds by default.
        /// </summary>
        public static async Task Until(Func<bool> condition, int timeoutMs = 10000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met in time");
                await Task.Delay(20);
            }
        }

        /// <summary>Answers the next dialog of type T (by name, so MessageBox counts) once it shows.</summary>
        public static void Answer(string formType, DialogResult answer, Action<Form> before = null)
        {
            // A WinForms timer ticks on the thread that created it, so Answer is called on the UI
            // thread before the dialog opens. A modal dialog's own loop still dispatches these
            // ticks.
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                // Only visible forms count, so a form that exists but has not been shown yet is
                // skipped.
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == formType && f.Visible);
                if (form == null) return;
                // Disposing the timer on the first match means each call answers one dialog only.
                timer.Dispose();
                before?.Invoke(form);
                // Setting DialogResult on a modal form closes it and makes ShowDialog return this
                // result.
                form.DialogResult = answer;
            };
            timer.Start();
        }
    }

    public static class Reflect
    {
        /// <summary>
        /// Covers public and non-public members, both instance and static.
        /// </summary>
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        public static T Get<T>(object target, string name)
        {
            var type = target as Type ?? target.GetType();
            var field = type.GetField(name, All);
            // A field of that name wins over a property. When target is a Type, null is passed as
            // the instance, so a static member is read.
            return (T)(field != null ? field.GetValue(target is Type ? null : target) : type.GetProperty(name, All).GetValue(target is Type ? null : target));
        }

        public static object Call(object target, string name, params object[] args)
        {
            var type = target as Type ?? target.GetType();
            // The first method with that name and parameter count is invoked, so overloads are
            // told apart only by how many arguments are passed.
            return type.GetMethods(All).First(m => m.Name == name && m.GetParameters().Length == args.Length)
                .Invoke(target is Type ? null : target, args);
        }
    }

    /// <summary>Pages served on 127.0.0.1 for the browser to load.</summary>
    public sealed class PageServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private static readonly byte[] RedIcon = MakeRedIcon();
        public string Root { get; }

        public PageServer()
        {
            // Starts at a random port from 20000 to 39999 and tries the next port each time Start
            // throws, for example because the port is in use.
            for (int port = new Random().Next(20000, 40000); ; port++)
            {
                try
                {
                    Root = $"http://127.0.0.1:{port}/";
                    _listener.Prefixes.Clear();
                    _listener.Prefixes.Add(Root);
                    _listener.Start();
                    break;
                }
                catch (HttpListenerException) { }
            }
            // Serving runs without being awaited and ends when Dispose closes the listener and
            // GetContextAsync throws.
            _ = Serve();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                var path = context.Request.Url.AbsolutePath.Trim('/');
                var response = context.Response;
                byte[] body;
                // Routing is by the trimmed path. A .bin path is a 200000-byte zero-filled
                // download, favicon.ico is a red 16×16 PNG, "missing" is a 404, and anything else
                // is an HTML page titled "Page" plus the path.
                if (path.EndsWith(".bin"))
                {
                    body = new byte[200000];
                    response.ContentType = "application/octet-stream";
                    response.AddHeader("Content-Disposition", "attachment; filename=\"" + path + "\"");
                }
                else if (path == "favicon.ico")
                {
                    response.ContentType = "image/png";
                    body = RedIcon;
                }
                else if (path == "missing")
                {
                    response.StatusCode = 404;
                    body = Encoding.UTF8.GetBytes("<title>Not here</title>");
                }
                else
                {
                    response.ContentType = "text/html";
                    body = Encoding.UTF8.GetBytes($"<html><head><title>Page {path}</title></head><body><p>Text of {path}</p></body></html>");
                }
                // The full length is declared before a broken body is halved, so the client
                // receives fewer bytes than announced.
                response.ContentLength64 = body.Length;
                try
                {
                    // A "slow" file trickles out for a few seconds, so its download stays in progress.
                    int chunk = path.StartsWith("slow") ? 1000 : body.Length;
                    if (path.StartsWith("broken")) body = new byte[body.Length / 2];
                    for (int sent = 0; sent < body.Length; sent += chunk)
                    {
                        await response.OutputStream.WriteAsync(body, sent, Math.Min(chunk, body.Length - sent));
                        if (chunk < body.Length) await Task.Delay(20);
                    }
                    // Broken paths drop the connection mid-response, and others close normally.
                    // Write errors are swallowed, so one failed request does not stop the loop.
                    if (path.StartsWith("broken")) response.Abort(); else response.Close();
                }
                catch { }
            }
        }

        private static byte[] MakeRedIcon()
        {
            using (var bitmap = new System.Drawing.Bitmap(16, 16))
            using (var stream = new System.IO.MemoryStream())
            {
                using (var g = System.Drawing.Graphics.FromImage(bitmap)) g.Clear(System.Drawing.Color.Red);
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                return stream.ToArray();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
