// Stand-in for the Edge WebView2 engine's WinForms control (Microsoft.Web.WebView2.WinForms),
// which cannot run on this machine. It shows the current page plainly: its title and its text
// with the tags removed, in a read-only text box, or the error when a load fails.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _page = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill
        };

        public WebView2()
        {
            Controls.Add(_page);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            _page.Bounds = ClientRectangle;
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);
            // Before initialization this setter does nothing, unlike the engine's control, which
            // starts initializing with a default environment when Source is set.
            set => CoreWebView2?.Navigate(value.AbsoluteUri);
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            Exception error = null;
            try
            {
                environment = environment ?? await CoreWebView2Environment.CreateAsync();
                await Task.Yield();
                CoreWebView2 = new CoreWebView2(environment, Show);
            }
            catch (Exception ex)
            {
                error = ex;
            }
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(error));
            if (error != null) throw error;
        }

        public void NavigateToString(string htmlContent)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized.");
            CoreWebView2.NavigateToString(htmlContent);
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized.");
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        private void Show(string title, string text)
        {
            if (IsDisposed) return;
            _page.Text = title + Environment.NewLine + new string('-', Math.Max(3, title.Length)) + Environment.NewLine + text;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
