using System.IO;

namespace SimpleOrbit.Features
{
    static class LookSync
    {
        // What was learned from the host: the appearance knobs, and - sent separately - the orbital and
        // space-enrichment choices.
        internal struct Settings
        {
            public SpaceStyle Style;
            public SkyPaletteChoice Palette;
            public MoonColorSource Colors;
            public float StarDensity, Nebula, Atmosphere, MoonSize, MoonTop, MoonDrift, SkyRot;
            public bool Variance;
            public float AzRange, HeightRange, SizeRange, DriftRange;

            // The sender's OrbitalMotion gate and its knobs. Used only when the peer actually sent them.
            public bool Orbit;
            public float OrbitSpeed, OrbitSwing, OrbitSpin;

            // The sender's space-enrichment and sun gates and its sun timing. Used only when the peer actually sent
            // them.
            public bool Looks, Planets, Belts, PlanetInView, Sun, Eclipse;
            public float SunCycle;
        }

        static bool _hostHasOrbit, _hostHasSun;

        static bool _haveHost;
        static Settings _host;

        /// <summary>
        /// Both a received host and the local opt-in are required; either one alone leaves every
        /// accessor on local values.
        /// </summary>
        internal static bool UsingHost => _haveHost && ModConfig.SyncWithModdedPlayers.Value;

        internal static Settings Local() => new Settings
        {
            Style = ModConfig.Style.Value, Palette = ModConfig.SkyPalette.Value, Colors = ModConfig.MoonColors.Value,
            StarDensity = ModConfig.StarDensity.Value, Nebula = ModConfig.NebulaStrength.Value,
            Atmosphere = ModConfig.MoonAtmosphere.Value, MoonSize = ModConfig.MoonSize.Value,
            MoonTop    = ModConfig.MoonTopEdge.Value, MoonDrift = ModConfig.MoonDrift.Value,
            SkyRot     = ModConfig.SkyRotationSpeed.Value, Variance = ModConfig.MoonPlacementVariance.Value,
            AzRange    = ModConfig.MoonPlacementAzimuthRange.Value,
            HeightRange = ModConfig.MoonPlacementHeightRange.Value, SizeRange = ModConfig.MoonPlacementSizeRange.Value,
            DriftRange = ModConfig.MoonPlacementDriftRange.Value,
            Orbit = ModConfig.OrbitalMotion.Value, OrbitSpeed = ModConfig.OrbitalSpeed.Value,
            OrbitSwing = ModConfig.OrbitalSwing.Value, OrbitSpin = ModConfig.OrbitalSpin.Value,
            Looks = ModConfig.SpaceLooks.Value, Planets = ModConfig.RingedPlanets.Value,
            Belts = ModConfig.AsteroidBelts.Value, PlanetInView = ModConfig.PlanetStaysInView.Value,
            Sun = ModConfig.MovingSun.Value, Eclipse = ModConfig.EclipsedSun.Value,
            SunCycle = ModConfig.SunCycleMinutes.Value,
        };

        // What applies right now: the host's, when connected-and-enabled; otherwise our own.
        internal static Settings Effective => UsingHost ? _host : Local();

        /// <summary>
        /// Each accessor decides per call, so turning SyncWithModdedPlayers off switches to local
        /// values at once without clearing the stored host settings.
        /// </summary>
        internal static SpaceStyle Style => UsingHost ? _host.Style : ModConfig.Style.Value;
        internal static SkyPaletteChoice Palette => UsingHost ? _host.Palette : ModConfig.SkyPalette.Value;
        internal static MoonColorSource Colors => UsingHost ? _host.Colors : ModConfig.MoonColors.Value;
        internal static float StarDensity => UsingHost ? _host.StarDensity : ModConfig.StarDensity.Value;
        internal static float Nebula => UsingHost ? _host.Nebula : ModConfig.NebulaStrength.Value;
        internal static float Atmosphere => UsingHost ? _host.Atmosphere : ModConfig.MoonAtmosphere.Value;
        internal static float MoonSize => UsingHost ? _host.MoonSize : ModConfig.MoonSize.Value;
        internal static float MoonTop => UsingHost ? _host.MoonTop : ModConfig.MoonTopEdge.Value;
        internal static float MoonDrift => UsingHost ? _host.MoonDrift : ModConfig.MoonDrift.Value;
        internal static float SkyRot => UsingHost ? _host.SkyRot : ModConfig.SkyRotationSpeed.Value;
        internal static bool Variance => UsingHost ? _host.Variance : ModConfig.MoonPlacementVariance.Value;
        internal static float AzRange => UsingHost ? _host.AzRange : ModConfig.MoonPlacementAzimuthRange.Value;

