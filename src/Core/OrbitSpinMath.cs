namespace SimpleOrbit.Core
{
    /// <summary>
    /// How the orbit planet turns, kept apart the same way <see cref="OrbitSlotMath"/> is: the formula is pure and
    /// has to stay reachable under a plain <c>dotnet build</c> without the game libraries.
    /// </summary>
    internal static class OrbitSpinMath
    {
        /// <summary>One full turn every ten minutes.</summary>
        internal const float DefaultPeriodMinutes = 10f;
        /// <summary>
        /// The period is clamped to 2..60 minutes: 2 min gives 3°/s, the 10 min default 0.6°/s, 60
        /// min 0.1°/s.
        /// </summary>
        internal const float MinPeriodMinutes = 2f;
        internal const float MaxPeriodMinutes = 60f;
        /// <summary>
        /// Same as the speed of the shortest period: 360 / 120 s = 3°/s.
        /// </summary>
        internal const float MaxDegreesPerSecond = 3f;

        /// <summary>
        /// Degrees per second for a period in minutes. A period at or near zero, or not a number, gives the caller's
        /// fallback speed.
        /// </summary>
        internal static float DegreesPerSecond(float periodMinutes, float fallbackDegreesPerSecond)
        {
            // Zero, negative or tiny periods use the fallback instead of being clamped up to 2
            // minutes.
            if (float.IsNaN(periodMinutes) || periodMinutes <= 0.01f) { return fallbackDegreesPerSecond; }
            float p = periodMinutes;
            if (p < MinPeriodMinutes) { p = MinPeriodMinutes; }
            if (p > MaxPeriodMinutes) { p = MaxPeriodMinutes; }
            return 360f / (p * 60f);
        }

        /// <summary>Inverse of <see cref="DegreesPerSecond"/>, for reporting back what a speed means in minutes.</summary>
        internal static float PeriodMinutes(float degreesPerSecond)
        {
            // 0 means no turn. For example, 0.6°/s gives 10 minutes.
            if (float.IsNaN(degreesPerSecond) || degreesPerSecond <= 0f) { return 0f; }
            return 360f / (degreesPerSecond * 60f);
        }

        internal static float ClampDegreesPerSecond(float dps)
        {
            // NaN or a negative speed means stopped.
            if (float.IsNaN(dps) || dps < 0f) { return 0f; }
            if (dps > MaxDegreesPerSecond) { return MaxDegreesPerSecond; }
            return dps;
        }
    }
}
