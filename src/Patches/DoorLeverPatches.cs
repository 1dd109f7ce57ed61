/*
 * Harmony postfixes keep the landing latch and the orbit door in step with vanilla's lever,
 * routing and terminal code. Pulling the lever during the ship phase sets
 * OrbitState.LandingLatched with a timestamp and closes an open orbit door. Pushing the lever back
 * or a cancelled start clears the latch. A route change closes the door unless the config allows
 * routing with it open, and opening a terminal route confirm node prewarms the destination moon's
 * look. Each postfix runs after vanilla's method and catches its own exceptions, so a failure here
 * never blocks the vanilla call.
 */
using HarmonyLib;
using SimpleOrbit.Features;
using UnityEngine;
using Object = UnityEngine.Object;
using SimpleOrbit.Core;

namespace SimpleOrbit.Patches
{
    /// <summary>A lever pull in orbit latches the landing and closes an open orbit door.</summary>
    [HarmonyPatch(typeof(StartMatchLever), "PullLeverAnim")]
    internal static class LeverPatch
    {
        [HarmonyPostfix]
        private static void Postfix(bool leverPulled)
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                // The latch only tracks lever movements made in orbit; outside the ship phase this
                // postfix changes nothing.
                if (sor == null || !sor.inShipPhase) return;
                if (leverPulled)
                {
                    OrbitState.LandingLatched = true;
                    // The time is unscaled real time since startup, so it is not affected by
                    // Time.timeScale.
                    OrbitState.LandingLatchedAt = Time.realtimeSinceStartup;
                    // The door is closed only when it is already open, with the local player
                    // passed as the actor.
                    if (OrbitDoor.IsOpen) OrbitDoor.Close(sor, OrbitState.Local, true, "lever pulled", false);
                }
                else OrbitState.LandingLatched = false;
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"[Lever] {e}"); }
        }
    }
    /// <summary>A cancelled start releases the landing latch.</summary>
    [HarmonyPatch(typeof(StartMatchLever), "CancelStartGameClientRpc")]
    internal static class LeverCancelPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // The latch is cleared with no ship-phase check, unlike the pull postfix.
            OrbitState.LandingLatched = false;
        }
    }

    /// <summary>Closes the orbit door when the ship starts routing, unless routing with it open is allowed.</summary>
    [HarmonyPatch(typeof(StartOfRound), "ChangeLevelClientRpc")]
    internal static class RoutePatch
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            try
            {
                // travellingToNewLevel is read after vanilla's ChangeLevelClientRpc has run, so it
                // reflects the route that just began; any exception is swallowed.
                if (!ModConfig.AllowWhileRouting.Value && OrbitDoor.IsOpen && __instance.travellingToNewLevel)
                    OrbitDoor.Close(__instance, OrbitState.Local, true, "routing", false);
            }
            catch { }
        }
    }

    // ---- moon prewarm on the route confirm ------------------------------------------------------------------------
    /// <summary>When the terminal shows a route confirm node, prewarm the look of the moon it leads to.</summary>
    [HarmonyPatch(typeof(Terminal), "LoadNewNode")]
    internal static class RouteConfirmPrewarmPatch
    {
        [HarmonyPostfix]
        private static void Postfix(TerminalNode node)
        {
            try
            {
                // The patch treats a node with buyRerouteToMoon == -2 as the confirm node; its
                // options point at nodes that carry the real destination index.
                if (node == null || node.buyRerouteToMoon != -2 || node.terminalOptions == null) return;
                // When neither the procedural sky nor the procedural moon is enabled, there is no
                // look to prewarm.
                if (!Plugin.ProceduralSky && !Plugin.ProceduralMoon) return;
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null || !sor.inShipPhase || sor.levels == null) return;
                foreach (CompatibleNoun n in node.terminalOptions)
                {
                    // A null option or a null result maps to -1, which the next check skips.
                    int dest = n != null && n.result != null ? n.result.buyRerouteToMoon : -1;
                    // Indices out of range, missing levels and the moon the ship is already at are
                    // skipped; for example, options leading to -1 and 5 with 10 levels prewarm
                    // levels[5].
                    if (dest < 0 || dest >= sor.levels.Length || sor.levels[dest] == null || sor.levels[dest] == sor.currentLevel) continue;
                    LookCache.Prewarm(sor.levels[dest]);
                    // Only the first valid destination is prewarmed.
                    return;
                }
            }
            catch (System.Exception e) { Plugin.Debug("[Space] route-confirm prewarm skipped: " + e.Message); }
        }
    }
}
