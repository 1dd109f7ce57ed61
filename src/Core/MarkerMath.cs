using System;

namespace SimpleOrbit.Core;

// The weightless ship marker's bookkeeping, engine-free. The caller hands over normalized
// viewport coordinates (vz <= 0 when the point is behind the camera) and the pixel box; the
// rest is angle, scaling and the clamp.
internal static class MarkerMath
{
    internal const float DefaultMinDistance = 15f;

    /// <summary>
    /// Shown from minDistance on; at exactly minDistance the marker shows.
    /// </summary>
    internal static bool Visible(bool enabled, bool weightless, bool outsideInOrbit,
        bool insideShip, bool dead, float distance, float minDistance) =>
        enabled && !dead && !insideShip && (weightless || outsideInOrbit)
        && distance >= minDistance;

    /// <summary>
    /// Negative distances read 0. Math.Round rounds halves to even, so 12.5 shows "12 m".
    /// </summary>
    internal static string Label(float distance) =>
        $"SHIP {(int)Math.Round(Math.Max(0f, distance))} m";

    // (vx, vy, vz) = WorldToViewportPoint, (width, height) the screen in pixels,
    // margin the inset box edge. On-screen points come back unmoved with angleDeg 0 and
    // onScreen true; anything else clamps onto the pixel box along the from-center
    // direction, angleDeg points that way, and onScreen is false.
    internal static void Place(float vx, float vy, float vz, float width, float height,
        float margin, out float x, out float y, out bool onScreen, out float angleDeg)
    {
        float cx = width * 0.5f, cy = height * 0.5f;
        // Viewport y grows upward and pixel y downward, hence the flip.
        float px = vx * width, py = (1f - vy) * height;            // Unity viewport to pixels
        if (vz > 0f && px >= margin && px <= width - margin
            && py >= margin && py <= height - margin)
        {
            x = px; y = py; onScreen = true; angleDeg = 0f;
            return;
        }
        float dx = px - cx, dy = py - cy;                          // toward the target
        if (vz <= 0f)                                              // behind: the camera aims away
        {
            // Behind the camera the projection is mirrored. A point dead centre then defaults to
            // straight down.
            dx = -dx; dy = -dy;
            if (Math.Abs(dx) < 1e-3f && Math.Abs(dy) < 1e-3f) dy = 1f;
        }
        else if (Math.Abs(dx) < 1e-6f && Math.Abs(dy) < 1e-6f) dy = 1f;
        // At least 1 pixel, so a margin over half the screen still leaves a box.
        float hx = Math.Max(1f, cx - margin), hy = Math.Max(1f, cy - margin);
        float tx = Math.Abs(dx) > 1e-6f ? hx / Math.Abs(dx) : float.MaxValue;
        float ty = Math.Abs(dy) > 1e-6f ? hy / Math.Abs(dy) : float.MaxValue;
        // The smaller factor reaches the nearer edge first. 1920x1080, margin 40, (dx, dy) =
        // (1000, 100): tx 0.92, ty 5, so (1880, 632).
        float t = Math.Min(tx, ty);
        x = cx + dx * t; y = cy + dy * t;
        onScreen = false;
        // Measured with y down: 0 points right, 90 points down.
        angleDeg = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);
    }
}
