/*
 * Holds the mod's user settings as static BepInEx config entries and binds them to one ConfigFile
 * in a single Init call. Every field stays null until Init runs, so Init has to come before any
 * code reads a Value. Each Bind call registers a section, a key, a default and a description, and
 * it picks up the value already saved in the file under that section and key when there is one.
 * Numeric entries get ranges or value lists through ConfigDescription. EffectiveMoonResolution
 * combines two of these entries with Unity's hardware figures to choose a moon bake size.
 */
using BepInEx.Configuration;

namespace SimpleOrbit
{
    /// <summary>
    /// Being static, the entries are shared across the whole process and reached as ModConfig.X
    /// anywhere in the assembly. Init assigns each declared field exactly once, so reading .Value
    /// on any of them before Init has run throws a NullReferenceException.
    /// </summary>
    internal static class ModConfig
    {
        // General
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// A plain bool with default true and no range. Its interplay with OrbitMode exists only in
        /// its description text; nothing in this class links the two entries.
        /// </summary>
        internal static ConfigEntry<bool> YieldToOriginals;
        /// <summary>
        /// The field has the same name as the enum type it holds. Inside this class the bare name
        /// OrbitMode therefore means this field, which is why Init spells the default as
        /// SimpleOrbit.OrbitMode.Auto.
        /// </summary>
        internal static ConfigEntry<OrbitMode> OrbitMode;
        internal static ConfigEntry<bool> DebugLogging;
        /// <summary>
        /// Default true. Its description makes the synced behaviour depend on the host also running
        /// the mod; nothing in this class checks for that.
        /// </summary>
        internal static ConfigEntry<bool> SyncWithModdedPlayers;

        // Door
        internal static ConfigEntry<bool> DoorInOrbit;
        internal static ConfigEntry<bool> UseShipDoorButtons;
        /// <summary>
        /// Stored as free text rather than as a key enum. No acceptable-value list is attached, so
        /// any string is saved and returned exactly as typed. The key in the file is DoorToggleKey,
        /// not ToggleKey.
        /// </summary>
        internal static ConfigEntry<string> ToggleKey;
        internal static ConfigEntry<bool> HideFromOthers;
        /// <summary>
        /// An enum entry with default MaskSpot.ButtonPanel. Its description ties it to
        /// HideFromOthers, which is a separate bool, so the described effect needs both entries
        /// read together.
        /// </summary>
        internal static ConfigEntry<MaskSpot> OthersSeeYouAt;
        internal static ConfigEntry<bool> ReturnDropsToShip;
        internal static ConfigEntry<bool> ZeroGravity;
        /// <summary>
        /// ZeroGDistance, ZeroGDrag and ZeroGMaxSpeed carry ranges set in Init: 10–1000 m, 0.2–5
        /// per second and 5–100 m/s. A value edited out of range in the file is clamped to the
        /// nearest bound, so a ZeroGDistance of 5 reads back as 10.
        /// </summary>
        internal static ConfigEntry<float> ZeroGDistance;
        internal static ConfigEntry<float> ZeroGDrag;
        internal static ConfigEntry<float> ZeroGMaxSpeed;
        /// <summary>
        /// A bool with default true. The host-side refusal of other players' lever presses lives
        /// only in its description; this class only stores the switch.
        /// </summary>
        internal static ConfigEntry<bool> MagnetLockInOrbit;
        internal static ConfigEntry<bool> JetpackFlight;
        /// <summary>
        /// Acceleration in m/s per second, range 2–60, default 15. Under its description, full
        /// thrust from rest reaches the default ZeroGMaxSpeed of 30 m/s in 30 / 15 = 2 seconds.
        /// </summary>
        internal static ConfigEntry<float> JetpackFlightAccel;
        internal static ConfigEntry<bool> GravityWarning;
        internal static ConfigEntry<bool> ShipMarker;
        /// <summary>
        /// The range starts at 0, so 0 is a legal value. Going by its description, 0 leaves the
        /// marker hidden only while inside the ship.
        /// </summary>
        internal static ConfigEntry<float> ShipMarkerMinDistance;
        internal static ConfigEntry<bool> EjectLaunchInOrbit;
        /// <summary>
        /// A multiplier with range 1–10. Because the lowest allowed value is 1, the orbit push by
        /// its description is never weaker than vanilla's; the default 4 makes it four times as
        /// strong.
        /// </summary>
        internal static ConfigEntry<float> EjectLaunchMultiplier;
        internal static ConfigEntry<bool> AllowWhileRouting;
        internal static ConfigEntry<bool> CloseOnTeleport;
        /// <summary>
        /// An enum entry with default FallMode.Rescue; here the field name and the saved key are
        /// spelled the same.
        /// </summary>
        internal static ConfigEntry<FallMode> FallBehaviour;
        /// <summary>
        /// Metres below the ship floor, range 2–200, default 8. This is independent of MaxDistance,
        /// which measures distance from the ship in any direction.
        /// </summary>
        internal static ConfigEntry<float> FallLimit;
        /// <summary>
        /// Saved under the key SafetyDistance, so a search of the config file for MaxDistance finds
        /// nothing. Range 20–2000 m, default 500.
        /// </summary>
        internal static ConfigEntry<float> MaxDistance;
        internal static ConfigEntry<bool> LadderInOrbit;

        // Exterior
        internal static ConfigEntry<bool> ShowShipExterior;
        /// <summary>
        /// A comma-separated list held as one string and not split in this class. Names such as
        /// ShipSupportBeams.001 contain dots, so only the comma separates entries.
        /// </summary>
        internal static ConfigEntry<string> ExteriorParts;

        // Sky
        internal static ConfigEntry<bool> StarSky;
        /// <summary>
        /// SkyRotationSpeed (−10 to 10) and SkyRotationMultiplier (0 to 2) are separate entries. As
        /// the multiplier's description puts it, the speed is scaled by the multiplier: the
        /// defaults give 0.6 × 0.7 = 0.42 degrees per second, and a multiplier of 0 stills the
        /// stars whatever the speed.
        /// </summary>
        internal static ConfigEntry<float> SkyRotationSpeed;
        internal static ConfigEntry<float> SkyRotationMultiplier;
        internal static ConfigEntry<bool> RotateSceneSky;
        /// <summary>
        /// 0 is the value that means automatic sizing, and the range starts at 0 so that value
        /// stays reachable. Any value above 0 is a fixed multiplier, up to 50.
        /// </summary>
        internal static ConfigEntry<float> StarSphereScale;

