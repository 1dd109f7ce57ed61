using UnityEngine;

namespace SimpleOrbit.Core
{
    /// <summary>
    /// Route telemetry: stamps the edges of travellingToNewLevel (departure and arrival)
    /// and estimates when the arrival sound is over.
    /// </summary>
    internal static class RouteClock
    {
        /// <summary>Game-time stamp of the latest false→true travellingToNewLevel edge.</summary>
        internal static float DepartAt { get; private set; } = -1f;

        /// <summary>Game-time stamp of the latest true→false travellingToNewLevel edge.</summary>
        internal static float ArriveAt { get; private set; } = -1f;

        /// <summary>Game time when the arrival sound should be over: a short fade plus a small
        /// tail plus the arrival clip's length.</summary>
        internal static float ArriveSoundEnd { get; private set; } = -1f;

        /// <summary>Game time (Time.time).</summary>
        internal static float Now => Time.time;

        /// <summary>
        /// _was holds the last seen travellingToNewLevel. _seeded stays false until the first Tick
        /// after a Reset.
        /// </summary>
        static bool _was;
        static bool _seeded;

        /// <summary>Edge seen in the most recent Tick: travellingToNewLevel false→true.</summary>
        internal static bool JustDeparted { get; private set; }

        /// <summary>Edge seen in the most recent Tick: travellingToNewLevel true→false.</summary>
        internal static bool JustArrived { get; private set; }

        /// <summary>
        /// True from departure until arrival, and after arrival until the estimated end of the
        /// arrival sound. ArriveAt &lt; DepartAt holds while travelling, because ArriveAt is from
        /// the previous leg or -1.
        /// </summary>
        internal static bool InRoute => DepartAt >= 0f && (ArriveAt < DepartAt || Now < ArriveSoundEnd);

        /// <summary>
        /// Reports -1 before the first arrival and while travelling, because a departure clears
        /// ArriveSoundEnd.
        /// </summary>
        internal static float UntilArriveSoundEnd => ArriveSoundEnd < 0f ? -1f : ArriveSoundEnd - Now;

        internal static void Tick(StartOfRound sor)
        {
            JustDeparted = JustArrived = false;
            bool leaving = sor.travellingToNewLevel;
            if (!_seeded)
            {
                // The first Tick only records the value, so a game already routing is not reported
                // as a fresh departure.
                _seeded = true;
                _was = leaving;
                return;
            }
            if (leaving && !_was)
            {
                DepartAt = Now;
                ArriveSoundEnd = -1f;
                JustDeparted = true;
                float depart = sor.shipDepartSFX != null ? sor.shipDepartSFX.length : 0f;
                Plugin.Debug($"[Route] departed to {(sor.currentLevel != null ? sor.currentLevel.PlanetName : "?")} " +
                    $"(vanilla: 2 s + timeToArrive {(sor.currentLevel != null ? sor.currentLevel.timeToArrive : 0f):0.0} s; depart sound {depart:0.00} s)");
            }
            else if (!leaving && _was)
            {
                ArriveAt = Now;
                JustArrived = true;
                // Twenty frames of fade, with the frame time clamped so one slow frame does not
                // stretch it; then a small tail and the clip length.
                float arriveFade = Mathf.Clamp(Time.smoothDeltaTime, 1f / 240f, 0.1f);
                const float arrivalMonitorTail = 0.02f;
                float arrive = sor.shipArriveSFX != null ? sor.shipArriveSFX.length : 3f;
                // Example: at 60 fps the fade is 20 × 1/60 ≈ 0.33 s; adding 0.02 s and a 3 s clip
                // ends the sound about 3.35 s after arrival. A missing clip is taken as 3 s.
                ArriveSoundEnd = Now + 20f * arriveFade + arrivalMonitorTail + arrive;
                Plugin.Debug($"[Route] arrived after {(DepartAt >= 0f ? Now - DepartAt : 0f):0.0} s; " +
                    $"arrival sound {(sor.shipArriveSFX != null ? sor.shipArriveSFX.name : "missing")} {arrive:0.00} s, ends in ~{ArriveSoundEnd - Now:0.00} s");
            }
            _was = leaving;
        }

        /// <summary>
        /// The next Tick re-seeds from the live value and reports no edge.
        /// </summary>
        internal static void Reset()
        {
            _seeded = false;
            DepartAt = ArriveAt = ArriveSoundEnd = -1f;
            JustDeparted = JustArrived = false;
        }
    }
}
