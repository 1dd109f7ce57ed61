using System;

namespace SimpleOrbit.Core
{
    /// <summary>
    /// Where a moon goes when it is materialised, kept apart because the formula is pure and needs to stay testable
    /// with a plain <c>dotnet build</c>. Galetry moons sit in the upper slot; every other moon sits at the door.
    /// </summary>
    internal static class OrbitSlotMath
    {
        /// <summary>Degrees of sky between the bottom of the view and the moon's rim in the upper slot.</summary>
        internal const float AboveBottomDegrees = 18f;
        /// <summary>Bounds of the moon's view placement in the upper slot.</summary>
        internal const float AboveViewTopMin = 20f;
        internal const float AboveViewTopMax = 85f;
        /// <summary>Bottom clamp for the upper slot: keeps the cap this many degrees above the bottom of the view.</summary>
        internal const float AboveBottomFloor = 14f;

        /// <summary>Case/space/punctuation-insensitive form of a planet name, e.g. "70-Emergency Bunker" -> "emergencybunker".</summary>
        internal static string Key(string name)
        {
            // A null name is treated as empty and yields "".
            string raw = (name ?? "").Trim();
            // Strip a leading number prefix like "70-".
            int lead = 0;
            // Skips leading digits, spaces, '-' and '_'. Digits after the first other character
            // are kept.
            while (lead < raw.Length && (char.IsDigit(raw[lead]) || raw[lead] == ' ' || raw[lead] == '-' || raw[lead] == '_')) { lead++; }
            string s = raw.Substring(lead).Trim().ToLowerInvariant();
            // A name that is only a prefix, e.g. "70", keeps its whole lowered form instead of
            // becoming empty.
            if (s.Length == 0) { s = (name ?? "").Trim().ToLowerInvariant(); }
            char[] buf = new char[s.Length];
            int n = 0;
            foreach (char c in s)
            {
                // Inner separators go too: "emergency bunker" -> "emergencybunker".
                if (c == ' ' || c == '-' || c == '_' || c == '.') { continue; }
                buf[n++] = c;
            }
            return new string(buf, 0, n);
        }

        /// <summary>True for any Galetry spelling.</summary>
        internal static bool IsGaletryKey(string key)
        {
            if (string.IsNullOrEmpty(key)) { return false; }
            if (key == "galetry" || key == "galentry") { return true; }
            // Also catches longer keys, e.g. "galetrystation".
            return key.StartsWith("galetry") || key.StartsWith("galentry");
        }

        /// <summary>
        /// Same answer as <see cref="Resolve(MoonSlotChoice, string[])"/> for a planet and a level name.
        /// </summary>
        internal static OrbitSlot Resolve(string planetName, string levelName, MoonSlotChoice force)
        {
            return Resolve(force, planetName, levelName);
        }

        /// <summary>
        /// A forced choice wins; otherwise any name that is a Galetry spelling puts the moon in the upper slot.
        /// </summary>
        internal static OrbitSlot Resolve(MoonSlotChoice force, params string[] names)
        {
            // Any other choice falls through to the name check.
            if (force == MoonSlotChoice.Door) { return OrbitSlot.Door; }
            if (force == MoonSlotChoice.Above) { return OrbitSlot.Above; }
            if (names != null)
            {
                foreach (string raw in names)
                {
                    // A null name gives an empty key, which never counts as Galetry.
                    if (IsGaletryKey(Key(raw))) { return OrbitSlot.Above; }
                }
            }
            return OrbitSlot.Door;
        }

        /// <summary>
        /// The slot's resting height: at the door a band above the moon's horizon, in the upper slot clear of the
        /// bottom of the view by the moon's size.
        /// </summary>
        internal static float RestingTop(OrbitSlot slot, float moonHorizon, float heightJitter, float sizeDeg)
        {
            if (slot != OrbitSlot.Above)
            {
                // Door: horizon + 9, clamped to 1..10, with jitter added after the clamp. Horizon
                // -3 gives 6; horizon 5 gives 10.
                float door = moonHorizon + 9f;
                if (door < 1f) { door = 1f; }
                if (door > 10f) { door = 10f; }
                return door + heightJitter;
            }
            float size = sizeDeg;
            // Sizes below 12° or NaN count as 12°.
            if (float.IsNaN(size) || size < 12f) { size = 12f; }
            // Size 20 with no jitter gives 18 + 20 = 38; size 12 gives 30. The result is clamped
            // to 20..85.
            float above = AboveBottomDegrees + size + heightJitter;
            if (above < AboveViewTopMin) { above = AboveViewTopMin; }
            if (above > AboveViewTopMax) { above = AboveViewTopMax; }
            return above;
        }

        /// <summary>
        /// Keeps a moon's top within its slot's band; at the door it may sit down to one degree below the horizon.
        /// </summary>
        internal static float ClampViewTop(OrbitSlot slot, float topPlusSwing, float sizeDeg)
        {
            if (slot != OrbitSlot.Above)
            {
                // Door: the top is kept within -1..12.
                float floor = topPlusSwing;
                if (floor < -1f) { floor = -1f; }
                if (floor > 12f) { floor = 12f; }
                return floor;
            }
            float top = topPlusSwing;
            float s = sizeDeg;
            if (float.IsNaN(s) || s < 12f) { s = 12f; }
            // Size 20 gives a floor of 34, so a top of 25 becomes 34. The 20..85 clamp runs last,
            // so size 80 (floor 94) still ends at 85.
            float bottom = AboveBottomFloor + s;
            if (top < bottom) { top = bottom; }
            if (top < AboveViewTopMin) { top = AboveViewTopMin; }
            if (top > AboveViewTopMax) { top = AboveViewTopMax; }
            return top;
        }
    }
}
