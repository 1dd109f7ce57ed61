using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOrbit.Core;
using UnityEngine;

namespace SimpleOrbit.Patches
{
    // Runs our zero-g update before the vanilla PlayerControllerB.Update of the
    // local player. Errors are caught so the vanilla Update always runs.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class ZeroGUpdatePatch
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerControllerB __instance)
        {
            try
            {
                // Other players' controllers run this Update too; only the local one gets the
                // zero-g step, and only while the door feature is allowed.
                if (__instance == null || __instance != OrbitState.Local || !Plugin.DoorAllowed) return;
                Features.ZeroG.PreUpdate(__instance);
            }
            catch (System.Exception ex) { Plugin.Debug("[ZeroG] " + ex.Message); }
        }
    }

    // An item dropped while outside the ship in orbit is placed back inside the
    // ship instead of floating away. The player's in-ship flags are set for the
    // re-issued drop and restored afterwards, even if the drop throws.
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DiscardHeldObject))]
    internal static class ReturnDropPatch
    {
        private const int FloorMask = 268437761;
        /// <summary>
        /// Re-entry guard: this prefix calls DiscardHeldObject itself, and that nested call must
        /// reach vanilla instead of being redirected again.
        /// </summary>
        private static bool _inside;

        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, bool placeObject)
        {
            if (_inside) return true;
            bool run = false;
            try
            {
                // Only a plain drop by the owning local player while outside is redirected;
                // placing calls, including the re-issued one below, pass through.
                if (placeObject || __instance == null || __instance != OrbitState.Local || !__instance.IsOwner
                    || !Features.OrbitDoor.PlayerOutside) return true;
                var sor = StartOfRound.Instance;
                var item = __instance.currentlyHeldObjectServer;
                // While the grab animation runs, the drop is left to vanilla.
                if (sor == null || item == null || sor.elevatorTransform == null
                    || __instance.isGrabbingObjectAnimation) return true;

                // The ray starts 0.15 above the item so a floor the item rests on is still hit,
                // and reaches 80 down.
                Vector3 from = item.transform.position + Vector3.up * 0.15f;
                bool groundBelow = Physics.Raycast(from, Vector3.down, out var hit, 80f,
                    FloorMask, QueryTriggerInteraction.Ignore);
                // A hit on a child of the ship or close to it counts as "the ship".
                bool hitShip = groundBelow && (
                    (hit.transform != null && hit.transform.IsChildOf(sor.elevatorTransform))
                    || Vector3.Distance(hit.point, sor.elevatorTransform.position) < 25f);
                // Non-null when the drop position falls in a physics region; the result feeds the
                // return decision.
                bool haulPoint = item.GetPhysicsRegionOfDroppedObject(__instance, out _) != null;
                if (!ZeroGMath.ShouldReturnItem(ModConfig.ReturnDropsToShip.Value, true,
                    groundBelow, hitShip, haulPoint)) return true;

                // The spot is kept in ship-local space: the last recorded inside position if there
                // is one, else this player's spawn converted into ship space. Both go through
                // TransformPoint below, so they follow the ship.
                Vector3 spot = Features.OrbitDoor.HaveInside
                    ? Features.OrbitDoor.LastInsideLocal
                    : sor.elevatorTransform.InverseTransformPoint(
                        sor.GetPlayerSpawnPosition((int)__instance.playerClientId, true));
                // 0.1 plus the item's verticalOffset; with an offset of 0.25, the item is placed
                // 0.35 above the spot.
                float lift = 0.1f + (item.itemProperties != null ? item.itemProperties.verticalOffset : 0f);
                Vector3 into = sor.elevatorTransform.TransformPoint(spot) + Vector3.up * lift;

                // Saved so the finally block puts back the real outside state after the drop has
                // treated the player as inside.
                bool prevElevator = __instance.isInElevator;
                bool prevRoom = __instance.isInHangarShipRoom;
                // Set before the nested call so this prefix lets that call through to vanilla.
                _inside = true;
                __instance.isInElevator = true;
                __instance.isInHangarShipRoom = true;
                try { __instance.DiscardHeldObject(true, null, into); }
                finally
                {
                    __instance.isInElevator = prevElevator;
                    __instance.isInHangarShipRoom = prevRoom;
                    _inside = false;
                }
                Plugin.Logger.LogInfo($"[Drop] {item.itemProperties?.itemName} dropped into space " +
                    "- sent back into the ship");
                HUDManager.Instance?.DisplayTip("SimpleOrbit",
                    "Dropped into space - it floats back into the ship.", false, false, "LC_Tip1");
                return false;   // the real drop already happened locally
            }
            catch (System.Exception ex)
            {
                Plugin.Logger.LogError($"[Drop] {ex}");
                return true;    // never break the drop: vanilla runs
            }
        }
    }

    // Keeps the cruiser safe: in orbit the magnet is locked. Refused on the
    // client at the interaction and the lever animation, and on the server at
    // the incoming lever and magnet RPC handlers.
    internal static class MagnetLock
    {
        /// <summary>
        /// Orbit means inShipPhase. A null StartOfRound counts as not in orbit, so there is no lock
        /// without a round.
        /// </summary>
        internal static bool InOrbit(StartOfRound sor) => sor != null && sor.inShipPhase;
        /// <summary>
        /// Locked only when the config option is on and the ship is in orbit.
        /// </summary>
        internal static bool Locked(StartOfRound sor) =>
            ModConfig.MagnetLockInOrbit.Value && InOrbit(sor);

        /// <summary>
        /// Matches the lever by its object, by a parent AnimatedObjectTrigger, or by a trigger's
        /// persistent event target.
        /// </summary>
        internal static bool IsMagnetLever(StartOfRound sor, Component c)
        {
            if (sor == null || sor.magnetLever == null || c == null) return false;
            if (c.gameObject == sor.magnetLever.gameObject) return true;
            var a = c.GetComponentInParent<AnimatedObjectTrigger>();
            if (a == sor.magnetLever) return true;
            // Also match a trigger whose event targets the lever or its object.
            if (c is InteractTrigger t && t.onInteract != null)
            {
                // Only persistent listeners are visible here; listeners added at runtime are not
                // checked.
                for (int i = 0; i < t.onInteract.GetPersistentEventCount(); i++)
                {
                    var o = t.onInteract.GetPersistentTarget(i);
                    // The (object) cast is a plain reference test that skips UnityEngine.Object's
                    // overloaded ==, which treats destroyed objects as null.
                    if ((object)o == null) continue;
                    if (o == sor.magnetLever || o == (Object)sor.magnetLever.gameObject) return true;
                }
            }
            return false;
        }

        internal static void Tip()
        {
            // Throttle with real time, so repeated refusals show at most one tip every 2 s
            // regardless of time scale.
            if (Time.realtimeSinceStartup < _nextTip) return;
            _nextTip = Time.realtimeSinceStartup + 2f;
            HUDManager.Instance?.DisplayTip("Magnet locked",
                "The magnet can't be switched in orbit (keeps the cruiser safe).",
                false, false, "LC_Tip1");
        }
        /// <summary>
        /// Starts at 0, so the first refusal shows a tip at once.
        /// </summary>
        private static float _nextTip;

        // Sends the current lever and magnet state back to the clients after a
        // refused request.
        internal static void Resync(StartOfRound sor)
        {
            try
            {
                if (sor.magnetLever != null)
                    sor.magnetLever.UpdateAnimClientRpc(sor.magnetLever.boolValue, false, -1);
                // Sent even without a lever object, since the magnet flag is held on StartOfRound
                // itself.
                sor.SetMagnetOnClientRpc(sor.magnetOn);
            }
            catch (System.Exception ex) { Plugin.Logger.LogWarning("[Magnet] resync failed: " + ex.Message); }
        }

        /// <summary>
        /// True only for requests from the host's own client. RefuseMagnetRequest receives it and
        /// decides what that means.
        /// </summary>
        internal static bool FromHost(Unity.Netcode.__RpcParams rpcParams)
            => rpcParams.Server.Receive.SenderClientId == Unity.Netcode.NetworkManager.ServerClientId;
    }

    // Client: refuse interacting with the magnet lever while locked.
    [HarmonyPatch(typeof(InteractTrigger), nameof(InteractTrigger.Interact))]
    internal static class MagnetInteractPatch
    {
        /// <summary>
        /// Priority 800 is Harmony's First, ahead of default prefixes at 400.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        private static bool Prefix(InteractTrigger __instance)
        {
            // Any exception lets vanilla run, so a failed check never blocks an interaction.
            try
            {
                var sor = StartOfRound.Instance;
                if (!MagnetLock.Locked(sor) || !MagnetLock.IsMagnetLever(sor, __instance)) return true;
                MagnetLock.Tip(); return false;
            }
            catch { return true; }
        }
    }

    // Client: catch any lever path that reaches the animation trigger directly.
    [HarmonyPatch(typeof(AnimatedObjectTrigger), nameof(AnimatedObjectTrigger.TriggerAnimation))]
    internal static class MagnetLeverPlayerPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        private static bool Prefix(AnimatedObjectTrigger __instance)
        {
            try
            {
                var sor = StartOfRound.Instance;
                // Compared by instance, because this method runs on the lever itself.
                if (!MagnetLock.Locked(sor) || sor.magnetLever == null
                    || __instance != sor.magnetLever) return true;
                MagnetLock.Tip(); return false;
            }
            catch { return true; }
        }
    }

    // Server: reject a lever press arriving over the network while orbiting.
    // The payload is peeked and the reader rewound so vanilla can still read it.
    [HarmonyPatch(typeof(AnimatedObjectTrigger), "__rpc_handler_1461767556")]
    internal static class MagnetLeverRpcPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(
            Unity.Netcode.NetworkBehaviour target,
            Unity.Netcode.FastBufferReader reader,
            Unity.Netcode.__RpcParams rpcParams)
        {
            try
            {
                var sor = StartOfRound.Instance;
                // Only the server judges; clients and other animated triggers pass straight
                // through.
                if (sor == null || sor.magnetLever == null
                    || target != sor.magnetLever || !target.IsServer) return true;
                // Assumes the payload begins with the requested bool.
                int startPos = reader.Position;
                // ReadValueSafe throws when too few bytes remain; the catch then lets vanilla run.
                reader.ReadValueSafe(out bool requested);
                reader.Seek(startPos);
                // The current lever state is passed so the request can be compared with it.
                if (!ZeroGMath.RefuseMagnetRequest(ModConfig.MagnetLockInOrbit.Value,
                    MagnetLock.InOrbit(sor), MagnetLock.FromHost(rpcParams), requested,
                    sor.magnetLever.boolValue)) return true;
                Plugin.Logger.LogInfo($"[Magnet] refused a magnet lever press from client {rpcParams.Server.Receive.SenderClientId} (orbit)");
                // Vanilla is skipped, so the server sends the current state back itself.
                MagnetLock.Resync(sor);
                return false;
            }
            catch (System.Exception ex) { Plugin.Logger.LogWarning("[Magnet] " + ex.Message); return true; }
        }
    }

    // Server: the magnet switch ServerRpc. Payload = the requested magnet state.
    [HarmonyPatch(typeof(StartOfRound), "__rpc_handler_3212216718")]
    internal static class MagnetServerRpcPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(
            Unity.Netcode.NetworkBehaviour target,
            Unity.Netcode.FastBufferReader reader,
            Unity.Netcode.__RpcParams rpcParams)
        {
            try
            {
                // A target that is not a StartOfRound passes through.
                var sor = target as StartOfRound;
                if (sor == null || !sor.IsServer) return true;
                int startPos = reader.Position;
                reader.ReadValueSafe(out bool requested);
                reader.Seek(startPos);
                // Same rule as the lever handler, but the current state here is magnetOn.
                if (!ZeroGMath.RefuseMagnetRequest(ModConfig.MagnetLockInOrbit.Value,
                    MagnetLock.InOrbit(sor), MagnetLock.FromHost(rpcParams), requested,
                    sor.magnetOn)) return true;
                Plugin.Logger.LogInfo($"[Magnet] refused a magnet switch from client {rpcParams.Server.Receive.SenderClientId} (orbit)");
                MagnetLock.Resync(sor);
                return false;
            }
            catch (System.Exception ex) { Plugin.Logger.LogWarning("[Magnet] " + ex.Message); return true; }
        }
    }

    // While orbiting, the driver seat spring adds extra launch momentum to the
    // local driver: through ZeroG when it is active, otherwise through
    // externalForceAutoFade. Multiplied by the config.
    [HarmonyPatch(typeof(VehicleController), nameof(VehicleController.SpringDriverSeatClientRpc))]
    internal static class EjectLaunchPatch
    {
        /// <summary>
        /// __state carries the spring timer from before the RPC, so the postfix can tell whether
        /// this call sprang the seat.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(VehicleController __instance, out float __state)
            => __state = __instance.timeSinceSpringingDriverSeat;

        [HarmonyPostfix]
        private static void Postfix(VehicleController __instance, float __state)
        {
            try
            {
                // Exact equality is intended: the only question is whether the field changed
                // during the call.
                if (__instance.timeSinceSpringingDriverSeat == __state) return;   // not sprung
                var p = __instance.currentDriver;
                if (p == null || p != OrbitState.Local || !Plugin.DoorAllowed) return;

                float extra = ZeroGMath.EjectExtra(ModConfig.EjectLaunchInOrbit.Value,
                    MagnetLock.InOrbit(StartOfRound.Instance), __instance.springForce,
                    ModConfig.EjectLaunchMultiplier.Value);
                // Non-positive results add nothing.
                if (extra <= 0f) return;
                Vector3 nudge = __instance.transform.up * extra;
                bool zeroG = Features.ZeroG.Active;
                // ZeroG receives the extra plus the base springForce. For example, with a
                // springForce of 10 and an extra of 5, the impulse is 15 up; without ZeroG, only 5
                // goes into externalForceAutoFade.
                if (zeroG) Features.ZeroG.AddImpulse(nudge + __instance.transform.up * __instance.springForce);
                else p.externalForceAutoFade += nudge;
                Plugin.Debug($"[Eject] orbit launch x{ModConfig.EjectLaunchMultiplier.Value}");
            }
            catch (System.Exception ex) { Plugin.Debug("[Eject] " + ex.Message); }
        }
    }

    // Jetpack under zero-g: the postfix runs our flight step after the vanilla
    // Update, and the transpiler replaces the jetpack's crash raycast with
    // CrashRay, which reports no hit while ZeroG owns the jetpack.
    [HarmonyPatch(typeof(JetpackItem), nameof(JetpackItem.Update))]
    internal static class ZeroGJetpackPatch
    {
        // True while a jetpack Update runs; cleared by the postfix and finalizer.
        internal static bool InJetpackUpdate;
        /// <summary>
        /// Number of calls replaced by the last transpile; exactly 1 is expected.
        /// </summary>
        internal static int Replaced;
        /// <summary>
        /// Matches only the six-argument Raycast overload with an out hit, layer mask and trigger
        /// mode; other overloads are left alone. If it is null, the transpiler changes nothing.
        /// </summary>
        private static readonly System.Reflection.MethodInfo VanillaRay =
            AccessTools.Method(typeof(Physics), nameof(Physics.Raycast), new[]
            {
                typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(),
                typeof(float), typeof(int), typeof(QueryTriggerInteraction)
            });

        [HarmonyPrefix]
        private static void Prefix() => InJetpackUpdate = true;

        [HarmonyPostfix]
        private static void Postfix(JetpackItem __instance)
        {
            // Cleared first and outside the try, so a failing flight step cannot leave it set.
            InJetpackUpdate = false;
            try
            {
                var holder = __instance.playerHeldBy;
                if (!Features.ZeroG.Active || holder == null || holder != OrbitState.Local
                    || !__instance.IsOwner || __instance.streamlineJetpack) return;
                Features.ZeroG.AfterJetpackUpdate(__instance, holder);
            }
            catch (System.Exception ex) { Plugin.Debug("[ZeroG] jetpack: " + ex.Message); }
        }

        // Harmony finalizer: a throwing Update would otherwise leave the flag
        // stuck true.
        [HarmonyFinalizer]
        private static void Finalizer() => InJetpackUpdate = false;

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            var mine = AccessTools.Method(typeof(ZeroGJetpackPatch), nameof(CrashRay));
            // Reset on each transpile, so the count reflects this pass alone.
            Replaced = 0;
            foreach (var ci in code)
            {
                if (VanillaRay != null && ci.Calls(VanillaRay))
                {
                    // CrashRay is static, so call is required even if the original used callvirt.
                    ci.opcode = System.Reflection.Emit.OpCodes.Call;
                    ci.operand = mine;   // static + same signature: stack shape unchanged
                    Replaced++;
                }
                yield return ci;
            }

            // A wrong count does not fail patching; only a warning is logged.
            if (Replaced != 1)
                Plugin.Logger.LogWarning("[ZeroG] jetpack crash raycast: replaced " +
                    $"{Replaced} call(s) (expected 1); the 0.2.20 KillPlayer/DamagePlayer blocks stay as backstop.");
            else Plugin.Debug("[ZeroG] jetpack crash raycast hooked");
        }

        // Stand-in for Physics.Raycast: while ZeroG is active and the local
        // player holds a jetpack, reports "no hit"; otherwise the real raycast.
        internal static bool CrashRay(Vector3 origin, Vector3 dir, out RaycastHit hit,
            float maxDistance, int mask, QueryTriggerInteraction q)
        {
            // Read once and used both for the decision and for the own-player check in the log.
            var local = OrbitState.Local;
            // If the check throws, suppress stays false and the real raycast runs.
            bool suppress = false;
            try
            {
                suppress = ZeroGMath.SuppressCrashRay(Features.ZeroG.Active,
                    local != null && local.currentlyHeldObjectServer is JetpackItem);
            }
            catch { }

            if (!suppress) return Physics.Raycast(origin, dir, out hit, maxDistance, mask, q);

            // The out parameter must be assigned; default is an empty hit.
            hit = default;
            // Diagnostics: log what the real ray would have hit (opt-in).
            if (ModConfig.DebugLogging.Value && ZeroGMath.LogAllowed(Time.unscaledTime, _lastDiag, 2f))
            {
                // unscaledTime keeps the 2 s log throttle independent of time scale.
                _lastDiag = Time.unscaledTime;
                try
                {
                    // This second, real raycast only feeds the log and never changes the returned
                    // result.
                    if (Physics.Raycast(origin, dir, out var h, maxDistance, mask, q)
                        && ZeroGMath.VanillaCrashCondition(true, dir.magnitude, h.distance))
                    {
                        var col = h.collider;
                        bool own = col != null && local != null
                            && col.transform.IsChildOf(local.transform);
                        Plugin.Debug("[ZeroG] suppressed jetpack crash: ray would hit '" +
                            (col != null ? col.name : "?") + "' layer " +
                            (col != null ? LayerMask.LayerToName(col.gameObject.layer) : "?") +
                            $" root '{(col != null ? col.transform.root.name : "?")}' at {h.distance:F2} m" +
                            $" (own player: {own}, trigger: {col != null && col.isTrigger}, force {dir.magnitude:F0})");
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Starts at -100, so the first suppressed crash can be logged at once.
        /// </summary>
        private static float _lastDiag = -100f;
    }

    // Flags telling which game code is running when gravity damage arrives.
    internal static class GravityScope
    {
        /// <summary>
        /// Each flag is set by a prefix and cleared by a finalizer on its method, so it stays
        /// accurate when that method throws.
        /// </summary>
        internal static bool InPlayerUpdate, InHitGround, InSorUpdate;   // gravity sources

        // Blocks gravity damage or death of the local player while ZeroG is
        // active and clears the fall state.
        internal static bool Block(GameNetcodeStuff.PlayerControllerB p, CauseOfDeath cause, bool isKill)
        {
            // Damage passes unless BlockGravity agrees on ZeroG being active, the local player,
            // and a gravity cause.
            if (!ZeroGMath.BlockGravity(Features.ZeroG.Active,
                p != null && p == OrbitState.Local, cause == CauseOfDeath.Gravity)) return false;
            // The stored fall values are cleared as well, not only this one call.
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            p.takingFallDamage = false;
            Features.ZeroG.LogBlocked(isKill ? "death" : "damage",
                ZeroGMath.GravitySource(ZeroGJetpackPatch.InJetpackUpdate, InHitGround, InPlayerUpdate, InSorUpdate, isKill));
            return true;
        }
    }
    /// <summary>
    /// Priority Last runs this after the other Update prefixes, so damage raised inside
    /// ZeroG.PreUpdate is not tagged as player Update.
    /// </summary>
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "Update")]
    internal static class GravityScopePlayerUpdatePatch
    {
        [HarmonyPrefix][HarmonyPriority(Priority.Last)]
        private static void Prefix(GameNetcodeStuff.PlayerControllerB __instance)
        { if (__instance == OrbitState.Local) GravityScope.InPlayerUpdate = true; }
        // Finalizer: clears the flag even when the Update body throws.
        [HarmonyFinalizer]
        private static void Finalizer(GameNetcodeStuff.PlayerControllerB __instance)
        { if (__instance == OrbitState.Local) GravityScope.InPlayerUpdate = false; }
    }
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "PlayerHitGroundEffects")]
    internal static class GravityScopeHitGroundPatch
    {
        /// <summary>
        /// First, so the flag and the cleared fall state are in place before other prefixes run.
        /// </summary>
        [HarmonyPrefix][HarmonyPriority(Priority.First)]
        private static void Prefix(GameNetcodeStuff.PlayerControllerB __instance)
        {
            // Set for every player's landing, unlike InPlayerUpdate, which tracks only the local
            // player.
            GravityScope.InHitGround = true;
            if (Features.ZeroG.Active && __instance == OrbitState.Local)   // own landing: no fall damage
            {
                __instance.fallValue = 0f;
                __instance.fallValueUncapped = 0f;
                __instance.takingFallDamage = false;
            }
        }
        // Finalizer: the flag clears even when the method throws.
        [HarmonyFinalizer]
        private static void Finalizer() { GravityScope.InHitGround = false; }
    }
    [HarmonyPatch(typeof(StartOfRound), "Update")]
    internal static class GravityScopeSorUpdatePatch
    {
        /// <summary>
        /// Set for the whole StartOfRound Update, whichever player is damaged.
        /// </summary>
        [HarmonyPrefix] private static void Prefix() { GravityScope.InSorUpdate = true; }
        [HarmonyFinalizer] private static void Finalizer() { GravityScope.InSorUpdate = false; }
    }
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), nameof(GameNetcodeStuff.PlayerControllerB.DamagePlayer))]
    internal static class ZeroGGravityDamagePatch
    {
        [HarmonyPrefix][HarmonyPriority(Priority.First)]
        private static bool Prefix(GameNetcodeStuff.PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            // If the check throws, the damage goes through unchanged.
            try { return !GravityScope.Block(__instance, causeOfDeath, false); }
            catch (System.Exception ex) { Plugin.Debug("[ZeroG] damage: " + ex.Message); return true; }
        }
    }

    // No gravity death while flying in zero-g.
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), nameof(GameNetcodeStuff.PlayerControllerB.KillPlayer))]
    internal static class ZeroGJetpackCrashPatch
    {
        [HarmonyPrefix][HarmonyPriority(Priority.First)]
        private static bool Prefix(GameNetcodeStuff.PlayerControllerB __instance, CauseOfDeath causeOfDeath)
        {
            // Only gravity kills are blocked; every other cause reaches vanilla KillPlayer.
            try { return !GravityScope.Block(__instance, causeOfDeath, true); }
            catch (System.Exception ex) { Plugin.Debug("[ZeroG] kill: " + ex.Message); return true; }
        }
    }
}
