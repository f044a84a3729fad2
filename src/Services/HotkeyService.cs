/*
 * Registers global keyboard shortcuts with Windows for named actions and raises HotkeyPressed with
 * the action name when one fires. The constructor creates a hidden native window to receive hotkey
 * messages. It then loads saved bindings from a JSON file in the user's application data folder
 * and registers them. _bindings maps each action to its binding, and _idToAction maps a native
 * hotkey id back to its action; TryRegister and UnregisterNative keep the two in step. Each change
 * made through SetBinding or ClearBinding writes the full binding set back to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace Project_Veldevex.Services
{
    public sealed class HotkeyService : NativeWindow, IDisposable
    {
        private const int WM_HOTKEY = 0x0312;

        private readonly string _configPath;
        /// <summary>
        /// Keyed case-insensitively, so "Copy" and "copy" are the same action. Also holds unbound
        /// (Key None) and unregistered bindings, which have NativeId 0.
        /// </summary>
        private readonly Dictionary<string, HotkeyBinding> _bindings;
        /// <summary>
        /// Only registered bindings appear here; WndProc uses it to turn the id in a hotkey message
        /// into an action name.
        /// </summary>
        private readonly Dictionary<int, string> _idToAction;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        public event EventHandler<string> HotkeyPressed;

        /// <summary>
        /// Each registration attempt takes a new id, even one that fails, so ids are not reused
        /// within a run.
        /// </summary>
        private int _nextNativeId = 1000;

        public HotkeyService()
        {
            _configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Project_Veldevex", "hotkeys_v2.json");
            _bindings = new Dictionary<string, HotkeyBinding>(StringComparer.OrdinalIgnoreCase);
            _idToAction = new Dictionary<int, string>();

            // The window is never shown; it exists so RegisterHotKey has a handle to post messages
            // to.
            CreateHandle(new CreateParams
            {
                ExStyle = 0,
                Style = 0,
                Parent = new IntPtr(-3),
                Caption = "VeldevexHotkeys"
            });

            // Load must run before RegisterAll, which only registers what Load put in _bindings.
            // Bindings that fail to register here keep NativeId 0, and no error is reported.
            Load();
            RegisterAll();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
            {
                // For a hotkey message, WParam holds the id given to RegisterHotKey. Ids not in
                // the map, such as ones just unregistered, are ignored.
                int id = m.WParam.ToInt32();
                if (_idToAction.TryGetValue(id, out string action))
                {
                    HotkeyPressed?.Invoke(this, action);
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// A read-only view of the live dictionary, not a copy, so it shows later changes.
        /// </summary>
        public IReadOnlyDictionary<string, HotkeyBinding> Bindings => _bindings;

        public HotkeyBinding GetBinding(string action)
        {
            // Returns null when the action has no binding.
            _bindings.TryGetValue(action, out var binding);
            return binding;
        }

        public HotkeyResult SetBinding(string action, HotkeyModifiers modifiers, Keys key)
        {
            if (string.IsNullOrWhiteSpace(action))
            {
                throw new ArgumentException("Action cannot be empty.", nameof(action));
            }

            // The old binding is unregistered and removed before the duplicate check. This lets an
            // action be rebound to its own current combination without clashing with itself.
            // Rollback uses previous to restore it on failure.
            HotkeyBinding previous = _bindings.TryGetValue(action, out var old) ? old : null;

            if (old != null)
            {
                UnregisterNative(old);
                _bindings.Remove(action);
            }

            // Keys.None keeps the action as unbound along with its modifiers, instead of deleting
            // it the way ClearBinding does.
            if (key == Keys.None)
            {
                _bindings[action] = new HotkeyBinding
                {
                    Action = action,
                    Modifiers = modifiers,
                    Key = Keys.None,
                    NativeId = 0
                };
                Save();
                return HotkeyResult.Ok;
            }

            // Only registered bindings (NativeId not 0) count as clashes. A combination stored for
            // another action that failed to register does not block this one.
            var existing = _bindings.Values.FirstOrDefault(b => b.Key == key && b.Modifiers == modifiers && b.NativeId != 0);
            if (existing != null)
            {
                Rollback(previous, action);
                return HotkeyResult.Duplicate(existing.Action);
            }

            var candidate = new HotkeyBinding
            {
                Action = action,
                Modifiers = modifiers,
                Key = key,
                NativeId = 0
            };

            // On success, TryRegister sets candidate.NativeId and adds the id mapping.
            if (!TryRegister(candidate))
            {
                // Read straight after the failed P/Invoke so it is still the error from
                // RegisterHotKey, which the import records because of SetLastError.
                int error = Marshal.GetLastWin32Error();
                Rollback(previous, action);

                // Error 1409 is reported as TakenBySystem; any other code is passed back through
                // Fail.
                if (error == 1409)
                {
                    return HotkeyResult.TakenBySystem();
                }

                return HotkeyResult.Fail(error);
            }

            _bindings[action] = candidate;
            _idToAction[candidate.NativeId] = action;
            Save();
            return HotkeyResult.Ok;
        }

        /// <summary>
        /// Removes the binding entirely, unlike SetBinding with Keys.None. An unknown action does
        /// nothing and does not save.
        /// </summary>
        public void ClearBinding(string action)
        {
            if (_bindings.TryGetValue(action, out var binding))
            {
                UnregisterNative(binding);
                _bindings.Remove(action);
                Save();
            }
        }

        /// <summary>
        /// Bindings stay in _bindings with NativeId 0 so ResumeHotkeys can register them again;
        /// nothing is saved.
        /// </summary>
        public void SuspendHotkeys()
        {
            UnregisterAll();
        }

        public void ResumeHotkeys()
        {
            // Also retries any binding that failed to register earlier.
            RegisterAll();
        }

        public void Dispose()
        {
            // Hotkeys are released while the handle still exists, because unregistering needs it.
            UnregisterAll();
            if (Handle != IntPtr.Zero)
            {
                DestroyHandle();
            }
        }

        private bool TryRegister(HotkeyBinding binding)
        {
            int id = _nextNativeId++;
            // The modifier and key enum values are passed unchanged as the native modifier flags
            // and virtual key.
            bool ok = RegisterHotKey(Handle, id, (uint)binding.Modifiers, (uint)binding.Key);

            if (ok)
            {
                binding.NativeId = id;
                _idToAction[id] = binding.Action;
                return true;
            }

            binding.NativeId = 0;
            return false;
        }

        private void UnregisterNative(HotkeyBinding binding)
        {
            // Skips null bindings and ones with NativeId 0, so a second call has no further
            // effect.
            if (binding?.NativeId > 0)
            {
                UnregisterHotKey(Handle, binding.NativeId);
                _idToAction.Remove(binding.NativeId);
                binding.NativeId = 0;
            }
        }

        private void UnregisterAll()
        {
            // ToList takes a snapshot before UnregisterNative changes the bindings' ids.
            foreach (var binding in _bindings.Values.Where(x => x.NativeId != 0).ToList())
            {
                UnregisterNative(binding);
            }
        }

        private void RegisterAll()
        {
            foreach (var binding in _bindings.Values.Where(x => x.NativeId == 0 && x.Key != Keys.None).ToList())
            {
                TryRegister(binding);
            }
        }

        /// <summary>
        /// Puts back the binding that SetBinding removed and tries to register it again. If that
        /// fails, it stays stored with NativeId 0. When there was no previous binding, the action
        /// is left with none.
        /// </summary>
        private void Rollback(HotkeyBinding previous, string action)
        {
            if (previous == null)
            {
                return;
            }

            TryRegister(previous);
            _bindings[action] = previous;
        }

        /// <summary>
        /// Any exception, such as malformed JSON, is swallowed, which keeps whatever bindings were
        /// read before it.
        /// </summary>
        private void Load()
        {
            try
            {
                if (!File.Exists(_configPath))
                {
                    return;
                }

                string json = File.ReadAllText(_configPath);
                var dto = JsonConvert.DeserializeObject<HotkeyConfigDto>(json);
                if (dto?.Bindings == null)
                {
                    return;
                }

                foreach (var kv in dto.Bindings)
                {
                    // A key name that does not parse becomes Keys.None, so the action loads as
                    // unbound instead of being dropped.
                    var parsedKey = TryParseKey(kv.Value.Key, out Keys key) ? key : Keys.None;
                    _bindings[kv.Key] = new HotkeyBinding
                    {
                        Action = kv.Key,
                        Modifiers = ParseModifiers(kv.Value.Modifiers),
                        Key = parsedKey,
                        NativeId = 0
                    };
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes every binding as enum names, unbound ones included. Failures to create the folder
        /// or write the file are ignored, and the in-memory state stays unsaved.
        /// </summary>
        private void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(_configPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var dto = new HotkeyConfigDto
                {
                    Bindings = _bindings.ToDictionary(k => k.Key, v => new HotkeyBindingDto
                    {
                        Modifiers = v.Value.Modifiers.ToString(),
                        Key = v.Value.Key.ToString()
                    })
                };

                File.WriteAllText(_configPath, JsonConvert.SerializeObject(dto, Formatting.Indented));
            }
            catch (Exception)
            {
            }
        }

        private static bool TryParseKey(string value, out Keys key)
        {
            // Case-insensitive; Enum.TryParse also accepts numeric strings.
            return Enum.TryParse(value, true, out key);
        }

        private static HotkeyModifiers ParseModifiers(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Equals("None", StringComparison.OrdinalIgnoreCase))
            {
                return HotkeyModifiers.None;
            }

            var result = HotkeyModifiers.None;
            // Parts split on ',', '|' or '+' are trimmed, parsed case-insensitively and OR-ed
            // together. Parts that fail to parse are skipped, so "X + bogus" yields just X when X
            // names a HotkeyModifiers member.
            foreach (var part in value.Split(ModifierSeparators, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()))
            {
                if (Enum.TryParse(part, true, out HotkeyModifiers parsed))
                {
                    result |= parsed;
                }
            }

            return result;
        }

        private static readonly char[] ModifierSeparators = new[] { ',', '|', '+' };
    }

    /// <summary>
    /// Shape of the JSON file: a Bindings object mapping action names to their modifier and key
    /// strings.
    /// </summary>
    internal sealed class HotkeyConfigDto
    {
        public Dictionary<string, HotkeyBindingDto> Bindings { get; set; }
    }

    internal sealed class HotkeyBindingDto
    {
        public string Modifiers { get; set; }
        public string Key { get; set; }
    }
}
