/*
 * Two StartOfRound patches. A Start postfix clears the orbit door, ship exterior and ladder assist
 * state and creates an OrbitRunner object if none exists. A prefix on the out-of-room teleport
 * lets OrbitDoor handle the local player while the door is open.
 */
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOrbit.Core;
using SimpleOrbit.Features;
using UnityEngine;

namespace SimpleOrbit.Patches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class StartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            try
            {
                // The resets run on each StartOfRound.Start, so each round object starts with
                // cleared door, exterior and ladder state.
                OrbitDoor.Reset();
                ShipExterior.Reset();
                LadderAssist.Reset();
                OrbitState.LandingLatched = false;   // per-game-session by design
                // The null check keeps a single runner, and a later Start reuses it.
                if (OrbitRunner.Instance == null)
                    new GameObject("SimpleOrbit_Runner").AddComponent<OrbitRunner>();
            }
            catch (System.Exception ex) { Plugin.Logger.LogError($"[Start] {ex}"); }
        }
    }

    // While the orbit door is open, the out-of-room teleport back into the ship
    // is handed to OrbitDoor, which decides whether the local player may stay
    // outside.
    [HarmonyPatch(typeof(StartOfRound), "TeleportPlayerInShipIfOutOfRoomBounds")]
    internal static class StayOutsidePatch
    {
        /// <summary>
        /// Priority 600 runs this prefix ahead of prefixes of default priority (400).
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(600)]
        private static bool Prefix(StartOfRound __instance)
        {
            try
            {
                // With the door feature off or the door closed, the vanilla teleport runs as
                // usual.
                if (!Plugin.DoorAllowed || !OrbitDoor.IsOpen) return true;
                PlayerControllerB local = OrbitState.Local;
                if (local == null) return true;
                // A true result from HandleOutOfRoom means OrbitDoor dealt with the player, so the
                // vanilla teleport is skipped. A false result lets it run.
                return !OrbitDoor.HandleOutOfRoom(__instance, local);
            }
            catch (System.Exception ex) { Plugin.Logger.LogError($"[StayOutside] {ex}"); return true; }
        }
    }
}
