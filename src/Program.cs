/*
 * Process entry point. It installs crash handlers that append to a log file under the user's
 * application data folder and show a message box, then opts into per-monitor DPI awareness where
 * the OS offers it. It then prepares the settings and shows a splash dialog. The main window runs
 * only when the splash closes with OK; any other result lets Main return and the process end.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Project_Veldevex.Models;

namespace Project_Veldevex
{
    static class Program
    {
        [DllImport("Shcore.dll")]
        static extern int SetProcessDpiAwareness(int PROCESS_DPI_AWARENESS);

        /// <summary>
        /// Declared in the order 0, 1, 2 so that the cast passes the numeric values
        /// SetProcessDpiAwareness expects.
        /// </summary>
        enum DpiAwareness
        {
            None,
            SystemAware,
            PerMonitorAware
        }

        [STAThread]
        static void Main()
        {
            // ---- CRASH HANDLING ----
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            // Catches exceptions that WinForms does not route to ThreadException, such as those on
            // other threads, and the runtime still ends the process after this handler.
            // ExceptionObject need not be an Exception, so ex can be null and the message then
            // shows an empty reason.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Exception ex = e.ExceptionObject as Exception;
                LogError("AppDomain.UnhandledException", ex);
                MessageBox.Show(
                    "A fatal error occurred:\n" + ex?.Message + "\n\nThe application will exit.",
                    "Fatal Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            };

            // CatchException mode routes UI-thread exceptions here, and after the log entry and
            // the message box the message loop keeps running.
            Application.ThreadException += (sender, e) =>
            {
                LogError("Application.ThreadException", e.Exception);
                MessageBox.Show(
                    "An error occurred:\n" + e.Exception.Message,
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            };
            // ---- END CRASH HANDLING ----

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6)
            {
                // Must be set before any window is created; its return value is ignored, so a
                // failure goes unnoticed. Windows before 8.1 has no Shcore.dll or no such entry.
                try { SetProcessDpiAwareness((int)DpiAwareness.PerMonitorAware); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AppSettings.CreateDefaultUrlConfig();
            AppSettings.Initialize();
            AppSettings.CheckAndClearCacheIfDirty();

            // The using keeps the splash alive until Application.Run for the main form has
            // returned, and only then disposes it.
            using (SplashScreenForm splash = new SplashScreenForm())
            {
                if (splash.ShowDialog() == DialogResult.OK)
                {
                    MainForm mainForm = new MainForm();
                    Application.Run(mainForm);
                }
            }
        }

        // ---- Helper to write crash logs to %APPDATA%\Project_Veldevex\crash.log ----
        private static void LogError(string context, Exception ex)
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Project_Veldevex");
                // CreateDirectory does nothing when the folder already exists, so the first crash
                // creates it and later ones reuse it.
                Directory.CreateDirectory(logDir);
                string logFile = Path.Combine(logDir, "crash.log");
                // One entry per call holds the timestamp, the context, the exception's type name
                // and its message on one line, then the stack trace, then a 50-dash separator;
                // with a null ex those fields are left blank.
                string entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{context}] {ex?.GetType().Name}: {ex?.Message}\n{ex?.StackTrace}\n{new string('-', 50)}\n";
                File.AppendAllText(logFile, entry);
            }
            catch { /* never let logging crash the crash handler */ }
        }
    }
}
