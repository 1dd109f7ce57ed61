/*
 * Starts the mod under BepInEx: Awake loads the config and stops early if the mod is switched off.
 * Otherwise it records which overlapping plugins are loaded, hooks config changes, opens the disk
 * bake cache, applies the Harmony patches and logs the resolved setup. The static gate properties
 * chain together. LocalResolved resolves the configured OrbitMode against the detected plugins,
 * and ModeAllowsVisuals adds the mode the host sent through LookSync. The sky, moon, fog, light
 * and bake gates then build on that and on YieldToOriginals. The change handler skips keys with no
 * effect here, announces host-look changes through OrbitNet and clears LookCache for look
 * sections.
 */
using BepInEx;
using HarmonyX = HarmonyLib.Harmony;
using SimpleOrbit.Core;
using SimpleOrbit.Features;
using SimpleOrbit.Space;

namespace SimpleOrbit
{
    [BepInPlugin("local.simpleorbit", "SimpleOrbit", "0.2.27")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Uses the same id as the BepInPlugin attribute.
        /// </summary>
        readonly HarmonyX _harmony = new HarmonyX("local.simpleorbit");

        /// <summary>
        /// Instance and Logger are set at the top of Awake and are null before it runs.
        /// </summary>
        public static Plugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Logger { get; private set; }
        // Overlapping mods, detected at load.
        internal static bool CelestialTintPresent { get; private set; }
        internal static bool ShipWindowsPresent { get; private set; }
        internal static bool CelestialTintEditPresent { get; private set; }

        void Awake()
        {
            Instance = this;
            Logger = base.Logger;

            ModConfig.Init(Config);
            // Returning here skips detection, both SettingChanged hooks and PatchAll, so no patch
            // runs and the presence flags stay false.
            if (!ModConfig.Enabled.Value)
            {
                Logger.LogInfo("SimpleOrbit v0.2.27 is switched off in its config.");
                return;
            }

            // Detect overlapping mods BEFORE any hook runs, so the guards below
            // see a finalised view.
            CelestialTintPresent = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("CelestialTint");
            // The keys are plugin GUIDs in Chainloader.PluginInfos; a match means the plugin was
            // found at load.
            ShipWindowsPresent = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("TestAccount666.ShipWindows");
            CelestialTintEditPresent = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("Piggy.CelestialTintEdit");
            LogModeAndPack();

            // Trace: a key in a section starting "5." announces the change and then clears
            // LookCache. A key in "9." or "10." only announces it. A key starting "MoonPlacement"
            // in section "4." announces it but returns before the clear.
            Config.SettingChanged += (_, e) =>
            {
                // Null-safe, so a missing setting yields "", which matches no section prefix and
                // no key.
                var section = e?.ChangedSetting?.Definition.Section ?? "";
                // Shooting star keys change nothing here.
                var ck = e?.ChangedSetting?.Definition.Key ?? "";
                if (ck == "ShootingStars" || ck == "ShootingStarGapMinutes") return;
                // Intercom keys change nothing here either.
                if (ck == "SpaceIntercom" || ck == "SpaceIntercomRange" ||
                    ck == "SpaceIntercomBothWays")
                    return;
                if (ck == "ForceMoonSlot") return;
                // OrbitMode is handled on its own.
                if (ck == "OrbitMode") { OnOrbitModeChanged(); return; }
                // Only switching sync off clears the cache here; switching it on falls through to
                // the section checks.
                if (ck == "SyncWithModdedPlayers" && !ModConfig.SyncWithModdedPlayers.Value)
                    LookCache.Invalidate();
                // A host setting changed: announce it.
                if (section.StartsWith("4.") || section.StartsWith("5.") ||
                    section.StartsWith("6.") || section.StartsWith("7.") ||
                    section.StartsWith("9.") || section.StartsWith("10."))
                    OrbitNet.HostLookChanged();
                // Sections 9 and 10 need no look invalidation.
                if (section.StartsWith("9.") || section.StartsWith("10.")) return;
                // The staying moon needs no look invalidation.
                if (ck == "PlanetStaysInView") return;
                // Placement keys need no look invalidation either.
                if (ck.StartsWith("MoonPlacement")) return;
                // Look sections rebuild the cached looks.
                if (section.StartsWith("4.") || section.StartsWith("5.") ||
                    section.StartsWith("6.") || section.StartsWith("7."))
                    LookCache.Invalidate();
            };

            // Disk cache before anything can build a cube.
            if (Plugin.ModeAllowsVisuals) LookCache.InitDisk();
            // A separate handler, so it still sees the keys the first handler returns early on.
            Config.SettingChanged += (_, e) =>
            {
                var key = e?.ChangedSetting?.Definition.Key ?? "";
                if (key == "BakeCacheOnDisk" || key == "BakeCacheMaxMB")
                {
                    // While visuals are gated off, a change to these keys is not applied until
                    // InitDisk runs again, for example from OnOrbitModeChanged.
                    if (Plugin.ModeAllowsVisuals) LookCache.InitDisk();
                }
            };

            // Runs after the presence flags and the disk cache are set, so the patched hooks read
            // settled gates.
            _harmony.PatchAll();
            Logger.LogInfo("SimpleOrbit v0.2.27 loaded (client-side only, no new network messages).");
            Logger.LogInfo(
                $"OrbitMode: config={ModConfig.OrbitMode.Value} resolved={LocalResolved} " +
                $"visuals={(Plugin.ModeAllowsVisuals ? "on" : "off")}");
            Logger.LogInfo(
                $"Space: style={ModConfig.Style.Value} sky={(ProceduralSky ? "procedural" : SkyAllowed ? "classic" : "off")} " +
                $"moon={(ProceduralMoon ? "huge" : PlanetAllowed ? "classic orbit" : "off")} noFog={FogOffAllowed} rumble={RumbleAllowed}");
            Logger.LogInfo(
                $"Looks: {(ModConfig.SpaceLooks.Value ? "12 hand-tuned looks" : "0.2.5 palettes")} " +
                $"(palette {ModConfig.SkyPalette.Value}), ringed planets {ModConfig.RingedPlanets.Value} (stay in view {ModConfig.PlanetStaysInView.Value}), " +
                $"asteroid belts {ModConfig.AsteroidBelts.Value}; moving sun {ModConfig.MovingSun.Value} ({ModConfig.SunCycleMinutes.Value:0.#} min/turn), eclipsed sun {ModConfig.EclipsedSun.Value}");
            Logger.LogInfo("Shooting stars: " + (ModConfig.ShootingStars.Value
                ? $"on, about every {ModConfig.ShootingStarGapMinutes.Value:0.#} min, this screen only"
                : "off"));
            Logger.LogInfo(
                $"Orbital motion: {(ModConfig.OrbitalMotion.Value ? "on" : "off")}, speed x{ModConfig.OrbitalSpeed.Value:0.##}, " +
                $"swing ±{ModConfig.OrbitalSwing.Value:0.#}°, " +
                $"spin {SimpleOrbit.Features.LookSync.LocalSpinDps:0.###}°/s ({ModConfig.OrbitalSpinPeriodMinutes.Value:0.#} min/turn)");
            Logger.LogInfo("Space intercom: " + (ModConfig.SpaceIntercom.Value
                ? $"on, {ModConfig.SpaceIntercomRange.Value:0.#} m, both-ways {(ModConfig.SpaceIntercomBothWays.Value ? "on" : "off")}"
                : "off"));
            Logger.LogInfo(
                $"Orbit door: {(DoorAllowed ? "on" : "off (DoorInOrbit=false)")}, " +
                $"ship buttons={ModConfig.UseShipDoorButtons.Value}, key={ModConfig.ToggleKey.Value}, debug={ModConfig.DebugLogging.Value}");
        }

        // Pick resolution + load-time conflict detection.
        static void LogModeAndPack()
        {
            var mode = LocalResolved;
            // Each found plugin adds its name and a trailing space, which Trim removes; an empty
            // result means none was found.
            var pack = ((CelestialTintPresent ? "Celestial Tint " : "")
                + (CelestialTintEditPresent ? "Celestial Tint Edit " : "")
                + (ShipWindowsPresent ? "ShipWindows " : "")).Trim();
            if (pack.Length == 0)
            {
                Logger.LogInfo($"OrbitMode={ModConfig.OrbitMode.Value} → {mode} (no Celestial Tint or ShipWindows).");
                return;
            }
            // In PhysicsOnly the visuals are off, so the log explains that the other plugins' look
            // is left alone.
            if (mode == OrbitMode.PhysicsOnly)
            {
                Logger.LogWarning(
                    $"Found {pack} - OrbitMode={ModConfig.OrbitMode.Value} → PhysicsOnly. Space-flight physics stay on; " +
                    "SimpleOrbit visuals stay off so the pack's sky, planet, and sun are untouched.");
                // Suggestion only — Celestial Tint's config is not written.
                if (CelestialTintPresent)
                    Logger.LogWarning(
                        "Recommendation: set Celestial Tint ShipDoorAccess = false so SimpleOrbit can own the " +
                        "orbit door (including the mid-takeoff guard). DisplayShipParts can stay on. This " +
                        "build does not change Celestial Tint's config.");
            }
            else
            {
                Logger.LogWarning(
                    $"Found {pack} - SimpleOrbit Full mode can replace their look. " +
                    (ModConfig.YieldToOriginals.Value
                        ? "Overlapping SimpleOrbit visuals are switched off until you remove them (the door and flight physics stay on)."
                        : "YieldToOriginals is off, so both will run (expect fights)."));
            }
        }

        /// <summary>
        /// Re-logs the resolution, then reopens the disk cache if visuals are now allowed or clears
        /// the cached looks if not, and announces the change in either case.
        /// </summary>
        static void OnOrbitModeChanged()
        {
            LogModeAndPack();
            Logger.LogInfo(
                $"OrbitMode: config={ModConfig.OrbitMode.Value} resolved={LocalResolved} " +
                $"visuals={(Plugin.ModeAllowsVisuals ? "on" : "off")}");
            if (Plugin.ModeAllowsVisuals)
                LookCache.InitDisk();
            else
                LookCache.Invalidate();
            OrbitNet.HostLookChanged();
        }

        // Resolve + visual-gating, exposed as helpers.
        internal static OrbitMode LocalResolved
            => OrbitModeMath.Resolve(ModConfig.OrbitMode.Value, CelestialTintPresent, ShipWindowsPresent);
        /// <summary>
        /// Depends on LookSync.HostSentMode and HostMode, so this gate and every gate built on it
        /// can change at runtime without any local config change.
        /// </summary>
        internal static bool ModeAllowsVisuals
            => OrbitModeMath.VisualsAllowed(LocalResolved, LookSync.HostSentMode, LookSync.HostMode);
        internal static bool DoorAllowed
            => OrbitModeMath.DoorAllowed(ModConfig.DoorInOrbit.Value);
        /// <summary>
        /// Combines the visuals gate with YieldToOriginals and the presence of the overlapping
        /// plugins.
        /// </summary>
        static bool SkyNotYielded
            => OrbitModeMath.SkyVisualsAllowed(ModeAllowsVisuals, ModConfig.YieldToOriginals.Value, CelestialTintPresent, ShipWindowsPresent);
        static bool PlanetNotYielded
            => OrbitModeMath.PlanetVisualsAllowed(ModeAllowsVisuals, ModConfig.YieldToOriginals.Value, CelestialTintPresent);
        static bool Procedural
            => LookSync.Style == SpaceStyle.Procedural;
        /// <summary>
        /// Trace: with Style Procedural, StarSky on, HugeMoon off and nothing yielded,
        /// ProceduralSky is true and ProceduralMoon false. SkyAllowed is then false, and
        /// PlanetAllowed is true when PlanetOrbit is on, giving a procedural sky with the classic
        /// moon.
        /// </summary>
        internal static bool ProceduralSky
            => Procedural && ModConfig.StarSky.Value && SkyNotYielded;
        internal static bool ProceduralMoon
            => Procedural && ModConfig.HugeMoon.Value && ModConfig.PlanetOrbit.Value && SkyNotYielded && PlanetNotYielded;
        /// <summary>
        /// The classic sky runs only when neither procedural path is on, so two skies are never
        /// both enabled.
        /// </summary>
        internal static bool SkyAllowed
            => ModConfig.StarSky.Value && SkyNotYielded && !ProceduralSky && !ProceduralMoon;
        internal static bool PlanetAllowed
            => ModConfig.PlanetOrbit.Value && PlanetNotYielded && !ProceduralMoon;
        internal static bool FogOffAllowed
            => OrbitModeMath.FogOffAllowed(ModConfig.NoFogInOrbit.Value, ModeAllowsVisuals, ModConfig.YieldToOriginals.Value, CelestialTintPresent, ShipWindowsPresent);
        /// <summary>
        /// Trace: with RoutingRumble on, rumble is allowed whenever CelestialTintEditPresent is
        /// false. When it is true, rumble also needs YieldToOriginals off and visuals allowed.
        /// </summary>
        internal static bool RumbleAllowed
            => ModConfig.RoutingRumble.Value && ((!ModConfig.YieldToOriginals.Value && ModeAllowsVisuals) || !CelestialTintEditPresent);
        /// <summary>
        /// Depends only on ShowShipExterior, not on the visuals gate.
        /// </summary>
        internal static bool ExteriorAllowed
            => OrbitModeMath.ExteriorAllowed(ModConfig.ShowShipExterior.Value);
        // The lights follow the visuals gate.
        internal static bool HullTopLightAllowed
            => OrbitModeMath.LightsAllowed(ModeAllowsVisuals);
        internal static bool MoonLightAllowed
            => OrbitModeMath.LightsAllowed(ModeAllowsVisuals);
        internal static bool AmbientForceAllowed
            => OrbitModeMath.LightsAllowed(ModeAllowsVisuals);
        internal static bool BakeAllowed
            => OrbitModeMath.BakeAllowed(ModeAllowsVisuals);

        /// <summary>
        /// Logs only while DebugLogging is on; the check runs on each call, so toggling the setting
        /// takes effect at once.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (ModConfig.DebugLogging.Value)
                Logger.LogInfo(msg);
        }
    }
}
