using BepInEx.Configuration;

namespace SimpleOrbit
{
    /// <summary>
    /// Holds every user setting as a static BepInEx ConfigEntry. Reading .Value gives the current
    /// setting, and with an AcceptableValueRange or AcceptableValueList attached, BepInEx clamps or
    /// rejects values that fall outside it.
    /// </summary>
    internal static class ModConfig
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> YieldToOriginals;
        internal static ConfigEntry<bool> DebugLogging;

        internal static ConfigEntry<bool> SyncWithModdedPlayers;

        internal static ConfigEntry<bool> DoorInOrbit;
        internal static ConfigEntry<bool> UseShipDoorButtons;
        internal static ConfigEntry<string> ToggleKey;

        internal static ConfigEntry<bool> HideFromOthers;
        internal static ConfigEntry<MaskSpot> OthersSeeYouAt;
        internal static ConfigEntry<bool> BlockDropsOutside;
        internal static ConfigEntry<bool> AllowWhileRouting;
        internal static ConfigEntry<bool> CloseOnTeleport;
        internal static ConfigEntry<FallMode> FallBehaviour;
        internal static ConfigEntry<float> FallLimit;
        internal static ConfigEntry<float> MaxDistance;
        internal static ConfigEntry<bool> LadderInOrbit;

        internal static ConfigEntry<bool> ShowShipExterior;
        internal static ConfigEntry<string> ExteriorParts;

        internal static ConfigEntry<bool> StarSky;
        internal static ConfigEntry<float> SkyRotationSpeed;
        internal static ConfigEntry<bool> RotateSceneSky;
        internal static ConfigEntry<float> StarSphereScale;

        internal static ConfigEntry<bool> PlanetOrbit;
        internal static ConfigEntry<float> OrbitPeriod;
        internal static ConfigEntry<float> OrbitTilt;
        internal static ConfigEntry<float> PlanetSpin;
        internal static ConfigEntry<float> EaseInSeconds;

        internal static ConfigEntry<SpaceStyle> Style;
        internal static ConfigEntry<bool> NoFogInOrbit;
        internal static ConfigEntry<SkyPaletteChoice> SkyPalette;
        internal static ConfigEntry<float> SkyBrightness;
        internal static ConfigEntry<float> StarDensity;
        internal static ConfigEntry<float> NebulaStrength;
        internal static ConfigEntry<float> NebulaAmount;
        internal static ConfigEntry<int> SkyResolution;
        internal static ConfigEntry<int> CachedMoons;
        internal static ConfigEntry<bool> HugeMoon;
        internal static ConfigEntry<float> MoonSize;
        internal static ConfigEntry<float> MoonTopEdge;
        internal static ConfigEntry<float> MoonDrift;
        internal static ConfigEntry<float> MoonBrightness;
        internal static ConfigEntry<MoonColorSource> MoonColors;
        internal static ConfigEntry<float> MoonAtmosphere;
        internal static ConfigEntry<int> MoonResolution;
        internal static ConfigEntry<bool> HighDetailMoon;
        internal static ConfigEntry<bool> DiskCache;
        internal static ConfigEntry<int> DiskCacheMB;
        internal static ConfigEntry<bool> PrebakeMoons;
        internal static ConfigEntry<bool> MoonLightOnShip;
        internal static ConfigEntry<float> MoonLightStrength;
        internal static ConfigEntry<bool> ForceStaticAmbient;
        internal static ConfigEntry<bool> HullTopLight;
        internal static ConfigEntry<float> HullTopLightStrength;
        internal static ConfigEntry<bool> MoonPlacementVariance;
        internal static ConfigEntry<float> MoonPlacementAzimuthRange;
        internal static ConfigEntry<float> MoonPlacementHeightRange;
        internal static ConfigEntry<float> MoonPlacementSizeRange;
        internal static ConfigEntry<float> MoonPlacementDriftRange;

