/*
 * Toggles the config editor window on a key press and publishes its open state every tick.
 */
using Velvinex.Plugin.Patches;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Input
{
    public sealed class ConfigWindowInput
    {
        private readonly ConfigEditorWindow _window;
        private readonly KeyBinding _key;

        public ConfigWindowInput(ConfigEditorWindow window, KeyBinding key)
        {
            _window = window;
            _key = key;
        }

        public bool IsOpen
        {
            get { return _window.IsOpen; }
        }

        public void Tick()
        {
            if (_key.WasPressed)
            {
                _window.Toggle();
            }
            // Copied into PelrirexHooks every tick so the patches can read whether the window is
            // open.
            PelrirexHooks.ConfigWindowOpen = _window.IsOpen;
        }

        /// <summary>
        /// Frees the key's input action; the window itself is left as it is.
        /// </summary>
        public void Dispose()
        {
            _key.Dispose();
        }
    }
}
