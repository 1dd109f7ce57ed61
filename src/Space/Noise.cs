/*
 * Provides deterministic procedural noise plus colour and random helpers. An integer lattice hash
 * drives gradient Perlin noise and a [0,1) value. Fbm and Ridged sum Perlin octaves at rising
 * frequency, give each octave its own derived seed, and normalise by total amplitude.
 * Interpolation helpers shape values, and a table built once at type initialisation converts
 * linear light to sRGB bytes. Rng is a separate seeded 64-bit generator whose state advances on
 * every draw, so two copies of the struct repeat the same sequence.
 */
using System;

namespace SimpleOrbit.Space
{
  internal static class Noise
  {
    internal static int Hash(int x, int y, int z, int seed)
    {
      unchecked
      {
        // Lattice coordinates and seed are combined with wrapping multiplies, then xor-shifts and
        // odd multipliers spread each input bit across the whole word.
        uint h = (uint)(x * 374761393 + y * 668265263 + z * 1274126177 + seed * 1442695041);
        h = (h ^ (h >> 13)) * 1274126177u;
        h ^= (h >> 16);
        h *= 2246822507u;
        h ^= (h >> 13);
        return (int)h;
      }
    }

    /// <summary>
    /// Keeps the low 24 bits over 2^24, so the result lies in [0,1) and never reaches 1.
    /// </summary>
    internal static float Hash01(int x, int y, int z, int seed) => (Hash(x, y, z, seed) & 0xFFFFFF) / 16777216f;

    /// <summary>
    /// Casting truncates toward zero, so negative inputs step down one: -1.3 gives -2.
    /// </summary>
    static int FastFloor(float v) => v >= 0 ? (int)v : (int)v - 1;

    static float Grad(int h, float x, float y, float z)
    {
      // The low four bits pick an edge-direction dot product; the last four cases repeat earlier
      // ones.
      switch (h & 15)
      {
        case 0: return x + y;
        case 1: return -x + y;
        case 2: return x - y;
        case 3: return -x - y;
        case 4: return x + z;
        case 5: return -x + z;
        case 6: return x - z;
        case 7: return -x - z;
        case 8: return y + z;
        case 9: return -y + z;
        case 10: return y - z;
        case 11: return -y - z;
        case 12: return x + y;
        case 13: return -x + y;
        case 14: return -y + z;
        default: return -y - z;
      }
    }

    /// <summary>
    /// Quintic fade: 0 maps to 0 and 1 to 1, with zero slope and curvature at both ends, so cell
    /// borders stay smooth.
    /// </summary>
    static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

    internal static float Perlin(float x, float y, float z, int seed)
    {
      int xi = FastFloor(x), yi = FastFloor(y), zi = FastFloor(z);
      float xf = x - xi, yf = y - yi, zf = z - zi;
      float u = Fade(xf), v = Fade(yf), w = Fade(zf);
      float n000 = Grad(Hash(xi, yi, zi, seed), xf, yf, zf);
      float n100 = Grad(Hash(xi + 1, yi, zi, seed), xf - 1, yf, zf);
      float n010 = Grad(Hash(xi, yi + 1, zi, seed), xf, yf - 1, zf);
      float n110 = Grad(Hash(xi + 1, yi + 1, zi, seed), xf - 1, yf - 1, zf);
      float n001 = Grad(Hash(xi, yi, zi + 1, seed), xf, yf, zf - 1);
      float n101 = Grad(Hash(xi + 1, yi, zi + 1, seed), xf - 1, yf, zf - 1);
      float n011 = Grad(Hash(xi, yi + 1, zi + 1, seed), xf, yf - 1, zf - 1);
      float n111 = Grad(Hash(xi + 1, yi + 1, zi + 1, seed), xf - 1, yf - 1, zf - 1);
      // Trilinear blend of the eight corner values, first along x, then y, then z, using the faded
      // weights.
      float x00 = n000 + u * (n100 - n000), x10 = n010 + u * (n110 - n010);
      float x01 = n001 + u * (n101 - n001), x11 = n011 + u * (n111 - n011);
      float y0 = x00 + v * (x10 - x00), y1 = x01 + v * (x11 - x01);
      return (y0 + w * (y1 - y0)) * 0.95f;
    }

