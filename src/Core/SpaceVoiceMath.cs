namespace SimpleOrbit.Core
{
    /// <summary>Pure decisions behind voice routing between the cabin and outside: which route
    /// a voice takes. Kept free of Unity and Dissonance types.</summary>
    internal static class SpaceVoiceMath
    {
        /// <summary>Fallback when the range given is unusable.</summary>
        internal const float DefaultRange = 500f;

        /// <summary>Low-pass corner of the walkie bandlimit.</summary>
        internal const float WalkieLowPassHz = 4000f;

        /// <summary>Metres past the doorway that count as "well inside" - a player pacing ON
        /// the threshold does not.</summary>
        internal const float WellInsideDepth = 1f;

        /// <summary>Close distance under which a clear line of sight keeps a voice vanilla.</summary>
        internal const float Close3D = 8f;

        /// <summary>Hysteresis so a grazing walk does not flip every frame.</summary>
        internal const float CloseHysteresis = 2f;

        /// <summary>True only well past the doorway - threshold stepping must not count as inside.</summary>
        internal static bool IsWellInside(bool insideRoom, float depthFromDoor,
            float wellDepth = WellInsideDepth)
        {
            // A NaN depth never counts as well inside; IsDoorway counts it as doorway. So each
            // inside position is exactly one of the two.
            return insideRoom && !float.IsNaN(depthFromDoor) && depthFromDoor >= wellDepth;
        }

        internal static bool IsDoorway(bool insideRoom, float depthFromDoor,
            float wellDepth = WellInsideDepth)
        {
            return insideRoom && (float.IsNaN(depthFromDoor) || depthFromDoor < wellDepth);
        }

        internal static bool IsOutside(bool insideRoom)
        {
            return !insideRoom;
        }

        /// <summary>
        /// Two-way split of one player's voice channel:
        /// <para>Vanilla when off (disabled, not in orbit, listener dead, walkie active),
        /// when the distance is unknown, negative or beyond <paramref name="range"/>, when
        /// the pair is not outside↔well-inside, or when the line of sight is clear and the
        /// pair is close (Close3D for a pair already on the intercom, Close3D plus
        /// CloseHysteresis otherwise).</para>
        /// <para>Intercom when the listener is outside and the speaker well inside, or - with
        /// <paramref name="bothWays"/> - the listener well inside and the speaker outside.</para>
        /// </summary>
        internal static VoiceRoute Route(bool enabled, bool inOrbit, bool listenerDead,
            bool walkieActive,
            bool listenerInside, float listenerDepth,
            bool speakerInside, float speakerDepth,
            float distance, bool losClear, float range,
            bool bothWays, bool wasIntercom)
        {
            if (!enabled || !inOrbit || listenerDead || walkieActive)
            {
                return VoiceRoute.Vanilla;
            }

            // A NaN or negative distance means the distance is unknown, so the voice stays
            // vanilla.
            if (float.IsNaN(distance) || distance < 0f)
            {
                return VoiceRoute.Vanilla;
            }

            float limit = range;
            // Example: a range of 0 or NaN becomes 500 m, so a pair 600 m apart stays vanilla.
            if (float.IsNaN(limit) || limit <= 0f)
            {
                limit = DefaultRange;
            }

            if (distance > limit)
            {
                return VoiceRoute.Vanilla;
            }

            bool listenerWell = IsWellInside(listenerInside, listenerDepth);
            bool speakerWell = IsWellInside(speakerInside, speakerDepth);
            bool listenerOutside = IsOutside(listenerInside);
            bool speakerOutside = IsOutside(speakerInside);

            // Outside↔outside, inside↔inside and any doorway position always stay vanilla. Without
            // bothWays, only the listener may be outside.
            bool intercomEligible = (listenerOutside && speakerWell)
                                    || (bothWays && listenerWell && speakerOutside);
            if (!intercomEligible)
            {
                return VoiceRoute.Vanilla;
            }

            // Close and un-blocked stays vanilla; a pair already on the intercom keeps it
            // until it is closer than Close3D.
            if (losClear)
            {
                // Example: a new pair at 9 m stays vanilla (limit 10), while a pair already on the
                // intercom at 9 m keeps it (limit 8). So the route flips at 10 m going apart and
                // at 8 m coming closer.
                float vanillaBuffer = wasIntercom
                    ? Close3D
                    : Close3D + CloseHysteresis;
                if (distance <= vanillaBuffer)
                {
                    return VoiceRoute.Vanilla;
                }
            }

            return VoiceRoute.Intercom;
        }
    }
}
