using GameNetcodeStuff;
using SimpleOrbit.Core;
using UnityEngine;
using static SimpleOrbit.Plugin;

namespace SimpleOrbit.Features;

// Weightless flight outside the ship: gravity is switched off and the player drifts on a
// velocity of our own, applied each frame as the external force. The jetpack supplies the
// thrust; ZeroGMath holds the engine-free stepping, carry and warning tests.
internal static class ZeroG
{
    internal static bool Active { get; private set; }
    private static bool _firing;                    // firing = thrust intent this frame
    // Where the thrust points, captured after the jetpack's own Update.
    private static Vector3 _thrustDir;
    // The push the stock jetpack applied this frame, used when JetpackFlight is off.
    private static Vector3 _vanillaPush;

    /// <summary>
    /// Starts far in the past so the first declined call is never held back by an earlier one.
    /// </summary>
    private static float _lastBlockLog = -100f;
    // One log per second at most, however often callers get declined.
    internal static void LogBlocked(string what, string source)
    {
        if (!ZeroGMath.LogAllowed(Time.unscaledTime, _lastBlockLog, 1f)) return;
        _lastBlockLog = Time.unscaledTime;
        Debug($"[ZeroG] blocked Gravity {what} from {source}");
    }

    private const float WarnCooldown = 6f;
    /// <summary>
    /// Starting at -100 puts Time.time minus this above the cooldown from the first frame, so an
    /// early warning is not held back.
    /// </summary>
    private static float _lastWarn = -100f;            // last gravity warning: rate limit
    // ── our own velocity, applied as one external force each frame ──────────────
    private static float _vx, _vy, _vz;

    /// <summary>
    /// Only this class sets it and Reset leaves it alone, so the weightless tip shows on the first
    /// activation only.
    /// </summary>
    private static bool _logged;

    private const float TiltTolerance = 2f;          // degrees of pitch or roll counted as leaning

    // No fall value builds up while the jetpack runs in zero G.
    internal static void KeepJetpackSafe(PlayerControllerB p)
    {
        p.fallValue = 0f;
        p.fallValueUncapped = 0f;
        p.takingFallDamage = false;
    }

    // Adds to the carried velocity from outside the flight step.
    internal static void AddImpulse(Vector3 v) { _vx += v.x; _vy += v.y; _vz += v.z; }

    /// <summary>
    /// A hard stop: unlike the gravity-back path in PreUpdate, no speed is carried into normal
    /// movement.
    /// </summary>
    internal static void Reset(PlayerControllerB p)
    {
        if (p != null) ClearForces(p);
        Active = false;
        _vx = _vy = _vz = 0f;
        _firing = false;
        _vanillaPush = Vector3.zero;
    }

    // Externally applied forces are shared state. Clear the player's force containers and the
    // jetpack item when the zero-G flight ends, otherwise the normal body can inherit our
    // last velocity and whichever jetpack state the game had at that instant.
    internal static void ClearForces(PlayerControllerB p)
    {
        if (p == null) return;
        // If the held item is not a jetpack, only the player's own fields are cleared.
        var jetpack = p.currentlyHeldObjectServer as JetpackItem;
        var cleared = ZeroGMath.Cleared(new ZeroGMath.ForceState
        {
            JetpackControls  = p.jetpackControls,
            JetpackActivated = jetpack != null && jetpack.jetpackActivated,
        });
        p.externalForces = new Vector3(cleared.ExtX, cleared.ExtY, cleared.ExtZ);
        p.externalForceAutoFade = new Vector3(cleared.FadeX, cleared.FadeY, cleared.FadeZ);
        p.fallValue = cleared.Fall;
        p.fallValueUncapped = cleared.FallUncapped;
        p.takingFallDamage = false;
        if (jetpack != null)
        {
            // A failing deactivate is only logged; the fields below are still written so the item
            // ends in the cleared state.
            try { if (jetpack.jetpackActivated) jetpack.DeactivateJetpack(); }
            catch (System.Exception ex) { Debug($"[ZeroG] deactivate: {ex.Message}"); }
            jetpack.jetpackActivated = cleared.JetpackActivated;
            jetpack.jetpackPower     = cleared.JetpackPower;
            // The force the item last applied would ride into the body's first frames.
            jetpack.forces = Vector3.zero;
        }
        p.jetpackControls = cleared.JetpackControls;
        p.disablingJetpackControls = false;
        if (jetpack != null) JetpackMask.Reconcile(p, "jetpack switched off");
    }

