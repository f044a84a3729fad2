/*
 * Drives hotkey capture and dispatch through the settings page, the key capture dialog and the
 * global keyboard hook. Capture queues an automatic answer for the next KeyCaptureForm and returns
 * a check, so a test can post CAPTURE_HOTKEY and then wait until the dialog is gone and the hook
 * is back on. A key press is played by passing a built message straight to the hook's
 * PreFilterMessage. The dialog that the key opens is answered through Ui.Answer. Both tests change
 * the shared hotkey configuration and hotkeys.xml, so the second test clears the keys it set
 * before closing the browser.
 */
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
        /// <summary>
        /// Reads the hook's private _hooked flag by reflection, which lets the tests see the hook
        /// pause while a capture dialog is open and resume afterwards.
        /// </summary>
        private static bool Hooked => Reflect.Get<bool>(GlobalKeyboardHook.Instance, "_hooked");

        /// <summary>Answers the next capture dialog with the key; the result tells when it is done.</summary>
        private static Func<bool> Capture(Keys key)
        {
            bool answered = false;
            Ui.Answer(nameof(KeyCaptureForm), DialogResult.OK, dialog =>
            {
                // The hook must already be off while the capture dialog is showing.
                Assert.False(Hooked);
                // CapturedKey is set by reflection before Ui.Answer assigns DialogResult, so this
                // key is what the capture reports.
                typeof(KeyCaptureForm).GetProperty("CapturedKey").SetValue(dialog, key);
                answered = true;
            });
            // The check is true only when all three hold: the dialog was answered, the hook is on
            // again and no capture form is still open.
            return () => answered && Hooked && !Application.OpenForms.OfType<KeyCaptureForm>().Any();
        }

        [Fact]
        public void CapturedHotkey_IsSavedAndRunsItsActionFromTheHook() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            try
            {
                var page = (await SettingsPageTests.OpenSettingsAsync(form)).WebView.CoreWebView2;
                // The returned check is not used here; AskAsync below waits for the HOTKEY_UPDATED
                // answer instead.
                Capture(Keys.F9);
                string update = await SettingsPageTests.AskAsync(page, "CAPTURE_HOTKEY:About|key", "HOTKEY_UPDATED:");
                Assert.Contains("\"key\":\"F9\"", update);
                Assert.True(Hooked);
                Assert.Contains("F9", File.ReadAllText(Browser.DataFile("hotkeys.xml")));

                // Queued before the key press, so the About dialog that the hotkey opens is closed
                // with OK as soon as it shows.
                Ui.Answer(nameof(AboutForm), DialogResult.OK);
                var keyDown = Message.Create(IntPtr.Zero, 0x100, (IntPtr)(int)Keys.F9, IntPtr.Zero);
                GlobalKeyboardHook.Instance.PreFilterMessage(ref keyDown);
                // Waiting for the form to open and then to close shows that the hook ran the About
                // action and that the dialog was answered.
                await Ui.Until(() => Application.OpenForms.OfType<AboutForm>().Any());
                await Ui.Until(() => !Application.OpenForms.OfType<AboutForm>().Any());

                await SettingsPageTests.AskAsync(page, "CLEAR_HOTKEY:About", "HOTKEY_UPDATED:");
                Assert.Equal(Keys.None, MainForm.HotkeyConfig.GetKey("About"));
            }
            finally { Browser.Close(form); }
        });

        [Fact]
        public void HotkeyRules_ModifierAndKeyPartsFirstActionWinsAndFileRoundTrip() => Ui.Run(async () =>
        {
            var form = await Browser.StartAsync();
            try
            {
                var page = (await SettingsPageTests.OpenSettingsAsync(form)).WebView.CoreWebView2;
                async Task CaptureAsync(string part, Keys key)
                {
                    // Each capture queues its own answer and waits until its dialog has closed and
                    // the hook is back on, so captures never overlap.
                    var done = Capture(key);
                    page.PostMessageFromPage("CAPTURE_HOTKEY:Back|" + part);
                    await Ui.Until(done);
                }

                await CaptureAsync("key", Keys.F5);
                Assert.Equal(Keys.F5, MainForm.HotkeyConfig.GetKey("Back"));
                await CaptureAsync("modifier", Keys.Control);
                // A modifier capture adds to the stored key: F5 plus Control gives Control | F5.
                Assert.Equal(Keys.Control | Keys.F5, MainForm.HotkeyConfig.GetKey("Back"));
                await CaptureAsync("modifier", Keys.Control | Keys.Shift);
                await CaptureAsync("key", Keys.ControlKey);
                // Taken together, a Control | Shift modifier capture followed by a key capture of
                // ControlKey leaves the stored value at Control | F5.
                Assert.Equal(Keys.Control | Keys.F5, MainForm.HotkeyConfig.GetKey("Back"));
                await CaptureAsync("key", Keys.Shift | Keys.F6);
                // A key capture keeps only its key code: Shift | F6 replaces F5 with F6 and drops
                // Shift, while the Control already stored stays.
                Assert.Equal(Keys.Control | Keys.F6, MainForm.HotkeyConfig.GetKey("Back"));
                // Reloading from hotkeys.xml gives the same value, so the combined key round-trips
                // through the file.
                MainForm.HotkeyConfig.Load();
                Assert.Equal(Keys.Control | Keys.F6, MainForm.HotkeyConfig.GetKey("Back"));

                MainForm.HotkeyConfig.SetKey("About", Keys.F8);
                MainForm.HotkeyConfig.SetKey("Support", Keys.F8);
                Ui.Answer(nameof(SupportForm), DialogResult.Cancel);
                var keyDown = Message.Create(IntPtr.Zero, 0x100, (IntPtr)(int)Keys.F8, IntPtr.Zero);
                // About and Support both map to F8, but one press opens only the Support dialog,
                // which is answered with Cancel.
                GlobalKeyboardHook.Instance.PreFilterMessage(ref keyDown);
                await Ui.Until(() => Application.OpenForms.OfType<SupportForm>().Any());
                Assert.Empty(Application.OpenForms.OfType<AboutForm>());
                await Ui.Until(() => !Application.OpenForms.OfType<SupportForm>().Any());
            }
            finally
            {
                // Resets every action this test touched, so later tests start with no hotkeys.
                foreach (var action in new[] { "Back", "About", "Support" }) MainForm.HotkeyConfig.SetKey(action, Keys.None);
                Browser.Close(form);
            }
        });
    }
}
