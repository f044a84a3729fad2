/*
 * Exercises the standalone updater and the update check end to end. The first test builds a real
 * zip whose browser.sh, once run, touches a marker file. It then calls Updater.Program.Main with
 * the browser path, the zip path and a process id, and checks the unpacked files, the removed zip
 * and the marker. The other tests check that a one-argument call returns 1 and is logged, and that
 * a check with default URL settings reports no update.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Project_Veldevex.Services;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void Updater_ReplacesTheBrowserFilesDeletesTheZipAndRestartsTheBrowser()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string source = Path.Combine(folder, "package");
            Directory.CreateDirectory(Path.Combine(source, "lib"));
            string marker = Path.Combine(folder, "restarted");
            string browser = Path.Combine(folder, "browser.sh");
            File.WriteAllText(browser, "old");
            File.WriteAllText(Path.Combine(source, "browser.sh"), "#!/bin/sh\ntouch " + marker + "\n");
            File.WriteAllText(Path.Combine(source, "lib", "new.dll"), "new");
            string zip = Path.Combine(folder, "update.zip");
            ZipFile.CreateFromDirectory(source, zip);
            Process.Start("chmod", "+x " + browser).WaitForExit();
            // The true command exits at once, so the id passed to Main belongs to a process that
            // has already finished.
            var finished = Process.Start("true");
            finished.WaitForExit();

            Assert.Equal(0, Updater.Program.Main(new[] { browser, zip, finished.Id.ToString() }));

            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "lib", "new.dll")));
            Assert.False(File.Exists(zip));
            var clock = Stopwatch.StartNew();
            while (!File.Exists(marker) && clock.ElapsedMilliseconds < 10000) System.Threading.Thread.Sleep(50);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void Updater_LogsABadCallToUpdaterLog()
        {
            Assert.Equal(1, Updater.Program.Main(new[] { "browser.exe" }));
            Assert.Contains("[BrowserUpdater] ArgumentException", File.ReadAllText(Browser.DataFile("updater.log")));
        }

        [Fact]
        public async Task UpdateCheck_WithoutConfiguredUrls_ReportsNoUpdate()
        {
            AppSettings.CreateDefaultUrlConfig();
            Assert.False(AppSettings.AreUpdateUrlsConfigured);
            using (var service = new UpdateService())
            {
                // Nullable so that xUnit's Assert.False below fails if the event never fired, and
                // passes only when it carried false.
                bool? raised = null;
                service.UpdateAvailableChanged += (s, available) => raised = available;
                Assert.False(await service.CheckForUpdateAsync());
                Assert.False(raised);
                Assert.False(service.UpdateAvailable);
            }
        }
    }
}
