/*
 * Holds the static colour tables for sky and moon bakes and the lookups that choose from them. Sky
 * presets and designed Looks are both SkyPalette arrays, searched by name through SkyByName.
 * AutoLook turns a moon key and seed into one look, trying the VanillaLook map before a seed-based
 * pick whose result depends on the order of Looks. Moon palettes come from the hand-tuned Vanilla
 * table, with Aliases mapping extra spellings onto its keys, or from Hint, which builds one per
 * biome word. CleanName reduces a displayed planet name to the lowercase form the dictionaries are
 * keyed by, and StableHash gives a string hash that stays the same across runs.
 */
using System;
using System.Collections.Generic;

namespace SimpleOrbit.Space
{
    // Colour palettes: the sky looks, the designed looks, the per-moon vanilla palettes,
    // the hint palettes, and the per-moon deterministic hash.
    internal static class Palettes
    {
        // Colour shorthands for the sky and look tables.
        private static Rgb C(float r, float g, float b) { return new Rgb(r, g, b); }
        /// <summary>
        /// Builds the same Rgb as C. The Looks table spells its colours with L; Sky, Hint, Tithe
        /// and Vesper use C; Vanilla calls the constructor directly.
        /// </summary>
        private static Rgb L(float r, float g, float b) { return new Rgb(r, g, b); }

        // Lookup by look name over the sky set first, then the designed looks.
        internal static SkyPalette SkyByName(string name)
        {
            // Matching is ordinal and case-insensitive. Sky is searched first, so a name present
            // in both arrays would resolve to the Sky preset. Every name in VanillaLook and every
            // sky name in Vanilla appears in one of the two arrays.
            foreach (SkyPalette look in Sky)
                if (string.Equals(look.Name, name, StringComparison.OrdinalIgnoreCase)) return look;
            // This second pass is where names such as GoldenGiant, used as a sky in the Vanilla
            // table, are found.
            foreach (SkyPalette look in Looks)
                if (string.Equals(look.Name, name, StringComparison.OrdinalIgnoreCase)) return look;
            // An unknown name gives null, and so does a null name, since every table entry has a
            // Name set; the caller has to handle that.
            return null;
        }

        private static MoonPalette M(Rgb dark, Rgb mid, Rgb light, Rgb accent,
            float ice = 0f, float craters = 1f, float ridges = 0.5f, float maria = 0.4f,
            float dunes = 0f, float accentAmt = 0.35f)
        {
            return new MoonPalette
            {
                Dark = dark, Mid = mid, Light = light, Accent = accent,
                Ice = ice, Craters = craters, Ridges = ridges, Maria = maria,
                Dunes = dunes, AccentAmount = accentAmt
            };
        }

        // Tag a hand-tuned palette with its land-type label (shown in the planet panel).
        private static MoonPalette K(string kind, MoonPalette p) { p.Kind = kind; return p; }

        /// <summary>
        /// Builds a fresh palette on each call, but the Vanilla initialiser calls it once, so the
        /// tithe key holds one shared instance. It is the only palette here with BigCraters above
        /// 0, which also puts the big-crater count into its ToString output.
        /// </summary>
        private static MoonPalette Tithe()
        {
            // K writes Kind onto the new object and returns the same reference, replacing the
            // default "rock" label.
            return K("desert mining moon", new MoonPalette {
                Dark = C(0.28f,0.14f,0.08f), Mid = C(0.64f,0.44f,0.25f), Light = C(0.86f,0.72f,0.50f),
                Accent = C(0.64f,0.25f,0.11f), Craters = 0.55f, Ridges = 0.4f, Maria = 0.35f, Dunes = 0.5f,
                AccentAmount = 0.45f, BigCraters = 1, BigCraterSize = 0.32f, Scars = 0.55f, Latitude = 0.25f,
                Air = C(1f,0.78f,0.52f), HasAir = true });
        }

        private static MoonPalette Vesper()
        {
            // The only palette here that changes DuneTurn and Detail from their defaults of 0 and
            // 1. It also sets Dunes to the full 1.0 and stacks Canyons, Mesas, Streaks and Mottle
            // on top.
            return K("dusty desert", new MoonPalette {
                Dark = C(0.30f,0.15f,0.08f), Mid = C(0.68f,0.47f,0.28f), Light = C(0.88f,0.75f,0.54f),
                Accent = C(0.66f,0.27f,0.12f), Craters = 0.8f, Ridges = 0.35f, Maria = 0.2f, Dunes = 1.0f,
                DuneTurn = 1.0f, AccentAmount = 0.5f, Canyons = 0.6f, Mesas = 0.8f, Streaks = 0.9f, Mottle = 0.7f,
                Latitude = 0.2f, Detail = 1.4f, Air = C(1f,0.78f,0.52f), HasAir = true });
        }

