// Stand-in for Unity's Input System: actions bound to control paths, pressed by the host through InputHost.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>Host controls: keys and buttons by control path, e.g. "&lt;Keyboard&gt;/g".</summary>
    public static class InputHost
    {
        private static readonly HashSet<string> _held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static HashSet<string> _before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static void Press(string controlPath) => _held.Add(controlPath);
        public static void Release(string controlPath) => _held.Remove(controlPath);
        public static void ReleaseAll() => _held.Clear();

        // Each frame takes a snapshot of the held keys; "this frame" compares it with the previous one.
        internal static void BeginFrame()
        {
            _before = _now;
            _now = new HashSet<string>(_held, StringComparer.OrdinalIgnoreCase);
        }
        internal static void Reset() { _held.Clear(); _now.Clear(); _before.Clear(); }
        internal static bool IsDown(string path) => path != null && _now.Contains(path);
        internal static bool WasDown(string path) => path != null && _before.Contains(path);
    }

    public struct InputBinding
    {
        public string effectivePath { get; internal set; }
    }

    public sealed class InputAction : IDisposable
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        private bool _enabled;
        public IReadOnlyList<InputBinding> bindings => _bindings;

        /// <summary>
        /// The name is ignored and not stored, unlike Unity, where the action keeps it.
        /// </summary>
        public InputAction(string name = null, string binding = null)
        {
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding { effectivePath = binding });
        }
        public void Enable() => _enabled = true;
        public void Disable() => _enabled = false;
        /// <summary>
        /// Only disables the action, unlike Unity, where a disposed action also releases its
        /// resources.
        /// </summary>
        public void Dispose() => _enabled = false;
        public bool IsPressed() => _enabled && Any(InputHost.IsDown);
        public bool WasPressedThisFrame() => _enabled && Any(InputHost.IsDown) && !Any(InputHost.WasDown);
        public bool WasReleasedThisFrame() => _enabled && !Any(InputHost.IsDown) && Any(InputHost.WasDown);
        private bool Any(Func<string, bool> test)
        {
            foreach (InputBinding b in _bindings) if (test(b.effectivePath)) return true;
            return false;
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2 }

        // "<Keyboard>/leftShift" reads "Left Shift [Keyboard]", or "Left Shift" with OmitDevice; "f5" reads "F5".
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string device = "", rest = path;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                device = path.Substring(1, close - 1);
                rest = path.Substring(close + 1).TrimStart('/');
            }
            var parts = new List<string>();
            foreach (string part in rest.Split('/')) parts.Add(Words(part));
            string control = string.Join("/", parts);
            return (options & HumanReadableStringOptions.OmitDevice) != 0 || device == "" ? control : control + " [" + device + "]";
        }

        /// <summary>
        /// Builds words from the path text alone, capitalising the first letter and breaking before
        /// capitals and digit runs, unlike Unity, which takes display names from device layouts.
        /// </summary>
        private static string Words(string name)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i == 0) sb.Append(char.ToUpperInvariant(c));
                else if (char.IsUpper(c) || (char.IsDigit(c) && i > 1 && !char.IsDigit(name[i - 1]))) sb.Append(' ').Append(c);
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
