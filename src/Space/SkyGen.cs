using System;
using System.Threading;
using System.Threading.Tasks;

namespace SimpleOrbit.Space
{
    /// Procedural space backdrop: six cube faces (CubeMath order) of sRGB RGBA8, SkyRes² each.
    /// Layers, back to front: haze, nebula clouds (colours, amount, strength, bands and dark dust),
    /// the galaxy band with its rift, the asteroid belt, stars, and a distant ringed planet.
    /// Everything follows from the LookInfo alone, so every player bakes the same sky.
    /// Background workers pause while MoonGen.Hold is set, as MoonGen's do.
    internal static class SkyGen
    {
        private const float Deg = (float)(Math.PI / 180.0);

        private static void Yield() { while (MoonGen.Background && MoonGen.Hold) Thread.Sleep(25); }

        private struct Ctx
        {
            public SkyPalette Sky;
            public PlanetLook Planet;
            public int SNeb, SMix, SDust, SGal, SBelt, SStar, SPlanet;
            public float Amount, Strength, StarProb, StarCells, StarSigma;
            public bool Band;
            public float BAx, BAy, BAz;                 // nebula band axis
            public float GAx, GAy, GAz, RiftOffset;     // galaxy plane normal, rift lane offset
            public float Px, Py, Pz, E1x, E1y, E1z, E2x, E2y, E2z, TanR, SinOpen;
        }

