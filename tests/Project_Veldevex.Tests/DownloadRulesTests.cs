/*
 * Checks the download manager's buttons against real engine downloads from the local PageServer,
 * plus two tests on plain objects. The UI test creates a failed, a completed and a running
 * download, then stops, clears and deletes them through the form's private buttons, checking both
 * the service list and the list view. DownloadItem is driven with explicit timestamps so its
 * speed, time remaining and percentage can be checked as exact numbers. BrowserVersion is checked
 * for parsing, ordering, equality, formatting and for rejecting malformed strings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Project_Veldevex.Models;
using Project_Veldevex.Services;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class DownloadRulesTests
    {
        /// <summary>
        /// Selects only the row whose tagged item has the same id, then calls the selection handler
        /// directly so the form sees the new selection at once.
        /// </summary>
        private static void Select(DownloadManagerForm manager, DownloadItem item)
        {
            var list = Reflect.Get<ListView>(manager, "_downloadsListView");
            foreach (ListViewItem row in list.Items) row.Selected = row.Tag is DownloadItem d && d.Id == item.Id;
            Reflect.Call(manager, "DownloadsListView_SelectedIndexChanged", list, EventArgs.Empty);
        }

        /// <summary>
        /// Unless confirm is false, a Yes reply is registered first for the confirmation box the
        /// button may open.
        /// </summary>
        private static void Press(DownloadManagerForm manager, string button, bool confirm = true)
        {
            if (confirm) Ui.Answer("MessageBoxForm", DialogResult.Yes);
            Reflect.Get<ToolStripButton>(manager, button).PerformClick();
        }

        [Fact]
        public void ManagerButtons_StopDeleteAndClearCompleted_FollowTheEngineStates() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                var service = Reflect.Get<DownloadService>(form, "_downloadService");
                service.ClearAll();
                var manager = new DownloadManagerForm(service, form);
                try
                {
                    manager.Show();
                    // One random tag is shared by the three file names so they do not clash with
                    // earlier runs.
                    string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
                    form.Navigate(server.Root + "broken" + tag + ".bin");
                    await Ui.Until(() => service.GetDownloads().Any(d => d.FileName.StartsWith("broken") && d.Status == "Failed"));
                    form.Navigate(server.Root + "done" + tag + ".bin");
                    await Ui.Until(() => service.GetDownloads().Any(d => d.FileName.StartsWith("done") && d.Status == "Completed"));
                    form.Navigate(server.Root + "slow" + tag + ".bin");
                    await Ui.Until(() => service.GetDownloads().Any(d => d.FileName.StartsWith("slow") && d.ReceivedBytes > 0));
                    var slow = service.GetDownloads().Single(d => d.FileName.StartsWith("slow"));

                    Select(manager, slow);
                    Press(manager, "_stopButton");
                    // Stopping cancels the engine download, which reports UserCanceled, and the
                    // item's status becomes Stopped.
                    await Ui.Until(() => slow.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled);
                    Assert.Equal("Stopped", slow.Status);

                    // Clearing completed entries removes both the failed and the completed
                    // download and leaves only the stopped one, in the service and in the list.
                    Press(manager, "_clearCompletedButton");
                    Assert.Equal(new[] { slow.Id }, service.GetDownloads().Select(d => d.Id));
                    Assert.Single(Reflect.Get<ListView>(manager, "_downloadsListView").Items);

                    Select(manager, slow);
                    Press(manager, "_deleteButton");
                    Assert.Empty(service.GetDownloads());
                    Assert.Empty(Reflect.Get<ListView>(manager, "_downloadsListView").Items);
                }
                finally
                {
                    foreach (var open in Application.OpenForms.OfType<DownloadManagerForm>().ToList()) open.Close();
                    Browser.Close(form);
                }
            }
        });

        [Fact]
        public void DownloadItem_SpeedAndTimeLeftFollowProgress()
        {
            var start = DateTime.Now;
            var item = new DownloadItem { Status = "Downloading", TotalBytes = 10000 };
            // The first update has no earlier sample to measure against, so no time remaining is
            // shown.
            item.UpdateProgress(1000, start);
            Assert.Equal("-", item.TimeRemainingFormatted);
            // 1000 more bytes in 1 second gives 1000 B/s. The remaining 8000 bytes take 8 s, 2000
            // of 10000 is 20 percent, and 10000 bytes is shown as 9.8 KB, since 10000 divided by
            // 1024 is about 9.77.
            item.UpdateProgress(2000, start.AddSeconds(1));
            Assert.Equal(1000, item.AverageSpeed, 3);
            Assert.Equal("8s", item.TimeRemainingFormatted);
            Assert.Equal(20, item.ProgressPercentage, 3);
            Assert.Equal("9.8 KB", item.SizeFormatted);

            // Resume after Stop leaves the item Stopped, with the speed and time remaining reset.
            item.Stop();
            item.Resume();
            Assert.Equal("Stopped", item.Status);
            Assert.Equal(0, item.AverageSpeed);
            Assert.Equal("-", item.TimeRemainingFormatted);
            // While stopped, further progress is ignored, so the received count stays at 2000.
            item.UpdateProgress(5000, start.AddSeconds(2));
            Assert.Equal(2000, item.ReceivedBytes);
        }

        [Fact]
        public void BrowserVersion_ParsesAndOrdersYearHalfBuild()
        {
            // The text form is "<year>h<half> build <number>".
            var current = new BrowserVersion("26h2 build 11067");
            Assert.Equal((26, 2, 11067), (current.Year, current.Half, current.Build));
            // Versions are ordered by year, then half, then build: a later year wins even with
            // build 1, and an earlier half loses even with build 99999.
            Assert.True(new BrowserVersion("26h2 build 11068") > current);
            Assert.True(new BrowserVersion("27h1 build 1") > current);
            Assert.True(new BrowserVersion("26h1 build 99999") < current);
            // Extra spaces are accepted when parsing, and ToString gives back the single-space
            // form.
            Assert.Equal(current, new BrowserVersion("26h2  build 11067"));
            Assert.Equal("26h2 build 11067", current.ToString());
            // Rejected: a half other than 1 or 2, a missing or empty half, a word other than
            // "build", a non-numeric build and a missing year.
            foreach (var bad in new[] { "26h3 build 1", "26 build 1", "26h2 release 1", "26h2 build x", "h2 build 1", "26h build 1" })
                Assert.Throws<FormatException>(() => new BrowserVersion(bad));
        }
    }
}