        internal static ConfigEntry<bool> OrbitalMotion;
        internal static ConfigEntry<float> OrbitalSpeed;
        internal static ConfigEntry<float> OrbitalSwing;
        internal static ConfigEntry<float> OrbitalSpin;
        internal static ConfigEntry<bool> SpaceLooks;
        internal static ConfigEntry<bool> RingedPlanets;
        internal static ConfigEntry<bool> AsteroidBelts;
        internal static ConfigEntry<bool> PlanetStaysInView;

        internal static ConfigEntry<bool> MovingSun;
        internal static ConfigEntry<float> SunCycleMinutes;
        internal static ConfigEntry<float> SunSize;
        internal static ConfigEntry<float> SunBrightness;
        internal static ConfigEntry<float> MoonNightSide;
        internal static ConfigEntry<float> SunMaxPhase;
        internal static ConfigEntry<bool> EclipsedSun;

        internal static ConfigEntry<bool> RoutingRumble;
        internal static ConfigEntry<float> RumbleVolume;
        internal static ConfigEntry<bool> RumbleShipMotorLayer;
        internal static ConfigEntry<bool> RumbleCameraShake;
        internal static ConfigEntry<bool> TransitionFade;
        internal static ConfigEntry<float> FadeSeconds;

        /// <summary>
        /// All entries are bound here in one pass. Every static field stays null until this runs,
        /// so nothing may read a .Value before Init. Binding the same section and key again on the
        /// same ConfigFile returns the existing entry, so a saved value in the file overrides the
        /// default shown here.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind("1. General", "Enabled", true, "Master switch.");
            YieldToOriginals = cfg.Bind("1. General", "YieldToOriginals", true,
                "If Celestial Tint or ShipWindows are still installed, switch off the SimpleOrbit "
                + "features they overlap with instead of fighting them.");
            DebugLogging = cfg.Bind("1. General", "DebugLogging", false, "Extra log lines.");

            SyncWithModdedPlayers = cfg.Bind("1. General", "SyncWithModdedPlayers", true,
                "Players who also have SimpleOrbit see the real thing: the shared orbit door opens/closes for them "
                + "and they see your real position and movement while vanilla players still see you standing inside "
                + "(needs the HOST to have SimpleOrbit; with a vanilla host everything stays local, as before). "
                + "The moon placement and turning always match between SimpleOrbit players; with a SimpleOrbit host "
                + "its space-look settings are used by everyone. Uses the game connection's own named messages, "
                + "which vanilla players never receive.");

            DoorInOrbit = cfg.Bind("2. Door", "DoorInOrbit", true,
                "Let the ship door open in orbit. Only on YOUR screen: nobody else's door moves and no door message is sent.");
            UseShipDoorButtons = cfg.Bind("2. Door", "UseShipDoorButtons", true,
                "In orbit, the ship's own open/close buttons work the local door (the vanilla button press is swallowed, so it never reaches the network).");
            // This is stored as free text rather than a key enum, so whatever reads it has to turn
            // the name into a key itself. The text "None" is documented as meaning ship buttons
            // only.
            ToggleKey = cfg.Bind("2. Door", "DoorToggleKey", "O",
                "Key that toggles the orbit door, in orbit only (Unity Input System key name, e.g. O, F7, Backslash). None = ship buttons only. Ignored while typing in chat, in the terminal or in a menu.");