        internal static byte[][] Generate(LookInfo info, int threads)
        {
            int n = Math.Max(1, info.SkyRes);
            var faces = new byte[6][];
            // No sky wanted: a tiny plain black sky.
            if (!info.WantSky || info.Sky == null)
            {
                for (int f = 0; f < 6; f++)
                {
                    faces[f] = new byte[n * n * 4];
                    for (int i = 3; i < faces[f].Length; i += 4) faces[f][i] = 255;
                }
                return faces;
            }

            var sky = info.Sky;
            var rng = new Rng(info.Seed ^ 0x5C1E5);
            var c = new Ctx
            {
                Sky = sky, Planet = sky.Planet,
                SNeb = rng.Int(100000), SMix = rng.Int(100000), SDust = rng.Int(100000),
                SGal = rng.Int(100000), SBelt = rng.Int(100000), SStar = rng.Int(100000), SPlanet = rng.Int(100000),
                Amount = Noise.Clamp01(info.NebulaAmount),
                Strength = Math.Max(0f, info.NebulaStrength) * Math.Max(0f, sky.Nebula),
                // Star cells are about three texels wide; density thins them out.
                StarCells = n / 3f,
                StarProb = Math.Min(0.95f, 0.22f * Math.Max(0f, info.StarDensity) * Math.Max(0f, sky.Stars)),
                StarSigma = 0.12f,
            };
            c.Band = rng.Float() < sky.BandChance;
            rng.UnitVector(out c.BAx, out c.BAy, out c.BAz);
            rng.UnitVector(out c.GAx, out c.GAy, out c.GAz);
            c.RiftOffset = rng.Range(-0.3f, 0.3f) * sky.GalaxyWidth;
            if (c.Planet != null) PlanetFrame(ref c, info);

            var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) };
            for (int face = 0; face < 6; face++)
            {
                var bytes = new byte[n * n * 4];
                int f = face;
                var ctx = c;
                Parallel.For(0, n, po, py =>
                {
                    Yield();
                    float v = 2f * (py + 0.5f) / n - 1f;
                    for (int px = 0; px < n; px++)
                    {
                        float u = 2f * (px + 0.5f) / n - 1f;
                        CubeMath.Dir(f, u, v, out float x, out float y, out float z);
                        Rgb col = Shade(ref ctx, x, y, z);
                        int di = (py * n + px) * 4;
                        bytes[di] = Noise.ToSrgbByte(col.R);
                        bytes[di + 1] = Noise.ToSrgbByte(col.G);
                        bytes[di + 2] = Noise.ToSrgbByte(col.B);
                        bytes[di + 3] = 255;
                    }
                });
                faces[face] = bytes;
            }
            return faces;
        }

        // The planet's frame: e1/e2 span the view plane around its direction, turned by TiltDeg.
        private static void PlanetFrame(ref Ctx c, LookInfo info)
        {
            var pl = c.Planet;
            float l = (float)Math.Sqrt(info.PlanetX * info.PlanetX + info.PlanetY * info.PlanetY + info.PlanetZ * info.PlanetZ);
            if (l < 1e-6f) { c.Px = 0f; c.Py = 0f; c.Pz = 1f; }
            else { c.Px = info.PlanetX / l; c.Py = info.PlanetY / l; c.Pz = info.PlanetZ / l; }
            // Horizontal right vector (up x dir), falling back to +X when looking straight up.
            float ax = c.Pz, az = -c.Px;
            float al = (float)Math.Sqrt(ax * ax + az * az);
            if (al < 1e-5f) { ax = 1f; az = 0f; al = 1f; }
            ax /= al; az /= al;
            // b = dir x a, the view-plane up.
            float bx = c.Py * az, by = c.Pz * ax - c.Px * az, bz = -c.Py * ax;
            float t = pl.TiltDeg * Deg, ct = (float)Math.Cos(t), st = (float)Math.Sin(t);
            c.E1x = ax * ct + bx * st; c.E1y = by * st; c.E1z = az * ct + bz * st;
            c.E2x = -ax * st + bx * ct; c.E2y = by * ct; c.E2z = -az * st + bz * ct;
            c.TanR = (float)Math.Tan(Math.Max(0.1f, pl.RadiusDeg) * Deg);
            c.SinOpen = Math.Max(0.02f, (float)Math.Sin(Math.Abs(pl.OpenDeg) * Deg));
        }

        private static Rgb Shade(ref Ctx c, float x, float y, float z)
        {
            var s = c.Sky;
            Rgb col = s.Haze * 0.012f;

            // Nebula: clouds cover more sky as the amount rises; strength scales their light.
            if (c.Amount > 0f && c.Strength > 0f)
            {
                float d = Noise.Fbm(x * 2.2f, y * 2.2f, z * 2.2f, 5, c.SNeb);
                float cover = Noise.SmoothStep(0.55f - 0.75f * c.Amount, 0.95f - 0.55f * c.Amount, d);
                if (c.Band)
                {
                    float off = x * c.BAx + y * c.BAy + z * c.BAz;
                    cover *= 0.35f + 0.65f * (float)Math.Exp(-off * off / 0.08f);
                }
                float mix = Noise.Clamp01(0.5f + Noise.Fbm(x * 3.1f, y * 3.1f, z * 3.1f, 3, c.SMix));
                Rgb neb = Rgb.Lerp(s.NebulaA, s.NebulaB, mix);
                neb = Rgb.Lerp(neb, s.Core, Noise.SmoothStep(0.55f, 1f, cover * (0.6f + 0.4f * d)) * 0.5f);
                float dust = Noise.SmoothStep(0.35f, 0.8f, Noise.Ridged(x * 4f, y * 4f, z * 4f, 4, c.SDust));
                float lum = cover * cover * 0.22f * c.Strength * (0.4f + 0.6f * c.Amount) * (1f - s.Dust * 0.8f * dust);
                col = col + neb * lum;
            }

            // Galaxy band along the great circle normal to GA, split by a dark rift.
            if (s.Galaxy > 0f)
            {
                float h = x * c.GAx + y * c.GAy + z * c.GAz;
                float w = Math.Max(0.02f, s.GalaxyWidth);
                float band = (float)Math.Exp(-h * h / (w * w));
                float clump = 0.55f + 0.45f * Noise.Fbm(x * 6f, y * 6f, z * 6f, 4, c.SGal);
                float rd = (h - c.RiftOffset) / (w * 0.3f);
                float rift = 1f - s.Rift * (float)Math.Exp(-rd * rd) * Noise.SmoothStep(-0.3f, 0.4f, Noise.Fbm(x * 4f, y * 4f, z * 4f, 3, c.SGal + 7));
                col = col + s.GalaxyTint * (0.1f * s.Galaxy * band * clump * Math.Max(0f, rift));
            }

            // Asteroid belt: a clumpy ring of grit at BeltLat degrees above the horizon.
            if (s.Belt > 0f)
            {
                float lat = (float)Math.Asin(Math.Max(-1f, Math.Min(1f, y))) / Deg;
                float bd = (lat - s.BeltLat) / 2.2f;
                float ring = (float)Math.Exp(-bd * bd);
                if (ring > 0.01f)
                {
                    float grit = Noise.SmoothStep(0.1f, 0.7f, Noise.Fbm(x * 40f, y * 40f, z * 40f, 3, c.SBelt));
                    col = col + s.BeltTint * (0.2f * s.Belt * ring * (0.25f + 0.75f * grit));
                }
            }

            col = col + Stars(ref c, x, y, z);

            if (c.Planet != null) col = Planet(ref c, col, x, y, z);
            return col;
        }

        // Point stars on a 3-D lattice of direction space, so they never break at a cube seam.
        private static Rgb Stars(ref Ctx c, float x, float y, float z)
        {
            var s = c.Sky;
            float k = c.StarCells;
            float gx = x * k, gy = y * k, gz = z * k;
            int bx = (int)Math.Floor(gx), by = (int)Math.Floor(gy), bz = (int)Math.Floor(gz);
            // The eight cells nearest the point cover every star close enough to light it.
            int ox = gx - bx < 0.5f ? -1 : 0, oy = gy - by < 0.5f ? -1 : 0, oz = gz - bz < 0.5f ? -1 : 0;
            float lum = 0f, warm = 0f;
            for (int i = 0; i < 8; i++)
            {
                int cx = bx + ox + (i & 1), cy = by + oy + ((i >> 1) & 1), cz = bz + oz + ((i >> 2) & 1);
                if (Noise.Hash01(cx, cy, cz, c.SStar) >= c.StarProb) continue;
                float sx = cx + Noise.Hash01(cx, cy, cz, c.SStar + 1);
                float sy = cy + Noise.Hash01(cx, cy, cz, c.SStar + 2);
                float sz = cz + Noise.Hash01(cx, cy, cz, c.SStar + 3);
                float dx = gx - sx, dy = gy - sy, dz = gz - sz;
                float d2 = dx * dx + dy * dy + dz * dz;
                if (d2 > 0.25f) continue;
                // Most stars are faint; a BrightFrac-sized tail reaches StarBright.
                float m = Noise.Hash01(cx, cy, cz, c.SStar + 4);
                float b = 0.05f + 0.5f * m * m * m;
                if (m > 1f - 0.04f * s.BrightFrac) b += 1.6f * s.StarBright;
                float g = b * (float)Math.Exp(-d2 / (2f * c.StarSigma * c.StarSigma));
                lum += g;
                warm += g * (Noise.Hash01(cx, cy, cz, c.SStar + 5) - 0.5f);
            }
            if (lum <= 0f) return default;
            float t = warm / lum * 0.4f;
            return new Rgb(s.StarTint.R * (1f + t), s.StarTint.G, s.StarTint.B * (1f - t)) * lum;
        }

        // The ringed planet, centred on (PlanetX, PlanetY, PlanetZ): banded body, lit from one
        // side, with a ring ellipse whose near half crosses in front of the body.
        private static Rgb Planet(ref Ctx c, Rgb back, float x, float y, float z)
        {
            var pl = c.Planet;
            float dp = x * c.Px + y * c.Py + z * c.Pz;
            if (dp <= 0f) return back;
            // Tangent-plane coordinates in body radii.
            float px = (x * c.E1x + y * c.E1y + z * c.E1z) / dp / c.TanR;
            float py = (x * c.E2x + y * c.E2y + z * c.E2z) / dp / c.TanR;
            float rb2 = px * px + py * py;
            if (rb2 > pl.RingOuter * pl.RingOuter + 1f && rb2 > 1f) return back;

            Rgb col = back;
            bool onBody = rb2 <= 1f;
            if (onBody)
            {
                float zz = (float)Math.Sqrt(1f - rb2);
                // Latitude bands, wobbled by noise; Bands sets their contrast.
                float wob = 0.25f * Noise.Fbm(px * 3f, py * 9f, zz * 3f, 3, c.SPlanet);
                float band = (float)Math.Sin((py + wob) * 9f);
                Rgb body = band >= 0f ? Rgb.Lerp(pl.BandB, pl.BandA, band) : Rgb.Lerp(pl.BandB, pl.BandC, -band);
                body = Rgb.Lerp(pl.BandB, body, Noise.Clamp01(pl.Bands));
                float light = Noise.Clamp01(0.15f + 0.85f * (0.6f * px + 0.2f * py + 0.77f * zz));
                col = body * (0.5f * light * (0.6f + 0.4f * zz));
            }
            float rr = (float)Math.Sqrt(px * px + (py / c.SinOpen) * (py / c.SinOpen));
            if (rr >= pl.RingInner && rr <= pl.RingOuter && (!onBody || py < 0f))
            {
                float rt = (rr - pl.RingInner) / Math.Max(1e-3f, pl.RingOuter - pl.RingInner);
                float lanes = 0.6f + 0.4f * (float)Math.Sin(rt * 37f + Noise.Perlin(rt * 20f, 0f, 0f, c.SPlanet + 1) * 3f);
                Rgb ring = Rgb.Lerp(pl.RingA, pl.RingB, rt) * (0.35f * lanes);
                float edge = Noise.SmoothStep(0f, 0.06f, rt) * Noise.SmoothStep(1f, 0.94f, rt);
                col = Rgb.Lerp(col, ring, 0.85f * edge);
            }
            return col;
        }
    }
}
