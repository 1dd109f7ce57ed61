using System;
using System.Collections.Generic;
using BepInEx;
using SimpleOrbit.Space;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SimpleOrbit.Features
{
    // Where the moon's colours come from, in this order:
    //   1. the colours of the moon's own planet model, read from the prefab at runtime, when the colour
    //      source asks for them (or when the table has no entry for the moon);
    //   2. hand-picked colours for the named vanilla moons (Palettes.cs);
    //   3. a neutral scheme fitted to the level (snow, forest, desert, ...) when neither gave an answer.
    internal static class MoonLook
    {
        static readonly Dictionary<string, MoonPalette> _extracted = new Dictionary<string, MoonPalette>();
        static readonly HashSet<string> _extractFailed = new HashSet<string>();

        // Name fragments of modded planets that the palette table has an entry for.
        static readonly string[] ModdedKeys = { "tithe", "vesper" };

        // Description/name hints, in priority order. Only used when there is no usable palette, so they are
        // deliberately broad.
        static readonly (string kind, string[] words)[] HintWords =
        {
            ("snow",       new[]{ "snow", "ice", "icy", "frozen", "blizzard", "tundra", "glacier", "frost", "arctic", "cold" }),
            ("volcanic",   new[]{ "volcan", "lava", "magma", "ash", "obsidian", "molten", "basalt" }),
            ("desert",     new[]{ "desert", "dune", "sand", "arid", "dust", "mining", "mine", "quarry", "canyon", "mesa", "barren", "dry", "wasteland", "crater" }),
            ("ocean",      new[]{ "ocean", "sea ", "island", "archipelago", "coast", "tidal" }),
            ("forest",     new[]{ "forest", "jungle", "swamp", "marsh", "lush", "overgrown", "trees", "woods", "valley", "grass", "meadow", "bog" }),
            ("industrial", new[]{ "factory", "industrial", "facility", "city", "urban", "refinery", "plant", "warehouse" }),
            ("wet",        new[]{ "rain", "storm", "wet", "flood", "mud", "river", "lake" }),
        };

        // Properties to look for on a planet model's base material, in the order to try them.
        static readonly string[] TexProps =
        {
            "_BaseColorMap", "_MainTex", "_BaseMap", "_UnlitColorMap", "_ColorMap", "_EmissiveColorMap",
        };

        /// <summary>
        /// This drops both the read palettes and the failure list, so every moon's model is read
        /// again on its next resolve.
        /// </summary>
        internal static void ClearCache()
        {
            _extracted.Clear();
            _extractFailed.Clear();
        }

        // stamp goes into the bake key, so a new stamp makes the moon be baked again.
        internal static LookInfo Resolve(SelectableLevel level, int stamp, bool quiet = false)
        {
            string moonName = level != null ? level.PlanetName : "orbit";
            string clean = Palettes.CleanName(moonName);
            int hash = Palettes.StableHash(clean);

            string vanillaKey = MatchKey(level, clean, out string matchHow);
            bool curated = vanillaKey != null;
            (MoonPalette pal, string look) = curated ? Palettes.Vanilla[vanillaKey] : (null, null);

            // --- where the moon's colours came from ---
            MoonPalette moon = null;
            MoonColorSource colors = LookSync.Colors;
            // With the table as the source, the model is read only for moons the table does not
            // cover.
            if (colors == MoonColorSource.Planet || (colors == MoonColorSource.Table && !curated))
            {
                string shares = SharedVanillaPrefab(level);
                // A curated moon still reads its model even when the model is shared. Only
                // uncurated moons fall back to the fitted scheme here.
                if (shares != null && !curated)
                {
                    // Another vanilla moon uses this planet model, so its colours are that moon's rather
                    // than this one's. Keep to the fitted scheme instead.
                    if (!quiet) Plugin.Debug($"[Moon] {moonName}: planet model is shared with {shares}, not reading its colours");
                }
                else moon = Extract(level, clean);
            }
            if (moon == null && curated)
            {
                // The table palette is cloned because Source is overwritten just below.
                moon = pal.Clone();
                moon.Source = vanillaKey == clean ? "hand-picked table" : $"hand-picked table ('{vanillaKey}', {matchHow})";
            }
            if (moon == null)
            {
                moon = Palettes.Hint(HintKind(level, out string hintWhy)).Clone();
                moon.Source = $"neutral scheme from level hints ({hintWhy})";
            }
            if (!quiet) Plugin.Debug($"[Moon] {moonName} (level '{(level != null ? level.name : "-")}'): " +
                                     $"{moon.Kind}, from {moon.Source}");

            // --- the sky behind it ---
            // A palette picked in the settings wins; then a sky look, if looks are on; then the table's
            // own sky for a curated moon; then one picked from the moon's seed.
            SkyPalette sky = null;
            if (LookSync.Palette != SkyLayout.Auto) sky = Palettes.SkyByName(LookSync.Palette.ToString());
            if (sky == null && LookSync.Looks)
            {
                if (Palettes.VanillaLook.TryGetValue(vanillaKey ?? clean, out string vanillaLook))
                    sky = Palettes.SkyByName(vanillaLook);
                if (sky == null)
                    sky = Palettes.Looks[(hash >> 8 & 0x7fffffff) % Palettes.Looks.Length];
            }
            if (sky == null && curated) sky = Palettes.SkyByName(look);
            // This uses the same seed index as the look pick, and it is the last fallback, so sky
            // is never null below.
            if (sky == null) sky = Palettes.Sky[(hash >> 8 & 0x7fffffff) % Palettes.Sky.Length];
            // "Planets" and "Belts" turn off the parts of a sky look the player said no to; the rest of the
            // sky is left alone.
            if ((sky.Planet != null && !LookSync.Planets) || (sky.Belt > 0f && !LookSync.Belts))
            {
                // The table's sky is cloned before it is edited, so turning planets or belts off
                // for one moon does not strip them from every moon that shares that sky.
                sky = sky.Clone();
                if (!LookSync.Planets) sky.Planet = null;
                if (!LookSync.Belts) sky.Belt = 0f;
            }

            bool wantSky = Plugin.ProceduralSky;
            bool wantMoon = Plugin.ProceduralMoon;
            var info = new LookInfo
            {
                MoonName = moonName,
                Seed = hash,
                Sky = sky,
                Moon = moon,
                WantSky = wantSky,
                WantMoon = wantMoon,
                SkyRes = wantSky ? ModConfig.SkyResolution.Value : 16,
                MoonRes = ModConfig.EffectiveMoonResolution(out string moonResTier),
                Compress = LookCache.CanCompress,
                StarDensity = LookSync.StarDensity,
                NebulaStrength = LookSync.Nebula,
                NebulaAmount = Mathf.Clamp01(ModConfig.NebulaAmount.Value),
            };

            // The colour the moon's surface is lit in: between its mid and light tones, touched by its
            // accent, scaled so its brightest channel is full.
            Rgb tempered = Rgb.Lerp(moon.Mid, moon.Light, 0.6f);
            // The light colour is scaled so its brightest channel is 1, so it sets hue only and
            // intensity is left to the light itself.
            info.MoonLight = Normalize(Rgb.Lerp(tempered, moon.Accent, 0.15f));
            // The air tint: the palette's own air colour if it has one, otherwise the lit tone mixed with a
            // pale blue, then nudged toward the sky's haze.
            Rgb airBase = moon.HasAir ? moon.Air : Rgb.Lerp(tempered, new Rgb(0.85f, 0.9f, 1.0f), 0.5f);
            // Only 12% of the sky's haze is mixed in, so the air tint stays mostly the moon's own.
            info.AirTint = Normalize(Rgb.Lerp(airBase, sky.Haze, 0.12f));

            // A direction for the planet in the sky: a bearing drawn from the moon's seed, 20 degrees above
            // the horizon.
            var rng = new Rng(hash ^ 172519);
            // a is the bearing around the vertical axis. The fixed 20 degree elevation keeps the
            // planet at the same height above the horizon for every moon.
            float a = rng.Range(0f, 2f * Mathf.PI), el = 20f * Mathf.Deg2Rad;
            // These three components form a unit vector: cos(el) scales the horizontal part, and
            // PlanetY is the height.
            info.PlanetX = Mathf.Cos(el) * Mathf.Cos(a);
            info.PlanetY = Mathf.Sin(el);
            info.PlanetZ = Mathf.Cos(el) * Mathf.Sin(a);

            // The key holds the clean name and the stamp only, so two moons whose names clean to
            // the same string share one bake.
            info.Key = $"{clean}|{stamp}";
            if (!quiet) Plugin.Debug($"[Moon] {moonName}: bake {info.MoonRes}px per face ({moonResTier})" +
                                     (info.Compress ? ", BC1 + mipmaps" : ", RGBA + mipmaps"));
            return info;
        }

        // ---- source: hand-picked table ------------------------------------------------------------------

        // Which hand-picked table entry the moon is filed under, and how it got there: the planet name,
        // then an alias of it, then the level name (as an alias, or with "level" cut off its end), then a
        // known modded name inside the planet's own.
        static string MatchKey(SelectableLevel level, string clean, out string how)
        {
            how = "planet name";
            if (Palettes.Vanilla.ContainsKey(clean)) return clean;
            if (Palettes.Aliases.TryGetValue(clean, out string r) && Palettes.Vanilla.ContainsKey(r))
            { how = $"alias of '{clean}'"; return r; }
            if (level != null && !string.IsNullOrEmpty(level.name))
            {
                string onName = Palettes.CleanName(level.name);
                if (Palettes.Aliases.TryGetValue(onName, out r) && Palettes.Vanilla.ContainsKey(r))
                { how = $"level name '{level.name}'"; return r; }
                // "level" is 5 characters, so "marchlevel" becomes "march" for the lookup.
                if (onName.EndsWith("level") && Palettes.Vanilla.ContainsKey(onName.Substring(0, onName.Length - 5)))
                { how = $"level name '{level.name}'"; return onName.Substring(0, onName.Length - 5); }
            }
            // This is a substring test, so any planet name containing a modded fragment maps to
            // that fragment's entry.
            foreach (string key in ModdedKeys)
                if (clean.Contains(key)) { how = $"name contains '{key}'"; return key; }
            return null;
        }

        // ---- source: the moon's own planet model --------------------------------------------------------

        // The name of another vanilla moon that uses the same planet model, or null if there is none.
        static string SharedVanillaPrefab(SelectableLevel level)
        {
            try
            {
                var start = StartOfRound.Instance;
                // When the round or its level list is not there yet, the model is treated as not
                // shared.
                if (level == null || level.planetPrefab == null || start == null || start.levels == null) return null;
                foreach (var other in start.levels)
                {
                    if (other == null || other == level || other.planetPrefab != level.planetPrefab) continue;
                    var key = Palettes.CleanName(other.PlanetName);
                    // Modded keys are skipped here, so only a real vanilla moon counts as the
                    // owner of a shared model.
                    if (Palettes.Vanilla.ContainsKey(key) && Array.IndexOf(ModdedKeys, key) < 0) return other.PlanetName;
                }
            }
            catch (Exception) { }
            return null;
        }

        // ---- source: level hints ------------------------------------------------------------------------

        // The kind of neutral scheme that fits the level: snow footprints, then words in its description
        // and name, then rainy or flooded weather.
        static string HintKind(SelectableLevel level, out string why)
        {
            why = "no hints";
            if (level == null) return "default";
            if (level.levelIncludesSnowFootprints) { why = "snow footprints"; return "snow"; }
            // The text is padded with spaces at both ends so a hint like "sea " still matches as
            // the last word. The hint lists are searched in order, so the first kind with a hit
            // wins, even over a later kind's word.
            string text = " " + (level.LevelDescription + " " + level.PlanetName).ToLowerInvariant() + " ";
            foreach (var (kind, words) in HintWords)
                foreach (string word in words)
                    if (text.Contains(word)) { why = $"description mentions '{word.Trim()}'"; return kind; }
            // Weather is used only when no word matched.
            if (level.currentWeather == LevelWeatherType.Flooded || level.currentWeather == LevelWeatherType.Rainy)
            { why = $"weather {level.currentWeather}"; return "wet"; }
            return "default";
        }

        // Scale a colour so its brightest channel is 1; a black colour becomes white.
        static Rgb Normalize(Rgb c)
        {
            float mx = Mathf.Max(c.R, Mathf.Max(c.G, c.B));
            // A near-black input becomes white instead of being blown up from noise.
            return mx > 0.001f ? c * (1f / mx) : new Rgb(1f, 1f, 1f);
        }

        // ---- source: the planet model, read out of the prefab -------------------------------------------

        // Reads the moon's planet model and turns its skin into a palette. One small GPU blit of the
        // model's base texture, so any moon gets its own colours with no per-moon work. Cached per moon
        // for the session.
        static MoonPalette Extract(SelectableLevel level, string clean)
        {
            // Hands out a clone, so a caller that sets Source or other fields never changes the
            // cached palette.
            if (_extracted.TryGetValue(clean, out var cached)) return cached.Clone();
            // A moon that failed once is not tried again this session, so a bad model costs one
            // blit and one log line rather than one on every resolve.
            if (_extractFailed.Contains(clean) || level == null || level.planetPrefab == null) return null;
            try
            {
                // Pick the material to read: the bigger the mesh the better, and a textured material counts
                // four times as much as an untextured one.
                Material bestMat = null;
                Texture2D bestTex = null;
                float bestScore = -1f;
                foreach (var r in level.planetPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    // Particle, line and trail renderers are skipped because they are effects, not
                    // the planet's surface.
                    if (r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer) continue;
                    float size = 1f;
                    var mf = r.GetComponent<MeshFilter>();
                    // A renderer with no mesh keeps size 1. Otherwise size is the mesh's bounds
                    // diagonal scaled by the world scale, so a large untextured shell can still
                    // beat a small textured part.
                    if (mf != null && mf.sharedMesh != null) size = mf.sharedMesh.bounds.size.magnitude * r.transform.lossyScale.magnitude;
                    foreach (var mat in r.sharedMaterials)
                    {
                        if (mat == null) continue;
                        var tex = FirstTexture(mat);
                        float score = size * (tex != null ? 4f : 1f);
                        // The comparison is strict, so when scores tie the first material found is
                        // kept.
                        if (score > bestScore) { bestScore = score; bestMat = mat; bestTex = tex; }
                    }
                }
                if (bestMat == null) throw new Exception("no material on planet model");

                // The tint multiplies the texture below, so a tinted white texture still gives the
                // tinted colour.
                Color rzBaseTint = bestMat.HasProperty("_BaseColor") ? bestMat.GetColor("_BaseColor")
                    : bestMat.HasProperty("_Color") ? bestMat.GetColor("_Color") : Color.white;
                Color32[] px = bestTex != null ? ReadSmall(bestTex) : null;
                string src = bestTex != null ? $" (texture {bestTex.name})" : " (material colour)";

                var cols = new List<Rgb>();
                // With no texture, the palette is built from the single tint colour.
                if (px != null)
                    foreach (var c in px) cols.Add(new Rgb(c.r / 255f * rzBaseTint.r, c.g / 255f * rzBaseTint.g, c.b / 255f * rzBaseTint.b));
                else
                    cols.Add(new Rgb(rzBaseTint.r, rzBaseTint.g, rzBaseTint.b));
                var pal = FromColors(cols);
                pal.Source = $"planet model '{level.planetPrefab.name}'{src}";
                _extracted[clean] = pal;
                return pal.Clone();
            }
            catch (Exception ae)
            {
                // Remembered until ClearCache, which is also the only way to retry a moon.
                _extractFailed.Add(clean);
                Plugin.Debug($"[Moon] could not read colours from {level.PlanetName}'s planet model ({ae.Message}); using fallback");
                return null;
            }
        }

        static Texture2D FirstTexture(Material m)
        {
            foreach (var prop in TexProps)
            {
                if (m.HasProperty(prop) && m.GetTexture(prop) is Texture2D t) return t;
            }
            // The named properties are tried first, then mainTexture as a last resort. A non-2D
            // texture yields null.
            return m.mainTexture as Texture2D;
        }

        // Read a skin texture's pixels through a small 64x32 RGBA8 blit, which works for textures that are
        // compressed or not readable on the CPU. It costs a few kilobytes and runs once per moon.
        static Color32[] ReadSmall(Texture2D tex)
        {
            // The blit goes through the GPU, so the source does not need to be CPU-readable or
            // uncompressed. Scaling down to 64x32 averages the skin into 2048 samples.
            var rt = RenderTexture.GetTemporary(64, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            var prev = RenderTexture.active;
            Texture2D probe = null;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                probe = new Texture2D(64, 32, TextureFormat.RGBA32, false);
                probe.ReadPixels(new Rect(0, 0, 64, 32), 0, 0, false);
                probe.Apply(false);
                return probe.GetPixels32();
            }
            finally
            {
                // The previously active render target is restored before the temporary one is
                // released, so the caller's rendering state is unchanged even if the read throws.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                // GetPixels32 returns its own array, so the probe texture can be destroyed after
                // the return value is taken.
                if (probe != null) UnityEngine.Object.Destroy(probe);
            }
        }

        // Derive a small three-band palette from a skin's colours: dark, mid and light bands by brightness,
        // the most saturated tenth as the accent, all lifted to a usable brightness, and a kind read from
        // the mid tone's hue.
        static MoonPalette FromColors(List<Rgb> cols)
        {
            // Colours are sorted by brightness so the bands below are brightness percentiles:
            // 8-30%, 40-60% and 75-96%. The extremes are left out of every band.
            cols.Sort((a, b) => a.Luma.CompareTo(b.Luma));
            Rgb Avg(float from, float to)
            {
                int i0 = Mathf.Clamp((int)(from * cols.Count), 0, cols.Count - 1);
                // The end index is kept at least one past the start, so the average never divides
                // by zero. A single colour (material tint only) gives i0 = 0 and i1 = 1 for every
                // band, so dark, mid and light all equal that colour.
                int i1 = Mathf.Clamp((int)(to * cols.Count), i0 + 1, cols.Count);
                Rgb s = new Rgb(0, 0, 0);
                for (int i = i0; i < i1; i++) s = s + cols[i];
                return s * (1f / (i1 - i0));
            }
            Rgb dark = Avg(0.08f, 0.30f), mid = Avg(0.40f, 0.60f), light = Avg(0.75f, 0.96f);

            // The accent is taken from a separate copy sorted by saturation, so the brightness
            // order used by the bands stays intact.
            var sorted = new List<Rgb>(cols);
            sorted.Sort((a, b) => Sat(b).CompareTo(Sat(a)));
            Rgb accent = new Rgb(0, 0, 0);
            // The top tenth is at least one colour. A 64x32 read gives 2048 colours, so n = 204.
            int n = Mathf.Max(1, sorted.Count / 10);
            for (int i = 0; i < n; i++) accent = accent + sorted[i];
            accent = accent * (1f / n);

            // The lift brings the light band to about 0.78 luma but never darkens. Light luma 0.39
            // gives 2.0, luma 0.9 gives 0.87, clamped to 1, and luma 0.01 is floored to 0.05,
            // giving 15.6, clamped to 3.5.
            float lift = Mathf.Clamp(0.78f / Mathf.Max(0.05f, light.Luma), 1.0f, 3.5f);
            dark = Boost(dark, lift); mid = Boost(mid, lift); light = Boost(light, lift); accent = Boost(accent, lift);

            var p = new MoonPalette { Dark = dark, Mid = mid, Light = light, Accent = accent };

            Color.RGBToHSV(new Color(mid.R, mid.G, mid.B), out float hue, out float sat, out float val);
            // The checks are tested in this order, so a pale bluish model counts as icy even if
            // its mid hue would also pass as green. Anything that matches none stays rock.
            bool icy = light.Luma > 0.70f && light.B >= light.R * 0.95f && sat < 0.25f;
            bool green = hue > 0.20f && hue < 0.45f && sat > 0.15f;
            bool warm = (hue < 0.12f || hue > 0.95f) && sat > 0.25f;

            p.Kind = "rock (from model)";
            if (icy) { p.Kind = "icy (from model)"; p.Ice = 0.6f; p.Craters = 0.7f; p.Maria = 0.25f; p.Polar = 0.6f; }
            else if (green) { p.Kind = "green (from model)"; p.Craters = 0.3f; p.Maria = 0.3f; p.AccentAmount = 0.3f; p.Forest = 0.55f; p.ForestDark = dark; p.ForestLight = mid; p.Water = 0.15f; p.Rivers = 0.5f; p.Clouds = 0.25f; }
            else if (warm) { p.Kind = "warm (from model)"; p.Dunes = 0.5f; p.Ridges = 0.9f; p.Maria = 0.3f; }
            return p;
        }

        static float Sat(Rgb c)
        {
            float mx = Mathf.Max(c.R, Mathf.Max(c.G, c.B)), mn = Mathf.Min(c.R, Mathf.Min(c.G, c.B));
            // Black and near-black count as unsaturated rather than dividing by almost zero.
            return mx <= 0.0001f ? 0f : (mx - mn) / mx;
        }
        // Lift a colour taken from a dark model to a usable brightness, keeping its hue.
        static Rgb Boost(Rgb c, float lift)
        {
            c = c * lift;
            float l = c.Luma;
            // Each channel is pushed 1.15 times further from the luma, which restores saturation
            // that the multiply and later clamping would flatten.
            c = new Rgb(l + (c.R - l) * 1.15f, l + (c.G - l) * 1.15f, l + (c.B - l) * 1.15f);
            // Lifted channels can pass 1, so the clamp keeps the palette in the 0..1 range.
            return new Rgb(Mathf.Clamp01(c.R), Mathf.Clamp01(c.G), Mathf.Clamp01(c.B));
        }
    }
}
