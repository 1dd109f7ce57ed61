/*
 * Harmony prefixes on PlayerControllerB movement RPCs split each send while PresenceMask.AppliesTo
 * the player. The real values go to PeerSync, and what vanilla would transmit is either replaced
 * by the PresenceMask pose or suppressed. PresenceMask.OwnSend marks a send issued by the mod
 * itself. For such a send, position and yaw go out carrying the pose, rotation-full and animation
 * pass unchanged, and jump, land and physics-parent are still fed and dropped. Each drop is
 * reported to PresenceMask.NoteDropped with its stream name, and any exception lets the vanilla
 * method run.
 */
using HarmonyLib;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;
using SimpleOrbit.Features;

namespace SimpleOrbit.Patches
{
    // Position, rotation, animation, jump, land and physics-parent sync masking.
    // While PresenceMask applies to a player, the real values feed PeerSync and
    // the sent values are replaced by the in-ship pose from PresenceMask, so the
    // orbiting player reads as inside the ship. Our own sends go through with
    // the masked values; all other sends are dropped.
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.UpdatePlayerPositionRpc))]
    internal static class PositionMaskPatch
    {
        /// <summary>
        /// Priority 200 is below Harmony's default of 400, so this prefix runs after prefixes of
        /// default priority on the same RPC. Returning false skips the vanilla send.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, ref Vector3 newPos, ref bool inElevator,
            ref bool isInShip, ref bool exhausted, ref bool isPlayerGrounded)
        {
            try
            {
                // PeerView.SkipVanilla is checked before the mask, so it drops the send even for a
                // player the mask does not cover.
                if (PeerView.SkipVanilla(__instance)) return false;
                if (!PresenceMask.AppliesTo(__instance)) return true;
                // An own send is not fed, so only values that vanilla produced reach PeerSync.
                if (!PresenceMask.OwnSend)
                    PeerSync.FeedPos(newPos, inElevator, isInShip, exhausted, isPlayerGrounded);
                newPos = PresenceMask.PoseLocal;
                // These flags are overwritten to match the in-ship pose, so the flags vanilla set
                // cannot contradict the replaced position.
                inElevator = true;
                isInShip = true;
                exhausted = false;
                isPlayerGrounded = true;
                // Only an own send reaches the network, and it carries the masked values through
                // the ref parameters.
                if (PresenceMask.OwnSend) return true;
                PresenceMask.NoteDropped("Position", false);
                // The send is dropped after its real values have gone to PeerSync.
                return false;
            }
            catch (System.Exception ex) { Plugin.Logger.LogError($"[PositionMask] {ex}"); return true; }
        }
    }

    // The rotation stream carries the masked yaw only.
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.UpdatePlayerRotationServerRpc))]
    internal static class RotationMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, ref short newRot, ref short newYRot)
        {
            try
            {
                // Unlike the position patch, there is no SkipVanilla check here.
                if (!PresenceMask.AppliesTo(__instance)) return true;
                if (!PresenceMask.OwnSend) PeerSync.FeedRot(newRot, newYRot);
                // Pitch is zeroed and the yaw is rounded to a whole value to fit the short, so a
                // PoseYaw of 179.6 is sent as 180.
                newRot = 0;
                newYRot = (short)Mathf.RoundToInt(PresenceMask.PoseYaw);
                if (PresenceMask.OwnSend) return true;
                PresenceMask.NoteDropped("Rotation", false);
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.UpdatePlayerRotationFullServerRpc))]
    internal static class RotationFullMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, Vector3 playerEulers, Vector3 cameraRotation, bool syncingCameraRotation)
        {
            try
            {
                // An own send passes untouched, with no masking of the eulers or camera rotation.
                if (!PresenceMask.AppliesTo(__instance) || PresenceMask.OwnSend) return true;
                PeerSync.FeedRotFull(playerEulers, cameraRotation, syncingCameraRotation);
                PresenceMask.NoteDropped("RotationFull", false);
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.UpdatePlayerAnimationServerRpc))]
    internal static class AnimationMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, int animationState, float animationSpeed)
        {
            try
            {
                // The animation state and speed of an own send are left as they are.
                if (!PresenceMask.AppliesTo(__instance) || PresenceMask.OwnSend) return true;
                PeerSync.FeedAnim(animationState, animationSpeed);
                PresenceMask.NoteDropped("Animation", false);
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "PlayerJumpedServerRpc")]
    internal static class JumpMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance)
        {
            try
            {
                // There is no OwnSend check here, so a jump from a masked player is always fed to
                // PeerSync and never sent by vanilla.
                if (!PresenceMask.AppliesTo(__instance)) return true;
                PeerSync.FeedJump();
                PresenceMask.NoteDropped("Jump", false);
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "LandFromJumpRpc")]
    internal static class LandMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, bool hitHard, bool hitSoft)
        {
            try
            {
                // Landing follows the same rule as jumping: it is always fed and always dropped.
                if (!PresenceMask.AppliesTo(__instance)) return true;
                PeerSync.FeedLand(hitHard, hitSoft);
                PresenceMask.NoteDropped("Land", false);
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerPhysicsParentServerRpc")]
    internal static class PhysicsParentMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, Vector3 newPos, NetworkObjectReference setPhysicsParent,
            bool isOverride, bool inElevator, bool isInShip)
        {
            try
            {
                // Only the NetworkObjectId of the parent reference is forwarded to PeerSync.
                if (!PresenceMask.AppliesTo(__instance)) return true;
                PeerSync.FeedPhysSet(newPos, setPhysicsParent.NetworkObjectId, isOverride, inElevator, isInShip);
                // This stream alone passes true to NoteDropped.
                PresenceMask.NoteDropped("PhysicsParent", true);
                return false;
            }
            catch { return true; }
        }
    }
}
