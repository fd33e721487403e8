using System;

namespace Velvinex.Core.Physics
{
    // The length of an unsupported descent: while unlocked it follows path + slack within
    // the given limits, and it is locked on the first falling tick once a length is known.
    // A locked length holds until support returns; only Retract shortens it meanwhile.
    public sealed class AnchorLength
    {
        public const float Slack = 0.2f;
        /// <summary>
        /// -1 marks that no length has been computed yet; locking waits until one exists.
        /// </summary>
        private float _length = -1f;
        private bool _locked;

        public bool IsLocked => _locked;

        public float Next(float pathLength, bool supported, bool falling, float minLength, float maxLength)
        {
            // Locking is tested before unlocking, so a supported tick always ends up unlocked.
            if (!_locked && !supported && falling && _length >= 0f) _locked = true;
            if (_locked && supported) _locked = false;
            // For example, a path of 3 gives 3.2 when that lies within the limits.
            if (!_locked) _length = Math.Clamp(pathLength + Slack, minLength, maxLength);
            return _length;
        }

        public float Retract(float amount, float closest)
        {
            // Retract only shortens a locked length, and never below closest.
            if (_locked && _length > closest)
                _length = Math.Max(_length - amount, closest);
            return _length;
        }

        public void Reset()
        {
            _locked = false;
            _length = -1f;
        }
    }
}
