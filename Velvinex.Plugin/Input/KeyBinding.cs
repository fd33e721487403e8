/*
 * Wraps a Unity Input System action built from the binding path in a config entry, and rebuilds it
 * whenever the setting changes. An empty or whitespace path gives an action with no binding, so it
 * never reports a press. The properties read whatever action is current. Dispose has to be called
 * to drop the event handler and free the action.
 */
using BepInEx.Configuration;
using UnityEngine.InputSystem;

namespace Velvinex.Plugin.Input
{
    public sealed class KeyBinding
    {
        private readonly ConfigEntry<string> _path;
        private InputAction _action;

        public KeyBinding(ConfigEntry<string> path)
        {
            _path = path;
            Rebuild();
            _path.SettingChanged += OnPathChanged;
        }

        public bool IsPressed
        {
            get { return _action.IsPressed(); }
        }

        public bool WasPressed
        {
            get { return _action.WasPressedThisFrame(); }
        }

        public bool WasReleased
        {
            get { return _action.WasReleasedThisFrame(); }
        }

        public void Dispose()
        {
            // Unsubscribed first, so a later change of the setting builds no new action.
            _path.SettingChanged -= OnPathChanged;
            _action.Disable();
            _action.Dispose();
        }

        private void OnPathChanged(object sender, System.EventArgs arguments)
        {
            Rebuild();
        }

        private void Rebuild()
        {
            // The old action is disabled and disposed before it is replaced; on the first build it
            // is null.
            _action?.Disable();
            _action?.Dispose();
            // Rebuild assigns the action before the properties are ever read, so they do not check
            // it for null.
            _action = string.IsNullOrWhiteSpace(_path.Value)
                ? new InputAction()
                : new InputAction(binding: _path.Value);
            _action.Enable();
        }
    }
}