    internal static bool NeedsUpright(PlayerControllerB p)
    {
        // Jetpack mode alone calls for righting, even with pitch and roll inside the tolerance.
        if (p == null || p.isPlayerDead) return false;
        var e = p.transform.localEulerAngles;
        return p.jetpackControls || p.disablingJetpackControls
            || ZeroGMath.IsTilted(e.x, e.z, TiltTolerance);
    }

    internal static void StandUpright(PlayerControllerB p, string why)
    {
        if (p == null || p.isPlayerDead || !p.isPlayerControlled) return;
        // Mid-ladder or mid a scripted animation the body belongs to that sequence.
        if (p.isClimbingLadder || p.inSpecialInteractAnimation || p.inVehicleAnimation
            || p.inAnimationWithEnemy != null)
        {
            Debug($"[ZeroG] upright skipped ({why}): in a ladder / special animation");
            return;
        }
        try
        {
            // Read before the disable call below; it decides whether the server is told to leave
            // jetpack mode.
            bool held = p.jetpackControls || p.disablingJetpackControls;
            var body = p.transform;
            var up = body.localRotation * Vector3.up;
            var look = body.localRotation * Vector3.forward;
            var ang = body.localEulerAngles;
            // Yaw comes from the tilted pose before any reset, so the player faces roughly where
            // they looked.
            float yaw = ZeroGMath.UprightYaw(look.x, look.y, look.z, up.x, up.y, up.z);
            p.DisableJetpackControlsLocally();
            // The RPC only goes out when jetpack mode was held and the network is running.
            if (held && p.NetworkManager != null && p.NetworkManager.IsListening) p.DisableJetpackModeServerRpc();
            body.localRotation = Quaternion.Euler(0f, yaw, 0f);
            p.ResetZAndXRotation();
            if (p.jetpackTurnCompass != null) p.jetpackTurnCompass.rotation = body.rotation;
            p.syncFullRotation = body.eulerAngles;
            p.targetYRot = yaw;
            if (p.gameplayCamera != null) p.gameplayCamera.transform.localEulerAngles = new Vector3(p.cameraUp, 0f, 0f);
            p.previousYRot = yaw + 180f;
            Logger.LogInfo($"[ZeroG] stood upright ({why}); was pitch {ang.x:0} roll {ang.z:0}, yaw {yaw:0}{(held ? ", jetpack mode cleared" : "")}");
        }
        catch (System.Exception ex) { Debug($"[ZeroG] upright failed ({why}): {ex.Message}"); }
    }

    internal static void AfterJetpackUpdate(JetpackItem jp, PlayerControllerB p)
    {
        // This update's push is taken back out of externalForces; our own motion carries it.
        var felt = jp.forces;
        // Dead players keep the push.
        if (!p.isPlayerDead) p.externalForces -= felt;
        KeepJetpackSafe(p);
        // The state is captured here as the input for the next step.
        _firing = jp.jetpackActivated && p.jetpackControls && !jp.jetpackBroken;
        // Thrust is taken along the body's up axis.
        _thrustDir = p.transform.up;
        _vanillaPush = _firing ? felt : Vector3.zero;
        // An inactive jetpack keeps no power or force to leak into the next frame.
        if (!jp.jetpackActivated) { jp.jetpackPower = 0f; jp.forces = Vector3.zero; }
    }

    /// <summary>
    /// The distance must exceed ZeroGDistance; standing exactly at it counts as inside the ship's
    /// pull.
    /// </summary>
    private static bool Wanted(StartOfRound sor, PlayerControllerB p) =>
        ModConfig.ZeroGravity.Value && OrbitDoor.IsOpen && OrbitDoor.PlayerOutside
        && !p.isPlayerDead && !p.isClimbingLadder && !p.inSpecialInteractAnimation
        && sor.elevatorTransform != null
        && Vector3.Distance(p.transform.position, sor.elevatorTransform.position)
            > ModConfig.ZeroGDistance.Value;

