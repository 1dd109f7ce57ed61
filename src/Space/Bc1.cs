/*
 * Turns six square RGBA cube faces into BC1 mip chains, and also provides a preview crossfade and
 * a decoder. Chain walks the faces in order and hands each to ChainFace. ChainFace alternates
 * Encode and Down, halving the width down to 1. Down averages 2x2 pixels in linear light through
 * the two static lookup tables. Encode splits a level into 4x4 blocks processed a row at a time in
 * parallel, and EncodeBlock picks each block's endpoints and indices. BlendFace and Decode work on
 * RGBA buffers of their own.
 */
using System;
using System.Threading.Tasks;

namespace SimpleOrbit.Space
{
    // Plain C# DXT1/BC1 compression: an 8-byte block stores two little-endian
    // RGB565 endpoints (color0 > color1 selects the four-color mode) and 2 bits
    // per pixel of indices into the palette, pixel 0 at the low bits.
    internal static class Bc1
    {
        /// <summary>
        /// ToSrgb has SrgbLutSize+1 entries, so a linear value of exactly 1.0 lands on index 4096.
        /// Down's rounded index stays within 0..4096 as long as ToLin's values lie in 0..1.
        /// </summary>
        private const int SrgbLutSize = 4096;

        // Mips are box-filtered in linear light, with sRGB bytes mapped through
        // lookup tables both ways.
        private static readonly float[] ToLin = BuildToLin();
        private static readonly byte[] ToSrgb = BuildToSrgb();

        private static float[] BuildToLin()
        {
            var t = new float[256];
            // Entry i is the linear value of sRGB byte i, so Down can look up channels instead of
            // converting them.
            for (int i = 0; i < 256; i++) t[i] = Noise.SrgbToLinear(i / 255f);
            return t;
        }

        private static byte[] BuildToSrgb()
        {
            var t = new byte[SrgbLutSize + 1];
            for (int i = 0; i <= SrgbLutSize; i++) t[i] = Noise.ToSrgbByte(i / (float)SrgbLutSize);
            return t;
        }

        /// <summary>
        /// Counts one level for the base plus one per halving down to width 1. For example, n=256
        /// gives 9 levels and n=6 (6, 3, 1) gives 3. Any n of 1 or less gives 1.
        /// </summary>
        internal static int MipCount(int n)
        {
            int c = 1;
            while (n > 1) { n >>= 1; c++; }
            return c;
        }

