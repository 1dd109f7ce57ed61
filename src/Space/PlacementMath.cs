using System;

namespace SimpleOrbit.Space
{
    // Headless-safe geometry helpers for the stars-in-the-sky feature. Kept free of any
    // Unity types so they can be unit-tested without the runtime.
    internal static class PlacementMath
    {
        // Rotate a horizontal position by a yaw in degrees.
        internal static void Yaw(float x, float z, float yawDeg, out float rx, out float rz)
        {
            // The conversion is done in double before narrowing, to avoid single-precision error
            // in pi.
            double r = yawDeg * Math.PI / 180.0;
            float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
            // This is a rotation about the vertical axis. For example, with yaw 90 the point (1,0)
            // maps to (0,-1), so positive yaw turns +X toward -Z.
            rx = x * c + z * s;
            rz = -x * s + z * c;
        }

        // Unit direction for an object: the door direction turned by azDeg, raised by
        // elevRad (radians above the horizon).
        internal static void CenterDir(float doorX, float doorZ, float azDeg, float elevRad,
                                       out float x, out float y, out float z)
        {
            // The door direction doesn't need to be unit length. It is normalised after the turn.
            Yaw(doorX, doorZ, azDeg, out float hx, out float hz);
            float rh = (float)Math.Sqrt(hx * hx + hz * hz);
            // A zero-length door vector would divide by zero, so it falls back to +Z. That way the
            // result is always a real unit vector.
            if (rh < 1e-6f) { hx = 0f; hz = 1f; rh = 1f; } // never the centre
            // Scaling the horizontal part by cos(elev) keeps the result at unit length. For
            // example, at elevation 30 degrees the horizontal part is 0.866 and y is 0.5.
            float ce = (float)Math.Cos(elevRad);
            x = (hx / rh) * ce;
            y = (float)Math.Sin(elevRad);
            z = (hz / rh) * ce;
        }

        // Wall axis the door is flush against: 0 = X wall, 2 = Z wall. sign = +1/-1.
        internal static int WallAxis(float nx, float nz, out int sign)
        {
            // A tie between the two goes to the X wall. A component of zero counts as the positive
            // side.
            if (Math.Abs(nx) >= Math.Abs(nz)) { sign = nx >= 0f ? 1 : -1; return 0; }
            sign = nz >= 0f ? 1 : -1; return 2;
        }

        // Pick one of the zones -1/0/+1, skipping the zone just used when it is one of them.
        // `u1` selects the zone, `u2` the position within it.
        internal static float PickAzimuth(float range, float u1, float u2, int lastZone, out int zone)
        {
            // Only a last zone of -1, 0 or +1 takes out a choice. Any other value, such as a "none
            // yet" marker, allows all three.
            int span = lastZone >= -1 && lastZone <= 1 ? 2 : 3;
            // The clamp keeps u1 equal to 1.0 from overflowing to an index past the last zone. For
            // example, with span 2 and u1 of 1, the pick is 1.
            int pick = Math.Min((int)(u1 * span), span - 1);
            zone = -1; int seen = 0;
            for (int z = -1; z <= 1; z++)
            {
                // The zone used last time is skipped, so two objects in a row never land in the
                // same zone.
                if (span == 2 && z == lastZone) continue;
                if (seen++ == pick) { zone = z; break; }
            }
            // If no zone is picked, zone stays -1. That can't happen with a valid span, though.
            return AzimuthInZone(range, u2, zone);
        }

        // Zone 0 spans +/-range/3 around the centre; zones -1/+1 span range/3 .. range on
        // their side.
        internal static float AzimuthInZone(float range, float u2, int zone)
        {
            float inner = range / 3f;
            // The side zones start at the inner edge. For example, with range 90, zone +1 covers
            // 30..90 and zone -1 covers -30..-90.
            if (zone != 0) return zone * (inner + u2 * (range - inner));
            // This maps u2 from 0..1 onto -inner..+inner, so with range 90 the centre zone covers
            // -30..30.
            return (u2 * 2f - 1f) * inner;
        }
    }
}