    // Runs before the player's Update, so the body it integrates carries our velocity only.
    internal static void PreUpdate(PlayerControllerB p)
    {
        // With no round object nothing changes, Active included.
        var sor = StartOfRound.Instance;
        if (sor == null) return;
        bool want = Wanted(sor, p);

        if (!want)
        {
            // Leaving acts once; when already inactive, the game's own forces are left untouched.
            if (Active)
            {
                // Leaving weightlessness carries the floating speed into normal movement.
                float cvx = _vx, cvy = _vy, cvz = _vz;
                ZeroGMath.CarryOver(ref cvx, ref cvy, ref cvz, 8f);
                // The flight is over: the body is righted (the server told while jetpack mode is
                // still held), then the jetpack and the force containers are cleared; the carried
                // speed is set again below.
                if (NeedsUpright(p)) StandUpright(p, "gravity back");
                ClearForces(p);
                Active = false;
                _vx = _vy = _vz = 0f;
                _firing = false;
                p.externalForces = Vector3.zero;
                p.fallValue = p.fallValueUncapped = 0f;
                p.takingFallDamage = false;
                // The leftover speed goes into the auto-fade force, so the game lets it fade
                // instead of keeping it.
                p.externalForceAutoFade = new Vector3(cvx, cvy, cvz);
                Debug("[ZeroG] gravity back");
            }
            return;
        }
        if (!Active)
        {
            Active = true;
            var vel = p.thisController != null ? p.thisController.velocity : Vector3.zero;
            // Entering at speed is capped: a 25 m/s fall with a max speed of 10 starts as 10 in
            // the same direction.
            vel = Vector3.ClampMagnitude(vel, ModConfig.ZeroGMaxSpeed.Value);
            _vx = vel.x; _vy = vel.y; _vz = vel.z;
            if (!_logged)
            {
                _logged = true;
                HUDManager.Instance?.DisplayTip("SimpleOrbit",
                    "Weightless. Use the jetpack to steer; you slow down and hover.",
                    false, false, "LC_Tip1");
            }
            Debug("[ZeroG] weightless");
        }

        // _firing is only captured after a jetpack's update, so it is cleared here once no jetpack
        // is held.
        if (!(p.currentlyHeldObjectServer is JetpackItem)) _firing = false;

        if (ModConfig.JetpackFlight.Value)
        {
            ZeroGMath.FlyStep(ref _vx, ref _vy, ref _vz,
                _firing, _thrustDir.x, _thrustDir.y, _thrustDir.z,
                ModConfig.JetpackFlightAccel.Value, ModConfig.ZeroGDrag.Value,
                ModConfig.ZeroGMaxSpeed.Value, Time.deltaTime);
        }
        else
        {
            // The stock path: the game's own jetpack push.
            var push = _firing ? _vanillaPush : Vector3.zero;
            ZeroGMath.Step(ref _vx, ref _vy, ref _vz,
                push.x, push.y, push.z, ModConfig.ZeroGDrag.Value,
                ModConfig.ZeroGMaxSpeed.Value, Time.deltaTime);
        }

        // At most one warning per WarnCooldown seconds.
        if (ModConfig.GravityWarning.Value && Time.time - _lastWarn > WarnCooldown)
        {
            // Wanted already ensured elevatorTransform is set.
            var rel = p.transform.position - sor.elevatorTransform.position;
            if (ZeroGMath.GravityAhead(rel.x, rel.y, rel.z, _vx, _vy, _vz,
                ModConfig.ZeroGDrag.Value, ModConfig.ZeroGDistance.Value))
            {
                _lastWarn = Time.time;
                HUDManager.Instance?.DisplayTip("GRAVITY DETECTED",
                    "The ship will pull you in if you stop here. Thrust away or get ready to land.",
                    true, false, "LC_Tip1");
                Debug("[ZeroG] gravity detected warning");
            }
        }

        // The whole velocity is written each frame and auto-fade is zeroed, so drag comes only
        // from the ZeroGMath step.
        p.externalForces = new Vector3(_vx, _vy, _vz);
        p.externalForceAutoFade = Vector3.zero;

        // No fall builds up while floating.
        p.fallValue = 0f;
        p.fallValueUncapped = 0f;
        p.takingFallDamage = false;
        p.isFallingNoJump = true;

        int count = p.velocityAverageCount;
        ZeroGMath.ResetCrashCheck(ref p.averageVelocity, ref count, ref p.timeSinceTakingGravityDamage);
        p.velocityAverageCount = count;
    }
}
