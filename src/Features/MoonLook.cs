using System;
using System.Collections.Generic;
using SimpleOrbit.Space;
using UnityEngine;

namespace SimpleOrbit.Features
{
    /// <summary>
    /// Picks the look recipes for the current moon and hands back everything the
    /// bake needs in one <see cref="LookInfo"/>. Also carries the per-level colour
    /// extraction.
    /// </summary>
    internal static class MoonLook
    {
        /// <summary>
        /// Clears the extraction cache.
        /// </summary>
        internal static void ClearCache()
        {
            // Failures are cleared too, so levels that failed once are read again.
            _extracted.Clear();
            _extractFailed.Clear();
        }

        internal static LookInfo Resolve(SelectableLevel level, int stamp, bool quiet = false)
        {
            // A null level resolves under the name "orbit".
            string raw = level != null ? level.PlanetName : "orbit";
            string clean = Palettes.CleanName(raw);
            // The seed depends only on the cleaned name, so levels with the same cleaned name
            // share seed, sky pick and planet direction.
            int seed = Palettes.StableHash(clean);

            string matchKey = MatchKey(level, clean, out string matchHow);
            bool known = matchKey != null;
            (MoonPalette Palette, string Sky) knownScheme = default;
            if (known) knownScheme = Palettes.Vanilla[matchKey];

            MoonPalette palette = null;
            // Planet always tries the model. Auto tries it only for levels the table doesn't know.
            // Any other source goes straight to the table or hints.
            switch (LookSync.Colors)
            {
                case MoonColorSource.Planet:
                case MoonColorSource.Auto when !known:
                    string shared = SharedVanillaPrefab(level);
                    // The shared-prefab skip applies only to unknown levels; a known level with
                    // Planet still reads its own model.
                    if (shared != null && !known)
                    {
                        if (!quiet)
                            Plugin.Debug(
                                $"[Moon] {raw}: planet model is shared with {shared}, not reading its colours");
                    }
                    else
                        palette = Extract(level, clean);
                    break;
            }

            // A recognised name with no model colours keeps its hand-picked
            // palette.
            if (palette == null && known)
            {
                // Clone so setting Source never touches the table's entry.
                palette = knownScheme.Palette.Clone();
                palette.Source = matchKey == clean ? "hand-picked table" : $"hand-picked table ('{matchKey}', {matchHow})";
            }

            // The hint palette is the last step, so palette is never null after this.
            if (palette == null)
            {
                // No model colours and no hand-picked scheme: a guess from
                // weather, name and description words.
                string hint = HintKind(level, out string why);
                palette = Palettes.Hint(hint).Clone();
                palette.Source = $"neutral scheme from level hints ({why})";
            }
            if (!quiet)
                Plugin.Debug($"[Moon] {raw} (level '{(level != null ? level.name : "-")}'): {palette.Kind}, from {palette.Source}");

            SkyPalette sky = null;
            // Sky precedence: explicit choice, auto look, the known scheme's sky, then a seeded
            // pick. Each later step runs only if the earlier one gave null.
            if (LookSync.Palette != SkyPaletteChoice.Auto)
                sky = Palettes.SkyByName(LookSync.Palette.ToString());
            if (sky == null && LookSync.Looks)
                sky = Palettes.AutoLook(matchKey ?? clean, seed, LookSync.ExtendedRoster);
            if (sky == null && known)
                sky = Palettes.SkyByName(knownScheme.Sky);
            // Masking with int.MaxValue keeps the index non-negative, because C# % keeps the sign.
            // For example, seed -1 gives -1 >> 8 = -1, and masked that is 2147483647.
            if (sky == null)
                sky = Palettes.Sky[((seed >> 8) & int.MaxValue) % Palettes.Sky.Length];

            // Clone before stripping the planet or belt, so the shared sky entry keeps them for
            // later calls.
            if ((sky.Planet != null && !LookSync.Planets) || (sky.Belt > 0 && !LookSync.Belts))
            {
                sky = sky.Clone();
                if (!LookSync.Planets) sky.Planet = null;
                if (!LookSync.Belts) sky.Belt = 0;
            }

            bool wantSky = Plugin.ProceduralSky;
            bool wantMoon = Plugin.ProceduralMoon;
            // Resolutions, compression and NebulaAmount come from local config, not LookSync, so
            // they are not synchronised with the host.
            var info = new LookInfo
            {
                MoonName = raw,
                Seed = seed,
                Sky = sky,
                Moon = palette,
                WantSky = wantSky,
                WantMoon = wantMoon,
                SkyRes = wantSky ? ModConfig.SkyResolution.Value : 16,
                MoonRes = ModConfig.EffectiveMoonResolution(out string capNote),
                Compress = LookCache.CanCompress,
                StarDensity = LookSync.StarDensity,
                NebulaStrength = LookSync.Nebula,
                NebulaAmount = Mathf.Clamp01(ModConfig.NebulaAmount.Value)
            };
            // Mid is blended 60% toward light, then 15% toward accent, and scaled so the brightest
            // channel is 1. For example, (0.2, 0.4, 0.5) becomes (0.4, 0.8, 1.0).
            info.MoonLight = Normalize(Rgb.Lerp(Rgb.Lerp(palette.Mid, palette.Light, 0.6f), palette.Accent, 0.15f));
            // Air tint comes from the palette's recorded atmosphere when it has
            // one, else from the moon's own surface colours.
            Rgb air = palette.HasAir ? palette.Air : Rgb.Lerp(Rgb.Lerp(palette.Mid, palette.Light, 0.6f), new Rgb(0.85f, 0.9f, 1f), 0.5f);
            // A 12% pull toward the sky's haze ties the air tint to the chosen sky.
            info.AirTint = Normalize(Rgb.Lerp(air, sky.Haze, 0.12f));

            // The generator is seeded only from the name's seed, so a given name always puts the
            // planet in the same heading.
            var rng = new Rng(seed ^ 0x2A1E7);
            float heading = rng.Range(0f, Mathf.PI * 2f);
            // Fixed 20° elevation. The three components form a unit vector, since cos²p(cos²h +
            // sin²h) + sin²p = 1.
            float pitch = 20f * Mathf.Deg2Rad;
            info.PlanetX = Mathf.Cos(pitch) * Mathf.Cos(heading);
            info.PlanetY = Mathf.Sin(pitch);
            info.PlanetZ = Mathf.Cos(pitch) * Mathf.Sin(heading);

            // A new stamp gives a new key for the same level.
            info.Key = $"{clean}|{stamp}";
            if (!quiet)
                Plugin.Debug($"[Moon] {raw}: bake {info.MoonRes}px per face ({capNote})" +
                    (info.Compress ? ", BC1 + mipmaps" : ", RGBA + mipmaps"));
            return info;
        }

