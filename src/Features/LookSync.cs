using SimpleOrbit.Core;

namespace SimpleOrbit.Features
{
    /// <summary>
    /// Host-wins look synchronisation.
    ///
    /// The *look* - space and moon texture recipes - is client-local config.
    /// When <c>SyncWithModdedPlayers</c> is on and the host's settings have
    /// arrived, every accessor here reads the host's values instead, so all
    /// modded players see the host's space. Otherwise the client's own config
    /// applies.
    ///
    /// Orbit and sun settings only override the local ones when the host
    /// actually reported them.
    /// </summary>
    internal static class LookSync
    {
        /// <summary>
        /// These flags say which optional groups the last host message carried; each is reset with
        /// the others by Clear, and _hostRosterMatch only matters through ExtendedRoster.
        /// </summary>
        static bool _hostHasOrbit, _hostHasSun, _hostRosterMatch;
        static bool _haveHost;
        static LookWire.Settings _host;
        // Did the host send its orbit mode at all, and what is it. Not sent means
        // local choice still applies.
        static bool _hostSentMode;
        static OrbitMode _hostMode;

        /// <summary>
        /// Turning sync off falls back to local config without dropping the stored host values, so
        /// turning it back on uses them again.
        /// </summary>
        internal static bool UsingHost => _haveHost && ModConfig.SyncWithModdedPlayers.Value;

        /// <summary>Has the host's orbit mode arrived (and is sync on)?</summary>
        internal static bool HostSentMode => _hostSentMode && ModConfig.SyncWithModdedPlayers.Value;

        /// <summary>
        /// Raw value that ignores the sync toggle; it only has meaning when HostSentMode is true.
        /// </summary>
        internal static OrbitMode HostMode => _hostMode;

        internal static void ApplyHostMode(bool sent, OrbitMode mode)
        {
            // Orbit mode is not among the inputs TextureInputsDiffer compares, so a new mode never
            // calls for a rebake.
            _hostSentMode = sent;
            _hostMode = mode;
            // Deliberately no invalidation here.
        }

        /// <summary>
        /// A fresh snapshot of the local config on every call; nothing here caches it.
        /// </summary>
        internal static LookWire.Settings Local() => new LookWire.Settings
        {
            Style = ModConfig.Style.Value,
            Palette = ModConfig.SkyPalette.Value,
            Colors = ModConfig.MoonColors.Value,
            StarDensity = ModConfig.StarDensity.Value,
            Nebula = ModConfig.NebulaStrength.Value,
            Atmosphere = ModConfig.MoonAtmosphere.Value,
            MoonSize = ModConfig.MoonSize.Value,
            MoonTop = ModConfig.MoonTopEdge.Value,
            MoonDrift = ModConfig.MoonDrift.Value,
            SkyRot = ModConfig.SkyRotationSpeed.Value * ModConfig.SkyRotationMultiplier.Value,
            Variance = ModConfig.MoonPlacementVariance.Value,
            AzRange = ModConfig.MoonPlacementAzimuthRange.Value,
            HeightRange = ModConfig.MoonPlacementHeightRange.Value,
            SizeRange = ModConfig.MoonPlacementSizeRange.Value,
            DriftRange = ModConfig.MoonPlacementDriftRange.Value,
            Orbit = ModConfig.OrbitalMotion.Value,
            OrbitSpeed = ModConfig.OrbitalSpeed.Value,
            OrbitSwing = ModConfig.OrbitalSwing.Value,
            // Spin goes on the wire as degrees per second.
            OrbitSpin = LocalSpinDps,
            Looks = ModConfig.SpaceLooks.Value,
            Planets = ModConfig.RingedPlanets.Value,
            Belts = ModConfig.AsteroidBelts.Value,
            PlanetInView = ModConfig.PlanetStaysInView.Value,
            Sun = ModConfig.MovingSun.Value,
            Eclipse = ModConfig.EclipsedSun.Value,
            SunCycle = ModConfig.SunCycleMinutes.Value,
        };

        /// <summary>
        /// With a host in use this is the host set as a whole, including orbit and sun fields it
        /// may not have reported; use the per-field accessors for the per-group fallback.
        /// </summary>
        internal static LookWire.Settings Effective => UsingHost ? _host : Local();

        /// <summary>
        /// These texture and placement fields switch on UsingHost alone, with no "reported" flag
        /// like the orbit and sun groups.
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
        internal static float SkyRot => UsingHost ? _host.SkyRot : ModConfig.SkyRotationSpeed.Value * ModConfig.SkyRotationMultiplier.Value;
        internal static bool Variance => UsingHost ? _host.Variance : ModConfig.MoonPlacementVariance.Value;
        internal static float AzRange => UsingHost ? _host.AzRange : ModConfig.MoonPlacementAzimuthRange.Value;
        internal static float HeightRange => UsingHost ? _host.HeightRange : ModConfig.MoonPlacementHeightRange.Value;
        internal static float SizeRange => UsingHost ? _host.SizeRange : ModConfig.MoonPlacementSizeRange.Value;
        internal static float DriftRange => UsingHost ? _host.DriftRange : ModConfig.MoonPlacementDriftRange.Value;

        /// <summary>
        /// True only when the host's orbital settings actually arrived. Otherwise
        /// the client's own config applies.
        /// </summary>
        static bool OrbitFromHost => UsingHost && _hostHasOrbit;

        internal static bool Orbit => OrbitFromHost ? _host.Orbit : ModConfig.OrbitalMotion.Value;
        internal static float OrbitSpeed => OrbitFromHost ? _host.OrbitSpeed : ModConfig.OrbitalSpeed.Value;
        internal static float OrbitSwing => OrbitFromHost ? _host.OrbitSwing : ModConfig.OrbitalSwing.Value;
        internal static float OrbitSpin => OrbitFromHost ? _host.OrbitSpin : LocalSpinDps;

