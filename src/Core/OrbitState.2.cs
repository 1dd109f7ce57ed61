using System;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOrbit.Features;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace SimpleOrbit.Core
{
    /// <summary>
    /// Drives every feature once per frame, after gameplay updates. One try block means a throwing
    /// feature skips the ones after it for that frame.
    /// </summary>
    internal class OrbitRunner : MonoBehaviour
    {
        internal static OrbitRunner Instance;
        private void Awake() => Instance = this;
        private void LateUpdate()
        {
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB local = OrbitState.Local;
            if (sor == null || local == null) return;
            try
            {
                // The latch is cleared before the door logic in the same frame reads it.
                OrbitState.TickLatch(sor);
                OrbitNet.Tick();
                RouteClock.Tick(sor);
                OrbitDoor.Tick(sor, local);
                PresenceMask.Tick(sor, local);
                ShipExterior.Tick(sor, OrbitDoor.IsOpen && OrbitState.InOrbitVisual(sor));
                LadderAssist.Tick(sor, local);
                FogOff.Tick(sor);
                SpaceView.Tick(sor);
                StarSky.Tick(sor);
                PlanetOrbit.Tick(sor);
                TravelRumble.Tick(sor);
            }
            catch (Exception ex) { Plugin.Logger.LogError("[Runner] " + ex); }
        }
        private void OnDestroy()
        {
            // Each restore below has its own try, so one failure cannot stop the rest of the
            // teardown.
            try
            {
                OrbitDoor.Reset();
                ShipExterior.Reset();
                StarSky.Restore(StartOfRound.Instance);
                PlanetOrbit.Restore(StartOfRound.Instance);
            }
            catch { }
            try { SpaceView.Restore(StartOfRound.Instance, "lobby closed / scene change"); } catch { }
            try { FogOff.Restore("lobby closed / scene change"); } catch { }
            try { TravelRumble.Reset(); } catch { }
            try { RouteClock.Reset(); } catch { }
            try { LadderAssist.Reset(); } catch { }
            try { LookCache.Clear(); } catch { }
            // Network shutdown comes after the visual restores. Shutdown itself also clears
            // PeerView and LookSync.
            try { OrbitNet.Shutdown("lobby closed / scene change"); } catch { }
            try { SpaceView.ResetSession(); } catch { }
            OrbitState.LandingLatched = false;
            if (Instance == this) Instance = null;
        }
    }

    internal static class OrbitState
    {
        /// <summary>
        /// Internal Netcode field holding the RPC execution stage. Zero is taken as the send stage.
        /// If the field is missing, both helpers do nothing.
        /// </summary>
        private static readonly FieldInfo RpcStageField = AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");
        internal static bool LandingLatched;
        internal static float LandingLatchedAt;

        internal static PlayerControllerB Local => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        internal static bool IsSendStage(NetworkBehaviour nb)
        {
            if (nb == null || RpcStageField == null) return false;
            try { return Convert.ToInt32(RpcStageField.GetValue(nb)) == 0; } catch { return false; }
        }
        internal static void SetStage(NetworkBehaviour nb, int stage)
        {
            if (nb == null || RpcStageField == null) return;
            // The int is converted to the field's own enum type, because SetValue with a plain int
            // would not match that type.
            RpcStageField.SetValue(nb, Enum.ToObject(RpcStageField.FieldType, stage));
        }
        internal static bool CutsceneRunning(StartOfRound sor) => sor.suckingPlayersOutOfShip || sor.firingPlayersCutsceneRunning || sor.suckingFurnitureOutOfShip;
        internal static bool InOrbitVisual(StartOfRound sor)
        {
            if (sor == null || !sor.inShipPhase || sor.shipHasLanded || sor.shipIsLeaving || sor.newGameIsLoading) return false;
            if (MoonSceneLoaded(sor)) return false;
            return !CutsceneRunning(sor);
        }
        internal static bool MoonSceneLoaded(StartOfRound sor)
        {
            // A single loaded scene means only the ship scene is loaded, so no moon is present.
            if (SceneManager.sceneCount <= 1) return false;
            Scene own = sor.gameObject.scene;
            string levelScene = sor.currentLevel != null ? sor.currentLevel.sceneName : null;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                if (!s.IsValid() || s == own) continue;
                bool named = levelScene != null && s.name == levelScene;
                // A scene still loading counts if it carries the current level's name.
                if (!s.isLoaded && !named) continue;
                if (named) return true;
                if (IsLevelScene(sor, s.name)) return true;
            }
            return false;
        }
        private static bool IsLevelScene(StartOfRound sor, string name)
        {
            if (sor.levels == null) return false;
            foreach (SelectableLevel level in sor.levels)
                if (level != null && level.sceneName == name) return true;
            return false;
        }
        internal static string WhyNotEligible(StartOfRound sor, PlayerControllerB p)
        {
            if (sor == null) return "no StartOfRound";
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format("inShipPhase={0} landed={1} leaving={2} scenes={3} moonLoaded={4} cutscene={5} ",
                sor.inShipPhase, sor.shipHasLanded, sor.shipIsLeaving, SceneManager.sceneCount, MoonSceneLoaded(sor), CutsceneRunning(sor)));
            sb.Append(string.Format("lever={0} loadingLevel={1} routing={2} ", LandingLatched, sor.beganLoadingNewLevel, sor.travellingToNewLevel));
            if (p != null) sb.Append(string.Format("dead={0} controlled={1}", p.isPlayerDead, p.isPlayerControlled));
            else sb.Append("no local player");
            if (SceneManager.sceneCount > 1)
            {
                sb.Append(" loaded=[");
                for (int i = 0; i < SceneManager.sceneCount; i++) sb.Append((i > 0 ? "," : "") + SceneManager.GetSceneAt(i).name);
                sb.Append("]");
            }
            return sb.ToString();
        }
        internal static bool DoorEligible(StartOfRound sor, PlayerControllerB p)
        {
            if (!InOrbitVisual(sor) || p == null || p.isPlayerDead || !p.isPlayerControlled) return false;
            // Once the lever is pulled or a level begins loading, the door stays shut until the
            // latch clears.
            if (LandingLatched || sor.beganLoadingNewLevel) return false;
            if (sor.travellingToNewLevel && !ModConfig.AllowWhileRouting.Value) return false;
            return true;
        }
        internal static void TickLatch(StartOfRound sor)
        {
            if (!LandingLatched) return;
            if (sor == null || !sor.inShipPhase) { LandingLatched = false; return; }
            // A safety release: after 45 seconds with only one scene loaded and no level load, a
            // latch left over from a cancelled landing is dropped.
            if (Time.realtimeSinceStartup - LandingLatchedAt > 45f && SceneManager.sceneCount == 1 && !sor.beganLoadingNewLevel)
                LandingLatched = false;
        }
        internal static Bounds InnerBounds(StartOfRound sor) => sor.shipInnerRoomBounds.bounds;
        /// <summary>
        /// Lifting the point by 0.25 keeps a position at floor level from falling just below the
        /// bounds.
        /// </summary>
        internal static bool IsInsideRoom(StartOfRound sor, Vector3 worldPos) => InnerBounds(sor).Contains(worldPos + Vector3.up * 0.25f);
        internal static bool IsWellInsideRoom(StartOfRound sor, Vector3 worldPos, float depth) => IsInsideRoom(sor, worldPos) && DepthFromDoor(sor, worldPos) >= depth;
        /// <summary>
        /// Picks the axis the door sits farthest along, normalised by the room's half-size. For
        /// example, with extents (5,_,2) and an offset of (4,_,1), nx is 0.8 and nz is 0.5, so the
        /// result is +X.
        /// </summary>
        internal static Vector3 DoorOutward(StartOfRound sor)
        {
            Transform door = OrbitDoor.DoorTransform;
            if (sor == null || door == null) return Vector3.zero;
            Bounds b = InnerBounds(sor);
            Vector3 d = door.position - b.center;
            float nx = b.extents.x > 0.01f ? d.x / b.extents.x : 0f;
            float nz = b.extents.z > 0.01f ? d.z / b.extents.z : 0f;
            if (Mathf.Abs(nx) >= Mathf.Abs(nz)) return new Vector3(Mathf.Sign(nx), 0f, 0f);
            return new Vector3(0f, 0f, Mathf.Sign(nz));
        }
        internal static float DepthFromDoor(StartOfRound sor, Vector3 worldPos)
        {
            Transform door = OrbitDoor.DoorTransform;
            Vector3 outward = DoorOutward(sor);
            // With no door, the depth is infinite, so depth checks pass.
            if (door == null || outward == Vector3.zero) return float.MaxValue;
            Bounds b = InnerBounds(sor);
            bool alongX = outward.x != 0f;
            float sign = alongX ? outward.x : outward.z;
            float wall = alongX ? (sign > 0f ? b.max.x : b.min.x) : (sign > 0f ? b.max.z : b.min.z);
            float doorPos = alongX ? door.position.x : door.position.z;
            float plane = wall;
            // If the door lies within 2 units of the wall, the inner of the two planes is used.
            // Depth is then measured from the doorway and not from a wall behind it.
            if (Mathf.Abs(doorPos - wall) <= 2f) plane = sign > 0f ? Mathf.Min(wall, doorPos) : Mathf.Max(wall, doorPos);
            float pos = alongX ? worldPos.x : worldPos.z;
            return sign * (plane - pos);
        }
    }
}