        // Fallback palette for a moon without a tuned entry, chosen by its biome hint.
        internal static MoonPalette Hint(string kind)
        {
            // Cases match exact, case-sensitive strings. Each call allocates a new palette, so the
            // result can be changed without touching any table. Fields a case leaves out keep
            // MoonPalette's defaults (for example Latitude 0.5), and HasAir stays false for every
            // hint.
            switch (kind)
            {
                // The only hint with Ice and Polar set. Maria is left out and so keeps the default
                // 0.4.
                case "snow":
                    return K("snow (from hints)", new MoonPalette {
                        Dark = C(0.45f,0.50f,0.56f), Mid = C(0.80f,0.85f,0.91f), Light = C(0.96f,0.98f,1f),
                        Accent = C(0.30f,0.32f,0.36f), Ice = 0.6f, Craters = 0.5f, Ridges = 0.7f, Polar = 0.8f, Clouds = 0.3f });
                // The only hint that sets Dunes. Maria stays at 0.4, and the accent is weighted
                // 0.3 instead of the default 0.35.
                case "desert":
                    return K("desert (from hints)", new MoonPalette {
                        Dark = C(0.30f,0.18f,0.10f), Mid = C(0.68f,0.50f,0.32f), Light = C(0.88f,0.76f,0.58f),
                        Accent = C(0.64f,0.30f,0.14f), Craters = 0.7f, Ridges = 0.5f, Dunes = 0.7f, AccentAmount = 0.3f });
                // Sets Water, Rivers and Forest together, the only hint to use all three.
                case "forest":
                    return K("forest (from hints)", new MoonPalette {
                        Dark = C(0.17f,0.16f,0.11f), Mid = C(0.38f,0.38f,0.26f), Light = C(0.60f,0.58f,0.44f),
                        Accent = C(0.40f,0.30f,0.18f), Craters = 0.3f, Ridges = 0.6f, Water = 0.18f, Rivers = 0.6f,
                        Forest = 0.6f, Clouds = 0.3f });
                // The highest Water among the hints at 0.7. Ridges and Maria are left at their
                // defaults of 0.5 and 0.4.
                case "ocean":
                    return K("ocean (from hints)", new MoonPalette {
                        Dark = C(0.20f,0.20f,0.16f), Mid = C(0.46f,0.44f,0.34f), Light = C(0.74f,0.70f,0.56f),
                        Accent = C(0.70f,0.66f,0.52f), Craters = 0.2f, Water = 0.7f, Forest = 0.25f, Clouds = 0.45f });
                // The darkest base colours, with a bright orange accent kept to 0.2. It is the
                // only hint with Canyons.
                case "volcanic":
                    return K("volcanic (from hints)", new MoonPalette {
                        Dark = C(0.08f,0.07f,0.07f), Mid = C(0.26f,0.24f,0.23f), Light = C(0.50f,0.46f,0.42f),
                        Accent = C(0.95f,0.38f,0.10f), Craters = 0.9f, Ridges = 0.9f, Canyons = 0.5f, AccentAmount = 0.2f });
                // The only hint setting Industry and Scars. Ridges is left at the default 0.5.
                case "industrial":
                    return K("industrial (from hints)", new MoonPalette {
                        Dark = C(0.17f,0.16f,0.15f), Mid = C(0.43f,0.41f,0.38f), Light = C(0.67f,0.64f,0.59f),
                        Accent = C(0.70f,0.44f,0.22f), Craters = 0.7f, Industry = 0.6f, Scars = 0.2f, AccentAmount = 0.2f });
                // Like the forest hint without Forest, using lighter Water 0.15 and Rivers 0.4.
                case "wet":
                    return K("wet rock (from hints)", new MoonPalette {
                        Dark = C(0.18f,0.18f,0.16f), Mid = C(0.42f,0.41f,0.36f), Light = C(0.66f,0.64f,0.56f),
                        Accent = C(0.45f,0.38f,0.28f), Craters = 0.6f, Ridges = 0.6f, Water = 0.15f, Rivers = 0.4f, Clouds = 0.35f });
                // Reached by null, empty, any other word, and any other casing such as "Snow".
                // Craters is set to the full default density of 1.
                default:
                    return K("neutral rock (no hints)", new MoonPalette {
                        Dark = C(0.21f,0.19f,0.17f), Mid = C(0.50f,0.46f,0.41f), Light = C(0.77f,0.73f,0.66f),
                        Accent = C(0.58f,0.44f,0.30f), Craters = 1f, Ridges = 0.6f, Maria = 0.45f, AccentAmount = 0.25f });
            }
        }

