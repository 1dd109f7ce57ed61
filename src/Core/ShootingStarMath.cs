/*
 * Schedules and shapes occasional shooting stars. Step moves a caller-owned State forward on each
 * call: it waits a jittered gap, then holds one randomly shaped Shot for its duration, then picks
 * the next gap. Alpha gives a shot's fade at a given age, and TryShellRadius picks how far away
 * the sky shell sits, based on the camera far clip. Every random draw comes from the Rng stored
 * inside State, so calling EnsureRng before the first live Step decides the seed.
 */
using SimpleOrbit.Space;

namespace SimpleOrbit.Core
{
    internal static class ShootingStarMath
    {
        internal struct Config
        {
            public bool Enabled;
            public float GapMinutes;
        }

        internal const float MinGapSeconds = 90f;
        internal const float DurationMin = 0.45f;
        internal const float DurationMax = 1.05f;
        internal const float GapJitter = 0.35f;
        internal const float DefaultGapMinutes = 6f;

        internal const float MinElevationDeg = 24f;
        internal const float MaxElevationDeg = 68f;
        internal const float TravelMinDeg = 18f;
        internal const float TravelMaxDeg = 34f;
        internal const float TailMinDeg = 6f;
        internal const float TailMaxDeg = 12f;
        internal const float WidthMinDeg = 0.05f;
        internal const float WidthMaxDeg = 0.14f;

        internal const float ShipClearanceMeters = 28f;

        internal struct Shot
        {
            public float AzDeg;
            public float ElDeg;
            public float TravelDeg;
            public float TailDeg;
            public float WidthDeg;
            public float Duration;
            public double StartTime;
        }

        internal struct State
        {
            public bool Primed;
            public bool Showing;
            public double NextStart;
            public Shot Shot;
            public int Shown;
            public Rng Rng;
            public bool HasRng;
        }

        internal static void EnsureRng(ref State s, int seed)
        {
            if (s.HasRng) return;
            s.Rng = new Rng(seed);
            s.HasRng = true;
        }

        internal static void Step(ref State s, double now, bool live, Config cfg)
        {
            // A NaN gap setting counts as disabled. Clearing Primed here means that when the sky
            // goes live again, the next shot waits a fresh gap rather than firing at once.
            if (!live || !cfg.Enabled || float.IsNaN(cfg.GapMinutes))
            {
                s.Primed = false;
                s.Showing = false;
                return;
            }
            // When EnsureRng was never called, the seed is 1.
            if (!s.HasRng) EnsureRng(ref s, 1);

            if (!s.Primed)
            {
                s.Primed = true;
                s.Showing = false;
                s.NextStart = now + Gap(ref s, cfg);
                return;
            }

            if (s.Showing)
            {
                // The next gap is measured from when a shot ends, not from when it started.
                if (now >= s.Shot.StartTime + s.Shot.Duration)
                {
                    s.Showing = false;
                    s.NextStart = now + Gap(ref s, cfg);
                }
                return;
            }

            if (now >= s.NextStart) Begin(ref s, now);
        }

        private static float Gap(ref State s, Config cfg)
        {
            // Example: GapMinutes 6 gives a 360 s base. A draw of 0.5 gives j = 0, so the gap is
            // 360 s. A draw of 1 gives j = 0.35, so the gap is 486 s. Any base under 90 s, and any
            // jittered result under 90 s, is raised to 90.
            float baseG = cfg.GapMinutes * 60f;
            if (float.IsNaN(baseG) || baseG < MinGapSeconds) baseG = MinGapSeconds;
            float j = (s.Rng.Float() * 2f - 1f) * GapJitter;
            float g = baseG * (1f + j);
            return g < MinGapSeconds ? MinGapSeconds : g;
        }

        private static void Begin(ref State s, double now)
        {
            s.Shot = new Shot
            {
                AzDeg = s.Rng.Range(0f, 360f),
                ElDeg = s.Rng.Range(MinElevationDeg, MaxElevationDeg),
                TravelDeg = s.Rng.Range(TravelMinDeg, TravelMaxDeg),
                TailDeg = s.Rng.Range(TailMinDeg, TailMaxDeg),
                WidthDeg = s.Rng.Range(WidthMinDeg, WidthMaxDeg),
                Duration = s.Rng.Range(DurationMin, DurationMax),
                StartTime = now,
            };
            s.Showing = true;
            s.Shown++;
        }

        internal static float Alpha(float age, float duration)
        {
            if (duration <= 0f || age < 0f || age > duration) return 0f;
            // Alpha rises over the first 18% of the duration and falls over the last GapJitter
            // fraction (35%). Example: duration 1, age 0.09 gives fadeIn 0.5 and fadeOut 2.6, so
            // alpha is 0.5.
            float t = age / duration;
            float fadeIn = t / 0.18f;
            float fadeOut = (1f - t) / GapJitter;
            float a = fadeIn < fadeOut ? fadeIn : fadeOut;
            if (a < 0f) return 0f;
            if (a > 1f) return 1f;
            return a;
        }

        internal static bool TryShellRadius(float farClip, out float radius)
        {
            radius = 0f;
            if (float.IsNaN(farClip) || farClip < 36f) return false;
            // Example: farClip 50 gives 27.5, which is under 32, so the radius becomes 41. That is
            // under the 45 cap, above 28 and below 47.5, so the call succeeds.
            radius = farClip * 0.55f;
            if (radius < 32f) radius = farClip * 0.82f;
            float maxAllowed = farClip * 0.9f;
            if (radius > 380f) radius = 380f;
            if (radius > maxAllowed) radius = maxAllowed;
            // The shell must sit beyond the ship's 28 m clearance and short of 95% of the far
            // clip, otherwise no shell is used.
            if (radius <= ShipClearanceMeters) return false;
            if (radius >= farClip * 0.95f) return false;
            return true;
        }
    }
}
