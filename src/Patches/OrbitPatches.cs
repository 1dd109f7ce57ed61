using System;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOrbit.Core;
using SimpleOrbit.Features;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOrbit.Patches
{
    // While the presence mask applies, the local player's own sends are replaced by a pose inside the ship and the
    // real values go to the peer sync instead.
    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerPositionRpc")]
    internal static class PositionMaskPatch
    {
        /// <summary>
        /// Priority 200 is below Harmony's normal priority, so other prefixes on this RPC run
        /// before this one.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, ref Vector3 newPos, ref bool inElevator, ref bool isInShip, ref bool exhausted, ref bool isPlayerGrounded)
        {
            try
            {
                // The peer view check comes first and drops the call even when the mask does not
                // apply.
                if (PeerView.SkipVanilla(__instance))
                {
                    return false;
                }

                if (!PresenceMask.AppliesTo(__instance))
                {
                    return true;
                }

                // When the send is not this mod's own, the real values go to the peer sync first,
                // before the arguments are overwritten below.
                if (!PresenceMask.OwnSend)
                {
                    PeerSync.FeedPos(newPos, inElevator, isInShip, exhausted, isPlayerGrounded);
                }

                // The arguments are rewritten in both branches, so even this mod's own send
                // carries only the in-ship pose and flags.
                newPos = PresenceMask.PoseLocal;
                inElevator = true;
                isInShip = true;
                exhausted = false;
                isPlayerGrounded = true;
                // This mod's own send goes through with the masked pose. Any other send while
                // masked is dropped.
                if (PresenceMask.OwnSend)
                {
                    return true;
                }

                PresenceMask.NoteDropped("Position", false);
                return false;
            }
            catch (Exception ex)
            {
                // On error the original runs with whatever the arguments hold at that point.
                Plugin.Logger.LogError($"[PositionMask] {ex}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerRotationServerRpc")]
    internal static class RotationMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, ref short newRot, ref short newYRot)
        {
            try
            {
                if (!PresenceMask.AppliesTo(__instance))
                {
                    return true;
                }

                if (!PresenceMask.OwnSend)
                {
                    PeerSync.FeedRot(newRot, newYRot);
                }

                newRot = 0;
                // The yaw is rounded to fit the short. For example, a yaw of 179.6 is sent as 180,
                // and pitch is always sent as 0.
                newYRot = (short)Mathf.RoundToInt(PresenceMask.PoseYaw);
                if (PresenceMask.OwnSend)
                {
                    return true;
                }

                PresenceMask.NoteDropped("Rotation", false);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerRotationFullServerRpc")]
    internal static class RotationFullMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, Vector3 playerEulers, Vector3 cameraRotation, bool syncingCameraRotation)
        {
            try
            {
                // Unlike position and rotation, the arguments here are not rewritten, so this
                // mod's own send passes unchanged.
                if (!PresenceMask.AppliesTo(__instance) || PresenceMask.OwnSend)
                {
                    return true;
                }

                PeerSync.FeedRotFull(playerEulers, cameraRotation, syncingCameraRotation);
                PresenceMask.NoteDropped("RotationFull", false);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerAnimationServerRpc")]
    internal static class AnimationMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, int animationState, float animationSpeed)
        {
            try
            {
                if (!PresenceMask.AppliesTo(__instance) || PresenceMask.OwnSend)
                {
                    return true;
                }

                PeerSync.FeedAnim(animationState, animationSpeed);
                PresenceMask.NoteDropped("Animation", false);
                return false;
            }
            catch
            {
                return true;
            }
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
                // There is no own-send exception here: while the mask applies, every jump goes to
                // the peer sync and the RPC is dropped.
                if (!PresenceMask.AppliesTo(__instance))
                {
                    return true;
                }

                PeerSync.FeedJump();
                PresenceMask.NoteDropped("Jump", false);
                return false;
            }
            catch
            {
                return true;
            }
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
                // As with jumps, every landing while masked is fed to the peer sync and never
                // sent.
                if (!PresenceMask.AppliesTo(__instance))
                {
                    return true;
                }

                PeerSync.FeedLand(hitHard, hitSoft);
                PresenceMask.NoteDropped("Land", false);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerPhysicsParentServerRpc")]
    internal static class PhysicsParentMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, Vector3 newPos, NetworkObjectReference setPhysicsParent, bool isOverride, bool inElevator, bool isInShip)
        {
            try
            {
                if (!PresenceMask.AppliesTo(__instance))
                {
                    return true;
                }

                // Only the parent's network id is kept; the reference itself is not passed on.
                PeerSync.FeedPhysSet(newPos, setPhysicsParent.NetworkObjectId, isOverride, inElevator, isInShip);
                PresenceMask.NoteDropped("PhysicsParent", true);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "RemovePlayerPhysicsParentServerRpc")]
    internal static class PhysicsParentRemoveMaskPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static bool Prefix(PlayerControllerB __instance, Vector3 newPos, bool removeOverride, bool removeBoth, bool inElevator, bool isInShip)
        {
            try
            {
                if (!PresenceMask.AppliesTo(__instance))
                {
                    return true;
                }

                PeerSync.FeedPhysRemove(newPos, removeOverride, removeBoth, inElevator, isInShip);
                PresenceMask.NoteDropped("PhysicsParentRemove", true);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>
    /// On the receiving side, peers that the peer view handles skip the vanilla rotation update.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerRotationClientRpc")]
    internal static class PeerRotationSkipPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            try
            {
                return !PeerView.SkipVanilla(__instance);
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UpdatePlayerAnimationClientRpc")]
    internal static class PeerAnimationSkipPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            try
            {
                return !PeerView.SkipVanilla(__instance);
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(InteractTrigger), "Interact")]
    internal static class DoorButtonPatch
    {
        /// <summary>
        /// Priority 800 runs before the ladder prefix (200) that patches the same method.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        private static bool Prefix(InteractTrigger __instance, Transform playerTransform)
        {
            try
            {
                if (!Plugin.DoorAllowed || !ModConfig.UseShipDoorButtons.Value)
                {
                    return true;
                }

                PlayerControllerB local = OrbitState.Local;
                StartOfRound sor = StartOfRound.Instance;
                // Only presses made by the local player, through either its transform or its body,
                // are handled.
                if (local == null || sor == null || playerTransform == null
                    || (playerTransform != local.transform && playerTransform != local.thisPlayerBody))
                {
                    return true;
                }

                // Outside the ship phase the door button always behaves as in vanilla.
                if (!sor.inShipPhase)
                {
                    return true;
                }

                // The press is recorded before the eligibility check, so the SetDoorsClosed guard
                // can see a press made this frame.
                OrbitDoor.NoteLocalPress(__instance);
                bool isDoorButton = OrbitDoor.IsDoorTrigger(__instance);
                bool eligible = OrbitState.DoorEligible(sor, local);
                // With debug logging on, any trigger whose hover tip mentions a door is logged,
                // which helps spot door buttons the check does not recognise.
                if (isDoorButton || (ModConfig.DebugLogging.Value
                    && (__instance.hoverTip ?? "").IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    Plugin.Debug($"[Door] local press on {OrbitDoor.Describe(__instance)} isDoorButton={isDoorButton} eligible={eligible}"
                        + (eligible ? "" : " (" + OrbitState.WhyNotEligible(sor, local) + ")"));
                }

                // A press that is ineligible, or that is not on a door button, falls through to
                // vanilla.
                if (!eligible || !isDoorButton)
                {
                    return true;
                }

                OrbitDoor.PressButton(__instance, sor, local);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[DoorButton] {ex}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(HangarShipDoor), "PlayDoorAnimation")]
    internal static class PlayDoorAnimationPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(bool closed)
        {
            try
            {
                if (!Plugin.DoorAllowed || !ModConfig.UseShipDoorButtons.Value)
                {
                    return true;
                }

                // Vanilla animation runs only when the orbit door does not take the call.
                return !OrbitDoor.HandlePlayDoorAnimation(closed);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[PlayDoorAnimation] {ex}");
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "SetDoorsClosedServerRpc")]
    internal static class DoorRpcGuard
    {
        [HarmonyPrefix]
        private static bool Prefix(StartOfRound __instance, bool closed)
        {
            try
            {
                // The guard is idle unless the orbit door is open, was recently toggled, or was
                // pressed this frame.
                if (!Plugin.DoorAllowed
                    || (!OrbitDoor.IsOpen && !OrbitDoor.RecentlyToggled && !OrbitDoor.LocalPressThisFrame))
                {
                    return true;
                }

                // The call is blocked only while the orbit view shows and the send stage applies.
                if (!OrbitState.InOrbitVisual(__instance) || !OrbitState.IsSendStage(__instance))
                {
                    return true;
                }

                // A fresh press on a closed door that was not recently toggled, by an ineligible
                // player, goes to vanilla.
                if (OrbitDoor.LocalPressThisFrame && !OrbitDoor.IsOpen && !OrbitDoor.RecentlyToggled
                    && !OrbitState.DoorEligible(__instance, OrbitState.Local))
                {
                    return true;
                }

                Plugin.Debug($"[Door] blocked a local SetDoorsClosedServerRpc({closed}) while the orbit door is in use");
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "TeleportPlayer")]
    internal static class TeleportPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance, bool allowInteractTrigger)
        {
            try
            {
                // Teleports of other players are ignored.
                if (__instance == OrbitState.Local)
                {
                    OrbitDoor.OnTeleported(__instance, allowInteractTrigger);
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(StartOfRound), "ForcePlayerIntoShip")]
    internal static class RescueForceIntoShipPatch
    {
        /// <summary>
        /// Begin and End bracket the vanilla rescue so the orbit door knows the move came from it.
        /// The high priority makes Begin run early.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        private static void Prefix() => OrbitDoor.BeginRescue("vanilla ForcePlayerIntoShip");

        [HarmonyPostfix]
        private static void Postfix() => OrbitDoor.EndRescue();
    }

    [HarmonyPatch(typeof(OutOfBoundsTrigger), "OnTriggerEnter")]
    internal static class RescueOutOfBoundsPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        private static void Prefix() => OrbitDoor.BeginRescue("vanilla OutOfBoundsTrigger");

        [HarmonyPostfix]
        private static void Postfix() => OrbitDoor.EndRescue();
    }

    [HarmonyPatch(typeof(StartOfRound), "TeleportPlayerInShipIfOutOfRoomBounds")]
    internal static class RescueOutOfRoomPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(800)]
        private static void Prefix() => OrbitDoor.BeginRescue("vanilla TeleportPlayerInShipIfOutOfRoomBounds");

        [HarmonyPostfix]
        private static void Postfix() => OrbitDoor.EndRescue();
    }

    // Outside the ship the room flag is cleared for the duration of the ladder interaction.
    [HarmonyPatch(typeof(InteractTrigger), "Interact")]
    internal static class LadderInteractPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(200)]
        private static void Prefix(InteractTrigger __instance, Transform playerTransform, out bool __state)
        {
            // __state tells the postfix whether the room flag was cleared, so it is restored only
            // in that case.
            __state = false;
            try
            {
                if (__instance == null || !__instance.isLadder || !LadderAssist.IsManaged(__instance) || !OrbitDoor.PlayerOutside)
                {
                    return;
                }

                PlayerControllerB local = OrbitState.Local;
                if (local == null || playerTransform == null
                    || (playerTransform != local.transform && playerTransform != local.thisPlayerBody))
                {
                    return;
                }

                // The flag is cleared only if it was set. Otherwise __state stays false and the
                // postfix leaves it alone.
                if (local.isInHangarShipRoom)
                {
                    local.isInHangarShipRoom = false;
                    __state = true;
                }

                Plugin.Debug("[Ladder] climb pressed on " + __instance.name + " (outside"
                    + (__state ? ", room flag cleared for the call" : "") + ")");
            }
            catch
            {
            }
        }

        [HarmonyPostfix]
        private static void Postfix(bool __state)
        {
            if (!__state)
            {
                return;
            }

            try
            {
                PlayerControllerB local = OrbitState.Local;
                if (local != null)
                {
                    // Setting true restores the value seen in the prefix, since it was cleared
                    // only when true.
                    local.isInHangarShipRoom = true;
                }
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "UpdateSpecialAnimationValue")]
    internal static class LadderAnimMaskPatch
    {
        /// <summary>
        /// Records whether the last start was masked. The matching end is then masked too, even if
        /// the mask has lifted in between.
        /// </summary>
        private static bool _maskedStart;

        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, bool specialAnimation, short yVal, float timed, bool climbingLadder)
        {
            try
            {
                if (__instance != OrbitState.Local)
                {
                    return true;
                }

                if (specialAnimation)
                {
                    if (PresenceMask.Active)
                    {
                        _maskedStart = true;
                        PeerSync.FeedSpecial(true, timed, climbingLadder, yVal);
                        // The masked call skips vanilla, so the player's tilt is reset here
                        // directly.
                        __instance.ResetZAndXRotation();
                        PresenceMask.NoteDropped(climbingLadder ? "Special animation (ladder)" : "Special animation", false);
                        return false;
                    }

                    // A start that went to vanilla lets its end go to vanilla as well.
                    _maskedStart = false;
                    return true;
                }

                if (_maskedStart)
                {
                    _maskedStart = false;
                    PeerSync.FeedSpecial(false, timed, climbingLadder, yVal);
                    __instance.ResetZAndXRotation();
                    return false;
                }

                return true;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "DiscardHeldObject")]
    internal static class NoDropOutsidePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance)
        {
            try
            {
                // Drops are blocked only for the local player while outside, and only when the
                // setting is on.
                if (!ModConfig.BlockDropsOutside.Value || !OrbitDoor.PlayerOutside || __instance != OrbitState.Local)
                {
                    return true;
                }

                HUDManager.Instance?.DisplayTip("SimpleOrbit", "Can't drop items outside the ship in orbit.", false, false, "LC_Tip1");
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(StartMatchLever), "PullLeverAnim")]
    internal static class LeverPatch
    {
        [HarmonyPostfix]
        private static void Postfix(bool leverPulled)
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || !sor.inShipPhase)
                {
                    return;
                }

                // The latch also makes FogOff restore the fog, and its time uses real time so it
                // does not depend on the time scale.
                if (leverPulled)
                {
                    OrbitState.LandingLatched = true;
                    OrbitState.LandingLatchedAt = Time.realtimeSinceStartup;
                    if (OrbitDoor.IsOpen)
                    {
                        // An open orbit door is closed as soon as the lever is pulled.
                        OrbitDoor.Close(sor, OrbitState.Local, true, "lever pulled", false);
                    }
                }
                else
                {
                    OrbitState.LandingLatched = false;
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"[Lever] {ex}");
            }
        }
    }

    [HarmonyPatch(typeof(StartMatchLever), "CancelStartGameClientRpc")]
    internal static class LeverCancelPatch
    {
        /// <summary>
        /// A cancelled start clears the latch so the door and fog can be used again.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix() => OrbitState.LandingLatched = false;
    }

    [HarmonyPatch(typeof(StartOfRound), "ChangeLevelClientRpc")]
    internal static class RoutePatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            try
            {
                // Closes the door only while actually travelling, and only when routing with the
                // door open is disabled.
                if (!ModConfig.AllowWhileRouting.Value && OrbitDoor.IsOpen && __instance.travellingToNewLevel)
                {
                    OrbitDoor.Close(__instance, OrbitState.Local, true, "routing", false);
                }
            }
            catch
            {
            }
        }
    }

    // When the route confirmation page opens, the look of the target moon is prepared ahead of time.
    [HarmonyPatch(typeof(Terminal), "LoadNewNode")]
    internal static class RouteConfirmPrewarmPatch
    {
        [HarmonyPostfix]
        private static void Postfix(TerminalNode node)
        {
            try
            {
                // A node whose buyRerouteToMoon is -2 is handled as the route confirmation page;
                // any other node is ignored.
                if (node == null || node.buyRerouteToMoon != -2 || node.terminalOptions == null)
                {
                    return;
                }

                if (!Plugin.ProceduralSky && !Plugin.ProceduralMoon)
                {
                    return;
                }

                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || !sor.inShipPhase || sor.levels == null)
                {
                    return;
                }

                foreach (CompatibleNoun option in node.terminalOptions)
                {
                    // A missing option or result maps to -1, which the range check below rejects.
                    int levelId = option != null && option.result != null ? option.result.buyRerouteToMoon : -1;
                    if (levelId >= 0 && levelId < sor.levels.Length && sor.levels[levelId] != null
                        && sor.levels[levelId] != sor.currentLevel)
                    {
                        // Only the first valid option that differs from the current level is
                        // prewarmed.
                        LookCache.Prewarm(sor.levels[levelId]);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Prewarming is optional, so a failure is only logged at debug level.
                Plugin.Debug("[Space] route-confirm prewarm skipped: " + ex.Message);
            }
        }
    }
}