        // Nebula backdrop skies.
        internal static readonly SkyPalette[] Sky = new SkyPalette[]
        {
            //                      nebulaA            nebulaB            core              haze               starTint           dust
            new SkyPalette { Name = "RedPurple",  NebulaA = C(0.80f,0.14f,0.20f), NebulaB = C(0.45f,0.10f,0.60f), Core = C(1f,0.5f,0.4f),    Haze = C(0.4f,0.2f,0.55f), StarTint = C(1f,0.9f,0.95f),  Dust = 0.6f, BandChance = 0.3f },
            new SkyPalette { Name = "TealBlue",   NebulaA = C(0.05f,0.50f,0.60f), NebulaB = C(0.10f,0.18f,0.65f), Core = C(0.5f,0.95f,0.95f), Haze = C(0.15f,0.35f,0.55f), StarTint = C(0.85f,0.95f,1f),  Dust = 0.45f, BandChance = 0.6f },
            new SkyPalette { Name = "GoldOrange", NebulaA = C(0.90f,0.55f,0.12f), NebulaB = C(0.60f,0.22f,0.08f), Core = C(1f,0.88f,0.5f),  Haze = C(0.5f,0.32f,0.15f), StarTint = C(1f,0.95f,0.85f), Dust = 0.65f, BandChance = 0.5f },
            new SkyPalette { Name = "Green",      NebulaA = C(0.15f,0.65f,0.28f), NebulaB = C(0.05f,0.32f,0.35f), Core = C(0.7f,1f,0.6f),   Haze = C(0.2f,0.42f,0.28f), StarTint = C(0.92f,1f,0.92f), Dust = 0.5f, BandChance = 0.4f },
            new SkyPalette { Name = "Pink",       NebulaA = C(0.92f,0.32f,0.62f), NebulaB = C(0.55f,0.15f,0.58f), Core = C(1f,0.72f,0.88f), Haze = C(0.52f,0.25f,0.42f), StarTint = C(1f,0.92f,0.97f), Dust = 0.40f, BandChance = 0.35f },
            new SkyPalette { Name = "DeepSparse", NebulaA = C(0.10f,0.13f,0.32f), NebulaB = C(0.05f,0.05f,0.14f), Core = C(0.35f,0.42f,0.75f), Haze = C(0.10f,0.12f,0.24f), StarTint = C(0.9f,0.93f,1f),  Stars = 0.45f, Nebula = 0.35f, Dust = 0.30f, BandChance = 0.2f },
            new SkyPalette { Name = "IcyBlue",    NebulaA = C(0.35f,0.62f,0.98f), NebulaB = C(0.20f,0.25f,0.70f), Core = C(0.88f,0.96f,1f),  Haze = C(0.32f,0.42f,0.65f), StarTint = C(0.88f,0.95f,1f),  Dust = 0.35f, BandChance = 0.7f },
            new SkyPalette { Name = "Violet",     NebulaA = C(0.48f,0.20f,0.88f), NebulaB = C(0.15f,0.10f,0.48f), Core = C(0.88f,0.62f,1f),  Haze = C(0.32f,0.20f,0.52f), StarTint = C(0.95f,0.92f,1f),  Dust = 0.55f, BandChance = 0.45f },
            new SkyPalette { Name = "Ember",      NebulaA = C(0.88f,0.26f,0.06f), NebulaB = C(0.38f,0.05f,0.10f), Core = C(1f,0.68f,0.28f),  Haze = C(0.42f,0.16f,0.10f), StarTint = C(1f,0.92f,0.85f), Dust = 0.70f, BandChance = 0.35f },
            new SkyPalette { Name = "Aurora",     NebulaA = C(0.15f,0.78f,0.58f), NebulaB = C(0.38f,0.20f,0.70f), Core = C(0.72f,1f,0.88f),   Haze = C(0.20f,0.38f,0.42f), StarTint = C(0.92f,1f,0.97f),  Dust = 0.45f, BandChance = 0.55f },
        };

