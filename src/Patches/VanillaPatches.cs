/*
 * Harmony prefixes hand the ship door buttons and the door animation to the orbit door. On a local
 * player's press during the ship phase, DoorButtonPatch records the press. If the trigger is a
 * door button and the player is eligible, it calls OrbitDoor.PressButton and skips vanilla's
 * Interact. PlayDoorAnimationPatch skips vanilla's animation whenever OrbitDoor reports that it
 * handled it. Both patches do nothing unless the door feature is allowed and UseShipDoorButtons is
 * on, and on an exception they log it and let vanilla run.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using HarmonyLib;
using SimpleOrbit.Core;
using SimpleOrbit.Features;

namespace SimpleOrbit.Patches
{
    /// <summary>Routes a local press on the ship door buttons to the orbit door while the ship is in orbit.</summary>
    [HarmonyPatch(typeof(InteractTrigger), "Interact")]
    internal static class DoorButtonPatch
    {
        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on Interact, such as the ladder
        /// patch at Priority.Low.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        private static bool Prefix(InteractTrigger __instance, Transform playerTransform)
        {
            try
            {
                if (!Plugin.DoorAllowed || !ModConfig.UseShipDoorButtons.Value) return true;
                PlayerControllerB p = OrbitState.Local;
                StartOfRound sor = StartOfRound.Instance;
                if (p == null || sor == null || playerTransform == null) return true;
                // The press may arrive with either the player's transform or thisPlayerBody, so
                // both count as ours.
                if (playerTransform != p.transform && playerTransform != p.thisPlayerBody) return true; // not our press

                if (!sor.inShipPhase) return true;

                // The press is recorded before the eligibility checks, so presses that fall
                // through to vanilla are noted too.
                OrbitDoor.NoteLocalPress(__instance);

                bool isDoorButton = OrbitDoor.IsDoorTrigger(__instance);
                bool eligible = OrbitState.DoorEligible(sor, p);

                // Door buttons are always logged; with debug logging on, any trigger whose hover
                // tip contains "door" (case-insensitive, a null tip read as empty) is logged too.
                if (isDoorButton || (ModConfig.DebugLogging.Value
                                     && (__instance.hoverTip ?? "").IndexOf("door", System.StringComparison.OrdinalIgnoreCase) >= 0))
                    Plugin.Debug($"[Door] local press on {OrbitDoor.Describe(__instance)} isDoorButton={isDoorButton} eligible={eligible}"
                        + (eligible ? "" : $" ({OrbitState.WhyNotEligible(sor, p)})"));

                // Non-door triggers and ineligible presses go to vanilla unchanged.
                if (!eligible || !isDoorButton) return true;

                OrbitDoor.PressButton(__instance, sor, p);
                return false; // swallow vanilla
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"[DoorButton] {e}"); return true; }
        }
    }

    /// <summary>Lets the orbit door take over the door animation when it handles it.</summary>
    [HarmonyPatch(typeof(HangarShipDoor), "PlayDoorAnimation")]
    internal static class PlayDoorAnimationPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(bool closed)
        {
            try
            {
                if (!Plugin.DoorAllowed || !ModConfig.UseShipDoorButtons.Value) return true;
                // Vanilla's animation runs only when HandlePlayDoorAnimation returns false.
                return !OrbitDoor.HandlePlayDoorAnimation(closed);
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"[PlayDoorAnimation] {e}"); return true; }
        }
    }
}
