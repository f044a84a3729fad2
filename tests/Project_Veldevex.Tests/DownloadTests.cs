/*
 * Checks the browser's download handling from start to finish and the download history saved
 * between runs. Fetching the same file twice from the local PageServer must save the second copy
 * under a numbered name, keep the original file name for display, open the download manager and
 * record the new name in downloads.xml. A second test saves items through one DownloadManager and
 * reads them with another to see unfinished entries become Stopped. A third test puts a fake
 * explorer.exe first on PATH to capture the folder the Open Folder button passes to it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Project_Veldevex.Services;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class DownloadTests
    {
        [Fact]
        public void Download_LandsUnderAUniqueNameAndShowsInTheManager() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    var service = Reflect.Get<DownloadService>(form, "_downloadService");
                    // A random name keeps this run's files apart from earlier ones.
                    string name = "file" + Guid.NewGuid().ToString("N").Substring(0, 6);
                    form.Navigate(server.Root + name + ".bin");
                    await Ui.Until(() => service.GetDownloads().Any(d => d.FileName == name + ".bin" && d.Status == "Completed"));
                    // Loading the same URL again must store the second copy as "name (1).bin",
                    // while FileName still shows the original name.
                    form.Navigate(server.Root + name + ".bin");
                    await Ui.Until(() => service.GetDownloads().Any(d => d.FileName == name + ".bin" && d.FilePath.EndsWith(name + " (1).bin") && d.Status == "Completed"));

                    // The saved file has the full length the test server sends for this file.
                    Assert.Equal(200000, new FileInfo(Path.Combine(AppSettings.DownloadPath, name + " (1).bin")).Length);
                    // Starting a download opens the download manager window.
                    Assert.Contains(Application.OpenForms.Cast<Form>(), f => f is DownloadManagerForm);
                    string history = File.ReadAllText(Browser.DataFile("downloads.xml"));
                    Assert.Contains(name + " (1).bin", history);
                }
                finally
                {
                    foreach (var manager in Application.OpenForms.OfType<DownloadManagerForm>().ToList()) manager.Close();
                    Browser.Close(form);
                }
            }
        });

        [Fact]
        public void DownloadHistory_UnfinishedEntriesBecomeStoppedAtNextStart()
        {
            // Items added here are saved, and the second DownloadManager below reads them back
            // from disk.
            var first = new DownloadManager();
            var running = new DownloadItem { Id = Guid.NewGuid().ToString(), FileName = "x.bin", Status = "Downloading" };
            var cancelled = new DownloadItem { Id = Guid.NewGuid().ToString(), FileName = "y.bin", Status = "Cancelled" };
            var done = new DownloadItem { Id = Guid.NewGuid().ToString(), FileName = "z.bin", Status = "Completed" };
            first.AddDownload(running);
            first.AddDownload(cancelled);
            first.AddDownload(done);

            var next = new DownloadManager();
            // On load, Downloading and Cancelled entries both turn into Stopped, and only
            // Completed entries keep their status.
            Assert.Equal("Stopped", next.GetDownloadById(running.Id).Status);
            Assert.Equal("Stopped", next.GetDownloadById(cancelled.Id).Status);
            Assert.Equal("Completed", next.GetDownloadById(done.Id).Status);
            // Removes the test entries from the saved history.
            next.ClearAll();
        }
    }
}

namespace Project_Veldevex.Tests
{
    public class DownloadManagerFormTests
    {
        [Fact]
        public void OpenFolder_RunsExplorerOnTheDownloadFolder() => Ui.Run(async () =>
        {
            // Builds a temporary folder holding a fake explorer.exe: a shell script that writes
            // its arguments to args.txt.
            string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(bin);
            string record = Path.Combine(bin, "args.txt");
            File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$*\" > " + record + "\n");
            // The script is made executable and its folder is put first on PATH, joined with the
            // Unix ':' separator, so the button runs it instead of any other explorer.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "explorer.exe")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            var form = await Browser.StartAsync();
            try
            {
                using (var manager = new DownloadManagerForm(Reflect.Get<DownloadService>(form, "_downloadService"), form))
                {
                    manager.Show();
                    Reflect.Get<ToolStripButton>(manager, "_openFolderButton").PerformClick();
                    // Passes once the script has recorded exactly the download folder as its
                    // argument.
                    await Ui.Until(() => File.Exists(record) && File.ReadAllText(record).Trim() == AppSettings.DownloadPath);
                }
            }
            finally
            {
                // PATH is restored even if the test fails, so later tests start processes
                // normally.
                Environment.SetEnvironmentVariable("PATH", path);
                Browser.Close(form);
            }
        });
    }
}