        // Designed looks: nebula, stars and dust, plus optionally a galaxy band with a rift,
        // an asteroid belt or a ringed centre planet.
        internal static readonly SkyPalette[] Looks = new SkyPalette[]
        {
            new SkyPalette { IsLook=true, Name="EmberBelt", Blurb="smouldering orange-red nebula wisps, warm stars, a rust-brown asteroid belt with faint dust ringing the sky above the horizon",
                NebulaA=L(0.85f,0.32f,0.08f), NebulaB=L(0.42f,0.10f,0.06f), Core=L(1f,0.75f,0.4f), Haze=L(0.4f,0.18f,0.1f),
                StarTint=L(1f,0.92f,0.82f), Nebula=0.75f, Dust=0.6f, BandChance=0.25f, StarBright=1.05f,
                Belt=1f, BeltTint=L(0.66f,0.50f,0.36f), BeltLat=15f },
            new SkyPalette { IsLook=true, Name="GoldenGiant", Blurb="amber-gold nebula, soft warm stars, a cream-and-tan banded gas giant with wide golden rings",
                NebulaA=L(0.92f,0.62f,0.18f), NebulaB=L(0.48f,0.26f,0.10f), Core=L(1f,0.9f,0.6f), Haze=L(0.45f,0.32f,0.18f),
                StarTint=L(1f,0.96f,0.88f), Nebula=0.7f, Dust=0.5f, BandChance=0.4f,
                Planet=new PlanetLook { BandA=L(0.95f,0.88f,0.70f), BandB=L(0.80f,0.64f,0.42f), BandC=L(0.58f,0.42f,0.27f),
                    RingA=L(0.93f,0.84f,0.64f), RingB=L(0.72f,0.62f,0.46f), RadiusDeg=3.2f,
                    RingInner=1.30f, RingOuter=2.35f, OpenDeg=22f, TiltDeg=-16f, Bands=1f } },
            new SkyPalette { IsLook=true, Name="EmeraldVeil", Blurb="green and teal veils, a pale green-white galaxy band full of faint stars, more stars overall",
                NebulaA=L(0.12f,0.70f,0.36f), NebulaB=L(0.05f,0.36f,0.42f), Core=L(0.75f,1f,0.75f), Haze=L(0.18f,0.42f,0.32f),
                StarTint=L(0.94f,1f,0.94f), Nebula=1.0f, Dust=0.45f, BandChance=0f, Stars=1.15f,
                Galaxy=0.7f, GalaxyTint=L(0.85f,1f,0.9f), GalaxyWidth=0.15f, Rift=0.4f },
            new SkyPalette { IsLook=true, Name="CrimsonRift", Blurb="deep red and magenta clouds, a bright galaxy band split by a black dust rift, many bright stars",
                NebulaA=L(0.85f,0.10f,0.22f), NebulaB=L(0.50f,0.06f,0.42f), Core=L(1f,0.55f,0.55f), Haze=L(0.40f,0.12f,0.25f),
                StarTint=L(1f,0.90f,0.92f), Nebula=0.9f, Dust=0.7f, BandChance=0f, StarBright=1.15f, BrightFrac=1.5f,
                Galaxy=1f, GalaxyTint=L(1f,0.86f,0.80f), GalaxyWidth=0.12f, Rift=0.9f },
            new SkyPalette { IsLook=true, Name="DeepLagoon", Blurb="teal-blue lagoon nebula, cool stars, a pale blue ice giant with thin silver rings",
                NebulaA=L(0.06f,0.52f,0.62f), NebulaB=L(0.08f,0.20f,0.55f), Core=L(0.55f,0.95f,1f), Haze=L(0.12f,0.32f,0.48f),
                StarTint=L(0.85f,0.95f,1f), Nebula=0.8f, Dust=0.4f, BandChance=0.3f,
                Planet=new PlanetLook { BandA=L(0.66f,0.86f,0.97f), BandB=L(0.46f,0.70f,0.92f), BandC=L(0.34f,0.54f,0.84f),
                    RingA=L(0.84f,0.90f,0.97f), RingB=L(0.56f,0.66f,0.80f), RadiusDeg=2.6f,
                    RingInner=1.55f, RingOuter=2.15f, OpenDeg=14f, TiltDeg=12f, Bands=0.45f } },
            new SkyPalette { IsLook=true, Name="Borealis", Blurb="strong green-to-violet aurora ribbons across the sky, slightly sparser stars so the ribbons stand out",
                NebulaA=L(0.12f,0.85f,0.55f), NebulaB=L(0.45f,0.22f,0.80f), Core=L(0.75f,1f,0.9f), Haze=L(0.18f,0.4f,0.45f),
                StarTint=L(0.92f,1f,0.97f), Nebula=1.25f, Dust=0.35f, BandChance=1f, Stars=0.9f },
            new SkyPalette { IsLook=true, Name="GlacierHalo", Blurb="icy blue nebula, a crisp blue-white galaxy band, lots of bright sparkling stars",
                NebulaA=L(0.42f,0.70f,1f), NebulaB=L(0.18f,0.28f,0.75f), Core=L(0.92f,0.97f,1f), Haze=L(0.30f,0.42f,0.68f),
                StarTint=L(0.88f,0.95f,1f), Nebula=0.8f, Dust=0.3f, BandChance=0f, Stars=1.4f, StarBright=1.25f, BrightFrac=2f,
                Galaxy=0.85f, GalaxyTint=L(0.85f,0.92f,1f), GalaxyWidth=0.16f, Rift=0.5f },
            new SkyPalette { IsLook=true, Name="RoseNebula", Blurb="big pink and plum nebula clouds, an icy grey asteroid belt above the horizon",
                NebulaA=L(0.95f,0.36f,0.62f), NebulaB=L(0.60f,0.16f,0.55f), Core=L(1f,0.78f,0.9f), Haze=L(0.5f,0.26f,0.42f),
                StarTint=L(1f,0.93f,0.97f), Nebula=1.2f, Dust=0.45f, BandChance=0.3f,
                Belt=0.8f, BeltTint=L(0.74f,0.72f,0.78f), BeltLat=18f },
            new SkyPalette { IsLook=true, Name="VoidDiamond", Blurb="almost no nebula: a black sky packed with brilliant stars and a thin silver galaxy band",
                NebulaA=L(0.10f,0.12f,0.28f), NebulaB=L(0.04f,0.05f,0.12f), Core=L(0.4f,0.45f,0.75f), Haze=L(0.08f,0.10f,0.2f),
                StarTint=L(0.92f,0.95f,1f), Nebula=0.18f, Dust=0.2f, BandChance=0f, Stars=1.8f, StarBright=1.35f,
                BrightFrac=2.5f, Galaxy=0.45f, GalaxyTint=L(0.88f,0.9f,1f), GalaxyWidth=0.1f, Rift=0.6f },
            new SkyPalette { IsLook=true, Name="AmethystStorm", Blurb="dense violet and magenta storm clouds, a violet galaxy band with a dark lane, bright stars",
                NebulaA=L(0.55f,0.20f,0.92f), NebulaB=L(0.80f,0.18f,0.55f), Core=L(0.92f,0.7f,1f), Haze=L(0.35f,0.2f,0.55f),
                StarTint=L(0.96f,0.92f,1f), Nebula=1.3f, Dust=0.6f, BandChance=0f, StarBright=1.1f,
                Galaxy=0.6f, GalaxyTint=L(0.9f,0.8f,1f), GalaxyWidth=0.14f, Rift=0.7f },
            // 0.2.24: shown only when every synced player has them (AutoLook's extended pick).
            new SkyPalette { IsLook=true, Name="ScarletShoal", Blurb="scarlet and coral nebula shoals, a dense swarm of warm stars, a dark red-brown asteroid belt low over the horizon",
                NebulaA=L(0.92f,0.18f,0.16f), NebulaB=L(0.70f,0.34f,0.22f), Core=L(1f,0.70f,0.55f), Haze=L(0.45f,0.14f,0.12f),
                StarTint=L(1f,0.90f,0.84f), Nebula=1.1f, Dust=0.55f, BandChance=0.6f, Stars=1.3f, StarBright=1.1f,
                Belt=0.9f, BeltTint=L(0.55f,0.34f,0.28f), BeltLat=12f },
            new SkyPalette { IsLook=true, Name="PearlCurrent", Blurb="pale pearl and lilac currents, soft white stars, a milky galaxy band and a pearly ringed planet",
                NebulaA=L(0.82f,0.80f,0.90f), NebulaB=L(0.52f,0.50f,0.72f), Core=L(1f,0.97f,0.95f), Haze=L(0.38f,0.37f,0.46f),
                StarTint=L(0.97f,0.97f,1f), Nebula=0.85f, Dust=0.35f, BandChance=0.8f,
                Galaxy=0.5f, GalaxyTint=L(0.95f,0.93f,1f), GalaxyWidth=0.13f, Rift=0.3f,
                Planet=new PlanetLook { BandA=L(0.93f,0.91f,0.88f), BandB=L(0.80f,0.78f,0.84f), BandC=L(0.66f,0.63f,0.74f),
                    RingA=L(0.95f,0.94f,0.97f), RingB=L(0.72f,0.70f,0.80f), RadiusDeg=2.8f,
                    RingInner=1.4f, RingOuter=2.5f, OpenDeg=18f, TiltDeg=24f, Bands=0.6f } },
        };

