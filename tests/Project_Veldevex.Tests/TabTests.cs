/*
 * Opens tabs from both the toolbar's ＋ button and the tab strip's own new-tab button, then
 * switches to the first tab and closes it. New tabs open at the current engine's home page, and
 * the newest one becomes current. Closing goes through the manager's private OnTabClosing handler,
 * which is called by reflection with the strip as sender.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Project_Veldevex.Controls;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class TabTests
    {
        [Fact]
        public void Tabs_OpenFromBothPlusButtons_SwitchAndClose() => Ui.Run(async () =>
        {
            using (var server = new PageServer())
            {
                var form = await Browser.StartAsync();
                try
                {
                    var manager = Browser.Tabs(form);
                    await Browser.LoadAsync(form, server.Root + "first");
                    var first = manager.CurrentTab;

                    Browser.Button(form, "＋").PerformClick();
                    var strip = Reflect.Get<TabStrip>(form, "_tabStrip");
                    var plus = Reflect.Get<Button>(strip, "_newTabButton");
                    // Hit-testing the button's centre checks that no other child of the strip
                    // covers it.
                    Assert.Same(plus, strip.GetChildAtPoint(new System.Drawing.Point(plus.Left + plus.Width / 2, plus.Top + plus.Height / 2)));
                    plus.PerformClick();
                    Assert.Equal(3, manager.Tabs.Count);
                    Assert.All(manager.Tabs.Skip(1), t => Assert.Equal(BrowserConfig.CurrentEngine.HomeUrl, t.Url));
                    // After two clicks there are three tabs, and the last one opened is current.
                    Assert.Same(manager.Tabs[2], manager.CurrentTab);

                    strip.SelectTab(first.TabItem);
                    Assert.Same(first, manager.CurrentTab);
                    // Switching tabs updates the address bar and the window title from that tab;
                    // "Page first" is PageServer's title for the path first.
                    Assert.Equal(server.Root + "first", Reflect.Get<ToolStripTextBox>(form, "addressBar").Text);
                    Assert.StartsWith("Page first", form.Text);

                    Reflect.Call(manager, "OnTabClosing", strip, first.TabItem);
                    Assert.Equal(2, manager.Tabs.Count);
                    Assert.DoesNotContain(first, manager.Tabs);
                    // When the current tab closes, another tab becomes current.
                    Assert.NotNull(manager.CurrentTab);
                }
                finally { Browser.Close(form); }
            }
        });
    }
}