        // Compresses all levels of every face and frees each source face once it
        // is encoded. Callers that still need the RGBA pixels must not use this.
        internal static byte[][][] Chain(byte[][] faces, int n, int threads)
        {
            var moon = new byte[6][][];
            // Thread counts of zero or below become 1.
            var po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) };
            for (int f = 0; f < 6; f++)
            {
                moon[f] = ChainFace(faces[f], n, po);
                // Clearing the caller's slot drops this face's reference before the next face is
                // encoded. The caller's faces array is changed in place.
                faces[f] = null;
            }
            return moon;
        }

        internal static byte[][] ChainFace(byte[] face, int n, ParallelOptions po)
        {
            int mips = MipCount(n);
            var chain = new byte[mips][];
            byte[] cur = face;
            int w = n;
            for (int m = 0; m < mips; m++)
            {
                // Level 0 is the face at full size; each later level is encoded after it is
                // produced by Down.
                chain[m] = Encode(cur, w, po);
                // The last level is not downsampled, since no level would use the result.
                if (m + 1 < mips)
                {
                    cur = Down(cur, w, po);
                    // w follows cur's width, because both Down and Encode need the width of the
                    // current buffer.
                    w = Math.Max(1, w >> 1);
                }
            }
            return chain;
        }

        // The preview-to-final crossfade for one face, in sRGB: a bilinear
        // magnification of the preview is blended by t toward full's own pixel
        // value.
        internal static byte[] BlendFace(byte[] preview, int pr, byte[] full, int n, float t,
                                         ParallelOptions po)
        {
            var dst = new byte[n * n * 4];
            // t is clamped to 0..1 and scaled to a fixed-point weight from 0 to 256, so t=0.5
            // gives 128.
            int ti = (int)(Math.Max(0f, Math.Min(1f, t)) * 256f + 0.5f);
            float k = pr / (float)n;
            Parallel.For(0, n, po, y =>
            {
                // Pixel centres are mapped between the two sizes. With pr=64, n=256 and y=0,
                // k=0.25 and fy=-0.375. The floor, -1, is clamped to row 0 and wy to 0, so the
                // edge row repeats.
                float fy = (y + 0.5f) * k - 0.5f;
                int y0 = Math.Max(0, Math.Min(pr - 1, (int)Math.Floor(fy)));
                int y1 = Math.Min(pr - 1, y0 + 1);
                // The clamp covers fy below y0 at the top edge, and y1 equal to y0 at the bottom
                // edge.
                float wy = Math.Max(0f, Math.Min(1f, fy - y0));
                for (int x = 0; x < n; x++)
                {
                    float fx = (x + 0.5f) * k - 0.5f;
                    int x0 = Math.Max(0, Math.Min(pr - 1, (int)Math.Floor(fx)));
                    int x1 = Math.Min(pr - 1, x0 + 1);
                    float wx = Math.Max(0f, Math.Min(1f, fx - x0));
                    int d = (y * n + x) * 4;
                    int a = (y0 * pr + x0) * 4, b = (y0 * pr + x1) * 4;
                    int c = (y1 * pr + x0) * 4, e = (y1 * pr + x1) * 4;
                    for (int ch = 0; ch < 3; ch++)
                    {
                        float top = preview[a + ch] + (preview[b + ch] - preview[a + ch]) * wx;
                        float bot = preview[c + ch] + (preview[e + ch] - preview[c + ch]) * wx;
                        int pv = (int)(top + (bot - top) * wy + 0.5f);
                        // Blends pv toward full's pixel by ti/256. For example, pv=100, full=200
                        // and ti=128 give 100+(100*128>>8)=150. When ti is 256 the result is
                        // exactly full's value.
                        dst[d + ch] = (byte)(pv + (((full[d + ch] - pv) * ti) >> 8));
                    }
                    // Alpha is always written as opaque; only the RGB channels of the inputs are
                    // read.
                    dst[d + 3] = 255;
                }
            });
            return dst;
        }

        private static byte[] Down(byte[] src, int w, ParallelOptions po)
        {
            int h = Math.Max(1, w >> 1);
            var dst = new byte[h * h * 4];
            Parallel.For(0, h, po, y =>
            {
                for (int x = 0; x < h; x++)
                {
                    int d = (y * h + x) * 4;
                    for (int c = 0; c < 3; c++)
                    {
                        // si is the top-left pixel of the 2x2 source square. +4 is its right
                        // neighbour and +w*4 is the pixel below it.
                        int si = (2 * y * w + 2 * x) * 4 + c;
                        float lin = ToLin[src[si]] + ToLin[src[si + 4]]
                                  + ToLin[src[si + w * 4]] + ToLin[src[si + w * 4 + 4]];
                        // The sum of four values is averaged, then scaled to a LUT index with
                        // rounding.
                        dst[d + c] = ToSrgb[(int)(lin * 0.25f * SrgbLutSize + 0.5f)];
                    }
                    dst[d + 3] = 255;
                }
            });
            return dst;
        }

        // ---- Encode ----
        internal static byte[] Encode(byte[] rgba, int w, ParallelOptions po)
        {
            // The block count per side rounds up, so w=6 gives 2 blocks and w=1 gives 1.
            int bw = Math.Max(1, (w + 3) / 4);
            var dst = new byte[bw * bw * 8];
            // Each task owns its blk buffer and writes disjoint 8-byte slots, so block rows run
            // independently.
            Parallel.For(0, bw, po, by =>
            {
                var blk = new int[48];
                for (int bx = 0; bx < bw; bx++)
                {
                    for (int y = 0; y < 4; y++)
                        for (int x = 0; x < 4; x++)
                        {
                            // Partial edge blocks replicate the nearest real pixel.
                            int px = Math.Min(w - 1, bx * 4 + x);
                            int py = Math.Min(w - 1, by * 4 + y);
                            int s = (py * w + px) * 4;
                            // blk holds 16 pixels of three ints each, in row order; alpha is
                            // dropped.
                            int b = (y * 4 + x) * 3;
                            blk[b] = rgba[s]; blk[b + 1] = rgba[s + 1]; blk[b + 2] = rgba[s + 2];
                        }
                    EncodeBlock(blk, dst, (by * bw + bx) * 8);
                }
            });
            return dst;
        }

        private static void EncodeBlock(int[] p, byte[] dst, int o)
        {
            // Endpoints: the bounding box diagonal, inset by 1/16 of each channel's range.
            int minR = 255, minG = 255, minB = 255, maxR = 0, maxG = 0, maxB = 0;
            float sr = 0f, sg = 0f, sb = 0f;
            for (int i = 0; i < 48; i += 3)
            {
                int r = p[i], g = p[i + 1], b = p[i + 2];
                if (r < minR) minR = r; if (r > maxR) maxR = r;
                if (g < minG) minG = g; if (g > maxG) maxG = g;
                if (b < minB) minB = b; if (b > maxB) maxB = b;
                sr += r; sg += g; sb += b;
            }
            // sr, sg and sb become the block's mean colour, which the covariance sums below need.
            sr /= 16f; sg /= 16f; sb /= 16f;
            // The diagonal follows the sign of green's and blue's covariance with red.
            float covRg = 0f, covRb = 0f;
            for (int i = 0; i < 48; i += 3)
            {
                float er = p[i] - sr;
                covRg += er * (p[i + 1] - sg);
                covRb += er * (p[i + 2] - sb);
            }
            // Each channel starts with max as endpoint 0 and min as endpoint 1.
            float r0 = maxR, g0 = maxG, b0 = maxB, r1 = minR, g1 = minG, b1 = minB;
            // A negative covariance swaps that channel's ends, so the diagonal can run with red
            // rising while green or blue falls.
            if (covRg < 0f) { g0 = minG; g1 = maxG; }
            if (covRb < 0f) { b0 = minB; b1 = maxB; }
            float wr = (r0 - r1) / 16f, wg = (g0 - g1) / 16f, wb = (b0 - b1) / 16f;
            // The endpoints are moved inward. For red spanning 40..200, wr=10, so r0=190 and
            // r1=50.
            r0 -= wr; r1 += wr; g0 -= wg; g1 += wg; b0 -= wb; b1 += wb;

            int c0 = Pack(r0, g0, b0), c1 = Pack(r1, g1, b1);
            // Keeping c0 >= c1 selects the four-color mode whenever the endpoints differ.
            if (c0 < c1) { int t = c0; c0 = c1; c1 = t; }
            uint idx = 0;
            // When the endpoints are equal, idx stays 0 and every pixel decodes to color0, which
            // is index 0 in either mode.
            if (c0 != c1)
            {
                // Four-color palette.
                Unpack(c0, out int r0i, out int g0i, out int b0i);
                Unpack(c1, out int r1i, out int g1i, out int b1i);
                // Entries 2 and 3 are the 1/3 and 2/3 points, using the same integer division as
                // Decode.
                int[] pr = { r0i, r1i, (2 * r0i + r1i) / 3, (r0i + 2 * r1i) / 3 };
                int[] pg = { g0i, g1i, (2 * g0i + g1i) / 3, (g0i + 2 * g1i) / 3 };
                int[] pb = { b0i, b1i, (2 * b0i + b1i) / 3, (b0i + 2 * b1i) / 3 };
                // Nearest palette entry, luma-weighted: roughly perceptual.
                for (int i = 15; i >= 0; i--)
                {
                    int r = p[i * 3], g = p[i * 3 + 1], b = p[i * 3 + 2];
                    int best = 0, bestd = int.MaxValue;
                    for (int q = 0; q < 4; q++)
                    {
                        int dr = r - pr[q], dg = g - pg[q], db = b - pb[q];
                        // Green counts most and blue least in the squared distance (weights 3, 4
                        // and 2).
                        int d = 3 * dr * dr + 4 * dg * dg + 2 * db * db;
                        if (d < bestd) { bestd = d; best = q; }
                    }
                    idx = (idx << 2) | (uint)best;
                }
            }
            dst[o] = (byte)c0; dst[o + 1] = (byte)(c0 >> 8);
            dst[o + 2] = (byte)c1; dst[o + 3] = (byte)(c1 >> 8);
            dst[o + 4] = (byte)idx; dst[o + 5] = (byte)(idx >> 8);
            dst[o + 6] = (byte)(idx >> 16); dst[o + 7] = (byte)(idx >> 24);
        }

        private static int Pack(float r, float g, float b)
        {
            // Each channel is rounded to 5, 6 and 5 bits and clamped, so r=255 becomes 31.
            int R = Math.Max(0, Math.Min(31, (int)(r * 31f / 255f + 0.5f)));
            int G = Math.Max(0, Math.Min(63, (int)(g * 63f / 255f + 0.5f)));
            int B = Math.Max(0, Math.Min(31, (int)(b * 31f / 255f + 0.5f)));
            return (R << 11) | (G << 5) | B;
        }

        private static void Unpack(int c, out int r, out int g, out int b)
        {
            int R = (c >> 11) & 31, G = (c >> 5) & 63, B = c & 31;
            // Expands each channel by bit replication: R=31 gives 248|7=255, G=63 gives 252|3=255,
            // and 0 stays 0.
            r = (R << 3) | (R >> 2); g = (G << 2) | (G >> 4); b = (B << 3) | (B >> 2);
        }

        // Reference decoder.
        internal static byte[] Decode(byte[] bc, int w)
        {
            int bw = Math.Max(1, (w + 3) / 4);
            var dst = new byte[w * w * 4];
            for (int by = 0; by < bw; by++)
                for (int bx = 0; bx < bw; bx++)
                {
                    int o = (by * bw + bx) * 8;
                    // Endpoints and indices are read back little-endian, in the same layout
                    // EncodeBlock writes.
                    int c0 = bc[o] | (bc[o + 1] << 8), c1 = bc[o + 2] | (bc[o + 3] << 8);
                    uint idx = (uint)(bc[o + 4] | (bc[o + 5] << 8) | (bc[o + 6] << 16) | (bc[o + 7] << 24));
                    Unpack(c0, out int r0, out int g0, out int b0);
                    Unpack(c1, out int r1, out int g1, out int b1);
                    int[] pr, pg, pb;
                    // c0 > c1 selects four colors. Otherwise three colors are used: the midpoint
                    // is entry 2 and entry 3 is black.
                    if (c0 > c1)
                    {
                        pr = new[] { r0, r1, (2 * r0 + r1) / 3, (r0 + 2 * r1) / 3 };
                        pg = new[] { g0, g1, (2 * g0 + g1) / 3, (g0 + 2 * g1) / 3 };
                        pb = new[] { b0, b1, (2 * b0 + b1) / 3, (b0 + 2 * b1) / 3 };
                    }
                    else
                    {
                        pr = new[] { r0, r1, (r0 + r1) / 2, 0 };
                        pg = new[] { g0, g1, (g0 + g1) / 2, 0 };
                        pb = new[] { b0, b1, (b0 + b1) / 2, 0 };
                    }
                    for (int t = 0; t < 16; t++)
                    {
                        int x = bx * 4 + (t & 3), y = by * 4 + (t >> 2);
                        // Block pixels past the image edge, when w is not a multiple of 4, are
                        // skipped.
                        if (x >= w || y >= w) continue;
                        // Pixel t's palette index sits in bits 2t and 2t+1.
                        int i = (int)((idx >> (2 * t)) & 3);
                        int d = (y * w + x) * 4;
                        dst[d] = (byte)pr[i]; dst[d + 1] = (byte)pg[i]; dst[d + 2] = (byte)pb[i]; dst[d + 3] = 255;
                    }
                }
            return dst;
        }
    }
}
