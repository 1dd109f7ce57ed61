using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using SimpleOrbit.Core;
using SimpleOrbit.Features;

namespace SimpleOrbit.Patches
{
    // ---- physics-parent removal: while masked, feed mod peers instead of sending vanilla's rpc ----------------
    [HarmonyPatch(typeof(PlayerControllerB), "RemovePlayerPhysicsParentServerRpc")]
    internal static class PhysicsParentRemoveMaskPatch
    {
        /// <summary>
        /// Low priority lets higher-priority prefixes on this rpc run first. Returning false means
        /// vanilla's server rpc is never sent.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.Low)]
        private static bool Prefix(PlayerControllerB __instance, Vector3 newPos, bool removeOverride, bool removeBoth, bool inElevator, bool isInShip)
        {
            // Any exception falls back to vanilla, so an error never swallows the rpc.
            try
            {
                // Unmasked players take vanilla's path unchanged.
                if (!PresenceMask.AppliesTo(__instance)) return true;
                PeerSync.FeedPhysRemove(newPos, removeOverride, removeBoth, inElevator, isInShip);
                PresenceMask.NoteDropped("PhysicsParentRemove", true);
                return false;
            }
            catch { return true; }
        }
    }

    // ---- the jetpack toggle: JetpackMask decides whether vanilla's rpc goes out ---------------------------------
    [HarmonyPatch(typeof(GrabbableObject), "ActivateItemRpc")]
    internal static class JetpackActivateMaskPatch
    {
        [HarmonyPrefix, HarmonyPriority(Priority.Low)]
        private static bool Prefix(GrabbableObject __instance, bool onOff, bool buttonDown)
        {
            // On an exception vanilla's rpc goes out as usual.
            try { return JetpackMask.BeforeSend(__instance, onOff, buttonDown); }
            catch { return true; }
        }
    }

    // ---- skip vanilla's rotation update where the peer view drives the player ----------------------------------
    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerRotationClientRpc")]
    internal static class PeerRotationSkipPatch
    {
        /// <summary>
        /// A true from SkipVanilla withholds vanilla's update for that player, leaving the peer
        /// view in control.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance) { try { return !PeerView.SkipVanilla(__instance); } catch { return true; } }
    }

    // ---- skip vanilla's animation update where the peer view drives the player ---------------------------------
    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerAnimationClientRpc")]
    internal static class PeerAnimationSkipPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance) { try { return !PeerView.SkipVanilla(__instance); } catch { return true; } }
    }
}