        // Planet
        internal static ConfigEntry<bool> PlanetOrbit;
        /// <summary>
        /// Saved as OrbitPeriodSeconds, with range 30–7200. The default 600 is one orbit every ten
        /// minutes, which works out to 360 / 600 = 0.6 degrees per second.
        /// </summary>
        internal static ConfigEntry<float> OrbitPeriod;
        /// <summary>
        /// Saved as OrbitTiltDegrees, range 0–85. 90 is out of reach, so the orbit can never be set
        /// on its edge.
        /// </summary>
        internal static ConfigEntry<float> OrbitTilt;
        /// <summary>
        /// Saved as PlanetSpinDegreesPerSecond. The range −30 to 30 allows negative values, so the
        /// sign selects the direction of turning.
        /// </summary>
        internal static ConfigEntry<float> PlanetSpin;
        /// <summary>
        /// 0 is allowed (range 0–60), which by its description means motion starts at full speed
        /// with no ease-in.
        /// </summary>
        internal static ConfigEntry<float> EaseInSeconds;

        // Look (0.2.0)
        internal static ConfigEntry<SpaceStyle> Style;
        internal static ConfigEntry<bool> NoFogInOrbit;
        internal static ConfigEntry<SkyPaletteChoice> SkyPalette;
        internal static ConfigEntry<float> SkyBrightness;
        internal static ConfigEntry<float> StarDensity;
        internal static ConfigEntry<float> NebulaStrength;
        internal static ConfigEntry<float> NebulaAmount;
        /// <summary>
        /// SkyResolution and MoonResolution use AcceptableValueList instead of a continuous range,
        /// which limits them to 256, 512, 1024 or 2048.
        /// </summary>
        internal static ConfigEntry<int> SkyResolution;
        /// <summary>
        /// The range starts at 2, matching the description's rule that the current and next moon
        /// stay cached. At the description's figure of about 60 MB per moon at 1024, the default 2
        /// is about 120 MB and the maximum of 12 about 720 MB.
        /// </summary>
        internal static ConfigEntry<int> CachedMoons;
        internal static ConfigEntry<bool> HugeMoon;
        /// <summary>
        /// Saved as MoonSizeDegrees, range 10–80. It is an angular radius, and the default 48 is
        /// the base that MoonPlacementSizeRange varies around.
        /// </summary>
        internal static ConfigEntry<float> MoonSize;
        /// <summary>
        /// Saved as MoonHorizonDegrees, range −30 to 15. By its description the top edge ends at
        /// this value + 9, so the default −3 lands at about +6 degrees.
        /// </summary>
        internal static ConfigEntry<float> MoonTopEdge;
        internal static ConfigEntry<float> MoonDrift;
        internal static ConfigEntry<float> MoonBrightness;
        /// <summary>
        /// Saved as MoonColorSource. This is an enum entry whose choices are fixed by the
        /// MoonColorSource type.
        /// </summary>
        internal static ConfigEntry<MoonColorSource> MoonColors;
        internal static ConfigEntry<float> MoonAtmosphere;
        /// <summary>
        /// This is only the user's pick. The size actually chosen comes from
        /// EffectiveMoonResolution, which can raise it to 2048.
        /// </summary>
        internal static ConfigEntry<int> MoonResolution;
        /// <summary>
        /// Within this class it is read only by EffectiveMoonResolution. When it is true and
        /// MoonResolution is below 2048, it can lift the result to 2048.
        /// </summary>
        internal static ConfigEntry<bool> HighDetailMoon;
        internal static ConfigEntry<bool> DiskCache;
        /// <summary>
        /// DiskCache and DiskCacheMB are saved as BakeCacheOnDisk and BakeCacheMaxMB. The cap is an
        /// int in megabytes, range 64–8192, default 512.
        /// </summary>
        internal static ConfigEntry<int> DiskCacheMB;
        internal static ConfigEntry<bool> PrebakeMoons;
        internal static ConfigEntry<bool> MoonLightOnShip;
        internal static ConfigEntry<float> MoonLightStrength;
        internal static ConfigEntry<bool> ForceStaticAmbient;
        internal static ConfigEntry<bool> HullTopLight;
        internal static ConfigEntry<float> HullTopLightStrength;

        // Moon placement variance
        internal static ConfigEntry<bool> MoonPlacementVariance;
        /// <summary>
        /// Degrees to either side, range 0–75, default 60. Setting it to 0 removes the sideways
        /// variance while the height, size and drift ranges below still apply.
        /// </summary>
        internal static ConfigEntry<float> MoonPlacementAzimuthRange;
        /// <summary>
        /// Degrees up or down from MoonHorizonDegrees, range 0–20, default 7. With the defaults the
        /// description's span is centred on −3, between −10 and +4.
        /// </summary>
        internal static ConfigEntry<float> MoonPlacementHeightRange;
        /// <summary>
        /// A fraction, not degrees. With the default 0.2 and MoonSizeDegrees 48, the description's
        /// span is 48 × 0.8 = 38.4 to 48 × 1.2 = 57.6 degrees. The 0.5 cap keeps the smallest moon
        /// at half size.
        /// </summary>
        internal static ConfigEntry<float> MoonPlacementSizeRange;
        /// <summary>
        /// A fraction capped at 0.9, so the lowest factor, 1 − 0.9 = 0.1, stays above zero. With
        /// the default 0.5 and drift 0.08, the description's span is 0.04 to 0.12 degrees per
        /// second.
        /// </summary>
        internal static ConfigEntry<float> MoonPlacementDriftRange;

        // Orbital motion
        internal static ConfigEntry<bool> OrbitalMotion;
        /// <summary>
        /// Per its description this one multiplier applies to both the swing and the spin. At 2,
        /// the five-minute swing takes 2.5 minutes.
        /// </summary>
        internal static ConfigEntry<float> OrbitalSpeed;
        /// <summary>
        /// Saved as OrbitalSwingDegrees, range 0–25. Its description adds a rise and sink of a
        /// quarter of this, so the default 12 gives 3 degrees.
        /// </summary>
        internal static ConfigEntry<float> OrbitalSwing;
        /// <summary>
        /// OrbitalSpin and OrbitalSpinPeriodMinutes describe the same spin in two ways. 0.15
        /// degrees per second is 360 / 0.15 = 2400 s, or 40 minutes per turn. Per the period's
        /// description, the period is used unless it is 0.
        /// </summary>
        internal static ConfigEntry<float> OrbitalSpin;
        /// <summary>
        /// Minutes per turn, range 0–60. 0 hands control to OrbitalSpin, and 60 minutes gives 360 /
        /// 3600 = 0.1 degrees per second.
        /// </summary>
        internal static ConfigEntry<float> OrbitalSpinPeriodMinutes;

