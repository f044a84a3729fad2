using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace Project_Veldevex.Updater
{
    /// <summary>
    /// Started by UpdateService as BrowserUpdater "&lt;browser exe&gt;" "&lt;update zip&gt;" &lt;browser pid&gt;:
    /// waits for the browser to exit, puts the zip's files over the browser's folder, deletes the
    /// zip and starts the browser again. Errors go to updater.log, as UpdateService writes them.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                if (args.Length != 3)
                    throw new ArgumentException("Usage: BrowserUpdater \"<browser exe>\" \"<update zip>\" <browser pid>");
                string browserExe = Path.GetFullPath(args[0]);
                string zipPath = args[1];

                WaitForExit(int.Parse(args[2]));
                Install(zipPath, Path.GetDirectoryName(browserExe));
                File.Delete(zipPath);
                Process.Start(new ProcessStartInfo(browserExe) { UseShellExecute = false });
                return 0;
            }
            catch (Exception ex)
            {
                LogError("BrowserUpdater", ex);
                return 1;
            }
        }

        private static void WaitForExit(int processId)
        {
            try
            {
                using (var browser = Process.GetProcessById(processId))
                    browser.WaitForExit();
            }
            catch (ArgumentException)
            {
                // The browser has already exited.
            }
        }

        /// <summary>Extracts every entry over the folder, overwriting.</summary>
        private static void Install(string zipPath, string folder)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    string target = Path.Combine(folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(target, true);
                }
            }
        }

        private static void LogError(string context, Exception ex)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Project_Veldevex");
                Directory.CreateDirectory(dir);
                var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{context}] {ex.GetType().Name}: {ex.Message}{Environment.NewLine}{ex.StackTrace}{Environment.NewLine}";
                File.AppendAllText(Path.Combine(dir, "updater.log"), entry);
            }
            catch
            {
            }
        }
    }
}
