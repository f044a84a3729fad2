using System;
using System.Windows.Forms;

namespace Project_Veldevex.Services
{
    /// <summary>
    /// Browser-wide keyboard hook: sees every key pressed in any of the browser's windows through an
    /// application message filter, and passes every key on. KeyPressed carries the key with its
    /// modifier flags, the same value HotkeyConfig stores (for example F2 | Control).
    /// </summary>
    public sealed class GlobalKeyboardHook : IMessageFilter, IDisposable
    {
        private const int WM_KEYDOWN = 0x100;
        private const int WM_SYSKEYDOWN = 0x104;
        private bool _hooked;

        public static GlobalKeyboardHook Instance { get; } = new GlobalKeyboardHook();

        public event EventHandler<Keys> KeyPressed;

        public void Hook()
        {
            if (_hooked) return;
            Application.AddMessageFilter(this);
            _hooked = true;
        }

        public void Unhook()
        {
            if (!_hooked) return;
            Application.RemoveMessageFilter(this);
            _hooked = false;
        }

        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg == WM_KEYDOWN || m.Msg == WM_SYSKEYDOWN)
                KeyPressed?.Invoke(this, (Keys)(int)m.WParam | Control.ModifierKeys);
            return false;
        }

        public void Dispose()
        {
            Unhook();
            KeyPressed = null;
        }
    }
}
