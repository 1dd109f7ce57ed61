using System;

namespace SimpleOrbit.Core;

// The weightless flight's rules, engine-free: the velocity step with its water-like drag and
// speed cap, the gravity-ahead prediction, and the yes/no decisions the zero-G patches ask.
internal static class ZeroGMath
{
    /// <summary>
    /// Constant part of the drag, m/s². With ZeroGDrag 1.2 a player at 30 m/s comes to a full
    /// stop (exactly 0) in about 4 s; the proportional part alone would never reach 0.
    /// </summary>
    internal const float StopDecel = 0.3f;

    internal static bool LogAllowed(float now, float last, float minGap) => now - last >= minGap;

    // The player's force fields and the held jetpack, as ClearForces reads and writes them.
    internal struct ForceState
    {
        public bool JetpackControls, JetpackActivated;
        public float ExtX, ExtY, ExtZ, FadeX, FadeY, FadeZ, Fall, FallUncapped, JetpackPower;
    }

    // Flight over: no force, no fall, jetpack mode and the jetpack itself off.
    internal static ForceState Cleared(ForceState s) => new ForceState();

    // Angles come from localEulerAngles (0..360), so 358 is a lean of 2.
    internal static bool IsTilted(float pitchDeg, float rollDeg, float tolDeg) =>
        Math.Abs(Wrap(pitchDeg)) > tolDeg || Math.Abs(Wrap(rollDeg)) > tolDeg;

    static float Wrap(float deg)
    {
        deg %= 360f;
        if (deg > 180f) deg -= 360f;
        if (deg < -180f) deg += 360f;
        return deg;
    }

    /// <summary>
    /// The yaw (0..360) the player faces once stood up: where the look points over the ground,
    /// or, looking straight down or up, where the head points (down) or away from it (up).
    /// </summary>
    internal static float UprightYaw(float lx, float ly, float lz, float ux, float uy, float uz)
    {
        float hx = lx, hz = lz;
        if (hx * hx + hz * hz < 1e-4f)
        {
            float side = ly < 0f ? 1f : -1f;
            hx = ux * side; hz = uz * side;
        }
        if (hx * hx + hz * hz < 1e-8f) return 0f;
        float yaw = (float)(Math.Atan2(hx, hz) * 180.0 / Math.PI);
        return yaw < 0f ? yaw + 360f : yaw;
    }

    // Caps the speed carried out of weightlessness, keeping its direction.
    internal static void CarryOver(ref float vx, ref float vy, ref float vz, float max) =>
        Cap(ref vx, ref vy, ref vz, max);

    static void Cap(ref float vx, ref float vy, ref float vz, float max)
    {
        float sp = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
        if (sp <= max || sp <= 0f) return;
        float k = max / sp;
        vx *= k; vy *= k; vz *= k;
    }

    // Water-like slowing: proportional to the speed plus a small constant, down to exactly 0.
    static void Drag(ref float vx, ref float vy, ref float vz, float drag, float dt)
    {
        float sp = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
        if (sp <= 0f) return;
        float next = sp - (drag * sp + StopDecel) * dt;
        float k = next > 0f ? next / sp : 0f;
        vx *= k; vy *= k; vz *= k;
    }

