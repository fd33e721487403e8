/*
 * Works out how far one actor's end of a link is reeled in or paid out in a frame and what that
 * costs in stamina. Negative scroll reels in, slowed by load against arm strength and limited by
 * stamina; zero or positive scroll pays out at no cost, slower while airborne. Reel is rope taken
 * in at this end, and reeling in keeps this reel plus the partner's held reel from shortening the
 * rope below MinLength.
 */
using System;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;

namespace Velvinex.Core.Physics
{
    public readonly struct ReelStep
    {
        public ReelStep(float reel, float staminaCost)
        {
            Reel = reel;
            StaminaCost = staminaCost;
        }

        public float Reel { get; }
        public float StaminaCost { get; }
    }

    public sealed class RopeReel
    {
        public const float MinReelInFactor = 0.15f;
        public const float AirborneReelOutFactor = 0.3f;

        private readonly IRopeSettings _settings;
        private readonly RopeHandPolicy _policy;

        public RopeReel(IRopeSettings settings, RopeHandPolicy policy)
        {
            _settings = settings;
            _policy = policy;
        }

        public float FullLength => _settings.MaxLength;

        /// <summary>
        /// Example: MaxLength 10, MinLength 2, total reel 9 gives 1, clamped up to 2.
        /// </summary>
        public float EffectiveLength(RopeLink link) =>
            Math.Clamp(_settings.MaxLength - link.TotalReel, _settings.MinLength, _settings.MaxLength);

        public ReelStep StepReel(RopeLink link, int actor, float scrollInput,
            float deltaTime, float load, Footing footing, float stamina)
        {
            var current = link.EndOf(actor).Reel;

            if (scrollInput >= 0f)
                return ReelOut(current, scrollInput, deltaTime, footing);
            if (!_policy.CanReelIn(footing))
                return new ReelStep(current, 0f);

            // scrollInput is negative here, so step is positive.
            var step = -scrollInput * _settings.ReelSpeed * ReelInFactor(load) * deltaTime;

            var unitCost = StaminaPerMeter(load);
            // Limits the step so its cost never exceeds stamina; example: stamina 1 at 0.5 per
            // meter allows at most 2.
            if (unitCost > 0f)
                step = Math.Min(step, Math.Max(stamina, 0f) / unitCost);

            var reel = Math.Clamp(current + step, 0f, MaxReel(link, actor));
            // If the partner's held reel has lowered MaxReel below current, the clamp pulls reel
            // down and travelled is 0, so no stamina is charged.
            var travelled = Math.Max(reel - current, 0f);
            return new ReelStep(reel, travelled * unitCost);
        }

        public float ReelForLength(RopeLink link, int actor, float length)
        {
            // The reel this end needs so the remaining rope equals length; example: MaxLength 10,
            // partner holding 3, length 5 gives 2.
            var held = link.EndOf(link.Partner(actor)).HeldReel;
            return Math.Clamp(_settings.MaxLength - held - length, 0f, MaxReel(link, actor));
        }

        public float ReelInFactor(float load)
        {
            if (load <= 0f) return 1f;
            if (_settings.ArmStrength <= 0f) return 0f;
            // Example: ArmStrength 100, load 50 gives 0.5; any load of 85 or more hits the 0.15
            // floor. Zero arm strength under load stops reeling in.
            return Math.Clamp(1f - load / _settings.ArmStrength, MinReelInFactor, 1f);
        }

        public float StaminaPerMeter(float load)
        {
            if (load <= 0f) return 0f;
            // Resistance runs from 0 to 1; zero arm strength under any load costs the full rate.
            var resistance = _settings.ArmStrength <= 0f
                ? 1f
                : Math.Min(load / _settings.ArmStrength, 1f);
            return _settings.ReelStaminaPerMeter * resistance;
        }

        private ReelStep ReelOut(float current, float scrollInput, float deltaTime, Footing footing)
        {
            if (!_policy.CanReelOut(footing)) return new ReelStep(current, 0f);

            var speed = footing == Footing.Airborne
                ? _settings.ReelSpeed * AirborneReelOutFactor
                : _settings.ReelSpeed;
            // Paying out lowers the reel and stops at 0.
            return new ReelStep(Math.Max(current - scrollInput * speed * deltaTime, 0f), 0f);
        }

        private float MaxReel(RopeLink link, int actor)
        {
            var held = link.EndOf(link.Partner(actor)).HeldReel;
            return Math.Max(_settings.MaxLength - _settings.MinLength - held, 0f);
        }
    }
}