        // The original ten looks; the legacy pick is taken over these, whatever is added after.
        private const int LegacyLooks = 10;

        /// <summary>
        /// The look for a moon with SpaceLooks on: a vanilla moon keeps its own look; any other
        /// moon keeps the legacy pick from the original ten, unless extended (every synced player
        /// has the newer looks), when two in twelve of them, by other bits of the seed, show one of
        /// the looks added after the ten.
        /// </summary>
        internal static SkyPalette AutoLook(string key, int seed, bool extended)
        {
            // A vanilla key returns its designed look whatever the seed or extended flag. The null
            // check matters because Dictionary.TryGetValue throws on a null key. The keys are
            // lowercase and the dictionary uses the default case-sensitive comparer, so the key
            // must already be lowercased, as CleanName produces. Every mapped name is in Looks and
            // none is in Sky, so SkyByName finds it in its second pass and never returns null
            // here.
            if (key != null && VanillaLook.TryGetValue(key, out string name)) return SkyByName(name);
            // Casting to uint before shifting takes bits 20 to 31 without sign extension, giving a
            // roll from 0 to 11. Rolls 10 and 11 are the two in twelve that may pick a newer look;
            // seed 11534336 (11 << 20) rolls 11.
            int roll = (int)(((uint)seed >> 20) % (uint)(LegacyLooks + 2));
            // The roll indexes Looks directly, so positions 10 and 11 (ScarletShoal and
            // PearlCurrent) are the extended looks, and the array needs at least LegacyLooks + 2
            // entries. Seed 11534336 with extended on picks PearlCurrent.
            if (extended && roll >= LegacyLooks) return Looks[roll];
            // The legacy pick uses bits 8 upward, and masking the sign bit keeps the index
            // non-negative. Seed 11534336 gives 45056 % 10 = 6, GlacierHalo. Seed -1 rolls 3,
            // shifts to -1, masks to 2147483647 and picks index 7, RoseNebula. Reordering the
            // first ten Looks would change the look that every existing seed shows.
            return Looks[((seed >> 8) & int.MaxValue) % LegacyLooks];
        }

