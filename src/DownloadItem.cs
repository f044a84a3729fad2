/*
 * Tracks one WebView2 download for display: its size, percent done, a smoothed transfer speed and
 * a time-left estimate. UpdateProgress takes in received byte counts and keeps the speed average.
 * Stop, Resume and Complete switch the status and an active flag, and the speed and time getters
 * check both. While the item is not active or not Downloading, speed reads 0 and time left reads
 * "-".
 */
using Microsoft.Web.WebView2.Core;
using System;

namespace Project_Veldevex
{
    public class DownloadItem
    {
        /// <summary>
        /// Bytes per second, as a moving average; zero means no speed sample has been taken yet.
        /// </summary>
        private double _averageSpeed = 0;
        private DateTime _lastUpdate = DateTime.Now;
        /// <summary>
        /// Stays zero until the first update, so that first call only records a baseline.
        /// </summary>
        private long _lastReceivedBytes = 0;
        private bool _isActive = true;

        public static class DownloadStatus
        {
            public const string Starting = "Starting";
            public const string Downloading = "Downloading";
            public const string Stopped = "Stopped";
            public const string Completed = "Completed";
            public const string Failed = "Failed";
            public const string Cancelled = "Cancelled";
            public const string Paused = "Paused";
        }

        public string Id { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public long TotalBytes { get; set; }
        public long ReceivedBytes { get; set; }
        /// <summary>
        /// Zero while the total is unknown; for example, 512 of 2048 bytes gives 25.
        /// </summary>
        public double ProgressPercentage =>
            TotalBytes > 0 ? ReceivedBytes * 100.0 / TotalBytes : 0;
        public DateTime EndTime { get; set; }
        public DateTime StartTime { get; set; } = DateTime.Now;
        public string Url { get; set; }
        public string ContentType { get; set; }
        public string Status { get; set; } = DownloadStatus.Starting;
        public CoreWebView2DownloadInterruptReason InterruptReason { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public CoreWebView2DownloadOperation DownloadOperation { get; set; }

        public double AverageSpeed
        {
            get
            {
                if (!_isActive || Status != DownloadStatus.Downloading)
                    return 0;
                return _averageSpeed;
            }
        }

        public string SizeFormatted
        {
            get
            {
                // Uses binary units, so 1536 bytes shows as "1.5 KB"; anything of a mebibyte or
                // more stays in MB.
                if (TotalBytes < 1024)
                    return $"{TotalBytes} B";
                else if (TotalBytes < 1024 * 1024)
                    return $"{TotalBytes / 1024.0:0.0} KB";
                else
                    return $"{TotalBytes / 1048576.0:0.0} MB";
            }
        }

        public string TimeRemainingFormatted
        {
            get
            {
                // An unknown (zero) total size gives no time either.
                if (Status != DownloadStatus.Downloading || !_isActive || _averageSpeed <= 0 || TotalBytes <= 0)
                    return "-";

                double bytesRemaining = TotalBytes - ReceivedBytes;
                double secondsRemaining = bytesRemaining / _averageSpeed;

                // 3725 seconds gives "1h 2m" and 90 gives "1m 30s"; exactly 3600 fails this test
                // and shows "60m 0s".
                if (secondsRemaining > 3600)
                    return $"{(int)(secondsRemaining / 3600)}h {(int)((secondsRemaining % 3600) / 60)}m";
                else if (secondsRemaining > 60)
                    return $"{(int)(secondsRemaining / 60)}m {(int)(secondsRemaining % 60)}s";
                else
                    return $"{(int)secondsRemaining}s";
            }
        }

        public void UpdateProgress(long receivedBytes, DateTime updateTime)
        {
            if (!_isActive || Status != DownloadStatus.Downloading) return;

            double secondsSinceLastUpdate = (updateTime - _lastUpdate).TotalSeconds;
            // Skips the speed sample on the first call and whenever the time has not moved
            // forward, which avoids dividing by zero.
            if (secondsSinceLastUpdate > 0 && _lastReceivedBytes > 0)
            {
                double currentSpeed = (receivedBytes - _lastReceivedBytes) / secondsSinceLastUpdate;

                // A new sample weighs 30 percent: a current speed of 100 with an average of 200
                // gives 170.
                if (Math.Abs(_averageSpeed) < 0.000000001)
                    _averageSpeed = currentSpeed;
                else
                    _averageSpeed = 0.3 * currentSpeed + 0.7 * _averageSpeed;
            }

            // The baseline moves on even when no speed was computed, so the next call measures
            // from here.
            _lastReceivedBytes = receivedBytes;
            _lastUpdate = updateTime;
            ReceivedBytes = receivedBytes;
        }

        public void Stop()
        {
            _isActive = false;
            // Resume keeps the old byte baseline, so the first update after it takes its sample as
            // the new average.
            _averageSpeed = 0;
            Status = DownloadStatus.Stopped;
            EndTime = DateTime.Now;

            if (DownloadOperation != null &&
                DownloadOperation.State == CoreWebView2DownloadState.InProgress)
            {
                DownloadOperation.Cancel();
            }
        }

        public void Resume()
        {
            // Only an operation the engine can take up again is resumed; one that Stop cancelled
            // cannot be, and the item stays as it is.
            if (DownloadOperation?.CanResume != true) return;
            DownloadOperation.Resume();
            _isActive = true;
            Status = DownloadStatus.Downloading;
            // Moves the time baseline to now, so the paused time does not lower the first speed
            // sample after resuming.
            _lastUpdate = DateTime.Now;
        }

        public void Complete()
        {
            _isActive = false;
            Status = DownloadStatus.Completed;
            EndTime = DateTime.Now;
            // Makes the progress read 100 when the total is known.
            ReceivedBytes = TotalBytes;
        }
    }
}
