/*
 * Builds six RGBA cube-face textures of a procedural moon with shading baked in, plus a 64×64
 * reflectivity mask for each face. Generate draws every seed, direction and crater setting from
 * seeded Rng streams in a fixed order, collects them in a Ctx, and sets sea level by sampling
 * LandCoarse. Each face then runs three passes. The first evaluates CoarseFields on a grid sampled
 * every S texels. The second builds a height grid with a one-texel border from bilinear lookups,
 * Craters and BigCraters. The third composes colour and shading per texel. The height, land, fine
 * and coarse buffers are shared by all faces, so faces are processed one at a time. Rows within a
 * face run in parallel, and each row calls Yield so it pauses while Hold is set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SimpleOrbit.Space
{
    /// Procedural moon/planet surface textures: six cube faces of RGBA albedo with baked shading, plus coarse reflectivity masks.
    /// Features: crater lattices at several scales, oversized craters, dune fields with an optional second orientation, canyon networks,
    /// mesa fields with flat tops, impact scars, streaks, water, rivers, forests, industrial sites, ice, polar caps and clouds.
    /// Background workers pause while Hold is set.
    internal static class MoonGen
    {
        /// <summary>
        /// An oversized crater: a centre direction (X, Y, Z), normalised in Generate, and an
        /// angular radius R. BigCraters compares R with acos angles, so R is in radians.
        /// </summary>
        private struct BigCrater
        {
            public float X, Y, Z, R;
        }
        /// <summary>
        /// Spacing of the coarse grid, in texels; coarse fields are evaluated once per S×S block
        /// and interpolated in between.
        /// </summary>
        private const int S = 4;
        /// <summary>
        /// Per-thread flag. Yield blocks only on threads where this is true.
        /// </summary>
        [ThreadStatic] internal static bool Background;
        /// <summary>
        /// Shared pause switch. Rows that call Yield on a thread with Background set wait while it
        /// stays true.
        /// </summary>
        internal static volatile bool Hold;

        /// <summary>
        /// Sleeps in 25 ms steps until Hold clears. It is called once at the start of each height
        /// and colour row, not per texel, so a pause takes effect at the next row.
        /// </summary>
        private static void Yield() { while (Background && Hold) Thread.Sleep(25); }
        /// <summary>
        /// Side length of each face's reflectivity mask; each mask cell averages a square block of
        /// texels.
        /// </summary>
        private const int MaskRes = 64;

        /// <summary>
        /// Slot indices into the coarse field array. CoarseFields fills a slot only when its
        /// feature is enabled, and the colour pass reads a slot only under the same condition.
        /// </summary>
        private const int FLg = 0;
        private const int FMd = 1;
        private const int FRg = 2;
        private const int FCn = 3;
        private const int FRv = 4;
        private const int FRv2 = 5;
        private const int FFo = 6;
        private const int FCl = 7;
        private const int FAc = 8;
        private const int FIc = 9;
        private const int FDw = 10;
        private const int FSc = 11;
        private const int FInd = 12;
        private const int FMs = 13;
        private const int FSt = 14;
        private const int FDs = 15;
        /// <summary>
        /// Number of coarse slots; one cw×cw array is allocated per slot.
        /// </summary>
        private const int FCount = 16;

        /// <summary>
        /// Returns six byte arrays of n*n*4 RGBA texels, one per face as indexed by CubeMath.Dir.
        /// It also writes the first big crater's centre, the masks and MaskRes back into info.
        /// threads is clamped to at least 1.
        /// </summary>
        internal static byte[][] Generate(LookInfo info, int threads)
        {
            var n = info.MoonRes;
            var p = info.Moon;
            // The draws from this stream depend on their order: inserting, removing or reordering
            // any call shifts every later seed, direction and crater placement.
            var rng = new Rng(info.Seed ^ 0xA11CE);

            // crater layers: seven lattice scales, larger ones shallower
            var scales = new float[] { 3.2f, 6f, 11f, 21f, 40f, 80f, 150f };
            // pres scales the fraction of lattice cells holding a crater, and depths sets bowl
            // depth; both are indexed together with scales.
            var pres = new float[] { 0.45f, 0.55f, 0.6f, 0.65f, 0.7f, 0.7f, 0.65f };
            var depths = new float[] { 0.22f, 0.16f, 0.11f, 0.07f, 0.045f, 0.025f, 0.014f };
            var layers = new CraterLayer[scales.Length];
            for (var i = 0; i < layers.Length; i++)
            {
                // Only the rotation matrix comes from RandomRotation; scale, presence, depth and
                // seed are filled in below.
                RandomRotation(ref rng, out var l);
                l.Scale = scales[i];
                var dens = p.Craters;
                // Worlds with water or forest get sparser craters: density is halved on the three
                // finest scales and cut to 35% on the coarser ones.
                if (p.Water > 0f || p.Forest > 0f) dens *= i < 3 ? 0.5f : 0.35f;
                // With dens 1 on the finest layer: 0.45 * (0.35 + 0.65) = 0.45. Density is capped
                // at 1.4, and presence at 0.95 for every layer. With dens 0 the layer still has
                // presence 0.45 * 0.35, but its depth is zero, so Craters skips it.
                l.Presence = Math.Min(0.95f, pres[i] * (0.35f + 0.65f * Math.Min(1.4f, dens)));
                // Depth scales linearly with crater density, so Craters = 0 removes every lattice
                // crater.
                l.Depth = depths[i] * dens;
                l.Seed = rng.Int(1000000);
                layers[i] = l;
            }
            var sLow = rng.Int(100000);
            var sDune = rng.Int(100000);
            var sRidge = rng.Int(100000);
            var sAccent = rng.Int(100000);
            var sIce = rng.Int(100000);
            var sMicro = rng.Int(100000);
            var sDune2 = rng.Int(100000);
            var sMare = rng.Int(100000);
            var sCanyon = rng.Int(100000);
            var sRiver = rng.Int(100000);
            var sRiver2 = rng.Int(100000);
            var sForest = rng.Int(100000);
            var sCloud = rng.Int(100000);
            var sScar = rng.Int(100000);
            var sIndustry = rng.Int(100000);
            var sWarp = rng.Int(100000);
            var sTrack = rng.Int(100000);
            var o1 = rng.Range(-40f, 40f);
            var o2 = rng.Range(-40f, 40f);
            var o3 = rng.Range(-40f, 40f);
            rng.UnitVector(out float dax, out float day, out float daz);     // dune orientation A
            rng.UnitVector(out float sax, out float say, out float saz);     // scar stripe direction
            rng.UnitVector(out float lx, out float ly, out float lz);        // light direction (moon-fixed)
            // A second stream with its own seed, so the streak, mesa, dune-B and mottle values
            // never shift draws from the main stream.
            var rrng = new Rng(info.Seed ^ 0xD0577);
            rrng.UnitVector(out float wdx, out float wdy, out float wdz);    // streak "downstream" axis
            // Gives two unit vectors perpendicular to the streak axis. Streak noise is sampled
            // along these at a much higher frequency than along the axis.
            Perp(wdx, wdy, wdz, out float e1x, out float e1y, out float e1z, out float e2x, out float e2y, out float e2z);
            rrng.UnitVector(out float dbx, out float dby, out float dbz);    // dune orientation B for regions
            var sMesa = rrng.Int(100000);
            var sStreakT = rrng.Int(100000);
            var sDun = rrng.Int(100000);
            var sMottle = rrng.Int(100000);

            // oversized craters; the first one has the full size
            var big = new BigCrater[Math.Max(0, p.BigCraters)];
            // A negative BigCraters count gives an empty array, and every big-crater step is then
            // skipped.
            for (var i = 0; i < big.Length; i++)
            {
                rng.UnitVector(out var bx, out var by, out var bz);
                by *= 0.35f;  // keep them near the equator
                // Renormalises after the y squash, so centres stay unit vectors but cluster toward
                // low |y|.
                var len = 1f / (float)Math.Sqrt(bx * bx + by * by + bz * bz);
                // Crater 0 has radius BigCraterSize; the rest draw 30–55% of it. Crater 0 is the
                // one reported as the feature at the end.
                big[i] = new BigCrater { X = bx * len, Y = by * len, Z = bz * len, R = p.BigCraterSize * (i == 0 ? 1f : rng.Range(0.3f, 0.55f)) };
            }

            var ctx = new Ctx
            {
                P = p, Layers = layers, Big = big,
                SL = sLow, SD = sDune, SR = sRidge, SA = sAccent, SI = sIce, SDn = sDune2, SM = sMare, SC = sCanyon,
                SV = sRiver, SV2 = sRiver2, SF = sForest, SK = sCloud, SS = sScar, SN = sIndustry, SW = sWarp,
                O1 = o1, O2 = o2, O3 = o3,
                SMs = sMesa, SSt = sStreakT, SDs = sDun, Wx = wdx, Wy = wdy, Wz = wdz, E1x = e1x, E1y = e1y, E1z = e1z,
                E2x = e2x, E2y = e2y, E2z = e2z,
            };

            // sea level: the water quantile of the coarse land field
            float sea = -10f;
            // Sea level is chosen so that about a Water fraction of random directions lie below
            // it. For Water 0.3, index 1200 of 4000 sorted samples is taken. Water is capped at
            // 0.95, so the index is at most 3800. The sampler has its own seed, so the main stream
            // is not disturbed.
            if (p.Water > 0f)
            {
                var sl = new Rng(info.Seed ^ 0x5EA);
                var samples = new float[4000];
                for (var i = 0; i < 4000; i++)
                {
                    sl.UnitVector(out float x, out float y, out float z);
                    // LandCoarse uses the same inputs and weights as the FLg and FMd parts of
                    // landVal, so the threshold is consistent with the per-texel land value. That
                    // value also adds 0.07 of fine noise.
                    samples[i] = LandCoarse(ref ctx, x, y, z);
                }
                Array.Sort(samples);
                sea = samples[Math.Min(3999, (int)(Math.Min(0.95f, p.Water) * 4000f))];
            }
            ctx.Sea = sea;

            // pass 0: coarse fields (bilinear lookup grid at 4 texels per cell); the height grid has a 1-texel apron
            var w = n + 2;
            // w = n + 2 gives the height grid a one-texel border on each side, so the 4-neighbour
            // differences in the colour pass stay in range at face edges. cw adds enough nodes
            // that Bilerp's cx+1 exists for the last grid texel. For n=512: w=514, cw=130, and
            // gx=513 uses nodes 128 and 129.
            var cw = (w - 1) / S + 2;
            // These buffers are reused for every face and fully rewritten per face. Coarse slots
            // of disabled features are never written, so they keep their zeros.
            var height = new float[w * w];
            var land = new float[w * w];
            var fine = new float[w * w];
            var coarse = new float[FCount][];
            for (var i = 0; i < FCount; i++) coarse[i] = new float[cw * cw];

            var faces = new byte[6][];
            var masks = new byte[6][];
            var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) };
            // Width of one texel in face coordinates, which run from -1 to 1. It is used as the
            // finite-difference step for tangents and slopes.
            var texelAngle = 2f / n;
            // Finer textures give smaller neighbour differences, so cavity strength grows with n:
            // 2.2 at n=512 and 4.4 at n=1024.
            var cavK = 2.2f * n / 512f;       // normal strength proportional to resolution
            var detail = Math.Max(0f, p.Detail);
            // Scales the micro-noise height term inversely with resolution: 1 at n=512 and 0.5 at
            // n=1024.
            var microK = 512f / n;
            for (var face = 0; face < 6; face++)
            {
                var f = face;
                // Coarse node (cx, cy) sits at the centre of grid texel (cx*S, cy*S). That is face
                // texel cx*S-1, so u and v match the height pass's formula at that texel. Nodes
                // past the face edge are extrapolated by CubeMath.Dir.
                Parallel.For(0, cw, po, cy =>
                {
                    var v = 2f * (cy * S - 1 + 0.5f) / n - 1f;
                    for (var cx = 0; cx < cw; cx++)
                    {
                        var u = 2f * (cx * S - 1 + 0.5f) / n - 1f;
                        CubeMath.Dir(f, u, v, out float x, out float y, out float z);
                        var id = cy * cw + cx;
                        CoarseFields(ref ctx, x, y, z, coarse, id);
                    }
                });
                // Height pass over the full bordered grid. Grid row gy is face row gy-1, so rows 0
                // and w-1 lie just outside the face.
                Parallel.For(0, w, po, gy =>
                {
                    Yield();
                    var v = 2f * (gy - 1 + 0.5f) / n - 1f;
                    // fyy is the fraction of the way to the next coarse node: 0, 0.25, 0.5 or 0.75
                    // with S=4.
                    var cy = gy / S; var fyy = (gy - cy * S) / (float)S;
                    for (var gx = 0; gx < w; gx++)
                    {
                        var u = 2f * (gx - 1 + 0.5f) / n - 1f;
                        var cx = gx / S; var fx = (gx - cx * S) / (float)S;
                        CubeMath.Dir(f, u, v, out float x, out float y, out float z);
                        var low = Bilerp(coarse[FLg], cw, cx, cy, fx, fyy);
                        var sub = Bilerp(coarse[FMd], cw, cx, cy, fx, fyy);
                        var fineN = Noise.Fbm(x * 16f + o2, y * 16f + o1, z * 16f + o3, 3, sDune, 2.03f, 0.5f);
                        var micro = Noise.Perlin(x * 310f, y * 310f, z * 310f, sMicro);
                        // landVal decides water versus land and height shapes the relief. They
                        // share the same inputs with different weights, and micro noise affects
                        // only height.
                        var landVal = 0.62f * low + 0.30f * sub + 0.07f * fineN;
                        var h = 0.50f * low + 0.25f * sub + 0.12f * fineN + 0.02f * detail * micro * microK;
                        // large-scale ridge belts
                        if (p.Ridges > 0f)
                        {
                            var r = Bilerp(coarse[FRg], cw, cx, cy, fx, fyy);
                            // Ridged noise sits near zero away from ridge lines, so the 0.35
                            // offset lowers the ground between belts and raises it along them.
                            h += 0.32f * p.Ridges * (r - 0.35f);
                        }
                        // canyon valleys
                        if (p.Canyons > 0f)
                        {
                            var c = Bilerp(coarse[FCn], cw, cx, cy, fx, fyy);
                            // Only the top of the canyon field (0.72–0.93) is cut down, which
                            // gives narrow valleys along the ridged field's crests.
                            h -= 0.22f * p.Canyons * Noise.SmoothStep(0.72f, 0.93f, c);
                        }
                        // dune topography (orientation A, plus an optional local-selected orientation B)
                        if (p.Dunes > 0f)
                        {
                            var dune = DuneWave(x, y, z, dax, day, daz, Bilerp(coarse[FDw], cw, cx, cy, fx, fyy), fineN);
                            if (p.DuneTurn > 0f)
                            {
                                var local = Bilerp(coarse[FDs], cw, cx, cy, fx, fyy);
                                // Blends toward orientation B by the DuneSel weight, using 70% of
                                // the phase warp. At weight 1 the B pattern fully replaces A.
                                dune += (DuneWave(x, y, z, dbx, dby, dbz, Bilerp(coarse[FDw], cw, cx, cy, fx, fyy) * 0.7f, fineN) - dune) * DuneSel(local, p.DuneTurn);
                            }
                            // Dune ripples are centred on zero, (dune-0.5)*2 spans -1..1, and they
                            // are damped to 25% outside dune-friendly terrain by DuneField.
                            h += 0.022f * p.Dunes * (dune - 0.5f) * 2f * DuneField(sub);
                        }
                        // mesa fields: flat-topped rises within their own field
                        if (p.Mesas > 0f)
                        {
                            // The 0.06 fine-noise term roughens mesa outlines. The plateau ramp is
                            // only 0.03 wide, so tops end in a steep step, and the wall term rises
                            // from 0.03 up to the plateau.
                            var mf = Bilerp(coarse[FMs], cw, cx, cy, fx, fyy) + 0.06f * fineN;
                            var field = Noise.SmoothStep(-0.05f, 0.25f, sub);
                            var plateau = Noise.SmoothStep(0.14f, 0.17f, mf);
                            var wall = Noise.SmoothStep(0.03f, 0.15f, mf) * (1f - plateau);
                            h += p.Mesas * field * (0.08f * plateau + 0.03f * wall);
                        }
                        // impact scars: striped grooves cut a little below the surface
                        if (p.Scars > 0f)
                        {
                            // Adding BigRimBoost concentrates scars in a ring just outside each
                            // big crater's rim.
                            var st = Bilerp(coarse[FSc], cw, cx, cy, fx, fyy) + BigRimBoost(big, x, y, z);
                            var band = Noise.SmoothStep(0.40f, 0.50f, st) * p.Scars;
                            if (band > 0f)
                            {
                                // Projecting onto a fixed direction gives 140 parallel stripes per
                                // unit of projection. frac ramps from 0 to 1 across each stripe,
                                // so each groove deepens and then jumps back up: a sawtooth.
                                var rp = (x * sax + y * say + z * saz) * 140f;
                                var frac = rp - (float)Math.Floor(rp);
                                h -= band * 0.05f * frac;
                            }
                        }
                        // Crater relief is added after all terrain terms, so bowls and rims are
                        // drawn over ridges, dunes and mesas.
                        h += Craters(layers, x, y, z);
                        h += BigCraters(big, x, y, z, out _);
                        var id = gy * w + gx;
                        // Only depressions are flattened: h=-0.2 becomes -0.03, while h=0.2 stays
                        // 0.2.
                        if (landVal < sea) h = Math.Max(h, 0.15f * h);   // relief under water is flattened
                        height[id] = h; land[id] = landVal; fine[id] = fineN;
                    }
                });

                var bytes = new byte[n * n * 4];
                var mk = new int[MaskRes * MaskRes];
                // Each mask cell covers mStep×mStep texels: 8×8 at n=512. Below n=64 the step is
                // 1, and only the first n cells per side receive values.
                var mStep = Math.Max(1, n / MaskRes);
                Parallel.For(0, n, po, py =>
                {
                    Yield();
                    var v = 2f * (py + 0.5f) / n - 1f;
                    // Face row py is grid row py+1, which skips the border.
                    var gy0 = py + 1; var cy = gy0 / S; var fyy = (gy0 - cy * S) / (float)S;
                    for (var px = 0; px < n; px++)
                    {
                        var u = 2f * (px + 0.5f) / n - 1f;
                        var gx0 = px + 1; var cx = gx0 / S; var fx = (gx0 - cx * S) / (float)S;
                        CubeMath.Dir(f, u, v, out float x, out float y, out float z);
                        var id = gy0 * w + gx0;
                        var hh = height[id];
                        var landV = land[id];
                        // Centre minus the mean of the four neighbours. It is positive on peaks
                        // and rims and negative in pits, and shades those as lit and dark
                        // respectively.
                        var cav = hh - 0.25f * (height[id - 1] + height[id + 1] + height[id - w] + height[id + w]);
                        // Central differences over two texels, halved, giving height change per
                        // texel along u and v.
                        var hxg = 0.5f * (height[id + 1] - height[id - 1]);
                        var hyg = 0.5f * (height[id + w] - height[id - w]);
                        // tangent basis: light direction projected onto the tangent plane, shaded by the height gradient
                        CubeMath.Dir(f, u + texelAngle * 0.5f, v, out float eTx, out float eTy, out float eTz);
                        CubeMath.Dir(f, u, v + texelAngle * 0.5f, out float eUx, out float eUy, out float eUz);
                        float dTx = eTx - x, dTy = eTy - y, dTz = eTz - z;
                        float dUx = eUx - x, dUy = eUy - y, dUz = eUz - z;
                        float invT = 1f / Math.Max(1e-9f, (float)Math.Sqrt(dTx * dTx + dTy * dTy + dTz * dTz));
                        float invU = 1f / Math.Max(1e-9f, (float)Math.Sqrt(dUx * dUx + dUy * dUy + dUz * dUz));
                        var dot0 = x * lx + y * ly + z * lz;
                        // Removes the light's component along the surface direction, leaving its
                        // tangent-plane part. This assumes CubeMath.Dir returns a unit vector.
                        var lTx = lx - x * dot0; var lTy = ly - y * dot0; var lTz = lz - z * dot0;
                        var ll = lTx * dTx + lTy * dTy + lTz * dTz;
                        var lu = lTx * dUx + lTy * dUy + lTz * dUz;
                        // The negative dot of the height gradient with the tangent light makes
                        // slopes facing the light brighter. Dividing by texelAngle turns per-texel
                        // differences into slopes per face unit.
                        var bump = (-(hxg * ll * invT + hyg * lu * invU)) / texelAngle * 0.035f;
                        // Cavity plus bump is clamped to ±0.45, so the shading factor stays within
                        // 0.55–1.45.
                        var nDot = 1f + Math.Max(-0.45f, Math.Min(0.45f, cav * cavK + bump));
                        var low = Bilerp(coarse[FLg], cw, cx, cy, fx, fyy);
                        var subv = Bilerp(coarse[FMd], cw, cx, cy, fx, fyy);
                        var abs = Math.Abs(y);
                        var micro = Noise.Perlin(x * 310f, y * 310f, z * 310f, sMicro);
                        var mix = Noise.Clamp01(0.52f + 0.85f * hh + 0.22f * low + 0.12f * subv);
                        // Two-segment ramp: mix 0.25 is halfway from Dark to Mid, and mix 0.75 is
                        // halfway from Mid to Light.
                        var col = mix < 0.5f
                            ? Rgb.Lerp(p.Dark, p.Mid, mix * 2f)
                            : Rgb.Lerp(p.Mid, p.Light, (mix - 0.5f) * 2f);
                        if (p.Maria > 0f)
                            col = Rgb.Lerp(col, Rgb.Lerp(p.Dark, p.Mid, 0.3f), Noise.SmoothStep(0.10f, 0.55f, -low) * p.Maria * 0.55f);
                        if (p.AccentAmount > 0f)
                        {
                            var ac = Bilerp(coarse[FAc], cw, cx, cy, fx, fyy);
                            col = Rgb.Lerp(col, p.Accent, Noise.SmoothStep(0.22f, 0.62f, ac) * p.AccentAmount);
                        }
                        if (p.Mottle > 0f)
                        {
                            // small-scale patchwork breaking up smooth plains
                            var patch = 0.6f * Noise.Perlin(x * 38f + o1, y * 38f + o2, z * 38f + o3, sMottle) + 0.4f * fine[id];
                            // Tints patches toward a mostly Accent colour, then modulates
                            // brightness by ±10% of Mottle with a separate noise seed.
                            col = Rgb.Lerp(col, Rgb.Lerp(p.Accent, p.Mid, 0.25f), p.Mottle * 0.3f * Noise.SmoothStep(0.05f, 0.45f, patch));
                            col *= 1f + p.Mottle * 0.10f * Noise.Perlin(x * 11f + o3, y * 11f + o1, z * 11f + o2, sMottle + 1);
                        }
                        // dune patterning, with an optional locally selected second orientation
                        if (p.Dunes > 0f)
                        {
                            var dune = DuneWave(x, y, z, dax, day, daz, Bilerp(coarse[FDw], cw, cx, cy, fx, fyy), fine[id]);
                            if (p.DuneTurn > 0f)
                            {
                                var local = Bilerp(coarse[FDs], cw, cx, cy, fx, fyy);
                                dune += (DuneWave(x, y, z, dbx, dby, dbz, Bilerp(coarse[FDw], cw, cx, cy, fx, fyy) * 0.7f, fine[id]) - dune) * DuneSel(local, p.DuneTurn);
                            }
                            var field = DuneField(subv) * p.Dunes;
                            // Ripple contrast grows with DuneTurn up to 1. Crests (dune near 1)
                            // also get up to a 16% pull toward Light.
                            col *= 1f + (0.12f + 0.10f * Math.Min(1f, p.DuneTurn)) * field * (dune - 0.5f);
                            col = Rgb.Lerp(col, p.Light, 0.16f * field * dune * dune);
                        }
                        // canyon walls darkened, floors tinted toward the accent
                        if (p.Canyons > 0f)
                        {
                            var c = Bilerp(coarse[FCn], cw, cx, cy, fx, fyy);
                            var floor = Noise.SmoothStep(0.7f, 0.93f, c) * p.Canyons;
                            // Walls are a band of the canyon field from about 0.62 to 0.97, fading
                            // out on the floor. The floor tint starts at 0.7, so the two overlap
                            // near the bottom.
                            var walls = Noise.SmoothStep(0.62f, 0.8f, c) * (1f - Noise.SmoothStep(0.86f, 0.97f, c));
                            col = Rgb.Lerp(col, p.Dark * 0.8f, 0.55f * walls * p.Canyons);
                            col = Rgb.Lerp(col, Rgb.Lerp(p.Dark, p.Accent, 0.35f), 0.45f * floor);
                        }
                        // mesa fields: banded walls, bright flat tops, highlighted rims
                        if (p.Mesas > 0f)
                        {
                            var mf = Bilerp(coarse[FMs], cw, cx, cy, fx, fyy) + 0.06f * fine[id];
                            var field = Noise.SmoothStep(-0.05f, 0.25f, subv) * p.Mesas;
                            var plateau = Noise.SmoothStep(0.14f, 0.17f, mf);
                            var wall = Noise.SmoothStep(0.03f, 0.15f, mf) * (1f - plateau);
                            // 180 cycles per unit of the mesa field give thin strata along the
                            // walls, and fine noise wobbles their phase.
                            var band = 0.5f + 0.5f * (float)Math.Sin(mf * 180f + 1.5f * fine[id]);
                            col = Rgb.Lerp(col, Rgb.Lerp(p.Dark, p.Accent, 0.5f) * (0.75f + 0.4f * band), 0.5f * field * wall);
                            col = Rgb.Lerp(col, Rgb.Lerp(p.Mid, p.Light, 0.55f), 0.3f * field * plateau);
                            // Bump peaks at mf=0.165, the middle of the plateau step, and is zero
                            // beyond ±0.012, so it lights only the rim edge.
                            col = Rgb.Lerp(col, p.Light, 0.35f * field * Bump(mf, 0.165f, 0.012f));
                        }
                        // streaks: bright and dark bands elongated along the downstream axis
                        if (p.Streaks > 0f)
                        {
                            var dwn = x * wdx + y * wdy + z * wdz;
                            var pc1 = x * e1x + y * e1y + z * e1z;
                            var pc2 = x * e2x + y * e2y + z * e2z;
                            // Noise frequency is 7 along the axis and 95 across it, so features
                            // come out roughly 13 times longer along the axis.
                            var n1 = Noise.Perlin(dwn * 7f + o2, pc1 * 95f + o3, pc2 * 95f + o1, sMottle + 2);
                            // Positive coverage brightens toward Light and negative coverage
                            // darkens toward a Dark–Accent mix, so streaks come in both tones.
                            var cov = Bilerp(coarse[FSt], cw, cx, cy, fx, fyy) + 0.45f * n1;
                            var bright = Noise.SmoothStep(0.12f, 0.45f, cov);
                            col = Rgb.Lerp(col, Rgb.Lerp(p.Light, p.Mid, 0.2f), 0.30f * p.Streaks * bright);
                            col = Rgb.Lerp(col, Rgb.Lerp(p.Dark, p.Accent, 0.5f), 0.24f * p.Streaks * Noise.SmoothStep(0.15f, 0.45f, -cov));
                        }
                        // impact scars: striped accent-to-light tint
                        if (p.Scars > 0f)
                        {
                            var st = Bilerp(coarse[FSc], cw, cx, cy, fx, fyy) + BigRimBoost(big, x, y, z);
                            var band = Noise.SmoothStep(0.40f, 0.50f, st) * p.Scars;
                            if (band > 0f)
                            {
                                // Same stripe phase as the height pass, so the tint bands line up
                                // with the grooves cut there.
                                var rp = (x * sax + y * say + z * saz) * 140f;
                                var frac = rp - (float)Math.Floor(rp);
                                var theme = Rgb.Lerp(p.Accent, p.Light, 0.35f + 0.45f * frac);
                                col = Rgb.Lerp(col, theme, 0.7f * band);
                            }
                        }
                        // oversized craters: darkened interior, grained rim, dark band at the crest, bright outer ring
                        if (big.Length > 0)
                        {
                            // bd is the distance to the nearest big crater in units of its own
                            // radius. Texels beyond 1.8 radii skip all four layers below.
                            BigCraters(big, x, y, z, out var bd);
                            if (bd < 1.8f)
                            {
                                var ex = 1f - Noise.SmoothStep(0.70f, 0.82f, bd);
                                var rim = Noise.SmoothStep(0.72f, 0.86f, bd) * (1f - Noise.SmoothStep(0.97f, 1.05f, bd));
                                // Gaussian around 0.99 radii with width 0.035, a thin dark line at
                                // the crest. At bd 1.025 its weight is about e^-1.
                                var floor = (float)Math.Exp(-((bd - 0.99f) / 0.035f) * ((bd - 0.99f) / 0.035f));
                                var ring = Noise.SmoothStep(1.04f, 1.12f, bd) * (1f - Noise.SmoothStep(1.2f, 1.8f, bd));
                                var grain = 0.5f + 0.5f * (float)Math.Sin(bd * 45f + 2f * fine[id]);
                                col = Rgb.Lerp(col, Rgb.Lerp(p.Mid, p.Dark, 0.45f), 0.8f * ex);
                                col = Rgb.Lerp(col, Rgb.Lerp(p.Dark, p.Accent, 0.25f) * (0.8f + 0.3f * grain), 0.85f * rim);
                                col = Rgb.Lerp(col, p.Dark * 0.75f, 0.7f * floor);
                                col = Rgb.Lerp(col, p.Light, 0.4f * ring * (0.6f + 0.4f * fine[id]));
                            }
                        }
                        // industrial sites: a grid of lots and panels separated by roads, with corner slabs
                        if (p.Industry > 0f)
                        {
                            var dens = Bilerp(coarse[FInd], cw, cx, cy, fx, fyy);
                            // More Industry lowers the threshold, so sites cover more of the
                            // field: 0.275 at 0.5 and 0.10 at 1 or above.
                            var thr = 0.45f - 0.35f * Math.Min(1f, p.Industry);
                            var site = Noise.SmoothStep(thr - 0.04f, thr + 0.04f, dens + 0.10f * fine[id]) * Math.Min(1f, 0.5f + p.Industry);
                            // The check uses the land value before shelf flooding below, so sites
                            // can be tinted on shelves that later turn to water.
                            if (site > 0f && landV >= sea)
                            {
                                // (u+1) spans 0–2, so a face holds n/32 lots per side. At n=512
                                // that is 16 lots, each 32 texels wide.
                                var cell = n / 64f;
                                var q = (u + 1f) * cell; var rr = (v + 1f) * cell;
                                var qi = (int)q; var ri = (int)rr;
                                var fq = q - qi; var fr = rr - ri;
                                var cellH = Noise.Hash01(qi, ri, f, sIndustry);
                                // The low 7% of each lot along either axis is a road.
                                var gap = fq < 0.07f || fr < 0.07f;
                                // Each lot splits into 3×2 facilities. facH is hashed with f+7 so
                                // that it is independent of the lot hash cellH.
                                var sq = (int)(fq * 3f); var sr = (int)(fr * 2f);
                                var facH = Noise.Hash01(qi * 3 + sq, ri * 2 + sr, f + 7, sIndustry);
                                var fcq = fq * 3f - sq; var fcr = fr * 2f - sr;
                                // Within each facility, the low 10% strip along either axis is the
                                // corner slab.
                                var corner = fcq < 0.10f || fcr < 0.10f;
                                Rgb ground;
                                if (cellH < 0.25f) ground = Rgb.Lerp(col, new Rgb(0.36f, 0.35f, 0.33f), 0.5f);   // paved lot
                                else if (facH < 0.40f) ground = new Rgb(0.22f, 0.22f, 0.23f);                     // base floor
                                else if (facH < 0.92f) ground = new Rgb(0.55f, 0.54f, 0.51f);                     // panel
                                else ground = Rgb.Lerp(new Rgb(0.45f, 0.40f, 0.35f), p.Accent, 0.45f);            // accent panel
                                // The slab overrides every choice except paved lots (cellH <
                                // 0.25).
                                if (corner && cellH >= 0.25f) ground = new Rgb(0.30f, 0.30f, 0.29f);              // corner annex slab
                                col = Rgb.Lerp(col, gap ? new Rgb(0.26f, 0.26f, 0.26f) : ground, site * (gap ? 0.7f : 0.8f));
                                // Darkens shading by up to 15% on corner slabs, only where the
                                // site weight is high.
                                nDot *= 1f - 0.15f * site * (corner ? 1f : 0f);
                            }
                        }
                        // surface water below sea level, plus shallow shelves that flood first
                        var wet = landV < sea;
                        // Height above sea of the land field. Negative means submerged; from here
                        // on it is used to judge nearness to water.
                        var depth = landV - sea;
                        // Positive where the mid field plus fine noise is low enough. More Mud
                        // raises the limit, so more shallows flood.
                        var shelf = -0.55f + 0.25f * p.Mud - (subv + 0.25f * fine[id]);  // which shallows fill first
                        // Only land within 0.30 above sea can flood as a shelf.
                        if (!wet && p.Water > 0f && depth < 0.30f && shelf > 0f)
                        {
                            wet = true;
                            // Pushes the shelf below sea, deeper for a larger shelf value, so the
                            // water colour below varies across it.
                            landV = sea - 0.01f - 0.6f * shelf;
                            depth = landV - sea;
                        }
                        // vegetation tint and canopy cover on dry land
                        if (p.Forest > 0f && !wet)
                        {
                            var woodN = Noise.Perlin(x * 260f + o1, y * 260f, z * 260f, sTrack + 5);
                            var woodT = Rgb.Lerp(p.ForestLight, Rgb.Lerp(p.Mid, p.Accent, p.Mud * 0.5f), 0.4f) * (0.78f + 0.25f * woodN);
                            // The forest tint fades to half strength as depth rises from 0.5 to
                            // 0.9.
                            col = Rgb.Lerp(col, woodT, 0.85f * Math.Min(1f, p.Forest + 0.2f) * (1f - 0.5f * Noise.SmoothStep(0.5f, 0.9f, depth)));
                            // canopy cover: coarse clumps, thinner on high ground, ridges and near the poles
                            var cluster = Bilerp(coarse[FFo], cw, cx, cy, fx, fyy);
                            // The cover threshold drops as Forest grows: 0.045 at 0.3 and -0.55 at
                            // 1.
                            var thr = 0.30f - 0.85f * Math.Min(1f, p.Forest);
                            var clump = Noise.Perlin(x * 200f, y * 200f, z * 200f, sTrack + 11);
                            var cover = Noise.SmoothStep(thr - 0.04f, thr + 0.04f, cluster + 0.25f * fine[id] + 0.06f * clump);
                            cover *= 1f - Noise.SmoothStep(0.6f, 0.9f, depth + 0.15f * (p.Ridges > 0f ? Bilerp(coarse[FRg], cw, cx, cy, fx, fyy) : 0f));
                            // abs is |y|, so y is the pole axis here. Cover fades out between |y|
                            // 0.7 and 0.85.
                            cover *= 1f - Noise.SmoothStep(0.7f, 0.85f, abs);
                            if (cover > 0f)
                            {
                                var ovar = Noise.Perlin(x * 140f + o3, y * 140f + o1, z * 140f + o2, sTrack);
                                var grain = Noise.Perlin(x * 420f, y * 420f, z * 420f, sTrack + 7);
                                var tone = Noise.Clamp01(0.5f + 0.55f * ovar + 0.35f * grain * detail + 0.25f * cluster);
                                var canopy = Rgb.Lerp(p.ForestDark, p.ForestLight, tone);
                                var ac = Bilerp(coarse[FAc], cw, cx, cy, fx, fyy);
                                // The accent field shifts canopy colour, adding red and removing
                                // blue where it is positive.
                                canopy = new Rgb(canopy.R * (1f + 0.25f * ac), canopy.G, canopy.B * (1f - 0.2f * ac));
                                // Strongly polar worlds get snow-dusted canopy.
                                if (p.Polar >= 0.6f) canopy = Rgb.Lerp(canopy, p.Snow, 0.35f * Noise.Clamp01(0.5f + grain));
                                col = Rgb.Lerp(col, canopy, cover);
                                // Darker-toned canopy darkens the shading by up to 12%, and only
                                // where there is cover.
                                nDot *= 1f - 0.12f * cover * (1f - tone);
                            }
                        }
                        var reflect = 0f;
                        if (wet)
                        {
                            var d = sea - landV;
                            // Shallow colour at the waterline blends to deep colour by 0.12 below
                            // sea.
                            var wcol = Rgb.Lerp(p.WaterShallow, p.WaterDeep, Noise.SmoothStep(0f, 0.12f, d));
                            wcol *= 1f + 0.04f * micro;
                            col = wcol;
                            // Water keeps only a quarter of the relief shading; reflect 1 marks it
                            // fully reflective for the mask.
                            nDot = 1f + 0.25f * (nDot - 1f);
                            reflect = 1f;
                        }
                        else if (p.Water > 0f && depth < 0.03f)
                        {
                            // Foam covers land up to 0.03 above sea: full at the waterline and
                            // half at 0.015.
                            var foam = 1f - depth / 0.03f;
                            col = Rgb.Lerp(col, Rgb.Lerp(p.Accent, p.Mid, 0.4f) * 0.85f, 0.5f * foam);
                        }
                        // rivers: two channel networks, confined to lowlands
                        if (p.Rivers > 0f && !wet)
                        {
                            // Channels follow the zero crossings of the two river fields, where
                            // |rv| is small.
                            var rv = Bilerp(coarse[FRv], cw, cx, cy, fx, fyy);
                            var rv2 = Bilerp(coarse[FRv2], cw, cx, cy, fx, fyy);
                            var lowland = 1f - Noise.SmoothStep(0.10f, 0.38f, depth);
                            // Channels widen near sea and as Rivers grows. At depth 0 and Rivers 1
                            // the width is 0.0264, with full water below |rv| 0.0132.
                            var width = (0.010f + 0.012f * (1f - Noise.SmoothStep(0f, 0.15f, depth))) * (0.6f + 0.6f * p.Rivers);
                            var ch1 = 1f - Noise.SmoothStep(width * 0.5f, width, Math.Abs(rv));
                            var ch2 = 1f - Noise.SmoothStep(width * 0.25f, width * 0.55f, Math.Abs(rv2));
                            // The second network is thinner and capped at 85%. Both fade out with
                            // height above 0.10–0.38.
                            var ch = Math.Max(ch1, ch2 * 0.85f) * lowland * Math.Min(1f, p.Rivers * 1.3f);
                            if (ch > 0f)
                            {
                                col = Rgb.Lerp(col, p.WaterShallow, ch);
                                // Flattens shading inside channels by up to 70% and carries the
                                // channel weight into the reflect mask.
                                nDot = 1f + (1f - 0.7f * ch) * (nDot - 1f);
                                reflect = Math.Max(reflect, ch);
                            }
                        }
                        // mud flats around the shoreline
                        if (p.Mud > 0f && !wet)
                        {
                            // Mud sits within 0.10 above sea, on patches chosen by fine plus mid
                            // noise.
                            var shore = 1f - Noise.SmoothStep(0f, 0.10f, depth);
                            var mud = shore * Noise.SmoothStep(-0.1f, 0.3f, fine[id] + 0.3f * subv) * p.Mud;
                            col = Rgb.Lerp(col, p.Accent * 0.8f, 0.65f * mud);
                        }
                        // ice: patchy fields, denser over low ground
                        if (p.Ice > 0f)
                        {
                            var ice = Bilerp(coarse[FIc], cw, cx, cy, fx, fyy);
                            var pack = Noise.SmoothStep(0.25f, 0.55f, ice) * p.Ice;
                            // Low ground (hh < -0.05) adds a quarter of Ice on top of the patch
                            // field. The total is capped at 1 before blending.
                            if (hh < -0.05f) pack += 0.25f * p.Ice;
                            col = Rgb.Lerp(col, new Rgb(0.86f, 0.93f, 1f), Math.Min(1f, pack) * 0.7f);
                        }
                        // polar caps: higher latitudes freeze first, more so over high ground
                        if (p.Polar > 0f)
                        {
                            var ice = Bilerp(coarse[FIc], cw, cx, cy, fx, fyy);
                            // The cap starts at |y| = 1 - 0.32*Polar: 0.68 at Polar 1 and 0.84 at
                            // 0.5. Ice and fine noise ragged its edge.
                            var thr = 1f - 0.32f * Math.Min(1f, p.Polar);
                            var cap = Noise.SmoothStep(thr - 0.03f, thr + 0.04f, abs + 0.06f * ice + 0.03f * fine[id]);
                            // From Polar 0.5 up, high ground frosts too. That part applies only on
                            // land; water takes only the latitude cap.
                            var coast = p.Polar < 0.5f ? 0f : Noise.SmoothStep(0.25f, 0.42f, hh + 0.1f * fine[id]) * 0.8f * p.Polar;
                            var frost = Math.Max(cap, wet ? 0f : coast);
                            col = Rgb.Lerp(col, p.Snow, frost);
                            // Frozen water keeps 30% of its reflectivity.
                            if (wet && cap > 0.5f) reflect *= 0.3f;
                        }
                        // Brightness tilts with latitude around |y| = 0.45. At Latitude 1, poles
                        // are ×1.077 and the equator ×0.937.
                        if (p.Latitude > 0f) col *= 1f + p.Latitude * 0.14f * (abs - 0.45f);
                        // clouds: the shading underneath is baked in before they are blended over
                        if (p.Clouds > 0f)
                        {
                            var cl = Bilerp(coarse[FCl], cw, cx, cy, fx, fyy);
                            var cov = Noise.SmoothStep(0.10f, 0.50f, cl + 0.08f * fine[id]) * Math.Min(1f, p.Clouds) * 0.8f;
                            // The terrain shading is applied to the colour under the cloud, and
                            // nDot is then reset to 1, so cloud tops stay unshaded. Cover is at
                            // most 0.8, so the surface always shows through.
                            col = Rgb.Lerp(col * nDot, p.CloudTint, cov);
                            nDot = 1f;
                            reflect *= 1f - cov;
                        }
                        // Final per-texel grain at two frequencies, scaled by Detail.
                        var grain2 = 1f + detail * (0.05f * micro + 0.035f * Noise.Perlin(x * 120f, y * 120f, z * 120f, sMicro + 3));
                        col *= nDot * grain2;
                        // Texels are row-major RGBA with full alpha.
                        var di = (py * n + px) * 4;
                        bytes[di] = ToByte(col.R); bytes[di + 1] = ToByte(col.G); bytes[di + 2] = ToByte(col.B); bytes[di + 3] = 255;
                        // accumulate reflectivity mask
                        if (reflect > 0f)
                        {
                            // Rows run in parallel and rows of one band share mask cells, so the
                            // sum is atomic. Indices are clamped to 63, so leftover texels when n
                            // is not a multiple of 64 fall into the last cell.
                            var mi = Math.Min(MaskRes - 1, py / mStep) * MaskRes + Math.Min(MaskRes - 1, px / mStep);
                            Interlocked.Add(ref mk[mi], (int)(reflect * 255f));
                        }
                    }
                });
                // Sharpening runs only at n ≥ 1024, after the whole face is written, because it
                // reads neighbouring texels.
                if (n >= 1024) Sharpen(bytes, n, 0.45f, po);
                faces[face] = bytes;
                var mask = new byte[MaskRes * MaskRes];
                var denom = (float)mStep * mStep;
                // Rounded average reflectivity per cell. Clamping to 255 covers edge cells that
                // collect more texels than mStep².
                for (var i = 0; i < mask.Length; i++) mask[i] = (byte)Math.Min(255, (int)(mk[i] / denom + 0.5f));
                masks[face] = mask;
            }
            // The reported feature is always crater 0, the full-size one.
            info.HasFeature = big.Length > 0;
            if (big.Length > 0) { info.FeatureX = big[0].X; info.FeatureY = big[0].Y; info.FeatureZ = big[0].Z; }
            // Masks are built for every face but exposed only when the world has water or rivers.
            info.WaterMask = p.Water > 0f || p.Rivers > 0f ? masks : null;
            info.MaskRes = MaskRes;
            return faces;
        }

        // ------------------------------------------------------------------ fields

        private static float LandCoarse(ref Ctx c, float x, float y, float z)
        {
            // Must stay identical to the FLg and FMd formulas in CoarseFields, or sea level drifts
            // away from the rendered coastlines.
            var low = Noise.Fbm(x * 1.3f + c.O1, y * 1.3f + c.O2, z * 1.3f + c.O3, 5, c.SL, 2.03f, 0.5f);
            var sub = Noise.Fbm(x * 4.5f + c.O3, y * 4.5f + c.O1, z * 4.5f + c.O2, 4, c.SM, 2.03f, 0.5f);
            return 0.62f * low + 0.30f * sub;
        }

        /// <summary>
        /// Writes grid node i of each enabled field into o. Fields of disabled features are not
        /// computed. Each field uses its own seed and swaps the axis offsets O1–O3, so fields are
        /// decorrelated.
        /// </summary>
        private static void CoarseFields(ref Ctx c, float x, float y, float z, float[][] o, int i)
        {
            var p = c.P;
            o[FLg][i] = Noise.Fbm(x * 1.3f + c.O1, y * 1.3f + c.O2, z * 1.3f + c.O3, 5, c.SL, 2.03f, 0.5f);
            o[FMd][i] = Noise.Fbm(x * 4.5f + c.O3, y * 4.5f + c.O1, z * 4.5f + c.O2, 4, c.SM, 2.03f, 0.5f);
            // The ridge field is also needed for forest, where it thins cover on ridges.
            if (p.Ridges > 0f || p.Forest > 0f)
                o[FRg][i] = Noise.Ridged(x * 3.2f + c.O2, y * 3.2f + c.O3, z * 3.2f + c.O1, 4, c.SR);
            if (p.Canyons > 0f)
            {
                // Low-frequency offsets added to the coordinates bend the canyon lines so they
                // meander.
                var wx = Noise.Perlin(x * 2f, y * 2f, z * 2f, c.SW) * 0.25f;
                var wy = Noise.Perlin(x * 2f + 5f, y * 2f, z * 2f, c.SW) * 0.25f;
                o[FCn][i] = Noise.Ridged(x * 2.6f + wx + c.O1, y * 2.6f + wy + c.O3, z * 2.6f + c.O2, 4, c.SC);
            }
            if (p.Rivers > 0f)
            {
                // A stronger warp than for canyons. The second network swaps the warp axes at a
                // higher frequency, which gives finer tributaries.
                var qx = Noise.Perlin(x * 3f, y * 3f, z * 3f, c.SW + 1) * 0.35f;
                var qy = Noise.Perlin(x * 3f + 7f, y * 3f, z * 3f, c.SW + 1) * 0.35f;
                o[FRv][i] = Noise.Fbm(x * 3.6f + qx, y * 3.6f + qy, z * 3.6f, 4, c.SV, 2.03f, 0.5f);
                o[FRv2][i] = Noise.Fbm(x * 9f + qy, y * 9f + qx, z * 9f, 3, c.SV2, 2.03f, 0.5f);
            }
            if (p.Forest > 0f)
                o[FFo][i] = Noise.Fbm(x * 5.5f + c.O2, y * 5.5f + c.O3, z * 5.5f + c.O1, 5, c.SF, 2.03f, 0.5f);
            if (p.Clouds > 0f)
            {
                var wq = Noise.Fbm(x * 2.5f, y * 2.5f, z * 2.5f, 2, c.SK + 1, 2.03f, 0.5f) * 0.6f;
                // y is sampled at frequency 9 against 3.2 on x and z, so cloud features are thin
                // in y and stretch parallel to the equator.
                o[FCl][i] = Noise.Fbm(x * 3.2f + wq, y * 9f, z * 3.2f - wq, 5, c.SK, 2.03f, 0.5f);
            }
            if (p.AccentAmount > 0f || p.Forest > 0f)
                o[FAc][i] = Noise.Fbm(x * 3.5f + c.O3, y * 3.5f + c.O1, z * 3.5f + c.O2, 4, c.SA, 2.03f, 0.5f);
            if (p.Ice > 0f || p.Polar > 0f)
                o[FIc][i] = Noise.Fbm(x * 5.5f + c.O1, y * 5.5f + c.O3, z * 5.5f + c.O2, 4, c.SI, 2.03f, 0.5f);
            if (p.Dunes > 0f)
                o[FDw][i] = 16f * Noise.Fbm(x * 3f, y * 3f, z * 3f, 3, c.SDn, 2.03f, 0.5f);
            if (p.Scars > 0f)
                o[FSc][i] = Noise.Fbm(x * 5f + c.O1, y * 5f + c.O2, z * 5f + c.O3, 3, c.SS, 2.03f, 0.5f);
            if (p.Mesas > 0f)
                o[FMs][i] = Noise.Fbm(x * 4.2f + c.O2, y * 4.2f + c.O1, z * 4.2f + c.O3, 4, c.SMs, 2.03f, 0.5f);
            if (p.Streaks > 0f)
            {
                var dwn = x * c.Wx + y * c.Wy + z * c.Wz;
                var pp1 = x * c.E1x + y * c.E1y + z * c.E1z;
                var pp2 = x * c.E2x + y * c.E2y + z * c.E2z;
                // Matches the per-texel streak noise: frequency 2.2 along the axis against 20
                // across it.
                o[FSt][i] = Noise.Fbm(dwn * 2.2f + c.O1, pp1 * 20f + c.O2, pp2 * 20f + c.O3, 3, c.SSt, 2.03f, 0.5f);
            }
            if (p.DuneTurn > 0f)
                o[FDs][i] = Noise.Fbm(x * 2.4f + c.O3, y * 2.4f + c.O2, z * 2.4f + c.O1, 3, c.SDs, 2.03f, 0.5f);
            if (p.Industry > 0f)
                o[FInd][i] = Noise.Fbm(x * 2.8f + c.O2, y * 2.8f + c.O1, z * 2.8f + c.O3, 3, c.SN, 2.03f, 0.5f);
        }

        /// <summary>
        /// 150 cycles per unit of projection onto the dune axis. warp and fine noise bend the
        /// crests. The sine is mapped to 0–1, then the smoothstep curve sharpens crests and
        /// troughs.
        /// </summary>
        private static float DuneWave(float x, float y, float z, float dax, float day, float daz, float warp, float fine)
        {
            var m = (x * dax + y * day + z * daz) * 150f + warp + 3.5f * fine;
            var s = 0.5f + 0.5f * (float)Math.Sin(m);
            return s * s * (3f - 2f * s);
        }

        /// 3x3 unsharp mask over the colour channels, used at high resolution.
        private static void Sharpen(byte[] px, int n, float amount, ParallelOptions po)
        {
            // Reads from an untouched copy so that sharpened texels never feed their neighbours.
            var src = (byte[])px.Clone();
            Parallel.For(0, n, po, y =>
            {
                // Neighbours are clamped at face edges, so border texels reuse themselves.
                var ym = Math.Max(0, y - 1); var yp = Math.Min(n - 1, y + 1);
                for (var x = 0; x < n; x++)
                {
                    var xm = Math.Max(0, x - 1); var xp = Math.Min(n - 1, x + 1);
                    for (var ch = 0; ch < 3; ch++)
                    {
                        float Px(int xx, int yy) => src[(yy * n + xx) * 4 + ch];
                        // 1-2-1 by 1-2-1 kernel whose weights sum to 16. Only RGB is filtered;
                        // alpha is left as written.
                        var blur = (Px(xm, ym) + 2 * Px(x, ym) + Px(xp, ym) + 2 * Px(xm, y) + 4 * Px(x, y) + 2 * Px(xp, y) + Px(xm, yp) + 2 * Px(x, yp) + Px(xp, yp)) / 16f;
                        var center = Px(x, y);
                        // For example, centre 100 with blur 80 at amount 0.45 gives 109; the
                        // result is clamped to 0–255 and rounded.
                        var v = center + amount * (center - blur);
                        px[(y * n + x) * 4 + ch] = v <= 0f ? (byte)0 : v >= 255f ? (byte)255 : (byte)(v + 0.5f);
                    }
                }
            });
        }
        /// <summary>
        /// Weight 0–1 for dune orientation B. It ramps over the selector range -0.12 to 0.12 and is
        /// capped by DuneTurn.
        /// </summary>
        private static float DuneSel(float ds, float turn) => Math.Min(1f, turn) * Noise.SmoothStep(-0.12f, 0.12f, ds);
        /// <summary>
        /// Smooth bump (1-d²)² that is zero beyond |v-c| ≥ w. At v=c it is 1, and at half of w away
        /// it is 0.5625.
        /// </summary>
        private static float Bump(float v, float c, float w) { var d = (v - c) / w; return d * d < 1f ? (1f - d * d) * (1f - d * d) : 0f; }
        private static void Perp(float x, float y, float z, out float ax, out float ay, out float az, out float bx, out float by, out float bz)
        {
            // Uses the x axis as helper unless the input is nearly parallel to it, then the y
            // axis. This keeps the cross product away from zero length.
            float ux = Math.Abs(x) < 0.9f ? 1f : 0f, uy = 1f - ux, uz = 0f;
            ax = y * uz - z * uy; ay = z * ux - x * uz; az = x * uy - y * ux;
            var l = 1f / (float)Math.Sqrt(ax * ax + ay * ay + az * az);
            ax *= l; ay *= l; az *= l;
            // The second vector is the input crossed with the first, so both are perpendicular to
            // the input. It is unit length when the input is.
            bx = y * az - z * ay; by = z * ax - x * az; bz = x * ay - y * ax;
        }
        /// <summary>
        /// Dune strength by mid-scale terrain: never below 25%, and full from 0.35 upward.
        /// </summary>
        private static float DuneField(float md) => 0.25f + 0.75f * Noise.SmoothStep(-0.15f, 0.35f, md);

        /// <summary>
        /// Needs nodes cx+1 and cy+1; cw is sized so every grid texel has them.
        /// </summary>
        private static float Bilerp(float[] g, int cw, int cx, int cy, float fx, float fy)
        {
            var i = cy * cw + cx;
            var a = g[i] + (g[i + 1] - g[i]) * fx;
            var b = g[i + cw] + (g[i + cw + 1] - g[i + cw]) * fx;
            return a + (b - a) * fy;
        }

        /// <summary>
        /// Clamps to 0–1 and rounds: 0.5 maps to 128.
        /// </summary>
        private static byte ToByte(float s) => s <= 0f ? (byte)0 : s >= 1f ? (byte)255 : (byte)(s * 255f + 0.5f);

        /// Flat-floored, low-rimmed big bowls: floor over ~0.75R, rim crest at 1R, apron out to ~2R.
        /// Returns the summed height; bd receives the nearest normalised distance (angle/R).
        private static float BigCraters(BigCrater[] big, float x, float y, float z, out float bd)
        {
            // bd starts at 99, so with no craters it stays far past the 1.8 cut-off used by the
            // colour pass.
            bd = 99f;
            float d = 0f;
            for (var i = 0; i < big.Length; i++)
            {
                var cos = x * big[i].X + y * big[i].Y + z * big[i].Z;
                var ang = (float)Math.Acos(Math.Max(-1f, Math.Min(1f, cos)));
                var t = ang / big[i].R;
                // bd takes the minimum over all craters, including ones beyond 2 radii that add no
                // height.
                if (t < bd) bd = t;
                if (t > 2f) continue;
                const float floorD = -0.16f;
                float p;
                // Flat floor at -0.16 inside 0.74R, rising smoothly to +0.11 at the crest, then
                // decaying. At t=1.5 it is 0.11·e^-2, about 0.015.
                if (t < 0.74f) p = floorD;
                else if (t < 1f) { var k = Noise.SmoothStep(0.74f, 1f, t); p = floorD + 0.27f * k; }
                else p = 0.11f * (float)Math.Exp(-(t - 1f) * 4f);
                // Depth scales with crater size: a crater of radius 0.32 uses the profile
                // unscaled. Overlapping craters add.
                d += p * (big[i].R / 0.32f);
            }
            return d;
        }

        /// <summary>
        /// Zero inside 0.75 radii. Otherwise a Gaussian bump peaking at 0.35 at 1.3 radii: at 1.545
        /// radii it is 0.35·e^-1, about 0.13.
        /// </summary>
        private static float BigRimBoost(BigCrater[] big, float x, float y, float z)
        {
            if (big.Length == 0) return 0f;
            BigCraters(big, x, y, z, out var k);
            if (k < 0.75f) return 0f;
            const float c = 1.3f; const float w = 0.06f;
            return 0.35f * (float)Math.Exp(-((k - c) * (k - c)) / w);
        }

        /// <summary>
        /// Sums one crater per layer. Each layer rotates the direction, scales it into a lattice,
        /// and tests only the cell containing the point.
        /// </summary>
        private static float Craters(CraterLayer[] layers, float x, float y, float z)
        {
            float sum = 0;
            for (var li = 0; li < layers.Length; li++)
            {
                ref readonly var l = ref layers[li];
                if (l.Depth <= 0f) continue;
                var rx = l.M00 * x + l.M01 * y + l.M02 * z;
                var ry = l.M10 * x + l.M11 * y + l.M12 * z;
                var rz = l.M20 * x + l.M21 * y + l.M22 * z;
                var px = rx * l.Scale;
                var py = ry * l.Scale;
                var pz = rz * l.Scale;
                var cx = px >= 0f ? (int)px : (int)px - 1;   // floor
                var cy = py >= 0f ? (int)py : (int)py - 1;
                var cz = pz >= 0f ? (int)pz : (int)pz - 1;
                // The cell holds a crater only when its hash falls at or below Presence.
                if (Noise.Hash01(cx, cy, cz, l.Seed) > l.Presence) continue;
                // The centre lies in the middle 40% of the cell. The reach is at most 1.45 × 0.20
                // = 0.29 cell, so a crater never crosses its cell's walls, and one cell lookup
                // suffices.
                var ox = cx + 0.3f + 0.4f * Noise.Hash01(cx, cy, cz, l.Seed + 1);
                var oy = cy + 0.3f + 0.4f * Noise.Hash01(cx, cy, cz, l.Seed + 2);
                var oz = cz + 0.3f + 0.4f * Noise.Hash01(cx, cy, cz, l.Seed + 3);
                var rnd = Noise.Hash01(cx, cy, cz, l.Seed + 4);
                // Radius ranges from 0.08 to 0.20 cells; squaring the hash pushes most toward the
                // small end.
                var rad = 0.08f + 0.12f * (rnd * rnd);          // skewed sizes (small craters more common)
                var dx = px - ox;
                var dy = py - oy;
                var dz = pz - oz;
                var d = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz) / rad;
                if (d > 1.45f) continue;
                // Bigger craters are deeper: dep runs from 0.4 at the smallest radius to 1 at the
                // largest.
                var dep = rad / 0.2f;
                // Parabolic bowl clamped at -0.75, so the floor is flat inside half the radius. It
                // is zero outside the rim.
                var bowl = d < 1f ? Math.Max(d * d - 1f, -0.75f) * l.Depth * dep : 0f;
                var rim = (d - 1f) / 0.22f;
                // Gaussian rim centred on d=1 with width 0.22; it also covers the outer apron out
                // to 1.45.
                var rimBump = 0.22f * l.Depth * dep * (float)Math.Exp(-rim * rim);
                sum += bowl + rimBump;
            }
            return sum;
        }

        /// <summary>
        /// Builds a random rotation matrix from three uniform draws. sq1² + sq2² = 1, so the
        /// quaternion is unit length and the matrix is a pure rotation.
        /// </summary>
        private static void RandomRotation(ref Rng rng, out CraterLayer l)
        {
            var u1 = rng.Float();
            var u2 = rng.Range(0f, (float)(Math.PI * 2));
            var u3 = rng.Range(0f, (float)(Math.PI * 2));
            var sq1 = (float)Math.Sqrt(1 - u1);
            var sq2 = (float)Math.Sqrt(u1);
            var qx = sq1 * (float)Math.Sin(u2);
            var qy = sq1 * (float)Math.Cos(u2);
            var qz = sq2 * (float)Math.Sin(u3);
            var qw = sq2 * (float)Math.Cos(u3);
            l = new CraterLayer
            {
                M00 = 1 - 2 * (qy * qy + qz * qz), M01 = 2 * (qx * qy - qz * qw), M02 = 2 * (qx * qz + qy * qw),
                M10 = 2 * (qx * qy + qz * qw), M11 = 1 - 2 * (qx * qx + qz * qz), M12 = 2 * (qy * qz - qx * qw),
                M20 = 2 * (qx * qz - qy * qw), M21 = 2 * (qy * qz + qx * qw), M22 = 1 - 2 * (qx * qx + qy * qy),
            };
        }

        /// <summary>
        /// One crater lattice: an M rotation, Scale cells per unit direction, Presence as a hash
        /// threshold, and Depth as a height multiplier. Depth ≤ 0 disables the layer.
        /// </summary>
        private struct CraterLayer
        {
            public float M00, M01, M02, M10, M11, M12, M20, M21, M22, Scale, Presence, Depth;
            public int Seed;
        }

        /// <summary>
        /// Shared read-only parameters for the field helpers, passed by ref: palette, seeds, axis
        /// offsets, sea level and the streak basis.
        /// </summary>
        private struct Ctx
        {
            public MoonPalette P;
            public CraterLayer[] Layers;
            public BigCrater[] Big;
            public int SL, SD, SR, SA, SI, SDn, SM, SC, SV, SV2, SF, SK, SS, SN, SW;
            public float O1, O2, O3, Sea;
            public int SMs, SSt, SDs;
            /// <summary>
            /// Streak axis W and its perpendiculars E1 and E2, from Perp.
            /// </summary>
            public float Wx, Wy, Wz, E1x, E1y, E1z, E2x, E2y, E2z;
        }
    }
}
