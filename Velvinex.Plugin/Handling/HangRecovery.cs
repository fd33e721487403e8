/*
 * Tracks how long the local player has hung on a taut rope. Once the game's own fall timer is
 * running, it sends the un-fall RPC to everyone when a teammate holds the rope (if enabled) or
 * when the configured time has passed (a value of 0 or less turns this off). IsHanging also counts
 * falling on a taut rope, while the timer counts only the Hanging footing.
 */
using BepInEx.Configuration;
using Photon.Pun;
using Velvinex.Core.Data;

namespace Velvinex.Plugin.Handling
{
    // Getting back on their feet after hanging on a taut rope: at once when a
    // teammate holds the rope, or after a set time.
    public sealed class HangRecovery
    {
        private const string UnFallRpc = "RPCA_UnFall";

        private readonly ConfigEntry<float> _hangSeconds;
        private readonly ConfigEntry<bool> _whenHeld;
        private float _hangingFor;

        public HangRecovery(ConfigEntry<float> hangSeconds, ConfigEntry<bool> whenHeld)
        {
            _hangSeconds = hangSeconds;
            _whenHeld = whenHeld;
        }

        public bool IsHanging { get; private set; }

        public void Tick(Character local, Footing footing, bool onTautRope, bool heldByTeammate, float deltaTime)
        {
            IsHanging = AutoHandUp.IsHelpless(footing) && onTautRope;
            // The timer restarts whenever the rope goes slack or the footing leaves Hanging.
            if (footing != Footing.Hanging || !onTautRope)
            {
                _hangingFor = 0f;
                return;
            }
            _hangingFor += deltaTime;
            // The timer keeps counting while fallSeconds is zero, so the time-based recovery can
            // fire on the first tick it turns positive.
            if (local.data.fallSeconds <= 0f)
            {
                return;
            }

            bool fromTeammate = _whenHeld.Value && heldByTeammate;
            bool afterWhile = _hangSeconds.Value > 0f && _hangingFor >= _hangSeconds.Value;
            if (fromTeammate || afterWhile)
            {
                // Sent on every tick while the conditions hold.
                local.refs.view.RPC(UnFallRpc, RpcTarget.All);
            }
        }
    }
}
