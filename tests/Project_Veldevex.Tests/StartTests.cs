/*
 * Starts the browser once and checks what a start leaves behind: the data files it writes, a
 * visible form with one tab, a toolbar with items and a wide address bar. The first tab must reach
 * the current engine's home page within 30 seconds, instead of Until's default 10.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_WritesSettingsAndOpensOneTabAtTheEngineHome() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            try
            {
                foreach (var file in new[] { "settings.xml", "privacy.xml", "cache.xml", "urls.xml", "browser.xml", "cleanexit.flag" })
                    Assert.True(File.Exists(Browser.DataFile(file)), file);
                Assert.True(form.Visible);
                Assert.NotNull(BrowserEnvironment.Instance);
                Assert.Single(Browser.Tabs(form).Tabs);
                Assert.True(Reflect.Get<ToolStrip>(form, "_toolbar").Items.Count > 10);
                Assert.True(Reflect.Get<ToolStripTextBox>(form, "addressBar").Width >= 400);
                string home = BrowserConfig.CurrentEngine.HomeUrl;
                await Ui.Until(() => Browser.Current(form).WebView.Source?.ToString() == home, 30000);
            }
            finally
            {
                Browser.Close(form);
            }
        });
    }
}
