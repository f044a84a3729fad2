using System;

namespace Project_Veldevex.Services
{
    /// <summary>
    /// Represents the result of attempting to register or unregister a global hotkey
    /// </summary>
    public enum HotkeyResultKind
    {
        /// <summary>
        /// Operation completed successfully
        /// </summary>
        Success,
        
        /// <summary>
        /// Hotkey is already registered by this application instance
        /// </summary>
        Duplicate,
        
        /// <summary>
        /// Hotkey is already registered by another application
        /// </summary>
        AlreadyRegisteredByAnotherApp,
        
        /// <summary>
        /// Operation failed for other reasons
        /// </summary>
        Failure
    }

    /// <summary>
    /// Modifier keys for global hotkeys
    /// </summary>
    [Flags]
    public enum HotkeyModifiers : uint
    {
        /// <summary>
        /// No modifier keys
        /// </summary>
        None = 0,
        
        /// <summary>
        /// ALT key
        /// </summary>
        Alt = 0x0001,
        
        /// <summary>
        /// CTRL key
        /// </summary>
        Control = 0x0002,
        
        /// <summary>
        /// SHIFT key
        /// </summary>
        Shift = 0x0004,
        
        /// <summary>
        /// Windows key
        /// </summary>
        Win = 0x0008
    }
}