        // Which hand-picked table entry a level belongs to: its own clean name,
        // an alias of it, its level object's name (or alias), and finally a
        // known modded planet's key contained in the name.
        static string MatchKey(SelectableLevel level, string clean, out string how)
        {
            how = "planet name";
            // Precedence is exact name, then alias, then level object name (alias, then a "level"
            // suffix), then containment of a modded key.
            if (Palettes.Vanilla.ContainsKey(clean)) return clean;
            if (Palettes.Aliases.TryGetValue(clean, out string aliased) && Palettes.Vanilla.ContainsKey(aliased))
            {
                how = $"alias of '{clean}'";
                return aliased;
            }
            if (level != null && !string.IsNullOrEmpty(level.name))
            {
                string fromLevel = Palettes.CleanName(level.name);
                if (Palettes.Aliases.TryGetValue(fromLevel, out string byLevel) && Palettes.Vanilla.ContainsKey(byLevel))
                {
                    how = $"level name '{level.name}'";
                    return byLevel;
                }
                // Strips the five-letter "level" suffix, so "xlevel" tries "x".
                if (fromLevel.EndsWith("level") && Palettes.Vanilla.ContainsKey(fromLevel.Substring(0, fromLevel.Length - 5)))
                {
                    how = $"level name '{level.name}'";
                    return fromLevel.Substring(0, fromLevel.Length - 5);
                }
            }
            // Known modded planets are matched on containment of their key in
            // the name.
            foreach (string key in ModdedKeys)
                if (clean.Contains(key)) { how = $"name contains '{key}'"; return key; }
            // Null means unrecognised; Resolve then treats the level as unknown.
            return null;
        }