            HideFromOthers = cfg.Bind("2. Door", "HideFromOthers", true,
                "From the moment you open the orbit door until it is shut again and you are back inside, everyone else is told you are standing still inside the ship (where: OthersSeeYouAt). "
                + "Position, look direction, walk/jump/climb animations are all held, using the normal vanilla messages only. Leave on.");
            OthersSeeYouAt = cfg.Bind("2. Door", "OthersSeeYouAt", MaskSpot.ButtonPanel,
                "With HideFromOthers: where the others see you while the orbit door is open. ButtonPanel = standing on the floor in front of the door button panel, facing it. "
                + "WhereYouOpened = the spot you were standing on when you opened the door (if that is too close to the doorway: the last spot you stood well inside).");
            BlockDropsOutside = cfg.Bind("2. Door", "BlockDropsOutside", true,
                "Stop dropping/placing items while outside in orbit (others would see the item appear in space).");
            AllowWhileRouting = cfg.Bind("2. Door", "AllowWhileRouting", true,
                "Allow staying outside while the ship flies to another moon. Off = you are put back inside when routing starts.");
            CloseOnTeleport = cfg.Bind("2. Door", "CloseOnTeleport", true,
                "Close the local door when you get teleported (ship teleporter etc.).");
            FallBehaviour = cfg.Bind("2. Door", "FallBehaviour", FallMode.Rescue,
                "What happens if you fall off the ship or float too far: Rescue = put back inside, no damage. Kill = normal vanilla death (you stay dead until the next round ends - not recommended).");
            // The range bounds mean a hand-edited value such as 500 in the file is clamped to 200
            // when read, so readers can rely on the 2 to 200 metre limit.
            FallLimit = cfg.Bind("2. Door", "FallLimit", 8f,
                new ConfigDescription("Metres below the ship floor that count as falling off.",
                    new AcceptableValueRange<float>(2f, 200f)));
            MaxDistance = cfg.Bind("2. Door", "MaxDistance", 60f,
                new ConfigDescription("Metres from the ship you may wander before being put back inside.",
                    new AcceptableValueRange<float>(10f, 500f)));
            LadderInOrbit = cfg.Bind("2. Door", "LadderInOrbit", true,
                "While the orbit door is open, the ship's outside ladder can be climbed (up to the roof). Your screen only; others keep seeing you at the closed door.");

            ShowShipExterior = cfg.Bind("3. Exterior", "ShowShipExterior", true,
                "While the door is open in orbit, show the ship's outside parts (catwalk, thrusters, machinery, lights post) if the game has them hidden. Local copies, no scripts, no network objects.");
            ExteriorParts = cfg.Bind("3. Exterior", "ExteriorParts",
                "OutsideShipRoom,ShipLightsPost,ThrusterBackLeft,ThrusterBackRight,ThrusterFrontLeft,ThrusterFrontRight,SideMachineryLeft,SideMachineryRight,ShipSupportBeams,ShipSupportBeams.001,MeterBoxDevice.001",
                "Names of the ship objects to show in orbit, comma separated.");

            StarSky = cfg.Bind("4. Sky", "StarSky", true,
                "Show the game's own star sphere around you in orbit (the one used in the fired cutscene).");
            SkyRotationSpeed = cfg.Bind("4. Sky", "SkyRotationSpeed", 0.6f,
                new ConfigDescription("Degrees per second the stars turn. Negative turns the other way, 0 = still.",
                    new AcceptableValueRange<float>(-10f, 10f)));
            RotateSceneSky = cfg.Bind("4. Sky", "RotateSceneSky", true,
                "Also turn the ship scene's own HDRI / physically based sky in orbit (restored before landing).");
            // Zero is the sentinel for automatic sizing, so the range starts at 0. Any positive
            // value is used as a scale multiplier, up to 50.
            StarSphereScale = cfg.Bind("4. Sky", "StarSphereScale", 0f,
                new ConfigDescription("0 = automatic (sphere is made big enough to sit behind the planet and sun). Otherwise a fixed scale multiplier.",
                    new AcceptableValueRange<float>(0f, 50f)));

            PlanetOrbit = cfg.Bind("5. Planet", "PlanetOrbit", true,
                "Make the moon/planet slowly orbit the ship (passes overhead).");
            OrbitPeriod = cfg.Bind("5. Planet", "OrbitPeriodSeconds", 600f,
                new ConfigDescription("Seconds for one full orbit.", new AcceptableValueRange<float>(30f, 7200f)));
            OrbitTilt = cfg.Bind("5. Planet", "OrbitTiltDegrees", 25f,
                new ConfigDescription("Tilt of the orbit. 0 = goes straight over the top of the ship.",
                    new AcceptableValueRange<float>(0f, 85f)));
            PlanetSpin = cfg.Bind("5. Planet", "PlanetSpinDegreesPerSecond", 1f,
                new ConfigDescription("How fast the planet turns on its own axis.", new AcceptableValueRange<float>(-30f, 30f)));
            EaseInSeconds = cfg.Bind("5. Planet", "EaseInSeconds", 6f,
                new ConfigDescription("Orbit and sky motion speed up gently over this many seconds after arriving in orbit, so nothing jumps.",
                    new AcceptableValueRange<float>(0f, 60f)));

