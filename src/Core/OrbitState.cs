using System;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SimpleOrbit.Core
{
    /// <summary>
    /// Static orbit, door and room-geometry checks, all read from StartOfRound. The landing latch
    /// is the only state held here.
    /// </summary>
    internal static class OrbitState
    {
        /// <summary>
        /// This is a private Netcode field, read by reflection. It is null when the field is not
        /// found, and then IsSendStage reports false and SetStage does nothing.
        /// </summary>
        private static readonly FieldInfo RpcStageField =
            AccessTools.Field(typeof(NetworkBehaviour), "__rpc_exec_stage");

        // Set once a landing has begun; the latch holds until the ship has left the
        // ship phase or the latch has timed out.
        internal static bool LandingLatched;
        internal static float LandingLatchedAt;

        internal static PlayerControllerB Local
        {
            get
            {
                return GameNetworkManager.Instance != null
                    ? GameNetworkManager.Instance.localPlayerController
                    : null;
            }
        }

        internal static bool IsSendStage(NetworkBehaviour nb)
        {
            if (nb == null || RpcStageField == null)
            {
                return false;
            }

            try
            {
                // Stage 0 counts as the send stage. A failed read reports false instead of
                // throwing.
                return Convert.ToInt32(RpcStageField.GetValue(nb)) == 0;
            }
            catch
            {
                return false;
            }
        }

        internal static void SetStage(NetworkBehaviour nb, int stage)
        {
            if (nb == null || RpcStageField == null)
            {
                return;
            }

            // Enum.ToObject builds a value of the field's own enum type from the plain stage
            // number.
            RpcStageField.SetValue(nb, Enum.ToObject(RpcStageField.FieldType, stage));
        }

        internal static bool CutsceneRunning(StartOfRound sor)
        {
            return sor.suckingPlayersOutOfShip
                || sor.firingPlayersCutsceneRunning
                || sor.suckingFurnitureOutOfShip;
        }

        // "The ship is floating between planets" - more precise than inShipPhase alone
        // because the ship is still inShipPhase during takeoff, landing and the opening cutscene.
        internal static bool InOrbitVisual(StartOfRound sor)
        {
            if (sor == null || !sor.inShipPhase || sor.shipHasLanded || sor.shipIsLeaving || sor.newGameIsLoading)
            {
                return false;
            }

            // A loaded level scene means the ship is no longer in orbit.
            if (MoonSceneLoaded(sor))
            {
                return false;
            }

            if (CutsceneRunning(sor))
            {
                return false;
            }

            return true;
        }

        // True when a second scene is present that is the current level's scene, or a
        // loaded scene that belongs to any of the levels.
        internal static bool MoonSceneLoaded(StartOfRound sor)
        {
            // With only one scene loaded, that scene is the ship's, so no level can be present.
            if (SceneManager.sceneCount <= 1)
            {
                return false;
            }

            Scene shipScene = sor.gameObject.scene;
            string wantLevel = sor.currentLevel != null ? sor.currentLevel.sceneName : null;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                // Skips invalid scenes and the ship's own scene. A scene that is not yet loaded is
                // kept only when its name is the current level's scene.
                if (!s.IsValid() || s == shipScene || !(s.isLoaded || (wantLevel != null && s.name == wantLevel))) continue;

                if (wantLevel != null && s.name == wantLevel)
                {
                    return true;
                }

                if (IsLevelScene(sor, s.name))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsLevelScene(StartOfRound sor, string name)
        {
            if (sor.levels == null)
            {
                return false;
            }

            foreach (SelectableLevel le in sor.levels)
            {
                if (le != null && le.sceneName == name)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Diagnostic text covering every input that InOrbitVisual and DoorEligible read. "lever"
        /// is the landing latch.
        /// </summary>
        internal static string WhyNotEligible(StartOfRound sor, PlayerControllerB p)
        {
            if (sor == null)
            {
                return "no StartOfRound";
            }

            StringBuilder sb = new StringBuilder();
            sb.Append(string.Format(
                "inShipPhase={0} landed={1} leaving={2} scenes={3} moonLoaded={4} cutscene={5} ",
                sor.inShipPhase, sor.shipHasLanded, sor.shipIsLeaving, SceneManager.sceneCount,
                MoonSceneLoaded(sor), CutsceneRunning(sor)));
            sb.Append(string.Format(
                "lever={0} loadingLevel={1} routing={2} ",
                LandingLatched, sor.beganLoadingNewLevel, sor.travellingToNewLevel));

            if (p != null)
            {
                sb.Append(string.Format("dead={0} controlled={1}", p.isPlayerDead, p.isPlayerControlled));
            }
            else
            {
                sb.Append("no local player");
            }

            if (SceneManager.sceneCount > 1)
            {
                sb.Append(" loaded=[");
                for (int i = 0; i < SceneManager.sceneCount; i++)
                {
                    sb.Append((i > 0 ? "," : "") + SceneManager.GetSceneAt(i).name);
                }
                sb.Append("]");
            }

            return sb.ToString();
        }

        internal static bool DoorEligible(StartOfRound sor, PlayerControllerB p)
        {
            if (!InOrbitVisual(sor) || p == null || p.isPlayerDead || !p.isPlayerControlled)
            {
                return false;
            }

            // The instant the lever does its thing, until the ship is really gone.
            if (LandingLatched || sor.beganLoadingNewLevel)
            {
                return false;
            }

            // Whether routing counts is a setting.
            if (sor.travellingToNewLevel && !ModConfig.AllowWhileRouting.Value)
            {
                return false;
            }

            return true;
        }

        /// <summary>Drops the landing latch once the ship has left the ship phase, or once
        /// it has been held for a long time with no level loading.</summary>
        internal static void TickLatch(StartOfRound sor)
        {
            if (!LandingLatched)
            {
                return;
            }

            // Leaving the ship phase means the landing went through, so the latch is no longer
            // needed.
            if (sor == null || !sor.inShipPhase)
            {
                LandingLatched = false;
                return;
            }

            // Anything still latched much later with no level loading is a misfire.
            if (Time.realtimeSinceStartup - LandingLatchedAt > 45f
                && SceneManager.sceneCount == 1
                && !sor.beganLoadingNewLevel)
            {
                LandingLatched = false;
            }
        }

        internal static Bounds InnerBounds(StartOfRound sor)
        {
            return sor.shipInnerRoomBounds.bounds;
        }

        internal static bool IsInsideRoom(StartOfRound sor, Vector3 worldPos)
        {
            // Tests a point 0.25 m above the given position, so a position lying on the bounds'
            // floor plane still counts as inside.
            return InnerBounds(sor).Contains(worldPos + Vector3.up * 0.25f);
        }

        /// <summary>Inside the room and at least the given depth past the doorway.</summary>
        internal static bool IsWellInsideRoom(StartOfRound sor, Vector3 worldPos, float depth)
        {
            return IsInsideRoom(sor, worldPos) && DepthFromDoor(sor, worldPos) >= depth;
        }

        /// <summary>The outward direction of the doorway, as an axis: the room edge the
        /// door sits on, judged from the door's position relative to the room centre.</summary>
        internal static Vector3 DoorOutward(StartOfRound sor)
        {
            Transform door = Features.OrbitDoor.DoorTransform;
            if (sor == null || door == null)
            {
                return Vector3.zero;
            }
            Bounds inner = InnerBounds(sor);
            Vector3 d = door.position - inner.center;
            // Offsets are scaled by the room's half-size, so a long, narrow room does not bias the
            // axis choice. Example: extents x 8 and z 3, door offset (6, 2.5) gives dx 0.75 and dz
            // about 0.83, so the axis is +z. The guard avoids dividing by a near-zero extent.
            float dx = inner.extents.x > 0.01f ? d.x / inner.extents.x : 0f;
            float dz = inner.extents.z > 0.01f ? d.z / inner.extents.z : 0f;

            // Ties go to the x axis. Mathf.Sign(0) is 1, so a door at the exact centre yields +x.
            if (Mathf.Abs(dx) >= Mathf.Abs(dz))
            {
                return new Vector3(Mathf.Sign(dx), 0f, 0f);
            }

            return new Vector3(0f, 0f, Mathf.Sign(dz));
        }

        /// <summary>How far inside the doorway (metres) a point is - negative outside.</summary>
        internal static float DepthFromDoor(StartOfRound sor, Vector3 worldPos)
        {
            Transform door = Features.OrbitDoor.DoorTransform;
            Vector3 outward = DoorOutward(sor);
            if (door == null || outward == Vector3.zero)
            {
                // An unknown door gives the largest depth, so every depth test treats the point as
                // deep inside.
                return float.MaxValue;
            }

            Bounds inner = InnerBounds(sor);
            bool xAxis = outward.x != 0f;
            float s = xAxis ? outward.x : outward.z;
            float wall = xAxis ? (s > 0f ? inner.max.x : inner.min.x) : (s > 0f ? inner.max.z : inner.min.z);
            // The door's own jamb position wins when it is near the wall bounds; far away
            // from them keep the bounds wall.
            float jamb = xAxis ? door.position.x : door.position.z;
            float doorwayLine = wall;
            if (Mathf.Abs(jamb - wall) <= 2f)
            {
                // The line nearer the room's interior wins. Example: s = +1, wall 5, jamb 4.2
                // gives a line at 4.2, and a point at x = 3 has depth 1.2. A jamb more than 2 m
                // from the wall is ignored.
                doorwayLine = s > 0f ? Mathf.Min(wall, jamb) : Mathf.Max(wall, jamb);
            }

            float pos = xAxis ? worldPos.x : worldPos.z;
            // Multiplying by s makes inside positive whichever way the door faces.
            return s * (doorwayLine - pos);
        }
    }
}
