/*
 * Plain data types for global hotkeys: HotkeyBinding ties an action name to modifiers and a key,
 * and HotkeyResult reports the outcome of an attempt with one.
 */
using System.Windows.Forms;

namespace Project_Veldevex.Services
{
    public sealed class HotkeyBinding
    {
        public string Action { get; set; }
        public HotkeyModifiers Modifiers { get; set; }
        public Keys Key { get; set; }
        /// <summary>
        /// Settable only within this assembly.
        /// </summary>
        internal int NativeId { get; set; }
    }

    public sealed class HotkeyResult
    {
        public static HotkeyResult Ok { get; } = new HotkeyResult(true, HotkeyResultKind.Success);

        public bool Success { get; }
        public HotkeyResultKind Kind { get; }
        public string ConflictingAction { get; }
        public int Win32Error { get; }

        /// <summary>
        /// Private, so results come only from Ok and the three factories; only Ok reports success.
        /// </summary>
        private HotkeyResult(bool success, HotkeyResultKind kind, string conflict = null, int error = 0)
        {
            Success = success;
            Kind = kind;
            ConflictingAction = conflict;
            Win32Error = error;
        }

        /// <summary>
        /// Only Duplicate sets ConflictingAction and only Fail sets Win32Error.
        /// </summary>
        public static HotkeyResult Duplicate(string action) =>
            new HotkeyResult(false, HotkeyResultKind.Duplicate, action);

        public static HotkeyResult TakenBySystem() =>
            new HotkeyResult(false, HotkeyResultKind.AlreadyRegisteredByAnotherApp);

        public static HotkeyResult Fail(int error) =>
            new HotkeyResult(false, HotkeyResultKind.Failure, null, error);
    }
}
