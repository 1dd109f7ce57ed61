/*
 * Harmony patches guard the orbit door against vanilla door, teleport, ladder and animation code
 * paths. While the orbit door is open, recently toggled or just pressed in orbit, a local
 * SetDoorsClosedServerRpc is dropped. The local player's teleports are reported to OrbitDoor, and
 * three vanilla rescue methods are each bracketed by BeginRescue and EndRescue. A managed ladder
 * used from outside has the ship-room flag cleared around Interact and restored afterwards. While
 * the presence mask is active, the local special-animation start and its matching finish are fed
 * to mod peers instead of reaching vanilla.
 */
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOrbit.Features;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;
using SimpleOrbit.Core;

namespace SimpleOrbit.Patches
{
    /// <summary>Blocks a local SetDoorsClosedServerRpc while the orbit door is in use.</summary>
    [HarmonyPatch(typeof(StartOfRound), "SetDoorsClosedServerRpc")]
    internal static class DoorRpcGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(StartOfRound __instance, bool closed)
        {
            try
            {
                // Vanilla's call passes unless the door feature is allowed and the door is open,
                // was recently toggled, or was pressed this frame.
                if (!Plugin.DoorAllowed || (!OrbitDoor.IsOpen && !OrbitDoor.RecentlyToggled && !OrbitDoor.LocalPressThisFrame)) return true;
                // Blocking applies only while the orbit visuals are shown and this instance is at
                // the send stage.
                if (!OrbitState.InOrbitVisual(__instance) || !OrbitState.IsSendStage(__instance)) return true;
                // A press this frame on its own, with the door closed and not recently toggled,
                // does not block when the local player is not eligible.
                if (OrbitDoor.LocalPressThisFrame && !OrbitDoor.IsOpen && !OrbitDoor.RecentlyToggled && !OrbitState.DoorEligible(__instance, OrbitState.Local))
                    return true;
                Plugin.Debug($"[Door] blocked a local SetDoorsClosedServerRpc({closed}) while the orbit door is in use");
                // Returning false skips vanilla's server rpc entirely; on an exception the call
                // goes through.
                return false;
            }
            catch { return true; }
        }

    }

    // ---- teleport capture for the local player ------------------------------------------------------------------
    [HarmonyPatch(typeof(GameNetcodeStuff.PlayerControllerB), "TeleportPlayer")]
    internal static class TeleportPatch
    {
        [HarmonyPostfix]
        private static void Postfix(GameNetcodeStuff.PlayerControllerB __instance, bool allowInteractTrigger)
        {
            try
            {
                // Only the local player's teleports are reported.
                if (__instance == OrbitState.Local)
                {
                    OrbitDoor.NoteTeleport(allowInteractTrigger);
                    OrbitDoor.OnTeleported(__instance, allowInteractTrigger);
                }
            }
            catch { }
        }
    }

    // Vanilla's rescue teleports: each call is bracketed by OrbitDoor.BeginRescue / EndRescue.
    [HarmonyPatch(typeof(StartOfRound), "ForcePlayerIntoShip")]
    internal static class RescueForceIntoShipPatch
    {
        /// <summary>
        /// Priority.First lets BeginRescue run before any other prefix on this method, so the
        /// rescue is marked for the whole call.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            OrbitDoor.BeginRescue("vanilla ForcePlayerIntoShip");
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            OrbitDoor.EndRescue();
        }
    }
    /// <summary>
    /// The same BeginRescue and EndRescue bracket as above, here around the out-of-bounds trigger.
    /// </summary>
    [HarmonyPatch(typeof(OutOfBoundsTrigger), "OnTriggerEnter")]
    internal static class RescueOutOfBoundsPatch
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            OrbitDoor.BeginRescue("vanilla OutOfBoundsTrigger");
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            OrbitDoor.EndRescue();
        }
    }
    /// <summary>
    /// The same bracket again, around vanilla's out-of-room teleport back into the ship.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "TeleportPlayerInShipIfOutOfRoomBounds")]
    internal static class RescueOutOfRoomPatch
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            OrbitDoor.BeginRescue("vanilla TeleportPlayerInShipIfOutOfRoomBounds");
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            OrbitDoor.EndRescue();
        }
    }

    /// <summary>A managed ladder climbed from outside the ship: the room flag is cleared for vanilla's Interact
    /// call and set back afterwards.</summary>
    [HarmonyPatch(typeof(InteractTrigger), "Interact")]
    internal static class LadderInteractPatch
    {
        /// <summary>
        /// Priority.Low orders this prefix after higher-priority prefixes on Interact, such as the
        /// door button patch.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Low)]
        private static void Prefix(InteractTrigger __instance, Transform playerTransform, out bool __state)
        {
            // __state starts false, so the postfix restores nothing unless this prefix actually
            // cleared the flag.
            __state = false;
            try
            {
                if (__instance == null || !__instance.isLadder || !LadderAssist.IsManaged(__instance)) return;
                if (OrbitDoor.PlayerOutside)
                {
                    PlayerControllerB lp = OrbitState.Local;
                    if (lp != null && playerTransform != null && (playerTransform == lp.transform || playerTransform == lp.thisPlayerBody))
                    {
                        // The flag is cleared only when it was set, so the postfix puts back
                        // exactly the earlier value.
                        if (lp.isInHangarShipRoom)
                        {
                            lp.isInHangarShipRoom = false;
                            __state = true;
                        }
                        Plugin.Debug($"[Ladder] climb pressed on {__instance.name} (outside"
                            + (__state ? ", room flag cleared for the call" : "") + ")");
                    }
                }
            }
            catch { }
        }

        [HarmonyPostfix]
        private static void Postfix(bool __state)
        {
            // __state is true only when the prefix cleared isInHangarShipRoom.
            if (!__state) return;
            try { PlayerControllerB lp = OrbitState.Local; if (lp != null) lp.isInHangarShipRoom = true; } catch { }
        }
    }

    /// <summary>A special animation started while masked: vanilla's update is withheld and the start and finish
    /// are fed to mod peers instead.</summary>
    [HarmonyPatch(typeof(PlayerControllerB), "UpdateSpecialAnimationValue")]
    internal static class LadderAnimMaskPatch
    {
        // Set only when our start was masked.
        private static bool _maskedStart;

        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, bool specialAnimation, short yVal, float timed, bool climbingLadder)
        {
            try
            {
                // Animation updates for other players always pass to vanilla.
                if (__instance != OrbitState.Local) return true;
                if (specialAnimation)
                {
                    // Masked start: peers get the start, rotation is reset here, and vanilla's
                    // update is skipped.
                    if (PresenceMask.Active)
                    {
                        _maskedStart = true;
                        PeerSync.FeedSpecial(true, timed, climbingLadder, yVal);
                        __instance.ResetZAndXRotation();
                        PresenceMask.NoteDropped(climbingLadder ? "Special animation (ladder)" : "Special animation", false);
                        return false;
                    }
                    // Not masked: vanilla handles this start.
                    _maskedStart = false;
                    return true;
                }
                // Finish edge for our masked start.
                if (_maskedStart)
                {
                    // The flag is cleared before feeding, so if the feed throws, the catch lets
                    // vanilla send the finish and no masked start is left pending.
                    _maskedStart = false;
                    PeerSync.FeedSpecial(false, timed, climbingLadder, yVal);
                    __instance.ResetZAndXRotation();
                    return false;
                }
                // A finish with no masked start behind it goes to vanilla.
                return true;
            }
            catch { return true; }
        }
    }
}