        // A level whose prefab is a vanilla planet's would only read that
        // planet's colours again, so report the vanilla planet instead.
        static string SharedVanillaPrefab(SelectableLevel level)
        {
            // Any exception counts as "not shared".
            try
            {
                var round = StartOfRound.Instance;
                if (level == null || level.planetPrefab == null || round == null || round.levels == null)
                    return null;
                // The first other level with the same prefab reference and a table name that is
                // not a modded key wins.
                foreach (var other in round.levels)
                    if (other != null && other != level && other.planetPrefab == level.planetPrefab &&
                        Palettes.Vanilla.ContainsKey(Palettes.CleanName(other.PlanetName)) &&
                        Array.IndexOf(ModdedKeys, Palettes.CleanName(other.PlanetName)) < 0)
                        return other.PlanetName;
            }
            catch (Exception) { }
            return null;
        }

        // ---------------------------------------------------------------------
        // Level hints - the neutral fallback's three ingredients
        // ---------------------------------------------------------------------

        // Keyword sets per hint kind, checked against the level's
        // description+name (lowercased, space-padded). Generic words only;
        // planet-specific colours still come from real model colours or
        // named palettes.
        static readonly (string kind, string[] words)[] HintWords =
        {
            ("snow", new[] { "snow", "ice", "icy", "frozen", "blizzard", "tundra",
                "glacier", "frost", "arctic", "cold" }),
            ("volcanic", new[] { "volcan", "lava", "magma", "ash", "obsidian",
                "molten", "basalt" }),
            ("desert", new[] { "desert", "dune", "sand", "arid", " dust", "mining",
                "mine", "quarry", "canyon", "mesa", "barren", "dry", "wasteland", "crater" }),
            ("ocean", new[] { "ocean", "sea ", "island", "archipelago", "coast",
                "tidal" }),
            ("forest", new[] { "forest", "jungle", "swamp", "marsh", "lush",
                "overgrown", "trees", "woods", "valley", "grass", "meadow", "bog" }),
            ("industrial", new[] { "factory", "industrial", "facility", "city",
                "urban", "refinery", "plant", "warehouse" }),
            ("wet", new[] { "rain", "storm", "wet", "flood", "mud", "river", "lake" })
        };

        /// <summary>
        /// Order matters: snow footprints beat words, HintWords are tried in list order with the
        /// first hit winning, and weather is checked last.
        /// </summary>
        static string HintKind(SelectableLevel level, out string why)
        {
            why = "no hints";
            if (level == null) return "default";
            if (level.levelIncludesSnowFootprints) { why = "snow footprints"; return "snow"; }
            // Padding with spaces lets entries with a leading or trailing space, like " dust" (not
            // inside "industrial") or "sea ", match at either end of the text. A null description
            // concatenates as empty.
            string text = (" " + (level.LevelDescription + " " + level.PlanetName).ToLowerInvariant() + " ");
            foreach (var (hint, words) in HintWords)
                foreach (string w in words)
                    if (text.Contains(w)) { why = $"description mentions '{w.Trim()}'"; return hint; }
            if (level.currentWeather == LevelWeatherType.Flooded || level.currentWeather == LevelWeatherType.Rainy)
            { why = $"weather {level.currentWeather}"; return "wet"; }
            return "default";
        }

        /// <summary>
        /// Scales the brightest channel to 1. Near-black input (max ≤ 0.001) becomes white instead
        /// of dividing by almost zero.
        /// </summary>
        static Rgb Normalize(Rgb c)
        {
            float m = Mathf.Max(c.R, Mathf.Max(c.G, c.B));
            return m > 1e-3f ? c * (1f / m) : new Rgb(1f, 1f, 1f);
        }

        /// <summary>
        /// Keyed by cleaned name. Entries are stored once and handed out as clones, so callers can
        /// edit their copy.
        /// </summary>
        static readonly Dictionary<string, MoonPalette> _extracted =
            new Dictionary<string, MoonPalette>();
        /// <summary>
        /// Remembered failures stop the model from being scanned on every resolve until ClearCache.
        /// </summary>
        static readonly HashSet<string> _extractFailed = new HashSet<string>();
        static readonly string[] ModdedKeys = { "tithe", "vesper" };