            Style = cfg.Bind("6. Space", "SpaceStyle", SpaceStyle.Procedural,
                "Procedural = 0.2.0 look: a generated star + nebula sky that is different for every moon, and the huge bright moon below the ship (drawn as part of the sky, so it is always behind everything). Classic = the 0.1.1 look (vanilla star sphere + vanilla planet orbiting overhead, sections 4 and 5).");
            NoFogInOrbit = cfg.Bind("6. Space", "NoFogInOrbit", true,
                "Switch off HDRP fog / volumetric fog / local fog volumes on YOUR screen while in orbit, so space is clean and crisp. Put back exactly as it was before landing.");
            SkyPalette = cfg.Bind("6. Space", "SkyPalette", SkyPaletteChoice.Auto,
                "Auto = each moon gets its own nebula colours and layout (vanilla moons hand-picked, modded moons picked from the moon's name, always the same for the same moon). Or force one palette everywhere.");
            SkyBrightness = cfg.Bind("6. Space", "SkyBrightness", 1f,
                new ConfigDescription("Brightness of stars and nebulae.", new AcceptableValueRange<float>(0.05f, 8f)));
            StarDensity = cfg.Bind("6. Space", "StarDensity", 1f,
                new ConfigDescription("Multiplier on the number of stars.", new AcceptableValueRange<float>(0f, 4f)));
            NebulaStrength = cfg.Bind("6. Space", "NebulaStrength", 1f,
                new ConfigDescription("Multiplier on nebula cloud brightness. 0 = stars only.", new AcceptableValueRange<float>(0f, 3f)));
            NebulaAmount = cfg.Bind("6. Space", "NebulaAmount", 0.45f,
                new ConfigDescription("0.2.12: how much of the swirly nebula clouds to show, on every moon. 1 = the full 0.2.11 nebula; lower = fewer and thinner clouds, dimmer and less saturated (more black space between them); 0 = none (stars, galaxy band and belts stay). Your own screen only.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // AcceptableValueList only admits these four face sizes, so code using this value can
            // count on a power of two. Halving the face size quarters the pixel count: 1024 to 512
            // goes from about 6.3M to 1.6M pixels across six faces.
            SkyResolution = cfg.Bind("6. Space", "SkyResolution", 1024,
                new ConfigDescription("Size of each face of the generated sky cubemap. 1024 = crisp, 512 = lighter on old laptops (about 4x less memory).",
                    new AcceptableValueList<int>(256, 512, 1024, 2048)));
            // The minimum of 2 matches the description that the current and next moon are always
            // kept, so a cache limit below 2 cannot be configured.
            CachedMoons = cfg.Bind("6. Space", "CachedMoons", 2,
                new ConfigDescription("How many moons' generated textures are kept in memory (about 60 MB per moon at 1024). The current and the next moon are always kept.",
                    new AcceptableValueRange<int>(2, 12)));
            HugeMoon = cfg.Bind("7. Moon", "HugeMoon", true,
                "Procedural style only: the current moon is huge, bright and right below the ship, slowly drifting past. Off = the vanilla planet does the 0.1.1 overhead orbit instead (section 5). Needs PlanetOrbit=true.");
            MoonSize = cfg.Bind("7. Moon", "MoonSizeDegrees", 48f,
                new ConfigDescription("Angular radius of the moon in degrees (how much of the view it fills).",
                    new AcceptableValueRange<float>(10f, 80f)));
            // The description gives the rule top edge ≈ this value + 9 degrees above eye level,
            // kept between +1 and +10. So -3 gives about +6, and the lowest allowed value, -30, is
            // held at +1.
            MoonTopEdge = cfg.Bind("7. Moon", "MoonHorizonDegrees", -3f,
                new ConfigDescription("Where the moon's top edge sits. 0.2.7: always kept in the door view - the top edge ends up between +1 and +10 degrees above eye level, this value + 9 (so -3 = about +6).",
                    new AcceptableValueRange<float>(-30f, 15f)));
            MoonDrift = cfg.Bind("7. Moon", "MoonDriftDegreesPerSecond", 0.08f,
                new ConfigDescription("How fast the moon turns under the ship (the surface below drifts left/right). Negative = other way.",
                    new AcceptableValueRange<float>(-2f, 2f)));
            MoonBrightness = cfg.Bind("7. Moon", "MoonBrightness", 1f,
                new ConfigDescription("How bright/luminous the moon is.", new AcceptableValueRange<float>(0.05f, 8f)));
            MoonColors = cfg.Bind("7. Moon", "MoonColorSource", MoonColorSource.Auto,
                "Auto = hand-picked surface colours for vanilla moons, colours read from the moon's own planet model for modded moons. Table = hand-picked/name-based only. Planet = always read from the planet model (vanilla moons share a few planet models, so they look more alike).");
            MoonAtmosphere = cfg.Bind("7. Moon", "MoonAtmosphere", 0.5f,
                new ConfigDescription("Thin glowing rim of atmosphere along the moon's edge, tinted per moon. 0 = none. This is not fog: nothing between you and the moon is hazed.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // The same four sizes as SkyResolution. EffectiveMoonResolution starts from this value
            // and may raise it to 2048, but never lowers it.
            MoonResolution = cfg.Bind("7. Moon", "MoonResolution", 1024,
                new ConfigDescription("Size of each face of the generated moon surface cubemap (detail up close). 512 = lighter.",
                    new AcceptableValueList<int>(256, 512, 1024, 2048)));
            // When this is on, the moon generator should use EffectiveMoonResolution rather than
            // MoonResolution.Value directly. The hardware limits quoted in the text match the
            // checks in that method.
            HighDetailMoon = cfg.Bind("7. Moon", "HighDetailMoon", true,
                "0.2.9: bake the moon at 2048 per face (at least) and store it compressed (BC1) with mipmaps, so a moon that fills half the screen stays sharp; uses less video memory than 0.2.8's 1024 uncompressed. Baked once per moon on worker threads (a few seconds while you fly), no per-frame cost. Turns itself down to MoonResolution on weak machines (under 6 GB RAM, 4 CPU cores or 2 GB video memory). Off = MoonResolution as set.");
            DiskCache = cfg.Bind("7. Moon", "BakeCacheOnDisk", true,
                "0.2.10: keep every finished sky + moon bake on disk (BepInEx/cache/SimpleOrbit in this profile, about 15 MB per moon), so a moon you have seen before (or a pre-baked one) shows at once. Old bakes are ignored automatically when settings or SimpleOrbit's generator change.");
            // The cache is limited by size in megabytes. At the stated 15 MB per moon, the default
            // of 512 holds about 34 moons.
            DiskCacheMB = cfg.Bind("7. Moon", "BakeCacheMaxMB", 512,
                new ConfigDescription("0.2.10: size limit of the bake cache folder; the least recently used bakes are deleted beyond it.",
                    new AcceptableValueRange<int>(64, 8192)));
            PrebakeMoons = cfg.Bind("7. Moon", "PrebakeMoons", true,
                "0.2.10: while you idle in orbit, bake the other moons to the disk cache one by one on a single low-priority background thread, so routing anywhere later shows the full look at once.");
            MoonLightOnShip = cfg.Bind("7. Moon", "MoonLightOnShip", true,
                "While you are outside on the hull, softly light the ship from below in the moon's colour (moonlight bouncing up). Off while you are inside, so it never changes the lighting in the ship room.");
            MoonLightStrength = cfg.Bind("7. Moon", "MoonLightStrength", 0.35f,
                new ConfigDescription("Strength of that moonlight.", new AcceptableValueRange<float>(0f, 3f)));
            ForceStaticAmbient = cfg.Bind("7. Moon", "ForceStaticAmbient", false,
                "If the ship room looks brighter than vanilla in orbit (the sky can feed HDRP's ambient light when the ship scene uses Dynamic ambient), turn this on: ambient then comes from the scene's baked sky instead of the moon/space sky.");
            HullTopLight = cfg.Bind("7. Moon", "HullTopLight", true,
                "While you are outside, a soft shadowless light from above (starlight) so the roof, ladder and railings read clearly; the moonlight only comes from below. Strongest when you are up on the ladder/roof, gentle on the catwalk. Off while you are inside.");
            HullTopLightStrength = cfg.Bind("7. Moon", "HullTopLightStrength", 0.3f,
                new ConfigDescription("Strength of that light from above (same scale as MoonLightStrength).", new AcceptableValueRange<float>(0f, 3f)));
            MoonPlacementVariance = cfg.Bind("7. Moon", "MoonPlacementVariance", true,
                "Every time you arrive in orbit (after take-off or a route) the moon sits somewhere a little different: around the ship, higher/lower, a bit bigger/smaller, drifting another way, turned differently, and the stars turned too. Its colours stay the same. Off = always the fixed spot from the settings above.");
            // The range allows up to 75 degrees, but the description states the effective swing is
            // capped at 34. Values above 34 are allowed in the file even though the text says they
            // do not widen the placement.
            MoonPlacementAzimuthRange = cfg.Bind("7. Moon", "MoonPlacementAzimuthRange", 60f,
                new ConfigDescription("How far (degrees, either side) the moon may swing around the ship away from straight out of the door. Each arrival picks the left, middle or right third of that range (never the same third twice in a row). 0.2.7: capped at 34 so the moon always fills part of the door view (the orbital swing adds up to 12 more).",
                    new AcceptableValueRange<float>(0f, 75f)));
            MoonPlacementHeightRange = cfg.Bind("7. Moon", "MoonPlacementHeightRange", 7f,
                new ConfigDescription("How much (degrees, up or down) the moon's top edge may move from MoonHorizonDegrees. Mostly lower than higher, so it never hides behind the hull.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // The description defines the range as symmetric around MoonSizeDegrees. At the
            // default 0.2 and 48 degrees, the size runs from about 38.4 to 57.6 degrees.
            MoonPlacementSizeRange = cfg.Bind("7. Moon", "MoonPlacementSizeRange", 0.2f,
                new ConfigDescription("How much the moon's size may vary from MoonSizeDegrees (0.2 = 20% smaller to 20% bigger).",
                    new AcceptableValueRange<float>(0f, 0.5f)));
            // The upper bound of 0.9 keeps the lower drift factor at 1 - 0.9 = 0.1 or more. With
            // the default 0.5, drift runs from 0.5x to 1.5x MoonDriftDegreesPerSecond.
            MoonPlacementDriftRange = cfg.Bind("7. Moon", "MoonPlacementDriftRange", 0.5f,
                new ConfigDescription("How much the drift speed may vary (0.5 = half to one and a half times MoonDriftDegreesPerSecond); the direction is picked at random too.",
                    new AcceptableValueRange<float>(0f, 0.9f)));

            OrbitalMotion = cfg.Bind("9. Orbit", "OrbitalMotion", true,
                "The moon is no longer locked to the ship: it slowly swings across the view on a gentle arc (back and forth, so it never leaves the door view) and its surface turns on its own axis against the stars, so it reads as the ship orbiting it. Same for every player with SimpleOrbit (driven by the shared network clock). Off = the 0.2.4 fixed moon.");
            OrbitalSpeed = cfg.Bind("9. Orbit", "OrbitalSpeed", 1f,
                new ConfigDescription("Speed multiplier for that motion. 1 = one full left-right-left swing every 5 minutes and the surface turns ~9 degrees a minute; 2 = twice as fast.",
                    new AcceptableValueRange<float>(0.1f, 5f)));
            OrbitalSwing = cfg.Bind("9. Orbit", "OrbitalSwingDegrees", 12f,
                new ConfigDescription("How far (degrees, either side of its arrival spot) the moon swings around the ship. It also rises/sinks a little (a quarter of this) along the arc. 0 = no swing, only the surface turn.",
                    new AcceptableValueRange<float>(0f, 25f)));
            OrbitalSpin = cfg.Bind("9. Orbit", "OrbitalSpinDegreesPerSecond", 0.15f,
                new ConfigDescription("How fast the moon turns on its own (slightly tilted) axis, before OrbitalSpeed. Turns the same way the stars do, but the surface moves at a different rate, which is what makes the parallax.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Bound in section "6. Space" even though it sits among the orbit settings here. The
            // section name, not the position in this method, decides where it appears in the
            // config file.
            SpaceLooks = cfg.Bind("6. Space", "SpaceLooks", true,
                "With SkyPalette = Auto: every moon gets one of 10 hand-tuned space looks (nebula colours, a galaxy band, star density/brightness, a distant ringed planet or an asteroid belt), so different moons feel different. Always clear, no fog. Off = the 0.2.5 palettes.");
            RingedPlanets = cfg.Bind("6. Space", "RingedPlanets", true,
                "Show the distant ringed planet in the looks that have one (GoldenGiant, DeepLagoon).");
            AsteroidBelts = cfg.Bind("6. Space", "AsteroidBelts", true,
                "Show the asteroid belt in the looks that have one (EmberBelt, RoseNebula): a band of rocks and faint dust a little above the horizon all the way round.");
            PlanetStaysInView = cfg.Bind("6. Space", "PlanetStaysInView", true,
                "The ringed planet hangs in the door view (beside the moon, above the horizon) and the stars slowly wheel around it. Off = it turns with the stars like everything else, so it is only in the door view part of the time.");

            MovingSun = cfg.Bind("10. Sun", "MovingSun", true,
                "A sun that really lights the moon, so its phase changes over time: 0.2.11: lit from above, swinging out to either side up to SunMaxPhaseDegrees (set that to 180 for the 0.2.7 cycle through crescent and dark; the unlit side stays faintly visible, see MoonNightSide). Driven by the shared network clock, so everyone with SimpleOrbit sees the same. Off = the 0.2.5 evenly self-lit moon.");
            SunCycleMinutes = cfg.Bind("10. Sun", "SunCycleMinutes", 20f,
                new ConfigDescription("Minutes for one full cycle of the moon's phases (full -> half -> crescent -> dark -> crescent -> half -> full).", new AcceptableValueRange<float>(4f, 120f)));
            SunSize = cfg.Bind("10. Sun", "SunSizeDegrees", 1.6f,
                new ConfigDescription("Apparent diameter of the sun disk in degrees (the real Sun from Earth is 0.53).", new AcceptableValueRange<float>(0.5f, 6f)));
            SunBrightness = cfg.Bind("10. Sun", "SunBrightness", 1f,
                new ConfigDescription("Brightness of the sun disk and its glow (not of the moonlight).", new AcceptableValueRange<float>(0.1f, 4f)));
            MoonNightSide = cfg.Bind("10. Sun", "MoonNightSide", 0.15f,
                new ConfigDescription("How bright the unlit side of the moon still is with MovingSun / EclipsedSun (0 = black, 1 = as bright as the lit side, i.e. no phases).", new AcceptableValueRange<float>(0f, 1f)));
            // 180 restores the full crescent-to-dark cycle, while the default of 60 keeps the sun
            // on the viewer's side.
            SunMaxPhase = cfg.Bind("10. Sun", "SunMaxPhaseDegrees", 60f,
                new ConfigDescription("0.2.11: how far the moving sun swings away from behind the ship (0 = always full, 90 = half lit, 180 = the 0.2.7-0.2.10 cycle through crescent and dark). The moon is so close that a crescent turns the whole side facing you dark with a bright ring round the edge (the dark 'bullseye'), so by default the sun stays on your side: lit from above, swinging to either side up to this angle.", new AcceptableValueRange<float>(0f, 180f)));
            EclipsedSun = cfg.Bind("10. Sun", "EclipsedSun", true,
                "When the moon you are orbiting has Eclipsed weather, the sun sits right behind the moon's edge (the part of the edge nearest the door view, above eye level) as a dark disc with a glowing corona ring; the moon is lit from behind, so it shows as a dark silhouette with a glowing rim. Needs HugeMoon.");

            RoutingRumble = cfg.Bind("8. Travel", "RoutingRumble", true,
                "When the ship flies to another moon, play a deep engine rumble that builds, holds and fades (your screen/speakers only).");
            RumbleVolume = cfg.Bind("8. Travel", "RumbleVolume", 0.8f,
                new ConfigDescription("Rumble loudness.", new AcceptableValueRange<float>(0f, 1.5f)));
            RumbleShipMotorLayer = cfg.Bind("8. Travel", "RumbleShipMotorLayer", true,
                "Layer the ship's own motor sound (pitched down) into the rumble.");
            RumbleCameraShake = cfg.Bind("8. Travel", "RumbleCameraShake", true,
                "Gentle camera shakes while travelling (the game's own small shake). Vanilla v81 has no screen-shake setting, so this is the switch.");
            TransitionFade = cfg.Bind("8. Travel", "TransitionFade", true,
                "When routing, the old moon sinks away and the sky dims, then the new moon's sky fades in and the new moon rises on arrival. Off = instant switch.");
            FadeSeconds = cfg.Bind("8. Travel", "FadeSeconds", 2.5f,
                new ConfigDescription("Length of each fade.", new AcceptableValueRange<float>(0.2f, 10f)));
        }

        // the moon resolution the generator should use: the configured one, raised to 2048 when HighDetailMoon is on
        // and this machine looks able for it (6 GB+ RAM, 4+ cores and 2 GB+ graphics memory; unknown memory values count as fine)
        internal static int EffectiveMoonResolution(out string why)
        {
            // Every path returns either this configured value or exactly 2048, so the result is
            // always one of the sizes MoonResolution accepts (256, 512, 1024 or 2048).
            int configured = MoonResolution.Value;
            why = "MoonResolution";
            // Already at 2048 or HighDetailMoon off: nothing to raise, and why stays
            // "MoonResolution". The hardware is not checked on this path at all.
            if (!HighDetailMoon.Value || configured >= 2048)
                return configured;
            // Unity reports these sizes in megabytes and can report 0 when it cannot tell, which
            // is why the test below only counts a value that is above zero.
            int ram = UnityEngine.SystemInfo.systemMemorySize;
            int vram = UnityEngine.SystemInfo.graphicsMemorySize;
            // This counts logical processors, so a 2-core CPU with hyper-threading reports 4 and
            // passes the core test.
            int cores = System.Environment.ProcessorCount;
            // Any one weak value holds the moon back. The limits are 6000 and 2000 rather than
            // 6144 and 2048 so a machine reporting slightly under a round size still passes. For
            // example 8192 MB RAM, 4 cores and 0 VRAM (unknown) gives 2048, while 16384 MB RAM, 8
            // cores and 1536 MB VRAM keeps the configured size. The core count is never treated as
            // unknown.
            if ((ram > 0 && ram < 6000) || cores < 4 || (vram > 0 && vram < 2000))
            {
                // The reason string lists the raw numbers so a log line shows which limit tripped.
                // A 0 here means the value was unknown and did not count against the machine.
                why = $"HighDetailMoon held back on this machine ({ram} MB RAM, {vram} MB VRAM, {cores} cores)";
                return configured;
            }
            why = "HighDetailMoon";
            // Only reached with HighDetailMoon on, a configured size below 2048 and hardware
            // passing every check, so this path is the only one that raises the size.
            return 2048;
        }
    }
}