        internal static float HeightRange
            => UsingHost ? _host.HeightRange : ModConfig.MoonPlacementHeightRange.Value;

        internal static float SizeRange => UsingHost ? _host.SizeRange : ModConfig.MoonPlacementSizeRange.Value;
        internal static float DriftRange => UsingHost ? _host.DriftRange : ModConfig.MoonPlacementDriftRange.Value;

        // The SENDER's OrbitalMotion gate, not the receiver's own. A host that never sent it is still governed
        // locally.
        static bool OrbitFromHost => UsingHost && _hostHasOrbit;
        /// <summary>
        /// Falls back to the local setting when the host never sent the orbit section, even while
        /// UsingHost is true.
        /// </summary>
        internal static bool Orbit => OrbitFromHost ? _host.Orbit : ModConfig.OrbitalMotion.Value;
        internal static float OrbitSpeed => OrbitFromHost ? _host.OrbitSpeed : ModConfig.OrbitalSpeed.Value;
        internal static float OrbitSwing => OrbitFromHost ? _host.OrbitSwing : ModConfig.OrbitalSwing.Value;
        internal static float OrbitSpin => OrbitFromHost ? _host.OrbitSpin : ModConfig.OrbitalSpin.Value;

        // The SENDER's space-enrichment and sun gates and its sun timing, same reasoning as orbit above.
        static bool SunFromHost => UsingHost && _hostHasSun;
        /// <summary>
        /// The enrichment gates are switched by the sun section's presence, not the orbit
        /// section's, because they travel together in WriteSun.
        /// </summary>
        internal static bool Looks => SunFromHost ? _host.Looks : ModConfig.SpaceLooks.Value;
        internal static bool Planets => SunFromHost ? _host.Planets : ModConfig.RingedPlanets.Value;
        internal static bool Belts => SunFromHost ? _host.Belts : ModConfig.AsteroidBelts.Value;
        internal static bool PlanetInView => SunFromHost ? _host.PlanetInView : ModConfig.PlanetStaysInView.Value;
        internal static bool Sun => SunFromHost ? _host.Sun : ModConfig.MovingSun.Value;
        internal static bool Eclipse => SunFromHost ? _host.Eclipse : ModConfig.EclipsedSun.Value;
        internal static float SunCycle => SunFromHost ? _host.SunCycle : ModConfig.SunCycleMinutes.Value;

        static bool TextureInputsDiffer(Settings a, Settings b, bool aSun, bool bSun)
        {
            if (a.Style != b.Style || a.Palette != b.Palette || a.Colors != b.Colors || a.StarDensity != b.StarDensity
                || a.Nebula != b.Nebula)
                return true;
            // A side that did not send the enrichment gates is compared using our local gates, so
            // a host without that section never forces a rebuild through them.
            var ax = LooksOf(a, aSun);
            var bx = LooksOf(b, bSun);
            return ax.looks != bx.looks || ax.planets != bx.planets || ax.belts != bx.belts;
        }

        // The space-enrichment gates the texture actually uses: the host's when it sent them, ours otherwise.
        static (bool looks, bool planets, bool belts) LooksOf(Settings s, bool has)
            => has ? (s.Looks, s.Planets, s.Belts)
                   : (ModConfig.SpaceLooks.Value, ModConfig.RingedPlanets.Value, ModConfig.AsteroidBelts.Value);

        internal static void Write(BinaryWriter w, Settings s)
        {
            // The field order here must match Read exactly, since nothing in the stream names the
            // fields. Enums travel as 32-bit ints, so an unknown value is cast without checking.
            w.Write((int)s.Style); w.Write((int)s.Palette); w.Write((int)s.Colors);
            w.Write(s.StarDensity); w.Write(s.Nebula);
            w.Write(s.Atmosphere);
            w.Write(s.MoonSize); w.Write(s.MoonTop); w.Write(s.MoonDrift);
            w.Write(s.SkyRot);
            w.Write(s.Variance); w.Write(s.AzRange); w.Write(s.HeightRange); w.Write(s.SizeRange);
            w.Write(s.DriftRange);
        }

        internal static Settings Read(BinaryReader r)
            => new Settings
            {
                Style = (SpaceStyle)r.ReadInt32(), Palette = (SkyPaletteChoice)r.ReadInt32(),
                Colors = (MoonColorSource)r.ReadInt32(), StarDensity = r.ReadSingle(), Nebula = r.ReadSingle(),
                Atmosphere = r.ReadSingle(),
                MoonSize = r.ReadSingle(), MoonTop = r.ReadSingle(), MoonDrift = r.ReadSingle(),
                SkyRot = r.ReadSingle(),
                Variance = r.ReadBoolean(), AzRange = r.ReadSingle(), HeightRange = r.ReadSingle(),
                SizeRange = r.ReadSingle(), DriftRange = r.ReadSingle(),
            };

