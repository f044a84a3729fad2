using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Project_Veldevex.Services;
using Xunit;

namespace Project_Veldevex.Tests
{
    public class HotkeyTests
    {
        private static bool Hooked => Reflect.Get<bool>(GlobalKeyboardHook.Instance, "_hooked");

        private static void Capture(Keys key) => Ui.Answer(nameof(KeyCaptureForm), DialogResult.OK, dialog =>
        {
            Assert.False(Hooked);
            typeof(KeyCaptureForm).GetProperty("CapturedKey").SetValue(dialog, key);
        });

        [Fact]
        public void CapturedHotkey_IsSavedAndRunsItsActionFromTheHook() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            try
            {
                var page = (await SettingsPageTests.OpenSettingsAsync(form)).WebView.CoreWebView2;
                Capture(Keys.F9);
                string update = await SettingsPageTests.AskAsync(page, "CAPTURE_HOTKEY:About|key", "HOTKEY_UPDATED:");
                Assert.Contains("\"key\":\"F9\"", update);
                Assert.True(Hooked);
                Assert.Contains("F9", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Project_Veldevex", "hotkeys.xml")));

                Ui.Answer(nameof(AboutForm), DialogResult.OK);
                var keyDown = Message.Create(IntPtr.Zero, 0x100, (IntPtr)(int)Keys.F9, IntPtr.Zero);
                GlobalKeyboardHook.Instance.PreFilterMessage(ref keyDown);
                await Ui.Until(() => Application.OpenForms.OfType<AboutForm>().Any());
                await Ui.Until(() => !Application.OpenForms.OfType<AboutForm>().Any());

                await SettingsPageTests.AskAsync(page, "CLEAR_HOTKEY:About", "HOTKEY_UPDATED:");
                Assert.Equal(Keys.None, MainForm.HotkeyConfig.GetKey("About"));
            }
            finally { Browser.Close(form); }
        });
    }
}