    /// <summary>
    /// Jetpack flight: firing accelerates along (dx, dy, dz) at accel; otherwise drag slows the
    /// player to a hover. The speed never exceeds maxSpeed.
    /// </summary>
    internal static void FlyStep(ref float vx, ref float vy, ref float vz, bool firing,
        float dx, float dy, float dz, float accel, float drag, float maxSpeed, float dt)
    {
        float len = (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        if (firing && len > 1e-6f)
        {
            float a = accel * dt / len;
            vx += dx * a; vy += dy * a; vz += dz * a;
        }
        else Drag(ref vx, ref vy, ref vz, drag, dt);
        Cap(ref vx, ref vy, ref vz, maxSpeed);
    }

    // The older steering: the game's own jetpack push, applied as an acceleration.
    internal static void Step(ref float vx, ref float vy, ref float vz,
        float px, float py, float pz, float drag, float maxSpeed, float dt)
    {
        if (px != 0f || py != 0f || pz != 0f) { vx += px * dt; vy += py * dt; vz += pz * dt; }
        else Drag(ref vx, ref vy, ref vz, drag, dt);
        Cap(ref vx, ref vy, ref vz, maxSpeed);
    }

    /// <summary>
    /// True while the player (at r from the ship, moving at v) heads back toward the ship and
    /// coasting to a stop from here would end inside zeroGDistance, where gravity returns.
    /// </summary>
    internal static bool GravityAhead(float rx, float ry, float rz, float vx, float vy, float vz,
        float drag, float zeroGDistance)
    {
        float sp = (float)Math.Sqrt(vx * vx + vy * vy + vz * vz);
        if (sp <= 0f || rx * vx + ry * vy + rz * vz >= 0f) return false;
        // Distance covered under dv/dt = -drag·v - StopDecel until v = 0.
        double k = Math.Max(drag, 1e-3f);
        double coast = sp / k - StopDecel / (k * k) * Math.Log(1.0 + k * sp / StopDecel);
        double t = coast / sp;
        double ex = rx + vx * t, ey = ry + vy * t, ez = rz + vz * t;
        // The closest point of the straight path counts too: passing through the zone pulls in.
        double along = -(rx * vx + ry * vy + rz * vz) / (double)(sp * sp);
        if (along < t) { ex = rx + vx * along; ey = ry + vy * along; ez = rz + vz * along; }
        return Math.Sqrt(ex * ex + ey * ey + ez * ez) <= zeroGDistance;
    }

    // Nothing of the floating speed may count as an impact when the body meets the ship.
    internal static void ResetCrashCheck(ref float averageVelocity, ref int velocityAverageCount,
        ref float timeSinceTakingGravityDamage)
    {
        averageVelocity = 0f;
        velocityAverageCount = 0;
        timeSinceTakingGravityDamage = 0f;
    }

    /// <summary>
    /// Masked, vanilla keeps the last state it had and only the SimpleOrbit players are fed.
    /// Unmasked, vanilla's re-sent call reaches everyone; peers are fed only when vanilla is
    /// already right.
    /// </summary>
    internal static void JetpackResync(bool masked, bool wanted, bool vanillaOn, bool peersOn,
        out bool resendVanilla, out bool feedPeers)
    {
        resendVanilla = !masked && vanillaOn != wanted;
        feedPeers = !resendVanilla && peersOn != wanted;
    }

    // Dropped into space (nothing of the ship below, no physics region): sent back in.
    internal static bool ShouldReturnItem(bool enabled, bool outside, bool groundBelow, bool hitShip,
        bool haulPoint) =>
        enabled && outside && !(groundBelow && hitShip) && !haulPoint;

    // In orbit the host refuses others' requests that would switch the magnet; its own pass.
    internal static bool RefuseMagnetRequest(bool lockOn, bool inOrbit, bool fromHost, bool requested,
        bool current) =>
        lockOn && inOrbit && !fromHost && requested != current;

    // What the launch gets on top of the game's own spring force: multiplier × in total.
    internal static float EjectExtra(bool enabled, bool inOrbit, float springForce, float multiplier) =>
        enabled && inOrbit ? (multiplier - 1f) * springForce : 0f;

    internal static bool SuppressCrashRay(bool zeroGActive, bool holdingJetpack) =>
        zeroGActive && holdingJetpack;

    // The jetpack's own crash test: the push outruns the distance to what it is heading into.
    internal static bool VanillaCrashCondition(bool hit, float forceMagnitude, float hitDistance) =>
        hit && forceMagnitude - hitDistance > 50f;

    internal static bool BlockGravity(bool zeroGActive, bool isLocal, bool gravityCause) =>
        zeroGActive && isLocal && gravityCause;

    internal static string GravitySource(bool inJetpackUpdate, bool inHitGround, bool inPlayerUpdate,
        bool inSorUpdate, bool isKill) =>
        inJetpackUpdate ? "jetpack crash"
        : inHitGround ? "landing"
        : inPlayerUpdate ? "player update"
        : inSorUpdate ? "round update"
        : isKill ? "KillPlayer" : "DamagePlayer";
}