        // The orbital section: the sender's OrbitalMotion gate plus its knobs. ReadOrbit's remaining-length check
        // keeps a shorter packet decoding as before.
        internal static void WriteOrbit(BinaryWriter w, Settings s)
        {
            // Must stay after Write's fields and before WriteSun, matching the order the reader
            // calls ReadOrbit and ReadSun.
            w.Write(s.Orbit); w.Write(s.OrbitSpeed); w.Write(s.OrbitSwing); w.Write(s.OrbitSpin);
        }

        internal static bool ReadOrbit(BinaryReader r, ref Settings s)
        {
            // One bool byte plus three 4-byte floats is 13 bytes; with fewer remaining, the
            // section is treated as absent and s is left untouched.
            if (r.BaseStream.Length - r.BaseStream.Position < 1 + 4 * 3) return false;
            s.Orbit = r.ReadBoolean(); s.OrbitSpeed = r.ReadSingle(); s.OrbitSwing = r.ReadSingle();
            s.OrbitSpin = r.ReadSingle();
            return true;
        }

        // The space-enrichment + sun section: a marker byte, the sender's space-enrichment and sun gates, and its
        // sun timing. The read is length-gated, so it is harmlessly skipped when it is not present.
        internal static void WriteSun(BinaryWriter w, Settings s)
        {
            // The marker lets ReadSun tell this section apart from other trailing bytes; both
            // sides must use the same value.
            w.Write((byte)38);
            w.Write(s.Looks); w.Write(s.Planets); w.Write(s.Belts); w.Write(s.PlanetInView);
            w.Write(s.Sun); w.Write(s.Eclipse); w.Write(s.SunCycle);
        }

        internal static bool ReadSun(BinaryReader r, ref Settings s)
        {
            // Marker byte + six flags + one float.
            if (r.BaseStream.Length - r.BaseStream.Position < 1 + 6 + 4) return false;
            // A wrong marker returns false after one byte has already been consumed, so the stream
            // position is not restored.
            if (r.ReadByte() != 38) return false;
            s.Looks = r.ReadBoolean(); s.Planets = r.ReadBoolean(); s.Belts = r.ReadBoolean();
            s.PlanetInView = r.ReadBoolean(); s.Sun = r.ReadBoolean(); s.Eclipse = r.ReadBoolean();
            s.SunCycle = r.ReadSingle();
            return true;
        }

        // Invalidates the cache (and logs) ONLY when the shared look actually differs from what we currently have.
        // Comparing against the Effective, not against ModConfig directly, keeps re-applying the same values from
        // re-triggering it. hasOrbit/hasSun are whether the host actually SENT the orbital / sun sections.
        internal static void ApplyHost(Settings s, bool hasOrbit = false, bool hasSun = false)
        {
            var prev = Effective;
            // When there is no host yet (or sync is off), prev came from Local(), whose enrichment
            // gates are our own, so it counts as "having" them; with a host, it has them only if
            // the host sent the sun section.
            bool hadBooth = !UsingHost || _hostHasSun;
            _host = s;
            _haveHost = true; _hostHasOrbit = hasOrbit; _hostHasSun = hasSun;
            // The host's values are stored even while sync is off, so switching sync on later can
            // use them without another packet.
            if (!ModConfig.SyncWithModdedPlayers.Value) return;
            // prev is compared with the incoming settings, so a host resending identical values
            // never invalidates the cache. Only style, palette, colours, star density, nebula and
            // the three enrichment gates count; moon placement or orbit changes alone skip
            // regeneration.
            if (TextureInputsDiffer(prev, s, hadBooth, hasSun))
            {
                LookCache.Invalidate();
                Plugin.Logger.LogInfo($"[Sync] using the host's space look " +
                    $"(style {s.Style}, palette {s.Palette}, colours {s.Colors}) - regenerating");
            }
            else Plugin.Debug("[Sync] host's space look received (no texture change)");
        }

        internal static void Clear()
        {
            // Without a host, Effective already equals Local(), so there is nothing to compare or
            // invalidate.
            if (!_haveHost) return;
            var prev = Effective; // before clearing the host
            bool hadBooth = !UsingHost || _hostHasSun;   // before clearing the host
            // Both section flags are reset with the host, so a later host that omits a section
            // falls back to local values instead of stale ones.
            _haveHost = false; _hostHasOrbit = false; _hostHasSun = false;
            // Local() always carries our own enrichment gates, so true is passed for its side.
            if (TextureInputsDiffer(prev, Local(), hadBooth, true))
                LookCache.Invalidate();
        }
    }
}
