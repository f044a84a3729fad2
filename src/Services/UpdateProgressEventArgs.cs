/*
 * Plain settable properties with no checks; each one holds whatever the code raising the event
 * assigns.
 */
using System;

namespace Project_Veldevex.Services
{
    // custom event args for download progress
    public class UpdateProgressEventArgs : EventArgs
    {
        public int Percent { get; set; }
        public string StatusText { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public double Speed { get; set; }
    }
}
