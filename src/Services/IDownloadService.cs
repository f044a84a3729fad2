/*
 * Declares a download-tracking contract: a list of DownloadItem entries that callers add, update
 * and remove, a hook for WebView2 download-starting arguments, and bulk clear, stop and cleanup
 * operations.
 */
using System;
using System.Collections.Generic;

namespace Project_Veldevex.Services
{
    public interface IDownloadService
    {
        event EventHandler<DownloadItem> DownloadAdded;
        event EventHandler<DownloadItem> DownloadUpdated;

        List<DownloadItem> GetDownloads();
        void AddDownload(DownloadItem item);
        void UpdateDownload(DownloadItem item);
        bool RemoveDownload(string id);
        void ClearCompleted();
        void ClearAll();
        void HandleDownloadStarting(Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs e);
        void StopAllDownloads();
        void CleanupStuckDownloads();
    }
}