    internal static float Fbm(float x, float y, float z, int octaves, int seed,
      float lacunarity = 2.03f, float gain = 0.5f)
    {
      float sum = 0, amp = 0.5f, total = 0;
      for (int i = 0; i < octaves; i++)
      {
        // Offsetting the seed per octave gives each octave its own lattice.
        sum += amp * Perlin(x, y, z, seed + i * 131);
        total += amp;
        x *= lacunarity; y *= lacunarity; z *= lacunarity;
        amp *= gain;
      }
      // Dividing by the summed amplitudes keeps the output range independent of the octave count.
      return (sum / total) * 1.6f;
    }

    internal static float Ridged(float x, float y, float z, int octaves, int seed)
    {
      float sum = 0, amp = 0.5f, total = 0, prev = 1;
      for (int i = 0; i < octaves; i++)
      {
        // 1 - |n| peaks at 1 where the noise crosses zero, and squaring sharpens those crests.
        float n = 1f - Math.Abs(Perlin(x, y, z, seed + i * 977));
        n = n * n;
        // Scaling by the previous octave's value keeps finer detail mostly on existing crests.
        sum += n * amp * prev;
        prev = n;
        total += amp;
        x *= 2.1f; y *= 2.1f; z *= 2.1f;
        amp *= 0.5f;
      }
      return sum / total;
    }

    internal static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    internal static float Lerp(float a, float b, float t) => a + (b - a) * t;
    internal static float SmoothStep(float a, float b, float v)
    {
      float t = Clamp01((v - a) / (b - a));
      return t * t * (3 - 2 * t);
    }

    // sRGB encode via a lookup table indexed by linear*8192, so pow is not called per pixel.
    const int SrgbLutSize = 8192;
    static readonly byte[] SrgbLut = BuildSrgbLut();

    static byte[] BuildSrgbLut()
    {
      var lut = new byte[SrgbLutSize + 1];
      for (int i = 0; i <= SrgbLutSize; i++)
      {
        double c = i / (double)SrgbLutSize;
        double s = c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
        lut[i] = (byte)Math.Min(255.0, s * 255.0 + 0.5);
      }
      return lut;
    }

    internal static byte ToSrgbByte(float linear)
    {
      if (linear <= 0) return 0;
      if (linear >= 1) return 255;
      // Rounds to the nearest entry: linear 0.5 reads entry 4096.
      return SrgbLut[(int)(linear * SrgbLutSize + 0.5f)];
    }
    internal static float SrgbToLinear(float s) => s <= 0.04045f ? s / 12.92f : (float)Math.Pow((s + 0.055f) / 1.055f, 2.4);
  }

  internal struct Rng
  {
    ulong _s;
    /// <summary>
    /// The added constant keeps seed 0 from starting at a zero state.
    /// </summary>
    internal Rng(int seed) { unchecked { _s = (uint)seed * 0x9E3779B97F4A7C15UL + 7146057691288625177UL; } }
    internal ulong Next()
    {
      unchecked
      {
        ulong z = (_s += 0x9E3779B97F4A7C15UL);
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
      }
    }
    /// <summary>
    /// The top 24 bits over 2^24 give a value in [0,1).
    /// </summary>
    internal float Float() => (float)(Next() >> 40) / 16777216f;
    internal float Range(float a, float b) => a + (b - a) * Float();
    /// <summary>
    /// A zero or negative bound becomes 1, so the result is then 0.
    /// </summary>
    internal int Int(int maxExclusive) => (int)(Next() % (ulong)Math.Max(1, maxExclusive));
    internal void UnitVector(out float x, out float y, out float z)
    {
      // A uniform z in [-1,1] with a uniform angle spreads points evenly over the unit sphere; the
      // Max guards against rounding below zero.
      float cz = Range(-1f, 1f);
      float a = Range(0, (float)(Math.PI * 2));
      float r = (float)Math.Sqrt(Math.Max(0f, 1 - cz * cz));
      x = r * (float)Math.Cos(a);
      y = r * (float)Math.Sin(a);
      z = cz;
    }
  }
}
