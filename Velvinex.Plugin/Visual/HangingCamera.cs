using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>Drags the third-person camera after the hanging torso, so a rope from above stops closing in.</summary>
public sealed class HangingCamera
{
    /// <summary>
    /// SmoothTime is in seconds, and the lag is capped at 0.6 m. Smoothing hands back once the lag
    /// falls under 3 cm.
    /// </summary>
    private const float SmoothTime = 0.18f;
    private const float MaxLag = 0.6f;
    private const float ReleaseDistance = 0.03f;

    private Vector3 _position;
    private Vector3 _velocity;
    private bool _smoothing;

    /// <summary>Follow the hanging torso and let the game's torso aim set the direction.</summary>
    public void Apply(Transform camera, Vector3 lookDirection, bool tied, bool hanging, float deltaTime)
    {
        // Rotation is only overridden while tied with a non-zero look direction, because
        // LookRotation has no answer for a zero vector.
        if (tied && lookDirection != Vector3.zero)
        {
            // Remember the looking direction before the smoothing lags the position behind the torso.
            camera.rotation = Quaternion.LookRotation(lookDirection);
            if (!hanging)
            {
                // The GamefeelHandler rotation is added back only when not hanging, so the hanging
                // view stays steady.
                camera.Rotate(GamefeelHandler.instance.GetRotation(), Space.World);
            }
        }

        Smooth(camera, hanging, deltaTime);
    }

    private void Smooth(Transform camera, bool hanging, float deltaTime)
    {
        Vector3 target = camera.position;
        // Smoothing starts only when hanging begins. It is seeded at the current position with
        // zero velocity so the first frame does not jump.
        if (!_smoothing)
        {
            if (!hanging)
            {
                return;
            }

            _smoothing = true;
            _position = target;
            _velocity = Vector3.zero;
        }

        // The game has already moved the view to where the torso is NOW; smoothing that very position makes
        // the lag zero on every frame and the whole thing does nothing. Smooth the WHERE THE CAMERA WAS —
        // it came back the same way — and present the difference between the two as the lag.
        _position = Vector3.SmoothDamp(_position, target, ref _velocity, SmoothTime, float.PositiveInfinity, deltaTime);
        Vector3 lag = _position - target;
        // Lag is clamped along its own direction; 1 m behind becomes 0.6 m behind.
        if (lag.sqrMagnitude > MaxLag * MaxLag)
        {
            _position = target + lag.normalized * MaxLag;
        }

        // After hanging ends, the camera keeps easing until the lag drops under 3 cm; on that
        // frame the game's own position is left in place.
        if (!hanging && lag.sqrMagnitude < ReleaseDistance * ReleaseDistance)
        {
            _smoothing = false;
            return;
        }

        camera.position = _position;
    }
}
