using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SimpleOrbit
{
    [BepInPlugin("local.simpleorbit", "SimpleOrbit", "0.2.16")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set before anything else in Awake so static helpers can reach the plugin and its logger.
        /// </summary>
        public static Plugin Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Logger { get; private set; }

        private readonly Harmony _harmony = new Harmony("local.simpleorbit");

        internal static bool CelestialTintPresent { get; private set; }
        internal static bool ShipWindowsPresent { get; private set; }
        internal static bool CelestialTintEditPresent { get; private set; }

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;

            // Config must be bound before the Enabled check, since that check reads it.
            ModConfig.Init(Config);

            // When switched off, no detection, cache setup or patching happens; every flag below
            // stays false.
            if (!ModConfig.Enabled.Value)
            {
                Logger.LogInfo("SimpleOrbit v0.2.16 is switched off in its config.");
                return;
            }

            // Detect original mods so we don't double-patch / conflict with them.
            CelestialTintPresent = Chainloader.PluginInfos.ContainsKey("CelestialTint");
            // These flags only feed the *Allowed properties below; they are read once at startup,
            // so installing or removing an add-on needs a restart.
            ShipWindowsPresent = Chainloader.PluginInfos.ContainsKey("modder-a.ShipWindows");
            CelestialTintEditPresent = Chainloader.PluginInfos.ContainsKey("modder-b.CelestialTintEdit");
            if (CelestialTintPresent || ShipWindowsPresent || CelestialTintEditPresent)
                Logger.LogWarning(
                    "Found " +
                    (CelestialTintPresent ? "Celestial Tint " : "") +
                    (CelestialTintEditPresent ? "Celestial Tint Edit " : "") +
                    (ShipWindowsPresent ? "ShipWindows " : "") +
                    "- SimpleOrbit replaces them. " +
                    (ModConfig.YieldToOriginals.Value
                        ? "Overlapping SimpleOrbit features are switched off until you remove them."
                        : "YieldToOriginals is off, so both will run (expect fights)."));

            // Handlers run on every setting change; each one filters by section prefix or key.
            Config.SettingChanged += (_, e) =>
            {
                var section = e?.ChangedSetting?.Definition.Section ?? "";
                var key = e?.ChangedSetting?.Definition.Key ?? "";

                // Turning sync off drops cached looks that may have come from other players.
                if (key == "SyncWithModdedPlayers" && !ModConfig.SyncWithModdedPlayers.Value)
                    Features.LookCache.Invalidate();

                // Sections 4 to 7, 9 and 10 affect what the host shares, so any change there is
                // announced.
                if (section.StartsWith("4.") || section.StartsWith("5.") || section.StartsWith("6.")
                    || section.StartsWith("7.") || section.StartsWith("9.") || section.StartsWith("10."))
                    Core.OrbitNet.HostLookChanged();

                // Sections 9 and 10 and these keys change placement or sharing only, not baked
                // pixels, so the cache is kept.
                if (section.StartsWith("9.") || section.StartsWith("10.")) return;
                if (key == "PlanetStaysInView") return;
                if (key.StartsWith("MoonPlacement")) return;
                // Look/bake settings (4.-7.): drop cache, no restart needed.
                if (section.StartsWith("4.") || section.StartsWith("5.") || section.StartsWith("6.") || section.StartsWith("7."))
                    Features.LookCache.Invalidate();
            };

            // Runs once at startup, then again only when one of the two disk settings changes.
            Features.LookCache.InitDisk();
            Config.SettingChanged += (_, e) =>
            {
                var key = e?.ChangedSetting?.Definition.Key ?? "";
                if (key == "BakeCacheOnDisk" || key == "BakeCacheMaxMB") Features.LookCache.InitDisk();
            };

            // Patching happens after all flags and handlers exist, since patched code reads them.
            _harmony.PatchAll();
            Logger.LogInfo("SimpleOrbit v0.2.16 loaded (client-side only, no new network messages).");
            Logger.LogInfo($"Space: style={ModConfig.Style.Value} sky={(ProceduralSky ? "procedural" : SkyAllowed ? "classic" : "off")} moon={(ProceduralMoon ? "huge" : PlanetAllowed ? "classic orbit" : "off")} noFog={FogOffAllowed} rumble={RumbleAllowed}");
            Logger.LogInfo($"Looks: {(ModConfig.SpaceLooks.Value ? "10 hand-tuned looks" : "0.2.5 palettes")} (palette {ModConfig.SkyPalette.Value}), ringed planets {ModConfig.RingedPlanets.Value} (stay in view {ModConfig.PlanetStaysInView.Value}), asteroid belts {ModConfig.AsteroidBelts.Value}; moving sun {ModConfig.MovingSun.Value} ({ModConfig.SunCycleMinutes.Value:0.#} min/turn), eclipsed sun {ModConfig.EclipsedSun.Value}");
            Logger.LogInfo($"Orbital motion: {(ModConfig.OrbitalMotion.Value ? "on" : "off")}, speed x{ModConfig.OrbitalSpeed.Value:0.##}, swing ±{ModConfig.OrbitalSwing.Value:0.#}°, spin {ModConfig.OrbitalSpin.Value:0.###}°/s");
            Logger.LogInfo($"Orbit door: {(DoorAllowed ? "on" : ModConfig.DoorInOrbit.Value ? "OFF (Celestial Tint is installed and YieldToOriginals is on)" : "off (DoorInOrbit=false)")}, ship buttons={ModConfig.UseShipDoorButtons.Value}, key={ModConfig.ToggleKey.Value}, debug={ModConfig.DebugLogging.Value}");
        }

        /// <summary>
        /// Each *Allowed gate combines a config switch with yielding: when YieldToOriginals is on
        /// and a matching add-on is present, the feature is off.
        /// </summary>
        internal static bool DoorAllowed =>
            ModConfig.DoorInOrbit.Value && !(ModConfig.YieldToOriginals.Value && CelestialTintPresent);

        private static bool SkyNotYielded =>
            !ModConfig.YieldToOriginals.Value || (!CelestialTintPresent && !ShipWindowsPresent);

        private static bool PlanetNotYielded =>
            !ModConfig.YieldToOriginals.Value || !CelestialTintPresent;

        /// <summary>
        /// Style comes from LookSync, not straight from config, so it can follow the synced look.
        /// </summary>
        private static bool Procedural => Features.LookSync.Style == SpaceStyle.Procedural;
        internal static bool ProceduralSky => Procedural && ModConfig.StarSky.Value && SkyNotYielded;
        internal static bool ProceduralMoon => Procedural && ModConfig.HugeMoon.Value && ModConfig.PlanetOrbit.Value && SkyNotYielded && PlanetNotYielded;

        /// <summary>
        /// Classic sky and planet give way whenever the procedural versions are active, so the two
        /// never run together.
        /// </summary>
        internal static bool SkyAllowed => ModConfig.StarSky.Value && SkyNotYielded && !ProceduralSky && !ProceduralMoon;
        internal static bool PlanetAllowed => ModConfig.PlanetOrbit.Value && PlanetNotYielded && !ProceduralMoon;
        internal static bool FogOffAllowed => ModConfig.NoFogInOrbit.Value;
        internal static bool RumbleAllowed => ModConfig.RoutingRumble.Value && !(ModConfig.YieldToOriginals.Value && CelestialTintEditPresent);
        internal static bool ExteriorAllowed => ModConfig.ShowShipExterior.Value && !(ModConfig.YieldToOriginals.Value && CelestialTintPresent);

        /// <summary>
        /// Cheap to call anywhere; output appears only with DebugLogging on.
        /// </summary>
        internal static void Debug(string msg)
        {
            if (ModConfig.DebugLogging.Value) Logger.LogInfo(msg);
        }
    }
}