        // Orbit placement
        internal static ConfigEntry<Core.MoonSlotChoice> ForceMoonSlot;

        // Space looks, shooting stars
        internal static ConfigEntry<bool> SpaceLooks;
        /// <summary>
        /// ShootingStars is a bool with default true. Its rate is set by the gap entry below.
        /// </summary>
        internal static ConfigEntry<bool> ShootingStars;
        /// <summary>
        /// An average gap in minutes, range 2–30, default 6. The description's 1.5-minute floor on
        /// the jittered gap lies below this range's minimum of 2.
        /// </summary>
        internal static ConfigEntry<float> ShootingStarGapMinutes;
        // Space intercom voice
        internal static ConfigEntry<bool> SpaceIntercom;
        /// <summary>
        /// Default 500, the same number as SafetyDistance. The two are independent entries, though,
        /// so changing one does not move the other.
        /// </summary>
        internal static ConfigEntry<float> SpaceIntercomRange;
        /// <summary>
        /// A bool with default true. By its description it matters most when HideFromOthers is off;
        /// the two entries are not linked here.
        /// </summary>
        internal static ConfigEntry<bool> SpaceIntercomBothWays;
        /// <summary>
        /// RingedPlanets, AsteroidBelts and PlanetStaysInView are declared beside the intercom
        /// fields but bound in section '6. Space'. Where they are declared has no effect on where
        /// their keys land in the file; only the section string passed to Bind decides that.
        /// </summary>
        internal static ConfigEntry<bool> RingedPlanets;
        internal static ConfigEntry<bool> AsteroidBelts;
        internal static ConfigEntry<bool> PlanetStaysInView;

        // Moving sun / phases
        internal static ConfigEntry<bool> MovingSun;
        /// <summary>
        /// Minutes per full phase cycle, range 4–120. The default 20 is 1200 seconds per cycle.
        /// </summary>
        internal static ConfigEntry<float> SunCycleMinutes;
        /// <summary>
        /// Saved as SunSizeDegrees, range 0.5–6. The default 1.6 is about three times the 0.53
        /// degrees that its description gives for the real Sun.
        /// </summary>
        internal static ConfigEntry<float> SunSize;
        internal static ConfigEntry<float> SunBrightness;
        /// <summary>
        /// Brightness of the unlit side relative to the lit side, range 0–1. By its description, 1
        /// removes the phases entirely whatever SunMaxPhase is set to.
        /// </summary>
        internal static ConfigEntry<float> MoonNightSide;
        /// <summary>
        /// Saved as SunMaxPhaseDegrees, range 0–180. By its description, 0 keeps the moon full and
        /// 90 leaves it half lit.
        /// </summary>
        internal static ConfigEntry<float> SunMaxPhase;
        internal static ConfigEntry<bool> EclipsedSun;

        // Travel FX
        internal static ConfigEntry<bool> RoutingRumble;
        /// <summary>
        /// The range runs up to 1.5, so the rumble volume can be set above 1.
        /// </summary>
        internal static ConfigEntry<float> RumbleVolume;
        internal static ConfigEntry<bool> RumbleShipMotorLayer;
        internal static ConfigEntry<bool> RumbleCameraShake;
        internal static ConfigEntry<bool> TransitionFade;
        /// <summary>
        /// A single fade length used for each fade, 0.2–10 seconds, default 2.5.
        /// </summary>
        internal static ConfigEntry<float> FadeSeconds;