        // Vanilla moon (lowercase key) -> its designed look name.
        internal static readonly Dictionary<string, string> VanillaLook = new Dictionary<string, string>
        {
            ["experimentation"] = "EmberBelt", ["assurance"] = "GoldenGiant", ["vow"] = "EmeraldVeil",
            ["offense"] = "CrimsonRift", ["march"] = "DeepLagoon", ["adamance"] = "Borealis",
            ["rend"] = "GlacierHalo", ["dine"] = "RoseNebula", ["titan"] = "VoidDiamond",
            ["embrion"] = "AmethystStorm", ["artifice"] = "GoldenGiant", ["gordion"] = "EmberBelt",
            ["company"] = "EmberBelt", ["liquidation"] = "DeepLagoon", ["tithe"] = "GoldenGiant",
            ["vesper"] = "GoldenGiant",
        };

        // Vanilla moons only (lowercase key): hand-tuned palette plus the name of its sky.
        internal static readonly Dictionary<string, (MoonPalette pal, string sky)> Vanilla =
            new Dictionary<string, (MoonPalette, string)>
        {
            // Each value pairs a tuned palette with a sky name for SkyByName. Most name Sky
            // presets, while artifice, tithe and vesper name the GoldenGiant look. The palettes
            // are created once in this static initialiser and handed out by reference, so a change
            // to one shows in every later lookup; MoonPalette.Clone makes a shallow copy. Aliases
            // points its four spellings at the tithe and vesper keys, and gordion and company hold
            // separate but equal objects.
            ["experimentation"] = (K("rusty industrial desert", new MoonPalette {
                Dark = new Rgb(0.21f,0.14f,0.10f), Mid = new Rgb(0.53f,0.37f,0.24f), Light = new Rgb(0.80f,0.64f,0.45f),
                Accent = new Rgb(0.66f,0.30f,0.13f), Craters = 1.0f, Ridges = 0.7f, Maria = 0.45f, Dunes = 0.45f,
                AccentAmount = 0.45f, Canyons = 0.45f, Scars = 0.35f, Industry = 0.25f, Latitude = 0.35f, Air = new Rgb(1f,0.72f,0.48f), HasAir = true }), "Ember"),
            ["assurance"] = (K("orange dusty rock", new MoonPalette {
                Dark = new Rgb(0.27f,0.13f,0.07f), Mid = new Rgb(0.64f,0.38f,0.19f), Light = new Rgb(0.86f,0.64f,0.40f),
                Accent = new Rgb(0.70f,0.30f,0.12f), Craters = 0.9f, Ridges = 1.0f, Maria = 0.30f, Dunes = 0.35f,
                AccentAmount = 0.45f, Canyons = 0.55f, Mesas = 0.5f, Streaks = 0.6f, Mottle = 0.5f,
                Latitude = 0.30f, Air = new Rgb(1f,0.74f,0.50f), HasAir = true }), "GoldOrange"),
            ["vow"] = (K("lush wet forest", new MoonPalette {
                Dark = new Rgb(0.16f,0.20f,0.10f), Mid = new Rgb(0.34f,0.42f,0.22f), Light = new Rgb(0.60f,0.62f,0.42f),
                Accent = new Rgb(0.40f,0.32f,0.20f), Craters = 0.2f, Ridges = 0.55f, Maria = 0.2f, AccentAmount = 0.2f,
                Latitude = 0.40f,
                Water = 0.22f, WaterDeep = new Rgb(0.02f,0.10f,0.20f), WaterShallow = new Rgb(0.07f,0.28f,0.36f),
                Rivers = 1.0f, Forest = 0.8f, ForestDark = new Rgb(0.04f,0.15f,0.04f), ForestLight = new Rgb(0.22f,0.44f,0.12f),
                Mud = 0.15f, Clouds = 0.22f, Polar = 0.25f, Air = new Rgb(0.62f,0.86f,1.0f), HasAir = true }), "Green"),
            ["offense"] = (K("dusty red canyons", new MoonPalette {
                Dark = new Rgb(0.28f,0.11f,0.07f), Mid = new Rgb(0.66f,0.32f,0.18f), Light = new Rgb(0.88f,0.60f,0.40f),
                Accent = new Rgb(0.80f,0.38f,0.18f), Craters = 0.7f, Ridges = 1.0f, Maria = 0.25f, Dunes = 0.45f,
                AccentAmount = 0.35f, Canyons = 1.0f, Latitude = 0.3f, Air = new Rgb(1.0f,0.62f,0.45f), HasAir = true }), "Pink"),
            ["march"] = (K("rainy wet forest", new MoonPalette {
                Dark = new Rgb(0.17f,0.14f,0.10f), Mid = new Rgb(0.34f,0.30f,0.21f), Light = new Rgb(0.52f,0.48f,0.36f),
                Accent = new Rgb(0.33f,0.24f,0.15f), Craters = 0.25f, Ridges = 0.45f, Maria = 0.3f, AccentAmount = 0.3f,
                Latitude = 0.3f,
                Water = 0.26f, WaterDeep = new Rgb(0.02f,0.06f,0.10f), WaterShallow = new Rgb(0.08f,0.17f,0.18f),
                Rivers = 1.0f, Forest = 0.85f, ForestDark = new Rgb(0.02f,0.07f,0.04f), ForestLight = new Rgb(0.10f,0.21f,0.10f),
                Mud = 0.9f, Clouds = 0.75f, CloudTint = new Rgb(0.7f,0.72f,0.75f), Air = new Rgb(0.7f,0.82f,0.92f), HasAir = true }), "TealBlue"),
            ["adamance"] = (K("temperate forest", new MoonPalette {
                Dark = new Rgb(0.17f,0.15f,0.10f), Mid = new Rgb(0.40f,0.38f,0.26f), Light = new Rgb(0.64f,0.60f,0.46f),
                Accent = new Rgb(0.50f,0.32f,0.16f), Craters = 0.35f, Ridges = 0.8f, Maria = 0.3f, AccentAmount = 0.3f,
                Latitude = 0.45f,
                Water = 0.12f, WaterDeep = new Rgb(0.03f,0.10f,0.17f), WaterShallow = new Rgb(0.10f,0.28f,0.32f),
                Rivers = 0.5f, Forest = 0.65f, ForestDark = new Rgb(0.06f,0.14f,0.05f), ForestLight = new Rgb(0.30f,0.36f,0.13f),
                Clouds = 0.2f, Polar = 0.3f, Air = new Rgb(0.7f,0.9f,0.85f), HasAir = true }), "Aurora"),
            ["rend"] = (K("snow and ice", new MoonPalette {
                Dark = new Rgb(0.34f,0.38f,0.46f), Mid = new Rgb(0.70f,0.76f,0.85f), Light = new Rgb(0.90f,0.94f,0.99f),
                Accent = new Rgb(0.22f,0.23f,0.27f), Ice = 0.6f, Craters = 0.5f, Ridges = 1.0f, Maria = 0.2f, AccentAmount = 0.4f,
                Canyons = 0.3f, Polar = 1.0f, Clouds = 0.45f, Latitude = 0.2f,
                Air = new Rgb(0.78f,0.88f,1.0f), HasAir = true }), "IcyBlue"),
            ["dine"] = (K("snowy conifer forest", new MoonPalette {
                Dark = new Rgb(0.40f,0.44f,0.50f), Mid = new Rgb(0.78f,0.82f,0.88f), Light = new Rgb(0.96f,0.98f,1.0f),
                Accent = new Rgb(0.30f,0.30f,0.32f), Ice = 0.55f, Craters = 0.4f, Ridges = 0.6f, Maria = 0.25f,
                AccentAmount = 0.2f, Latitude = 0.25f,
                Water = 0.08f, WaterDeep = new Rgb(0.45f,0.58f,0.70f), WaterShallow = new Rgb(0.70f,0.82f,0.92f),
                Forest = 0.32f, ForestDark = new Rgb(0.05f,0.10f,0.09f), ForestLight = new Rgb(0.16f,0.24f,0.20f),
                Polar = 0.8f, Clouds = 0.3f, Air = new Rgb(0.82f,0.88f,1.0f), HasAir = true }), "RedPurple"),
            ["titan"] = (K("icy mountains", new MoonPalette {
                Dark = new Rgb(0.36f,0.42f,0.50f), Mid = new Rgb(0.66f,0.73f,0.80f), Light = new Rgb(0.92f,0.95f,0.98f),
                Accent = new Rgb(0.48f,0.64f,0.84f), Ice = 0.85f, Craters = 0.7f, Ridges = 1.0f, Maria = 0.2f,
                AccentAmount = 0.35f, Canyons = 0.35f, Polar = 1.0f, Latitude = 0.2f, Air = new Rgb(0.72f,0.84f,1.0f), HasAir = true }), "DeepSparse"),
            ["artifice"] = (K("rocky brown-grey badlands", new MoonPalette {
                Dark = new Rgb(0.20f,0.17f,0.14f), Mid = new Rgb(0.49f,0.43f,0.36f), Light = new Rgb(0.76f,0.70f,0.60f),
                Accent = new Rgb(0.60f,0.40f,0.26f), Craters = 0.9f, Ridges = 1.0f, Maria = 0.35f, Dunes = 0.2f, AccentAmount = 0.35f,
                Canyons = 0.55f, Latitude = 0.3f, Air = new Rgb(0.92f,0.8f,0.64f), HasAir = true }), "GoldenGiant"),
            ["embrion"] = (K("reddish cratered rock", new MoonPalette {
                Dark = new Rgb(0.22f,0.11f,0.10f), Mid = new Rgb(0.55f,0.31f,0.27f), Light = new Rgb(0.80f,0.58f,0.52f),
                Accent = new Rgb(0.60f,0.34f,0.74f), Craters = 1.3f, Ridges = 0.85f, Maria = 0.4f, AccentAmount = 0.18f,
                Canyons = 0.3f, Latitude = 0.3f, Air = new Rgb(1f,0.7f,0.7f), HasAir = true }), "Violet"),
            // both company spellings carry the same palette.
            ["gordion"] = (K("company grey industrial", new MoonPalette {
                Dark = new Rgb(0.16f,0.15f,0.14f), Mid = new Rgb(0.42f,0.40f,0.37f), Light = new Rgb(0.66f,0.63f,0.58f),
                Accent = new Rgb(0.86f,0.46f,0.14f), Craters = 0.6f, Ridges = 0.5f, Maria = 0.5f, AccentAmount = 0.15f,
                Industry = 0.85f, Scars = 0.2f, Latitude = 0.2f, Air = new Rgb(0.86f,0.84f,0.8f), HasAir = true }), "GoldOrange"),
            ["company"] = (K("company grey industrial", new MoonPalette {
                Dark = new Rgb(0.16f,0.15f,0.14f), Mid = new Rgb(0.42f,0.40f,0.37f), Light = new Rgb(0.66f,0.63f,0.58f),
                Accent = new Rgb(0.86f,0.46f,0.14f), Craters = 0.6f, Ridges = 0.5f, Maria = 0.5f, AccentAmount = 0.15f,
                Industry = 0.85f, Scars = 0.2f, Latitude = 0.2f, Air = new Rgb(0.86f,0.84f,0.8f), HasAir = true }), "GoldOrange"),
            ["liquidation"] = (K("ocean", new MoonPalette {
                Dark = new Rgb(0.20f,0.20f,0.16f), Mid = new Rgb(0.46f,0.44f,0.34f), Light = new Rgb(0.74f,0.70f,0.56f),
                Accent = new Rgb(0.75f,0.7f,0.55f), Craters = 0.15f, Ridges = 0.4f, Maria = 0.2f, AccentAmount = 0.2f,
                Water = 0.82f, WaterDeep = new Rgb(0.02f,0.10f,0.22f), WaterShallow = new Rgb(0.08f,0.32f,0.44f),
                Rivers = 0.3f, Forest = 0.3f, Clouds = 0.5f, Polar = 0.4f, Air = new Rgb(0.6f,0.82f,1.0f), HasAir = true }), "TealBlue"),
            ["tithe"] = (Tithe(), "GoldenGiant"),
            ["vesper"] = (Vesper(), "GoldenGiant"),
        };