        /// <summary>
        /// The local spin as degrees per second - the wire unit.
        /// </summary>
        internal static float LocalSpinDps =>
            Core.OrbitSpinMath.DegreesPerSecond(ModConfig.OrbitalSpinPeriodMinutes.Value, ModConfig.OrbitalSpin.Value);

        /// <summary>
        /// Whether the extended level roster is in use, given whether a host's
        /// settings are in use and whether its roster matches.
        /// </summary>
        internal static bool ExtendedRoster => LookRoster.UseExtended(UsingHost, _hostRosterMatch);

        /// <summary>
        /// Also gates Looks, Planets and Belts, which are bake inputs, not just the sun's motion.
        /// </summary>
        static bool SunFromHost => UsingHost && _hostHasSun;
        internal static bool Looks => SunFromHost ? _host.Looks : ModConfig.SpaceLooks.Value;
        internal static bool Planets => SunFromHost ? _host.Planets : ModConfig.RingedPlanets.Value;
        internal static bool Belts => SunFromHost ? _host.Belts : ModConfig.AsteroidBelts.Value;
        internal static bool PlanetInView => SunFromHost ? _host.PlanetInView : ModConfig.PlanetStaysInView.Value;
        internal static bool Sun => SunFromHost ? _host.Sun : ModConfig.MovingSun.Value;
        internal static bool Eclipse => SunFromHost ? _host.Eclipse : ModConfig.EclipsedSun.Value;
        internal static float SunCycle => SunFromHost ? _host.SunCycle : ModConfig.SunCycleMinutes.Value;

        /// <summary>
        /// Whether the textures would come out different between these two
        /// settings sets. The non-texture sun settings and the spin setting
        /// aren't baked, so they don't count.
        /// </summary>
        static bool TextureInputsDiffer(LookWire.Settings a, LookWire.Settings b, bool aSun, bool bSun)
        {
            // Floats are compared exactly, so any change to density or nebula strength counts as a
            // difference.
            if (a.Style != b.Style || a.Palette != b.Palette || a.Colors != b.Colors ||
                a.StarDensity != b.StarDensity || a.Nebula != b.Nebula)
                return true;
            (bool al, bool ap, bool ab) = LooksOf(a, aSun);
            (bool bl, bool bp, bool bb0) = LooksOf(b, bSun);
            return al != bl || ap != bp || ab != bb0;
        }

        // Sun feature toggles are bake inputs (they pick the sky's contents), so
        // compare them too - taken from the set only when it carries them, else
        // from the local config.
        static (bool, bool, bool) LooksOf(LookWire.Settings s, bool has) => has
            ? (s.Looks, s.Planets, s.Belts)
            : (ModConfig.SpaceLooks.Value, ModConfig.RingedPlanets.Value, ModConfig.AsteroidBelts.Value);

        internal static void ApplyHost(LookWire.Settings s, bool hasOrbit = false, bool hasSun = false,
            bool hostRoster = false)
        {
            // Snapshot the effective state before overwriting the fields, so the comparison is old
            // against new.
            LookWire.Settings before = Effective;
            // The local config always carries the sun toggles, so the "before" set has them unless
            // a host set without them is in use.
            bool beforeSun = !UsingHost || _hostHasSun;
            bool beforeExt = ExtendedRoster;
            _host = s;
            _haveHost = true;
            _hostHasOrbit = hasOrbit;
            _hostHasSun = hasSun;
            _hostRosterMatch = hostRoster;
            // With sync off the host values are stored but the effective look is unchanged, so
            // nothing is invalidated.
            if (!ModConfig.SyncWithModdedPlayers.Value) return;
            // ExtendedRoster is read again here after the fields change, so a roster switch alone
            // also forces regeneration.
            if (TextureInputsDiffer(before, s, beforeSun, hasSun) || beforeExt != ExtendedRoster)
            {
                LookCache.Invalidate();
                Plugin.Logger.LogInfo($"[Sync] using the host's space look (style {s.Style}, " +
                    $"palette {s.Palette}, colours {s.Colors}, roster {(hostRoster ? "0.2.24" : "legacy")}) - regenerating");
            }
            else Plugin.Debug("[Sync] host's space look received (no texture change)");
        }

        /// <summary>
        /// Drop the host's settings. Only regenerates when the look actually
        /// differs from the local one.
        /// </summary>
        internal static void Clear(bool keepMode = false)
        {
            // Fast path when there is nothing to drop: no host settings, and the orbit mode is
            // either kept or was never sent.
            if (!_haveHost && (keepMode || !_hostSentMode))
            {
                // OrbitMode.Full is the value with no host mode.
                if (!keepMode) { _hostSentMode = false; _hostMode = OrbitMode.Full; }
                return;
            }
            LookWire.Settings before = Effective;
            bool beforeSun = !UsingHost || _hostHasSun;
            bool beforeExt = ExtendedRoster;
            _haveHost = false;
            _hostHasOrbit = false;
            _hostHasSun = false;
            _hostRosterMatch = false;
            // keepMode: the caller keeps the host's orbit mode across this reset.
            if (!keepMode) { _hostSentMode = false; _hostMode = OrbitMode.Full; }
            // After the reset the effective set is Local(), which always carries the sun toggles,
            // hence true.
            if (TextureInputsDiffer(before, Local(), beforeSun, true) || beforeExt != ExtendedRoster)
                LookCache.Invalidate();
        }
    }
}