        /// <summary>
        /// Registers each entry on cfg and stores the returned handle in its field. For each Bind
        /// call, BepInEx uses the value already in the config file under that section and key if it
        /// exists, otherwise the default given here. Changing a section string or key name here
        /// leaves users' old values orphaned in the file and starts them from the default again.
        /// Call it once before reading any field.
        /// </summary>
        internal static void Init(ConfigFile cfg)
        {
            // ---------------- General ----------------
            Enabled = cfg.Bind("1. General", "Enabled", true, "Master switch.");
            // This Bind only stores the bool with default true. The link to OrbitMode's Full and
            // PhysicsOnly cases exists only in the description.
            YieldToOriginals = cfg.Bind("1. General", "YieldToOriginals", true,
                "In Full mode, if Celestial Tint or ShipWindows are still installed, switch off SimpleOrbit's overlapping visuals "
                + "(sky, moon, sun, fog-off, lights) instead of fighting them. The orbit door and space-flight physics stay on. "
                + "Ignored for visuals in PhysicsOnly (those are always off). Does not turn off the door.");
            // SimpleOrbit.OrbitMode.Auto has to be written in full, because the bare name
            // OrbitMode here means the field being assigned, not the enum.
            OrbitMode = cfg.Bind("1. General", "OrbitMode", SimpleOrbit.OrbitMode.Auto,
                "Auto (default): PhysicsOnly when Celestial Tint or ShipWindows is installed "
                + "(Wesley With Bat), Full otherwise (Simple Suite). Full: the complete 0.2.25 "
                + "look (sky, huge moon, sun) plus physics. PhysicsOnly: space-flight physics "
                + "only; leave the pack's sky, planet, and sun untouched.");
            DebugLogging = cfg.Bind("1. General", "DebugLogging", false, "Extra log lines.");
            // The description is built with + from several pieces that are joined with no spaces
            // added. That is why each piece ends with its own trailing space; without it, words
            // would run together in the file.
            SyncWithModdedPlayers = cfg.Bind("1. General", "SyncWithModdedPlayers", true,
                "Players who also have SimpleOrbit see the real thing: the shared orbit door opens/" +
                "closes for them and they see your real position and movement while vanilla players " +
                "still see you standing inside (needs the HOST to have SimpleOrbit; with a vanilla " +
                "host everything stays local, as before). The moon placement and turning always match " +
                "between SimpleOrbit players; with a SimpleOrbit host its space-look settings are used " +
                "by everyone. Uses the game connection's own named messages, which vanilla players " +
                "never receive.");

            // ---------------- Door ----------------
            DoorInOrbit = cfg.Bind("2. Door", "DoorInOrbit", true,
                "Let the ship door open in orbit. Only on YOUR screen: nobody else's door moves and no door message is sent.");
            UseShipDoorButtons = cfg.Bind("2. Door", "UseShipDoorButtons", true,
                "In orbit, the ship's own open/close buttons work the local door (the vanilla button press is swallowed, so it never reaches the network).");
            // Saved as DoorToggleKey with default "O". The "None" that the description mentions is
            // just another string here; this class does not treat it as a special value.
            ToggleKey = cfg.Bind("2. Door", "DoorToggleKey", "O",
                "Key that toggles the orbit door, in orbit only (Unity Input System key name, e.g. O, F7, Backslash). "
                + "None = ship buttons only. Ignored while typing in chat, in the terminal or in a menu.");
            HideFromOthers = cfg.Bind("2. Door", "HideFromOthers", true,
                "From the moment you open the orbit door until it is shut again and you are back inside, "
                + "everyone else is told you are standing still inside the ship (where: OthersSeeYouAt). "
                + "Position, look direction, walk/jump/climb animations are all held, using the normal vanilla "
                + "messages only. Leave on.");
            // Enum values are written to the file by name, so a saved ButtonPanel or
            // WhereYouOpened only matches for as long as the MaskSpot member keeps that name.
            OthersSeeYouAt = cfg.Bind("2. Door", "OthersSeeYouAt", MaskSpot.ButtonPanel,
                "With HideFromOthers: where the others see you while the orbit door is open. ButtonPanel = "
                + "standing on the floor in front of the door button panel, facing it. WhereYouOpened = the "
                + "spot you were standing on when you opened the door (if that is too close to the doorway: the "
                + "last spot you stood well inside).");
            ReturnDropsToShip = cfg.Bind("2. Door", "ReturnDropsToShip", true,
                "0.2.17: dropping items outside in orbit is allowed. An item dropped into space (nothing of the ship below it) "
                + "is sent back into the ship instead, using the game's own drop message (flagged in the ship, so it is saved; "
                + "works with vanilla hosts and players). Off = items you drop out there behave like vanilla drops.");
            ZeroGravity = cfg.Bind("2. Door", "ZeroGravity", true,
                "0.2.17: past ZeroGDistance from the ship there is no gravity: you float, keep your momentum and slow down like in "
                + "water until you hover still. The jetpack still steers. Your screen only.");
            // This uses the ConfigDescription overload, whose second argument attaches an
            // AcceptableValueRange that BepInEx uses to clamp the value. Entries bound with a
            // plain string description, like the bools above, get no such check.
            ZeroGDistance = cfg.Bind("2. Door", "ZeroGDistance", 60f,
                new ConfigDescription("Metres from the ship where weightlessness starts (closer = normal gravity, falling off is caught by FallLimit).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(10f, 1000f)));
            ZeroGDrag = cfg.Bind("2. Door", "ZeroGDrag", 1.2f,
                new ConfigDescription("How fast you slow down when weightless and not thrusting (per second, water-like). 1.2 = from "
                    + "30 m/s to a full stop (exactly 0) in about 4 s. Higher = stops sooner.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.2f, 5f)));
            ZeroGMaxSpeed = cfg.Bind("2. Door", "ZeroGMaxSpeed", 30f,
                new ConfigDescription("Top speed (m/s) while weightless.", new BepInEx.Configuration.AcceptableValueRange<float>(5f, 100f)));
            // The default is true. Its description calls false a return to the older steering,
            // which the bool does not itself set.
            JetpackFlight = cfg.Bind("2. Door", "JetpackFlight", true,
                "0.2.18: while weightless the jetpack flies you like a thruster: holding it accelerates you in the "
                + "direction it points (up to ZeroGMaxSpeed); let go and you slow down like in water. Off = 0.2.17 steering.");
            JetpackFlightAccel = cfg.Bind("2. Door", "JetpackFlightAccel", 15f,
                new ConfigDescription("0.2.18: acceleration (m/s per second) of the jetpack at full power while weightless.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(2f, 60f)));
            GravityWarning = cfg.Bind("2. Door", "GravityWarning", true,
                "0.2.18: while weightless and flying back toward the ship, show a 'GRAVITY DETECTED' warning when stopping now would "
                + "let you drift back into the gravity zone and get pulled down onto the ship.");
            ShipMarker = cfg.Bind("2. Door", "ShipMarker", true,
                "0.2.21: while weightless or outside the ship in orbit, a small amber marker on your screen points to the ship "
                + "with its distance (\"SHIP 142 m\"); at the screen edge with an arrow when the ship is off screen or behind you. "
                + "Your screen only, nothing sent.");
            // The range starts at 0, so 0 is a legal value rather than a way to switch the marker
            // off.
            ShipMarkerMinDistance = cfg.Bind("2. Door", "ShipMarkerMinDistance", 15f,
                new ConfigDescription("0.2.21: the ship marker hides when you are closer to the ship than this (metres) or inside it.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 500f)));
            EjectLaunchInOrbit = cfg.Bind("2. Door", "EjectLaunchInOrbit", true,
                "0.2.18: in orbit, the Company Cruiser's eject button launches the driver far harder than normal (into zero-g). Your own launch only.");
            // The range is 1–10, so a hand-edited 0.5 in the file is clamped to 1.
            EjectLaunchMultiplier = cfg.Bind("2. Door", "EjectLaunchMultiplier", 4f,
                new ConfigDescription("0.2.18: how many times vanilla's eject push you get in orbit.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(1f, 10f)));
            // A bool only. What it refuses or allows is stated in its description, not carried out
            // here.
            MagnetLockInOrbit = cfg.Bind("2. Door", "MagnetLockInOrbit", true,
                "0.2.17: in orbit nobody can switch the ship magnet on or off with its lever (so a parked cruiser can't be lost). "
                + "When you host, presses from other players (vanilla too) are refused and everyone is put back to the real magnet "
                + "state. Code that docks a cruiser (e.g. SimpleBlackBox /bb cruiser) is not affected.");
            AllowWhileRouting = cfg.Bind("2. Door", "AllowWhileRouting", true,
                "Allow staying outside while the ship flies to another moon. Off = you are put back inside when routing starts.");
            CloseOnTeleport = cfg.Bind("2. Door", "CloseOnTeleport", true,
                "Close the local door when you get teleported (ship teleporter etc.).");
            // This uses a plain string description, so the FallMode enum type alone limits what
            // can be stored.
            FallBehaviour = cfg.Bind("2. Door", "FallBehaviour", FallMode.Rescue,
                "What happens if you fall off the ship or float too far: Rescue = put back inside, no damage. "
                + "Kill = normal vanilla death (you stay dead until the next round ends - not recommended).");
            FallLimit = cfg.Bind("2. Door", "FallLimit", 8f,
                new ConfigDescription("Metres below the ship floor that count as falling off.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(2f, 200f)));
            // The field is MaxDistance, but the key is SafetyDistance. Code reads it through the
            // field, and users see the key name.
            MaxDistance = cfg.Bind("2. Door", "SafetyDistance", 500f,
                new ConfigDescription("Metres from the ship you may fly (jetpack) before being put back inside.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(20f, 2000f)));
            LadderInOrbit = cfg.Bind("2. Door", "LadderInOrbit", true,
                "While the orbit door is open, the ship's outside ladder can be climbed (up to the roof). "
                + "Your screen only; others keep seeing you at the closed door.");

            // ---------------- Exterior ----------------
            ShowShipExterior = cfg.Bind("3. Exterior", "ShowShipExterior", true,
                "While the door is open in orbit, show the ship's outside parts (catwalk, thrusters, machinery, lights post) "
                + "if the game has them hidden. Local copies, no scripts, no network objects.");
            // The default is built from two concatenated pieces. The first piece ends with a comma
            // so that ThrusterFrontRight and SideMachineryLeft stay separate after joining.
            ExteriorParts = cfg.Bind("3. Exterior", "ExteriorParts",
                "OutsideShipRoom,ShipLightsPost,ThrusterBackLeft,ThrusterBackRight,ThrusterFrontLeft,ThrusterFrontRight,"
                + "SideMachineryLeft,SideMachineryRight,ShipSupportBeams,ShipSupportBeams.001,MeterBoxDevice.001",
                "Names of the ship objects to show in orbit, comma separated.");

            // ---------------- Sky ----------------
            StarSky = cfg.Bind("4. Sky", "StarSky", true,
                "Show the game's own star sphere around you in orbit (the one used in the fired cutscene).");
            // The range −10 to 10 allows negative values, so the sign picks the direction and 0
            // holds the stars still.
            SkyRotationSpeed = cfg.Bind("4. Sky", "SkyRotationSpeed", 0.6f,
                new ConfigDescription("Degrees per second the stars turn. Negative turns the other way, 0 = still.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(-10f, 10f)));
            SkyRotationMultiplier = cfg.Bind("4. Sky", "SkyRotationMultiplier", 0.7f,
                new ConfigDescription("0.2.19: scales SkyRotationSpeed. 0.7 = stars turn 30% slower than 0.2.18; 1 = as before.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f)));
            RotateSceneSky = cfg.Bind("4. Sky", "RotateSceneSky", true,
                "Also turn the ship scene's own HDRI / physically based sky in orbit (restored before landing).");
            // 0 is the value meaning automatic, and the range starts at 0 so the default stays
            // valid.
            StarSphereScale = cfg.Bind("4. Sky", "StarSphereScale", 0f,
                new ConfigDescription("0 = automatic (sphere is made big enough to sit behind the planet and sun). Otherwise a fixed scale multiplier.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 50f)));

            // ---------------- Planet ----------------
            PlanetOrbit = cfg.Bind("5. Planet", "PlanetOrbit", true,
                "Make the moon/planet slowly orbit the ship (passes overhead).");
            // The range starts at 30 seconds, so the fastest allowed orbit is 12 degrees per
            // second.
            OrbitPeriod = cfg.Bind("5. Planet", "OrbitPeriodSeconds", 600f,
                new ConfigDescription("Seconds for one full orbit.", new BepInEx.Configuration.AcceptableValueRange<float>(30f, 7200f)));
            OrbitTilt = cfg.Bind("5. Planet", "OrbitTiltDegrees", 25f,
                new ConfigDescription("Tilt of the orbit. 0 = goes straight over the top of the ship.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 85f)));
            // Negative values are allowed (−30 to 30), so the sign of the value sets the spin
            // direction.
            PlanetSpin = cfg.Bind("5. Planet", "PlanetSpinDegreesPerSecond", 1f,
                new ConfigDescription("How fast the planet turns on its own axis.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(-30f, 30f)));
            // A range of 0–60 seconds, default 6. 0 stays reachable for motion at full speed at
            // once.
            EaseInSeconds = cfg.Bind("5. Planet", "EaseInSeconds", 6f,
                new ConfigDescription("Orbit and sky motion speed up gently over this many seconds after arriving in orbit, so nothing jumps.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 60f)));

            // ---------------- Space look (0.2.0) ----------------
            Style = cfg.Bind("6. Space", "SpaceStyle", SpaceStyle.Procedural,
                "Procedural = 0.2.0 look: a generated star + nebula sky that is different for every moon, and the huge bright moon below the ship (drawn as part of the sky, so it is always behind everything). "
                + "Classic = the 0.1.1 look (vanilla star sphere + vanilla planet orbiting overhead, sections 4 and 5).");
            NoFogInOrbit = cfg.Bind("6. Space", "NoFogInOrbit", true,
                "Switch off HDRP fog / volumetric fog / local fog volumes on YOUR screen while in orbit, so space is clean and crisp. Put back exactly as it was before landing.");
            // An enum entry whose default is SkyPaletteChoice.Auto. Any other member of that type
            // forces that palette everywhere, by its description.
            SkyPalette = cfg.Bind("6. Space", "SkyPalette", SkyPaletteChoice.Auto,
                "Auto = each moon gets its own nebula colours and layout (vanilla moons hand-picked, modded moons picked from the moon's name, always the same for the same moon). Or force one palette everywhere.");
            SkyBrightness = cfg.Bind("6. Space", "SkyBrightness", 1f,
                new ConfigDescription("Brightness of stars and nebulae.", new BepInEx.Configuration.AcceptableValueRange<float>(0.05f, 8f)));
            StarDensity = cfg.Bind("6. Space", "StarDensity", 1f,
                new ConfigDescription("Multiplier on the number of stars.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 4f)));
            NebulaStrength = cfg.Bind("6. Space", "NebulaStrength", 1f,
                new ConfigDescription("Multiplier on nebula cloud brightness. 0 = stars only.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 3f)));
            NebulaAmount = cfg.Bind("6. Space", "NebulaAmount", 0.45f,
                new ConfigDescription("0.2.12: how much of the swirly nebula clouds to show, on every moon. 1 = the full 0.2.11 nebula; lower = fewer and thinner clouds, dimmer and less saturated (more black space between them); 0 = none (stars, galaxy band and belts stay). Your own screen only.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            // AcceptableValueList restricts this int to the four listed sizes. The description's
            // "about 4x less memory" for 512 comes from halving each face's width and height:
            // 1024² / 512² = 4.
            SkyResolution = cfg.Bind("6. Space", "SkyResolution", 1024,
                new ConfigDescription("Size of each face of the generated sky cubemap. 1024 = crisp, 512 = lighter on old laptops (about 4x less memory).",
                    new BepInEx.Configuration.AcceptableValueList<int>(256, 512, 1024, 2048)));
            // An int range of 2–12. Even the lowest setting keeps two moons.
            CachedMoons = cfg.Bind("6. Space", "CachedMoons", 2,
                new ConfigDescription("How many moons' generated textures are kept in memory (about 60 MB per moon at 1024). The current and the next moon are always kept.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(2, 12)));

            // ---------------- Moon (0.2.0) ----------------
            HugeMoon = cfg.Bind("7. Moon", "HugeMoon", true,
                "Procedural style only: the current moon is huge, bright and right below the ship, slowly drifting past. Off = the vanilla planet does the 0.1.1 overhead orbit instead (section 5). Needs PlanetOrbit=true.");
            MoonSize = cfg.Bind("7. Moon", "MoonSizeDegrees", 48f,
                new ConfigDescription("Angular radius of the moon in degrees (how much of the view it fills).", new BepInEx.Configuration.AcceptableValueRange<float>(10f, 80f)));
            // The range −30 to 15 is wider than the +1 to +10 result its description promises.
            // Keeping the result within that span is left to whatever reads this value.
            MoonTopEdge = cfg.Bind("7. Moon", "MoonHorizonDegrees", -3f,
                new ConfigDescription("Where the moon's top edge sits. 0.2.7: always kept in the door view - the top edge ends up between +1 and +10 degrees above eye level, this value + 9 (so -3 = about +6).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(-30f, 15f)));
            MoonDrift = cfg.Bind("7. Moon", "MoonDriftDegreesPerSecond", 0.08f,
                new ConfigDescription("How fast the moon turns under the ship (the surface below drifts left/right). Negative = other way.", new BepInEx.Configuration.AcceptableValueRange<float>(-2f, 2f)));
            MoonBrightness = cfg.Bind("7. Moon", "MoonBrightness", 1f,
                new ConfigDescription("How bright/luminous the moon is.", new BepInEx.Configuration.AcceptableValueRange<float>(0.05f, 8f)));
            MoonColors = cfg.Bind("7. Moon", "MoonColorSource", MoonColorSource.Auto,
                "Auto = hand-picked surface colours for vanilla moons, colours read from the moon's own planet model for modded moons. Table = hand-picked/name-based only. Planet = always read from the planet model (vanilla moons share a few planet models, so they look more alike).");
            MoonAtmosphere = cfg.Bind("7. Moon", "MoonAtmosphere", 0.5f,
                new ConfigDescription("Thin glowing rim of atmosphere along the moon's edge, tinted per moon. 0 = none. This is not fog: nothing between you and the moon is hazed.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 2f)));
            // The same four-value list as SkyResolution. EffectiveMoonResolution starts from this
            // value.
            MoonResolution = cfg.Bind("7. Moon", "MoonResolution", 1024,
                new ConfigDescription("Size of each face of the generated moon surface cubemap (detail up close). 512 = lighter.",
                    new BepInEx.Configuration.AcceptableValueList<int>(256, 512, 1024, 2048)));
            // The weak-machine thresholds in this description (6 GB RAM, 4 cores, 2 GB video
            // memory) are the figures EffectiveMoonResolution checks. There they are written as
            // 6000 MB, 4 and 2000 MB.
            HighDetailMoon = cfg.Bind("7. Moon", "HighDetailMoon", true,
                "0.2.9: bake the moon at 2048 per face (at least) and store it compressed (BC1) with mipmaps, so a moon that fills half the screen stays sharp; "
                + "uses less video memory than 0.2.8's 1024 uncompressed. Baked once per moon on worker threads (a few seconds while you fly), no per-frame cost. "
                + "Turns itself down to MoonResolution on weak machines (under 6 GB RAM, 4 CPU cores or 2 GB video memory). Off = MoonResolution as set.");
            DiskCache = cfg.Bind("7. Moon", "BakeCacheOnDisk", true,
                "0.2.10: keep every finished sky + moon bake on disk (BepInEx/cache/SimpleOrbit in this profile, about 15 MB per moon), so a moon you have seen before (or a pre-baked one) shows at once. "
                + "Old bakes are ignored automatically when settings or SimpleOrbit's generator change.");
            // An int in megabytes, range 64–8192. At the description's 15 MB per moon, the default
            // of 512 holds about 34 moons' bakes.
            DiskCacheMB = cfg.Bind("7. Moon", "BakeCacheMaxMB", 512,
                new ConfigDescription("0.2.10: size limit of the bake cache folder; the least recently used bakes are deleted beyond it.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(64, 8192)));
            PrebakeMoons = cfg.Bind("7. Moon", "PrebakeMoons", true,
                "0.2.10: while you idle in orbit, bake the other moons to the disk cache one by one on a single low-priority background thread, so routing anywhere later shows the full look at once.");
            MoonLightOnShip = cfg.Bind("7. Moon", "MoonLightOnShip", true,
                "While you are outside on the hull, softly light the ship from below in the moon's colour (moonlight bouncing up). Off while you are inside, so it never changes the lighting in the ship room.");
            MoonLightStrength = cfg.Bind("7. Moon", "MoonLightStrength", 0.35f,
                new ConfigDescription("Strength of that moonlight.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 3f)));
            ForceStaticAmbient = cfg.Bind("7. Moon", "ForceStaticAmbient", false,
                "If the ship room looks brighter than vanilla in orbit (the sky can feed HDRP's ambient light when the ship scene uses Dynamic ambient), turn this on: ambient then "
                + "comes from the scene's baked sky instead of the moon/space sky.");
            HullTopLight = cfg.Bind("7. Moon", "HullTopLight", true,
                "While you are outside, a soft shadowless light from above (starlight) so the roof, ladder and railings read clearly; the moonlight only comes from below. "
                + "Strongest when you are up on the ladder/roof, gentle on the catwalk. Off while you are inside.");
            HullTopLightStrength = cfg.Bind("7. Moon", "HullTopLightStrength", 0.3f,
                new ConfigDescription("Strength of that light from above (same scale as MoonLightStrength).", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 3f)));
            // A bool with default true. The five ranges bound after it give the limits for each
            // kind of variance.
            MoonPlacementVariance = cfg.Bind("7. Moon", "MoonPlacementVariance", true,
                "Every time you arrive in orbit (after take-off or a route) the moon sits somewhere a little different: around the ship, higher/lower, a bit bigger/smaller, drifting "
                + "another way, turned differently, and the stars turned too. Its colours stay the same. Off = always the fixed spot from the settings above.");
            // Degrees either side, range 0–75. By its description, each arrival picks one third of
            // this, so the default 60 splits into 40-degree slices.
            MoonPlacementAzimuthRange = cfg.Bind("7. Moon", "MoonPlacementAzimuthRange", 60f,
                new ConfigDescription("How far (degrees, either side) the moon may swing around the ship away from straight out of the door. Each arrival picks the left, middle or right third of that range (never the same third twice in a row). 0.2.7: capped at 34 so the moon always fills part of the door view (the orbital swing adds up to 12 more).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 75f)));
            MoonPlacementHeightRange = cfg.Bind("7. Moon", "MoonPlacementHeightRange", 7f,
                new ConfigDescription("How much (degrees, up or down) the moon's top edge may move from MoonHorizonDegrees. Mostly lower than higher, so it never hides behind the hull.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 20f)));
            MoonPlacementSizeRange = cfg.Bind("7. Moon", "MoonPlacementSizeRange", 0.2f,
                new ConfigDescription("How much the moon's size may vary from MoonSizeDegrees (0.2 = 20% smaller to 20% bigger).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 0.5f)));
            MoonPlacementDriftRange = cfg.Bind("7. Moon", "MoonPlacementDriftRange", 0.5f,
                new ConfigDescription("How much the drift speed may vary (0.5 = half to one and a half times MoonDriftDegreesPerSecond); the direction is picked at random too.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 0.9f)));
            // This opens section '9. Orbit'. Because it is bound before ForceMoonSlot, which
            // returns to '7. Moon', the order of Bind calls clearly does not decide which section
            // a key sits in.
            OrbitalMotion = cfg.Bind("9. Orbit", "OrbitalMotion", true,
                "The moon is no longer locked to the ship: it slowly swings across the view on a gentle arc (back and forth, so it never leaves the door view) and its surface turns on its own axis against the stars, "
                + "so it reads as the ship orbiting it. Same for every player with SimpleOrbit (driven by the shared network clock). Off = the 0.2.4 fixed moon.");
            // A multiplier with range 0.1–5. At 0.1, the description's five-minute swing stretches
            // to fifty minutes.
            OrbitalSpeed = cfg.Bind("9. Orbit", "OrbitalSpeed", 1f,
                new ConfigDescription("Speed multiplier for that motion. 1 = one full left-right-left swing every 5 minutes and the surface turns ~9 degrees a minute; 2 = twice as fast.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 5f)));
            OrbitalSwing = cfg.Bind("9. Orbit", "OrbitalSwingDegrees", 12f,
                new ConfigDescription("How far (degrees, either side of its arrival spot) the moon swings around the ship. It also rises/sinks a little (a quarter of this) along "
                + "the arc. 0 = no swing, only the surface turn.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 25f)));
            OrbitalSpin = cfg.Bind("9. Orbit", "OrbitalSpinDegreesPerSecond", 0.15f,
                new ConfigDescription("Legacy spin rate (degrees per second, before OrbitalSpeed). Used only when OrbitalSpinPeriodMinutes is 0. 0.15 is about one turn every 40 minutes.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            // 0 switches to OrbitalSpin. At the default of 10 minutes, one turn is 360 / 600 = 0.6
            // degrees per second; at the maximum of 60 it is 0.1.
            OrbitalSpinPeriodMinutes = cfg.Bind("9. Orbit", "OrbitalSpinPeriodMinutes", 10f,
                new ConfigDescription("Minutes for one full turn of the huge moon on its axis, before OrbitalSpeed. "
                    + "Default 10 (about 0.6°/s), in the 8–12 minute range. 0 = use the legacy OrbitalSpinDegreesPerSecond key instead.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 60f)));
            // Bound to '7. Moon' even though it follows the section 9 entries here. Its type comes
            // from the Core namespace, where Default selects the per-moon table.
            ForceMoonSlot = cfg.Bind("7. Moon", "ForceMoonSlot", Core.MoonSlotChoice.Default,
                "QA / escape hatch for orbit placement. Default = the per-moon table (only Galetry sits Above the ship; every other moon keeps the door-below frame). Door or Above forces that slot for every moon.");

            // Back in section '6. Space'. The long description is one string joined from two
            // pieces.
            SpaceLooks = cfg.Bind("6. Space", "SpaceLooks", true,
                "With SkyPalette = Auto: every moon gets one hand-tuned space look (nebula colours, a galaxy band, star density/brightness, a distant ringed planet or an asteroid belt), so different moons feel different. "
                + "0.2.24 adds ScarletShoal and PearlCurrent after the original ten. Vanilla moons keep the look they had. Other moons keep that look too, unless every synced player is on 0.2.24, in which case some of those other moons show one of the two new looks. Always clear, no fog. Off = the 0.2.5 palettes.");
            ShootingStars = cfg.Bind("6. Space", "ShootingStars", true,
                "Rare streaks in the orbit sky, on your screen only. At most one at a time, with a quiet gap of several minutes and nothing sent to other players. Off leaves the sky exactly as it was. The streak is removed when you leave orbit or the sky fades.");
            // The minimum average is 2 minutes, so the description's 1.5-minute floor sits below
            // any average this range allows.
            ShootingStarGapMinutes = cfg.Bind("6. Space", "ShootingStarGapMinutes", 6f,
                new ConfigDescription("Average quiet minutes between shooting stars. The gap jitters around this and never drops below 1.5 minutes, so they stay rare. 6 is a handful in half an hour.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(2f, 30f)));
            // This opens section '11. Voice', a section string that no earlier Bind in this method
            // uses.
            SpaceIntercom = cfg.Bind("11. Voice", "SpaceIntercom", true,
                "In orbit, flyers outside the ship hear crew who are actually inside as a walkie-style intercom (2D, 4000 Hz filter). Uses the ship room bounds, not the stale hangar flag. A clear doorway stays normal 3D. Real walkies are left alone. Your screen only.");
            // Range 50–2000 m, the same span and default as SafetyDistance. The two are still
            // separate keys, though, so editing one leaves the other unchanged.
            SpaceIntercomRange = cfg.Bind("11. Voice", "SpaceIntercomRange", 500f,
                new ConfigDescription("How far (metres) the ship intercom reaches. Default 500, the same as SafetyDistance.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(50f, 2000f)));
            SpaceIntercomBothWays = cfg.Bind("11. Voice", "SpaceIntercomBothWays", true,
                "When you are inside the ship in orbit, flyers outside also come through as intercom. Default on. Needed when HideFromOthers is off; with it on, this is mostly redundant.");
            RingedPlanets = cfg.Bind("6. Space", "RingedPlanets", true,
                "Show the distant ringed planet in the looks that have one (GoldenGiant, DeepLagoon).");
            AsteroidBelts = cfg.Bind("6. Space", "AsteroidBelts", true,
                "Show the asteroid belt in the looks that have one (EmberBelt, RoseNebula): a band of rocks and faint dust a little above the horizon all the way round.");
            PlanetStaysInView = cfg.Bind("6. Space", "PlanetStaysInView", true,
                "The ringed planet hangs in the door view (beside the moon, above the horizon) and the stars slowly wheel around it. "
                + "Off = it turns with the stars like everything else, so it is only in the door view part of the time.");
            // '10. Sun' is bound after '11. Voice' in the code. File grouping follows only the
            // section string.
            MovingSun = cfg.Bind("10. Sun", "MovingSun", true,
                "A sun that really lights the moon, so its phase changes over time: 0.2.11: lit from above, swinging out to either side up to SunMaxPhaseDegrees "
                + "(set that to 180 for the 0.2.7 cycle through crescent and dark; the unlit side stays faintly visible, see MoonNightSide). Driven by the shared "
                + "network clock, so everyone with SimpleOrbit sees the same. Off = the 0.2.5 evenly self-lit moon.");
            SunCycleMinutes = cfg.Bind("10. Sun", "SunCycleMinutes", 20f,
                new ConfigDescription("Minutes for one full cycle of the moon's phases (full -> half -> crescent -> dark -> crescent -> half -> full).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(4f, 120f)));
            SunSize = cfg.Bind("10. Sun", "SunSizeDegrees", 1.6f,
                new ConfigDescription("Apparent diameter of the sun disk in degrees (the real Sun from Earth is 0.53).", new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 6f)));
            SunBrightness = cfg.Bind("10. Sun", "SunBrightness", 1f,
                new ConfigDescription("Brightness of the sun disk and its glow (not of the moonlight).", new BepInEx.Configuration.AcceptableValueRange<float>(0.1f, 4f)));
            MoonNightSide = cfg.Bind("10. Sun", "MoonNightSide", 0.15f,
                new ConfigDescription("How bright the unlit side of the moon still is with MovingSun / EclipsedSun (0 = black, 1 = as bright as the lit side, i.e. no phases).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            // The range is 0–180 degrees. The default of 60 keeps the sun on the viewer's side, as
            // its description explains.
            SunMaxPhase = cfg.Bind("10. Sun", "SunMaxPhaseDegrees", 60f,
                new ConfigDescription("0.2.11: how far the moving sun swings away from behind the ship (0 = always full, 90 = half lit, 180 = the 0.2.7-0.2.10 cycle through crescent and dark). The moon is so close that a crescent turns the whole side facing you dark with a bright ring round the edge (the dark 'bullseye'), so by default the sun stays on your side: lit from above, swinging to either side up to this angle.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 180f)));
            // The description says it needs HugeMoon. This class does not link the two entries, so
            // each bool can be true or false independently.
            EclipsedSun = cfg.Bind("10. Sun", "EclipsedSun", true,
                "When the moon you are orbiting has Eclipsed weather, the sun sits right behind the moon's edge (the part of the edge nearest the door view, above eye level) as a dark disc with a glowing corona ring; the moon is lit from behind, so it shows as a dark silhouette with a glowing rim. Needs HugeMoon.");

            // ---------------- Travel FX ----------------
            RoutingRumble = cfg.Bind("8. Travel", "RoutingRumble", true,
                "When the ship flies to another moon, play a deep engine rumble that builds, holds and fades (your screen/speakers only).");
            // Volume range 0–1.5, default 0.8. The upper bound lets the rumble go above a value of
            // 1.
            RumbleVolume = cfg.Bind("8. Travel", "RumbleVolume", 0.8f,
                new ConfigDescription("Rumble loudness.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1.5f)));
            RumbleShipMotorLayer = cfg.Bind("8. Travel", "RumbleShipMotorLayer", true,
                "Layer the ship's own motor sound (pitched down) into the rumble.");
            // A bool only. Whether the shake runs depends on code that reads this switch.
            RumbleCameraShake = cfg.Bind("8. Travel", "RumbleCameraShake", true,
                "Gentle camera shakes while travelling (the game's own small shake). Vanilla v81 has no screen-shake setting, so this is the switch.");
            TransitionFade = cfg.Bind("8. Travel", "TransitionFade", true,
                "When routing, the old moon sinks away and the sky dims, then the new moon's sky fades in and the new moon rises on arrival. Off = instant switch.");
            // Fade length, 0.2–10 seconds, default 2.5.
            FadeSeconds = cfg.Bind("8. Travel", "FadeSeconds", 2.5f,
                new ConfigDescription("Length of each fade.", new BepInEx.Configuration.AcceptableValueRange<float>(0.2f, 10f)));
        }

        // With HighDetailMoon, floors at 2048 unless the machine is weak.
        internal static int EffectiveMoonResolution(out string why)
        {
            // Start from the user's chosen size. The list bound in Init limits it to 256, 512,
            // 1024 or 2048.
            int pref = MoonResolution.Value;
            // why is an out parameter, so C# requires it to be set on every return path. It is set
            // first so that the early return carries the plain reason.
            why = "MoonResolution";
            // There is nothing to raise when HighDetailMoon is off or the pick is already 2048 or
            // more. For example, MoonResolution 2048 returns 2048 with why "MoonResolution" even
            // when HighDetailMoon is on.
            if (!HighDetailMoon.Value || pref >= 2048)
                return pref;
            // Unity reports RAM and video memory in megabytes. A size of 0 or below fails the > 0
            // checks below, so it never holds the bake back.
            int ramMb = UnityEngine.SystemInfo.systemMemorySize;
            int vramMb = UnityEngine.SystemInfo.graphicsMemorySize;
            // The logical processor count as reported by .NET.
            int cores = System.Environment.ProcessorCount;
            // Any single weak figure is enough. For example, 16000 MB RAM and 8000 MB VRAM with
            // only 2 cores keeps MoonResolution; so does 5900 MB RAM. Exactly 6000 MB passes,
            // because the test is < 6000.
            if ((ramMb > 0 && ramMb < 6000) || cores < 4 || (vramMb > 0 && vramMb < 2000))
            {
                // The reason names all three figures, so a log line shows which one tripped. The
                // user's size is returned unchanged, never lowered below it.
                why = string.Format("HighDetailMoon held back on this machine ({0} MB RAM, {1} MB VRAM, {2} cores)",
                    ramMb, vramMb, cores);
                return pref;
            }
            // All checks passed. For example, MoonResolution 1024 with HighDetailMoon on, 16000 MB
            // RAM, 8 cores and 4000 MB VRAM yields 2048.
            why = "HighDetailMoon";
            return 2048;
        }
    }
}