        // Extract colours from a level's planet model. The model is usually ONE
        // atlas covering the whole planet, so the renderer with the biggest
        // world-space size (preferring one with a texture) is the planet body
        // itself, and the texture's own pixels are its map. When there is no
        // texture, the material's colour alone sets the palette.
        static MoonPalette Extract(SelectableLevel level, string clean)
        {
            // A cached result is returned even when level is null.
            if (_extracted.TryGetValue(clean, out var done))
                return done.Clone();
            if (_extractFailed.Contains(clean) || level == null || level.planetPrefab == null)
                return null;

            try
            {
                Material best = null;
                float bestScore = -1f;
                Texture2D bestTex = null;
                foreach (var r in level.planetPrefab.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)
                        continue;
                    // Renderers without a MeshFilter mesh all score with radius 1.
                    float radius = 1f;
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                        radius = mf.sharedMesh.bounds.size.magnitude * r.transform.lossyScale.magnitude;
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        var tex = FirstTexture(m);
                        // A textured material wins unless an untextured one is over four times
                        // larger. With equal scores the first one found is kept.
                        float score = radius * (tex != null ? 4f : 1f);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = m;
                            bestTex = tex;
                        }
                    }
                }
                // Thrown so the catch records the failure like any other.
                if (best == null) throw new Exception("no material on planet model");
                // The material tint multiplies every texel; white when neither property exists.
                Color baseCol = best.HasProperty("_BaseColor") ? best.GetColor("_BaseColor") :
                    best.HasProperty("_Color") ? best.GetColor("_Color") : Color.white;
                Color32[] small = bestTex != null ? ReadSmall(bestTex) : null;