        // Spelling variants -> their vanilla palette key.
        internal static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            ["tithelevel"] = "tithe", ["titheextendedlevel"] = "tithe",
            ["vesperlevel"] = "vesper", ["vesperextendedlevel"] = "vesper",
        };

        /// <summary>
        /// Computes 32-bit FNV-1a over the string's UTF-16 code units, so a string hashes the same
        /// in every process and run, which string.GetHashCode does not promise.
        /// </summary>
        internal static int StableHash(string s)
        {
            // Lets the multiplication wrap modulo 2^32 even in a build with overflow checking on.
            unchecked
            {
                // The FNV offset basis, the starting state before any character is mixed in.
                uint hash = 2166136261u;
                // A null input is hashed as an empty string instead of throwing.
                string t = s ?? "";
                // Each char is xored in whole, not split into bytes, then multiplied by the FNV
                // prime; "a" gives 0xE40C292C.
                for (int i = 0; i < t.Length; i++) { hash ^= t[i]; hash *= 16777619u; }
                // Reinterprets the bits, so a hash such as 0xE40C292C comes out as a negative int.
                return (int)hash;
            }
        }

        // "41-Experimentation" / "41 EXPERIMENTATION" -> clean id:
        // drop a leading digits/space/dash/underscore run, trim, lowercase.
        internal static string CleanName(string planetName)
        {
            // A null input becomes empty, and the first Trim drops surrounding whitespace of any
            // kind.
            string s = (planetName ?? "").Trim();
            // strip leading enumeration like "41-", "41 ", "41_"
            int i = 0;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == ' ' || s[i] == '-' || s[i] == '_')) i++;
            // The loop skips only digits, spaces, dashes and underscores, so the second Trim
            // removes other whitespace left at the front: "41-\tVow" stops at the tab and still
            // cleans to "vow".
            s = s.Substring(i).Trim().ToLowerInvariant();
            // A name made only of stripped characters, such as "41", would clean to nothing, so it
            // falls back to the whole trimmed, lowercased input, "41". A null name gives
            // "unknown".
            return s.Length > 0 ? s : (planetName ?? "unknown").Trim().ToLowerInvariant();
        }
    }
}
