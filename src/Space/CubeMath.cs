/*
 * Maps between cube-sphere face coordinates and unit directions. Dir pushes a face point onto its
 * face and normalises it; Face picks the largest axis to undo that mapping, so Face(Dir(f,u,v))
 * gives back f with the same u and v up to rounding.
 */
using System;

namespace SimpleOrbit.Space
{
  internal static class CubeMath
  {
    // Cube-sphere face convention:
    // +X, -X, +Y, -Y, +Z, -Z with u,v in [-1,1].
    internal static void Dir(int f, float u, float v, out float x, out float y, out float z)
    {
      switch (f)
      {
        case 0: x = 1; y = -v; z = -u; break;
        case 1: x = -1; y = -v; z = u; break;
        case 2: x = u; y = 1; z = v; break;
        case 3: x = u; y = -1; z = -v; break;
        case 4: x = u; y = -v; z = 1; break;
        default: x = -u; y = -v; z = -1; break;
      }
      float il = 1f / (float)Math.Sqrt(x * x + y * y + z * z);
      x *= il; y *= il; z *= il;
    }

    internal static int Face(float x, float y, float z, out float u, out float v)
    {
      float ax = Math.Abs(x), ay = Math.Abs(y), az = Math.Abs(z);
      // Ties go to X, then Y: (0.6, 0.6, 0.2) lands on face 0 with u = -1/3 and v = -1.
      if (ax >= ay && ax >= az)
      {
        if (x > 0) { u = -z / ax; v = -y / ax; return 0; }
        u = z / ax; v = -y / ax; return 1;
      }
      if (ay >= az)
      {
        if (y > 0) { u = x / ay; v = z / ay; return 2; }
        u = x / ay; v = -z / ay; return 3;
      }
      if (z > 0) { u = x / az; v = -y / az; return 4; }
      u = -x / az; v = -y / az; return 5;
    }
  }
}