                var cols = new List<Rgb>();
                if (small != null)
                    foreach (var c in small)
                        cols.Add(new Rgb(c.r / 255f * baseCol.r, c.g / 255f * baseCol.g, c.b / 255f * baseCol.b));
                else
                    cols.Add(new Rgb(baseCol.r, baseCol.g, baseCol.b));
                var result = FromColors(cols);
                string detail = bestTex != null ? "texture " + bestTex.name : "material colour";
                result.Source = $"planet model '{level.planetPrefab.name}' ({detail})";
                _extracted[clean] = result;
                return result.Clone();
            }
            catch (Exception e)
            {
                // Level is non-null here, because the null case returned before the try.
                _extractFailed.Add(clean);
                Plugin.Debug($"[Moon] could not read colours from {level.PlanetName}'s planet model ({e.Message}); using fallback");
                return null;
            }
        }

        static Texture2D FirstTexture(Material m)
        {
            // The first property holding a Texture2D wins; other texture types are skipped.
            string[] names = { "_BaseColorMap", "_MainTex", "_BaseMap", "_UnlitColorMap", "_ColorMap", "_EmissiveColorMap" };
            foreach (string n in names)
                if (m.HasProperty(n) && m.GetTexture(n) is Texture2D t) return t;
            return m.mainTexture as Texture2D;
        }

        // Decode an atlas by rendering it through the GPU into a small 64x32
        // target and reading that back, so textures without readable CPU data
        // still give their colours.
        static Color32[] ReadSmall(Texture2D tex)
        {
            RenderTexture small = RenderTexture.GetTemporary(64, 32, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads the active render target, so the previous one is saved and restored
            // in finally.
            RenderTexture prev = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(tex, small);
                RenderTexture.active = small;
                copy = new Texture2D(64, 32, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(0, 0, 64, 32), 0, 0, false);
                copy.Apply(false);
                return copy.GetPixels32();
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(small);
                // GetPixels32 has already returned its array before the copy is destroyed.
                if (copy != null) UnityEngine.Object.Destroy(copy);
            }
        }

        // Turn a bag of sampled body colours into a MoonPalette: dark = deepest
        // average, mid = middle band, light = highlights, accent = the most
        // *saturated* average (decoration colour if present, else same as light).
        static MoonPalette FromColors(List<Rgb> cols)
        {
            // Sorts the caller's list in place by luma, darkest first.
            cols.Sort((a, b2) => a.Luma.CompareTo(b2.Luma));
            Rgb Avg(float from, float to)
            {
                int i = Mathf.Clamp((int)(from * cols.Count), 0, cols.Count - 1);
                // Each band holds at least one colour. With a single sample, all three bands are
                // that sample. With 2048 samples, dark averages indices 163 to 613.
                int j = Mathf.Clamp((int)(to * cols.Count), i + 1, cols.Count);
                Rgb s = default; for (int k = i; k < j; k++) s = s + cols[k];
                return s * (1f / (j - i));
            }
            Rgb dark = Avg(0.08f, 0.3f), mid = Avg(0.4f, 0.6f), light = Avg(0.75f, 0.96f);
            var bySat = new List<Rgb>(cols);
            bySat.Sort((a, b2) => Sat(b2).CompareTo(Sat(a)));
            // Accent is the mean of the top tenth by saturation, at least one colour; 2048 samples
            // give 204.
            Rgb accent = default; int n = Mathf.Max(1, bySat.Count / 10);
            for (int k = 0; k < n; k++) accent = accent + bySat[k];
            accent = accent * (1f / n);

            // Lift the colours so the highlights reach a usable brightness.
            float lift = Mathf.Clamp(0.78f / Mathf.Max(0.05f, light.Luma), 1f, 3.5f);
            // The lift aims light's luma at 0.78 and never darkens. Luma 0.3 gives ×2.6, 0.1 is
            // capped at ×3.5, and 0.9 stays ×1.
            dark = Boost(dark, lift); mid = Boost(mid, lift);
            light = Boost(light, lift); accent = Boost(accent, lift);

            var pl = new MoonPalette { Dark = dark, Mid = mid, Light = light, Accent = accent };
            Color.RGBToHSV(new Color(mid.R, mid.G, mid.B), out float h, out float s, out float v);
            // Hue and saturation come from mid. The checks run in the order icy, green, warm; rock
            // is the default.
            bool icy = light.Luma > 0.7f && light.B >= light.R * 0.95f && s < 0.25f;
            bool green = h > 0.2f && h < 0.45f && s > 0.15f;
            bool warm = (h < 0.12f || h > 0.95f) && s > 0.25f;
            pl.Kind = "rock (from model)";
            if (icy) { pl.Kind = "icy (from model)"; pl.Ice = 0.6f; pl.Craters = 0.7f;
                pl.Maria = 0.25f; pl.Polar = 0.6f; }
            else if (green)
            {
                pl.Kind = "green (from model)";
                pl.Craters = 0.3f; pl.Maria = 0.3f; pl.AccentAmount = 0.3f;
                pl.Forest = 0.55f; pl.ForestDark = dark; pl.ForestLight = mid;
                pl.Water = 0.15f; pl.Rivers = 0.5f; pl.Clouds = 0.25f;
            }
            else if (warm) { pl.Kind = "warm (from model)"; pl.Dunes = 0.5f; pl.Ridges = 0.9f;
                pl.Maria = 0.3f; }
            return pl;
        }

        static float Sat(Rgb c)
        {
            float mx = Mathf.Max(c.R, Mathf.Max(c.G, c.B)), mn = Mathf.Min(c.R, Mathf.Min(c.G, c.B));
            // HSV-style saturation; black gives 0 instead of dividing by zero.
            return mx > 1e-4f ? (mx - mn) / mx : 0f;
        }

        static Rgb Boost(Rgb c, float lift)
        {
            c = c * lift;
            float l = c.Luma; // games bake dim/linear colours; boost contrast a little
            // Channels are pushed 15% away from luma after the lift, and the clamp comes last so
            // it also catches overshoot from both steps.
            c = new Rgb(l + (c.R - l) * 1.15f, l + (c.G - l) * 1.15f, l + (c.B - l) * 1.15f);
            return new Rgb(Mathf.Clamp01(c.R), Mathf.Clamp01(c.G), Mathf.Clamp01(c.B));
        }
    }
}
