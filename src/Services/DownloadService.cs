/*
 * Tracks browser downloads by taking over each WebView2 download as it starts, choosing a free
 * file name in the configured download folder, and recording the item in a DownloadManager.
 * Handlers attached to each operation copy byte progress and state changes onto the item, store it
 * again, and raise DownloadUpdated. _activeOperations holds each live operation by item id until
 * the operation completes or is interrupted. StopAllDownloads and CleanupStuckDownloads empty that
 * map and mark every item still "Downloading" or "Starting" as stopped. Only StopAllDownloads
 * cancels running operations and saves the history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Project_Veldevex.Models;

namespace Project_Veldevex.Services
{
    public class DownloadService : IDownloadService
    {
        private readonly DownloadManager _downloadManager = new DownloadManager();
        /// <summary>
        /// Maps an item Id to its live operation. An entry is removed when the operation reaches
        /// Completed or Interrupted, and the whole map is emptied by StopAllDownloads and
        /// CleanupStuckDownloads.
        /// </summary>
        private readonly Dictionary<string, CoreWebView2DownloadOperation> _activeOperations = new Dictionary<string, CoreWebView2DownloadOperation>();

        public event EventHandler<DownloadItem> DownloadAdded;
        public event EventHandler<DownloadItem> DownloadUpdated;

        public List<DownloadItem> GetDownloads() => _downloadManager.GetDownloads();
        /// <summary>
        /// AddDownload and UpdateDownload store the item and then raise their events. The remove
        /// and clear methods below raise no event.
        /// </summary>
        public void AddDownload(DownloadItem item)
        {
            _downloadManager.AddDownload(item);
            DownloadAdded?.Invoke(this, item);
        }

        public void UpdateDownload(DownloadItem item)
        {
            _downloadManager.UpdateDownload(item);
            DownloadUpdated?.Invoke(this, item);
        }

        public bool RemoveDownload(string id) => _downloadManager.RemoveDownload(id);
        public void ClearCompleted() => _downloadManager.ClearCompleted();
        public void ClearAll() => _downloadManager.ClearAll();

        public void HandleDownloadStarting(CoreWebView2DownloadStartingEventArgs e)
        {
            // Setting Handled to true hides WebView2's default download UI, so this service
            // becomes the only place that tracks the download.
            e.Handled = true;
            
            var item = new DownloadItem
            {
                Id = Guid.NewGuid().ToString(),
                FileName = Path.GetFileName(e.ResultFilePath),
                TotalBytes = (long)(e.DownloadOperation.TotalBytesToReceive ?? 0),
                Status = "Downloading",
                StartTime = DateTime.Now,
                Url = e.DownloadOperation.Uri,
                ContentType = e.DownloadOperation.MimeType,
                DownloadOperation = e.DownloadOperation
            };

            _activeOperations[item.Id] = e.DownloadOperation;

            var downloadsPath = AppSettings.DownloadPath;
            Directory.CreateDirectory(downloadsPath);
            // Only the file name of WebView2's proposed path is kept, and it is moved into
            // AppSettings.DownloadPath. CreateDirectory does nothing if the folder already exists.
            var finalPath = Path.Combine(downloadsPath, Path.GetFileName(e.ResultFilePath));

            var baseName = Path.GetFileNameWithoutExtension(finalPath);
            var ext = Path.GetExtension(finalPath);
            int counter = 1;
            // Adds a counter until the name is unused on disk. Example: if "report.pdf" and
            // "report (1).pdf" both exist, the loop tries "report (1).pdf" and then settles on
            // "report (2).pdf".
            while (File.Exists(finalPath))
            {
                finalPath = Path.Combine(downloadsPath, $"{baseName} ({counter++}){ext}");
            }

            // The path is assigned before the handler returns, so the operation writes to
            // finalPath and the item records the same path.
            e.ResultFilePath = finalPath;
            item.FilePath = finalPath;
            
            _downloadManager.AddDownload(item);
            DownloadAdded?.Invoke(this, item);

            // Both lambdas capture item and e for the whole download. Progress is applied only
            // while the item is still "Downloading" and the operation is InProgress, so a byte
            // event that arrives after a stop does not bring the item back.
            e.DownloadOperation.BytesReceivedChanged += (s, args) =>
            {
                if (item.Status == "Downloading" && e.DownloadOperation.State == CoreWebView2DownloadState.InProgress)
                {
                    item.UpdateProgress(e.DownloadOperation.BytesReceived, DateTime.Now);
                    _downloadManager.UpdateDownload(item);
                    DownloadUpdated?.Invoke(this, item);
                }
            };

            e.DownloadOperation.StateChanged += (s, args) =>
            {
                // Completed calls Complete(). Interrupted becomes "Stopped" when the user
                // cancelled and "Failed" otherwise. InProgress, for example after a resume, sets
                // the status back to "Downloading".
                if (e.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                {
                    item.Complete();
                    _downloadManager.UpdateDownload(item);
                    _activeOperations.Remove(item.Id);
                    DownloadUpdated?.Invoke(this, item);
                }
                else if (e.DownloadOperation.State == CoreWebView2DownloadState.Interrupted)
                {
                    item.InterruptReason = e.DownloadOperation.InterruptReason;
                    item.Status = e.DownloadOperation.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled ? "Stopped" : "Failed";
                    item.EndTime = DateTime.Now;
                    _downloadManager.UpdateDownload(item);
                    _activeOperations.Remove(item.Id);
                    DownloadUpdated?.Invoke(this, item);
                }
                else if (e.DownloadOperation.State == CoreWebView2DownloadState.InProgress)
                {
                    item.Status = "Downloading";
                    _downloadManager.UpdateDownload(item);
                    DownloadUpdated?.Invoke(this, item);
                }
            };
        }

        public void StopAllDownloads()
        {
            // Loops over a copy of the values so that removals made by the StateChanged handlers
            // cannot disturb the loop. Only operations that are still InProgress are cancelled.
            foreach (var activeOp in _activeOperations.Values.ToList())
            {
                if (activeOp.State == CoreWebView2DownloadState.InProgress)
                {
                    activeOp.Cancel();
                }
            }
            _activeOperations.Clear();

            // Every item left as "Downloading" or "Starting" is forced to Stop(), and the history
            // is saved once after all of them are updated.
            foreach (var item in _downloadManager.GetDownloads().Where(d => d.Status == "Downloading" || d.Status == "Starting"))
            {
                item.Stop();
                _downloadManager.UpdateDownload(item);
                DownloadUpdated?.Invoke(this, item);
            }
            _downloadManager.SaveDownloadHistory();
        }

        public void CleanupStuckDownloads()
        {
            // Marks the same items stopped as StopAllDownloads does, but cancels no operation and
            // does not save the history.
            foreach (var item in _downloadManager.GetDownloads().Where(d => d.Status == "Downloading" || d.Status == "Starting").ToList())
            {
                item.Stop();
                _downloadManager.UpdateDownload(item);
                DownloadUpdated?.Invoke(this, item);
            }
            _activeOperations.Clear();
        }
    }
}
