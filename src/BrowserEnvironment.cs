using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Project_Veldevex
{
    /// <summary>
    /// The one WebView2 environment every tab shares: one browser process and one user data
    /// folder. Created while the splash screen shows, after AppSettings.CheckAndClearCacheIfDirty
    /// has had its chance to wipe the cache folder.
    /// </summary>
    public static class BrowserEnvironment
    {
        public static CoreWebView2Environment Instance { get; private set; }

        /// <summary>
        /// The GPU setting takes effect here, at start-up. A failure leaves Instance null, and
        /// MainForm's own environment path then reports it.
        /// </summary>
        public static async Task InitializeAsync()
        {
            if (Instance != null) return;
            try
            {
                var cachePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Project_Veldevex", "WebView2Cache");
                var options = new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = AppSettings.UseGpuRendering
                        ? "--disk-cache-size=209715200 --disable-software-rasterizer --enable-gpu-rasterization --ignore-gpu-blocklist"
                        : "--disk-cache-size=209715200 --disable-gpu"
                };
                Instance = await CoreWebView2Environment.CreateAsync(null, cachePath, options);
            }
            catch (Exception)
            {
                Instance = null;
            }
        }
    }
}
