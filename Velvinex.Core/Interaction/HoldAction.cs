using System;

namespace Velvinex.Core.Interaction
{
    /// <summary>
    /// A key held on one target for a set time. Letting go or turning to another target
    /// cancels it; completing it reports true once and ends it.
    /// </summary>
    public sealed class HoldAction
    {
        private bool _active;
        private int _target;
        private float _seconds;
        private float _elapsed;

        /// <summary>
        /// 0 to 1 while a hold runs, 0 otherwise.
        /// </summary>
        public float Progress => !_active ? 0f : _seconds <= 0f ? 1f : Math.Min(_elapsed / _seconds, 1f);

        public void Begin(int target, float seconds)
        {
            _active = true;
            _target = target;
            _seconds = seconds;
            _elapsed = 0f;
        }

        public bool Advance(bool pressed, int target, float deltaTime)
        {
            if (!_active) return false;
            if (!pressed || target != _target)
            {
                Cancel();
                return false;
            }

            _elapsed += deltaTime;
            if (_elapsed < _seconds) return false;

            Cancel();
            return true;
        }

        public void Cancel()
        {
            _active = false;
            _target = 0;
            _elapsed = 0f;
        }
    }
}
