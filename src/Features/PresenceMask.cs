using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using SimpleOrbit.Core;

namespace SimpleOrbit.Features
{
    /// <summary>
    /// While the local player waits in orbit with the door open, the other players see him standing at a fixed spot
    /// inside the room. His own position, rotation and animation messages are held back (see NoteDropped), and a
    /// fixed pose is sent in their place. When the mask comes off, the next sync is forced to be a full one.
    /// </summary>
    internal static class PresenceMask
    {
        private static bool _nearDoorOnly;

        internal static bool Active { get; private set; }

        /// <summary>The ship-local position we let the others see for this player.</summary>
        internal static Vector3 PoseLocal { get; private set; }

        /// <summary>The direction the pose faces, in degrees.</summary>
        internal static float PoseYaw { get; private set; }

        /// <summary>
        /// True while WE are sending the pose for ourselves; the Prefixes let the real method through then.
        /// </summary>
        internal static bool OwnSend => _own;
        /// <summary>
        /// Set only for the length of SendPose, so a Prefix can tell our own pose send apart from a
        /// vanilla message that has to be held back.
        /// </summary>
        private static bool _own;

        private static float _nextPos;
        private static float _nextRot;
        private static bool _droppedParent;
        private static int _dropped;

        private const float PositionEvery = 1.0f;   // network refresh
        private const float RotationEvery = 2.0f;
        internal const float BackInsideDepth = 0.9f;
        private const float EndDepth = 0.5f;
        private const float StandOffPanel = 0.7f;   // how far from the button panel we stand

        private const float NearDoorStart = 1.2f;
        private const float NearDoorEnd = 1.6f;

        internal static void Reset()
        {
            Active = false;
            _own = false;
            _droppedParent = false;
            _dropped = 0;
            _stillSince = -1f;
            _nearDoorOnly = false;
        }

        /// <summary>Only the local player's own messages are masked.</summary>
        internal static bool AppliesTo(PlayerControllerB p)
        {
            if (!Active || p == null) return false;
            PlayerControllerB local = OrbitState.Local;
            return p == local && p.IsOwner && OrbitState.IsSendStage(p);
        }

        /// <summary>
        /// A vanilla message is about to be held back (called from the Prefixes). A message that names a physics parent
        /// is remembered for End().
        /// </summary>
        internal static void NoteDropped(string what, bool physicsParent = false)
        {
            if (physicsParent) _droppedParent = true;
            _dropped++;

            if (ModConfig.DebugLogging.Value)
            {
                // Logs only the first three held-back messages, plus every physics parent, Jump or
                // Special one, so per-frame sync traffic does not flood the debug log.
                if (_dropped <= 3 || physicsParent || what.StartsWith("Jump") || what.StartsWith("Special"))
                    Plugin.Debug("[Mask] held back " + what + " (masked)");
            }
        }

        /// <summary>
        /// Called on the local player's door press. If this is the first press while unmasked, the pose is computed
        /// now and sent right away.
        /// </summary>
        internal static void Begin(StartOfRound sor, PlayerControllerB p, InteractTrigger pressed, string why, bool nearDoor = false)
        {
            if (!ModConfig.HideFromOthers.Value || sor == null || p == null || sor.elevatorTransform == null) return;
            if (p.isPlayerDead || !p.isPlayerControlled) return;

            if (!Active)
            {
                ComputePose(sor, p, pressed, nearDoor);
                Active = true;
                _nearDoorOnly = nearDoor;
                _droppedParent = false;
                _dropped = 0;

                if (p.lastSyncedPhysicsParent != null)
                    Plugin.Debug("[Mask] note: on physics parent '" + p.lastSyncedPhysicsParent.name + "' at the press");

                Plugin.Logger.LogInfo($"[Mask] others now see you standing at {_poseWhy} ({why}); " +
                                      $"ship-local {PoseLocal:F2} yaw {PoseYaw:0}");
            }
            else
            {
                // Reopened while still masked: the pose does not move.
                if (!nearDoor) _nearDoorOnly = false;
                Plugin.Debug("[Mask] door re-opened while still masked (" + why + ") - keeping the same pose");
                // Sends the unchanged pose again at once, with rotation and animation. The mask
                // message is not repeated because the peers already have it.
                SendPose(p, true, true);
                return;
            }

            // Runs only for the first press. The pose is computed and Active set before these
            // sends, so the peers receive the mask flag before the first pose.
            PeerSync.SendMask(p, true);
            SendPose(p, true, true);
        }

        /// <summary>
        /// Runs once per frame on the local player: learns the idle animation while it is genuinely idle, refreshes the
        /// pose while masked, and ends the mask when we have really stepped back into the room.
        /// </summary>
        internal static void Tick(StartOfRound sor, PlayerControllerB p)
        {
            if (!Active)
            {
                SampleIdle(p);

                // Outside the room or close to the door another player opened: start the mask.
                if (ModConfig.HideFromOthers.Value && OrbitDoor.IsOpen && !OrbitDoor.LocalOpener && sor != null && p != null
                    && !p.isPlayerDead && p.isPlayerControlled)
                {
                    Transform body = p.thisPlayerBody != null ? p.thisPlayerBody : p.transform;
                    // Starts masking when the player is outside the room or less than 1.2 m deep
                    // from the door. Ending needs 1.6 m, and that gap keeps the mask from
                    // flickering on and off at the edge.
                    if (!OrbitState.IsInsideRoom(sor, body.position) || OrbitState.DepthFromDoor(sor, body.position) < NearDoorStart)
                        Begin(sor, p, null, "walked up to the door another player opened", nearDoor: true);
                }
                return;
            }

            if (sor == null || p == null) return;

            if (!ModConfig.HideFromOthers.Value)
            {
                End(p, "HideFromOthers switched off");
                return;
            }
            if (p.isPlayerDead || !p.isPlayerControlled)
            {
                End(p, "player dead / not controlled");
                return;
            }

            Transform who = p.thisPlayerBody != null ? p.thisPlayerBody : p.transform;

            // Someone else opened the door: end the mask once this player is well back inside.
            if (_nearDoorOnly && OrbitDoor.IsOpen && !OrbitDoor.LocalOpener && OrbitState.IsWellInsideRoom(sor, who.position, NearDoorEnd))
            {
                End(p, "back inside (the door is open by another player)");
                return;
            }

            // Ending: only once the door is closed - either we are back inside, or we have left orbit.
            if (!OrbitDoor.IsOpen)
            {
                if (OrbitState.IsWellInsideRoom(sor, who.position, EndDepth))
                {
                    End(p, "door shut and back inside");
                    return;
                }
                if (!OrbitState.InOrbitVisual(sor))
                {
                    End(p, "left orbit");
                    return;
                }
            }

            float t = Time.realtimeSinceStartup;
            // Position goes out at most once per PositionEvery (1 s). Rotation goes out only when
            // RotationEvery (2 s) has also passed since the last rotation send.
            if (t >= _nextPos) SendPose(p, t >= _nextRot, false);
        }

        /// <summary>Recovery and bookkeeping when the mask comes off.</summary>
        private static void End(PlayerControllerB p, string why)
        {
            Active = false;
            _nearDoorOnly = false;

            try { PeerSync.SendMask(p, false); } catch { }
            Plugin.Logger.LogInfo($"[Mask] real position resumes ({why}; {_dropped} vanilla message(s) held back while masked)");

            if (p == null) return;
            // The jetpack's switching was held back from vanilla while masked.
            JetpackMask.Reconcile(p, "mask ended");

            // Make the next sync after the resume definitely a FULL one.
            try
            {
                // Together with the steps below, this makes the next vanilla sync see every value
                // as changed, so it sends a full position, rotation and animation state.
                p.updatePositionForNewlyJoinedClient = true;
                if (p.thisPlayerBody != null)
                    p.previousYRot = p.thisPlayerBody.localEulerAngles.y + 180f;
                if (p.previousAnimationStateHash != null)
                {
                    // Zeroed hashes never match a real state, so every animator layer is resent.
                    for (int i = 0; i < p.previousAnimationStateHash.Count; i++)
                        p.previousAnimationStateHash[i] = 0;
                }

                // A physics parent message was held back: clear the synced parent.
                if (_droppedParent && p.lastSyncedPhysicsParent != null)
                    p.lastSyncedPhysicsParent = null;
            }
            catch (System.Exception e) { Plugin.Debug("[Mask] resync nudge failed: " + e.Message); }
            // Cleared even when the nudge above threw, so the next mask starts with a clean flag.
            _droppedParent = false;
        }

        /// <summary>
        /// Sends the position (and optionally rotation and idle animation) as the local player would send them
        /// standing at the pose.
        /// </summary>
        private static void SendPose(PlayerControllerB p, bool rotationToo, bool anim)
        {
            float t = Time.realtimeSinceStartup;
            // Scheduled before the network check, so an idle or stopped network does not cause a
            // retry on every frame.
            _nextPos = t + PositionEvery;

            if (p.NetworkManager == null || !p.NetworkManager.IsListening) return;

            // Reset in the finally block, so an exception in an RPC cannot leave the Prefixes
            // letting vanilla messages through.
            _own = true;
            try
            {
                p.UpdatePlayerPositionRpc(PoseLocal, true, true, false, true);

                if (rotationToo)
                {
                    _nextRot = t + RotationEvery;
                    // Yaw is already normalized to the 0..360 range, so the rounded value always
                    // fits in a short.
                    p.UpdatePlayerRotationServerRpc(0, (short)Mathf.RoundToInt(PoseYaw));
                }

                // Skipped until SampleIdle has learned a state. Until then the peers keep whatever
                // animation they last received.
                if (anim && _idleHash != 0)
                    p.UpdatePlayerAnimationServerRpc(_idleHash, _idleSpeed);
            }
            catch (System.Exception e) { Plugin.Logger.LogError($"[Mask] pose send failed: {e}"); }
            finally { _own = false; }
        }

        /// <summary>
        /// Remembers the local player's idle animation state. Sampled only while he is genuinely still (on the ground,
        /// no movement, nothing playing) for a moment, so a jump / special animation can never be taken for "idle".
        /// </summary>
        private static void SampleIdle(PlayerControllerB p)
        {
            try
            {
                if (p == null || p.playerBodyAnimator == null || p.thisController == null || p.isPlayerDead) return;

                bool still = p.thisController.isGrounded && !p.isWalking && !p.isSprinting && !p.isCrouching
                             && !p.isJumping && !p.isFallingFromJump && !p.isFallingNoJump
                             && !p.inSpecialInteractAnimation && !p.isClimbingLadder && !p.performingEmote
                             && !p.playerBodyAnimator.IsInTransition(0);
                // Any movement or animation resets the timer, so the stillness has to be unbroken.
                if (!still)
                {
                    _stillSince = -1f;
                    return;
                }

                float now = Time.realtimeSinceStartup;
                if (_stillSince < 0f) _stillSince = now;
                // Requires 0.6 s of unbroken stillness before the animator state is read, so a
                // state in the middle of a transition is not taken.
                if (now - _stillSince < 0.6f) return;

                int hash = p.playerBodyAnimator.GetCurrentAnimatorStateInfo(0).fullPathHash;
                if (hash != 0 && hash != _idleHash)
                {
                    _idleHash = hash;
                    _idleSpeed = p.playerBodyAnimator.GetFloat("animationSpeed");
                    // Guards against a non-positive speed, which would freeze or reverse the idle
                    // on the peers.
                    if (_idleSpeed <= 0f) _idleSpeed = 1f;
                    Plugin.Debug($"[Mask] idle animation state learned: {hash}");
                }
            }
            catch { }
        }

        private static int _idleHash;
        private static float _idleSpeed = 1f;
        private static float _stillSince = -1f;

        /// <summary>
        /// Pose selection, in decreasing preference: the button panel (if configured), the player's own spot inside
        /// the room, the last spot he stood well inside, his spawn spot.
        /// </summary>
        private static void ComputePose(StartOfRound sor, PlayerControllerB p, InteractTrigger pressed, bool nearDoor = false)
        {
            Transform ship = sor.elevatorTransform;
            Transform body = p.thisPlayerBody != null ? p.thisPlayerBody : p.transform;
            Vector3 pos = body.position;
            float yaw = body.localEulerAngles.y;

            // Started near the door: use the last spot he stood well inside.
            if (nearDoor && OrbitDoor.HaveInside)
            {
                PoseLocal = OrbitDoor.LastInsideLocal;
                // Only the position comes from the stored spot; the facing is the player's current
                // yaw.
                PoseYaw = Normalize(yaw);
                _poseWhy = "the last spot you stood well inside";
                return;
            }

            // The panel pose is never used for a start near the door; that case uses the last
            // inside spot instead.
            if (!nearDoor && ModConfig.OthersSeeYouAt.Value == MaskSpot.ButtonPanel && TryPanelPose(sor, p, pressed, out Vector3 standW, out Vector3 faceW))
            {
                PoseLocal = ship.InverseTransformPoint(standW);
                Vector3 local = ship.InverseTransformDirection(faceW); // local yaw = atan2(x, z)
                // Yaw is atan2(x, z) in ship space. Facing local +x gives 90 degrees, and facing
                // -z gives 180 degrees.
                PoseYaw = Normalize(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg);
                _poseWhy = "the door button panel";
                return;
            }

            // Counts as clear of the door at 0.5 m or more of depth. Closer spots fall through to
            // the stored spot or the spawn spot.
            if (OrbitState.IsInsideRoom(sor, pos) && OrbitState.DepthFromDoor(sor, pos) >= 0.5f)
            {
                // Already standing inside and clear of the door: broadcast exactly where we are now.
                PoseLocal = ship.InverseTransformPoint(pos);
                _poseWhy = "the spot where you opened the door";
            }
            else if (OrbitDoor.HaveInside)
            {
                PoseLocal = OrbitDoor.LastInsideLocal;
                _poseWhy = "the last spot you stood well inside";
            }
            else
            {
                PoseLocal = ship.InverseTransformPoint(sor.GetPlayerSpawnPosition((int)p.playerClientId, true));
                _poseWhy = "your spawn spot";
            }

            PoseYaw = Normalize(yaw);
        }

        /// <summary>
        /// A spot inside the room in front of the door button panel, facing it.
        /// </summary>
        private static bool TryPanelPose(StartOfRound sor, PlayerControllerB p, InteractTrigger pressed, out Vector3 standW, out Vector3 faceW)
        {
            standW = faceW = Vector3.zero;

            if (!OrbitDoor.TryGetButtonPanel(pressed, out Vector3 panel))
                return false;

            Bounds room = OrbitState.InnerBounds(sor);
            // A room box thinner than 0.5 m half-width on x or z gives no room to stand.
            if (room.extents.x < 0.5f || room.extents.z < 0.5f) return false;  // no usable room box

            // The panel has to be at the room
            if (room.SqrDistance(panel) > 4f) //2m to panel
            {
                Plugin.Debug($"[Mask] button panel {panel:F2} is not at the room - not used");
                return false;
            }
            Transform door = OrbitDoor.DoorTransform;
            // Distance is measured on the horizontal plane only, so a height difference never
            // rejects the panel.
            if (door != null && Vector3.Distance(Flat(door.position), Flat(panel)) > 8f)
            {
                Plugin.Debug($"[Mask] button panel {panel:F2} is {Vector3.Distance(door.position, panel):0.0} m from the door - not used");
                return false;
            }

            Vector3 inward = panel - room.center;
            float nx = inward.x / room.extents.x, nz = inward.z / room.extents.z;
            // Steps inward along the axis where the panel sits nearest to a wall, relative to the
            // box size. Example: nx = 0.9 and nz = 0.2 give an inward step of (-1, 0, 0).
            Vector3 inDir = Mathf.Abs(nx) >= Mathf.Abs(nz) ? new Vector3(-Mathf.Sign(nx), 0f, 0f) : new Vector3(0f, 0f, -Mathf.Sign(nz));

            Vector3 stand = panel + inDir * StandOffPanel;
            // Keeps the stand spot at least 0.45 m inside each wall of the box.
            stand.x = Mathf.Clamp(stand.x, room.min.x + 0.45f, room.max.x - 0.45f);
            stand.z = Mathf.Clamp(stand.z, room.min.z + 0.45f, room.max.z - 0.45f);

            // At least 0.6 m of depth into the room from the door plane.
            float depth = OrbitState.DepthFromDoor(sor, stand);
            // Only depths below 0.6 m are pushed inward, and only if they are above -50. Example:
            // a depth of 0.2 moves the spot 0.4 m against the door's outward direction.
            if (depth < 0.6f  && depth > -50)
            {
                Vector3 outward = OrbitState.DoorOutward(sor);    // step back into the room
                stand -= outward * (0.6f - depth);
            }

            // The height is set after the horizontal adjustments, because it may come from a
            // raycast at the final x and z.
            stand.y = FloorY(sor, p, stand);

            standW = stand;
            faceW = -inDir; // our face looks at the panel

            // The clamping and the push can still leave the spot outside the box, so it is checked
            // again here.
            if (!OrbitState.IsInsideRoom(sor, standW))
            {
                Plugin.Debug($"[Mask] panel stand spot {standW:F2} fell outside the room box - not used");
                return false;
            }

            return true;
        }

        /// <summary>The floor y of a spot: the grounded player inside the room, the last inside spot, or a raycast down.</summary>
        private static float FloorY(StartOfRound sor, PlayerControllerB p, Vector3 at)
        {
            Transform ship = sor.elevatorTransform;
            Transform body = p.thisPlayerBody != null ? p.thisPlayerBody : p.transform;
            if (p.thisController != null && p.thisController.isGrounded && OrbitState.IsInsideRoom(sor, body.position))
                return body.position.y;
            if (OrbitDoor.HaveInside)
                return ship.TransformPoint(OrbitDoor.LastInsideLocal).y;
            try
            {
                // Starts 1.5 m above the spot and reaches 4 m down, so the floor is found down to
                // 2.5 m below the spot's height. Triggers are ignored.
                if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit, 4f,
                                    sor.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore))
                    return hit.point.y;
            }
            catch { }
            // Falls back to the player's own height if no floor is hit or the raycast throws.
            return body.position.y;
        }

        private static string _poseWhy = "";

        private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }
        /// <summary>
        /// Maps any angle into 0..360. Example: -30 becomes 330, and 370 becomes 10.
        /// </summary>
        private static float Normalize(float a) { a %= 360f; return a < 0f ? a + 360f : a; }
    }

    /// <summary>
    /// A copy of the configured ship parts (ExteriorParts), parented to the ship and shown while wanted. Only
    /// renderers and solid colliders are kept in the copy, and renderers that would not show properly stay off.
    /// </summary>
    internal static class ShipExterior
    {
        private static GameObject _root;
        private static bool _built;
        private static bool _shown;

        internal static void Reset()
        {
            if (_root != null) Object.Destroy(_root);
            _root = null;
            _built = false;
            _shown = false;
        }

        internal static void Tick(StartOfRound sor, bool wantShown)
        {
            if (!Plugin.ExteriorAllowed) wantShown = false;
            // Acts only on a change of the wanted state, so calling this every frame costs nothing
            // while the state holds.
            if (wantShown == _shown) return;
            _shown = wantShown;

            if (wantShown && !_built) Build(sor);
            if (_root != null) _root.SetActive(wantShown);
        }

        private static void Build(StartOfRound sor)
        {
            // Marked as built before any early return, so a failed or empty build is not tried
            // again on later calls.
            _built = true;
            Transform ship = sor.elevatorTransform;
            if (ship == null) return;

            HashSet<string> names = new HashSet<string>(
                ModConfig.ExteriorParts.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));

            // Candidates from the game scene; those under the ship are preferred.
            List<Transform> all = Resources.FindObjectsOfTypeAll<Transform>()
                .Where(t => t != null && t.gameObject.scene.IsValid() && t.gameObject.scene.name == "SampleSceneRelay" && names.Contains(t.name)).ToList();

            _root = new GameObject("SimpleOrbit_Exterior");
            // The root stays inactive while copies are made under it. Unity does not call Awake or
            // OnEnable on inactive objects, so the copied scripts do not start before Strip
            // removes them.
            _root.SetActive(false);
            _root.transform.SetParent(ship, false);

            int copied = 0, alreadyVisible = 0;
            foreach (string name in names)
            {
                // A part under the ship is preferred; otherwise the first scene match with that
                // name is used.
                Transform orig = all.FirstOrDefault(t => t.name == name && t.IsChildOf(ship)) ?? all.FirstOrDefault(t => t.name == name);
                if (orig == null)
                {
                    Plugin.Debug("[Exterior] '" + name + "' not found");
                    continue;
                }
                if (IsVisible(orig.gameObject))
                {
                    alreadyVisible++;   // vanilla already shows it
                    continue;
                }

                Renderer[] origR = orig.GetComponentsInChildren<Renderer>(true);
                // If every renderer of the original is off, disabled renderers are not ruled out
                // just for being off. Otherwise nothing of the part could ever be shown.
                bool origAllOff = !origR.Any(r => r != null && r.enabled);
                string[] why = new string[origR.Length];
                for (int i = 0; i < origR.Length; i++)
                    why[i] = WhyNotShown(origR[i], origAllOff);

                GameObject copy = Object.Instantiate(orig.gameObject, _root.transform);
                copy.name = name + "_SimpleOrbit";
                copy.transform.SetPositionAndRotation(orig.position, orig.rotation);
                Vector3 p = _root.transform.lossyScale;
                // Divides by the root's world scale so the copy matches the original's world
                // scale. The 0.0001 floor avoids a division by zero.
                copy.transform.localScale = new Vector3(orig.lossyScale.x / Mathf.Max(p.x, 0.0001f),
                                                        orig.lossyScale.y / Mathf.Max(p.y, 0.0001f),
                                                        orig.lossyScale.z / Mathf.Max(p.z, 0.0001f));

                Renderer[] copyR = copy.GetComponentsInChildren<Renderer>(true);
                // The renderer list is taken before Strip; stripping keeps renderers, so the list
                // still holds valid entries.
                Strip(copy);

                copy.SetActive(true);

                int on = 0;
                List<string> off = new List<string>();
                for (int i = 0; i < copyR.Length; i++)
                {
                    Renderer r = copyR[i];
                    if (r == null) continue;
                    // A reason from the original is used only when both renderer lists have the
                    // same length, so the index pairs each renderer with its original.
                    string stay = i < why.Length && origR.Length == copyR.Length ? why[i] : WhyNotShown(r, origAllOff);
                    r.enabled = stay == null;
                    if (stay == null) on++; else off.Add(r.name + " (" + stay + ")");
                }

                Plugin.Debug($"[Exterior] '{name}': original {(orig.gameObject.activeInHierarchy ? "active, renderers off" : "inactive")}; " +
                             $"copy shows {on} renderer(s)" + (off.Count > 0 ? $", keeps {off.Count} off: {string.Join(", ", off.Take(12))}{(off.Count > 12 ? ", ..." : "")}" : ""));
                copied++;
            }

            Plugin.Debug($"[Exterior] {copied} part(s) copied, {alreadyVisible} already visible");
        }

        /// <summary>True if the object is active and any child renderer is enabled: nothing to add.</summary>
        private static bool IsVisible(GameObject go)
        {
            if (!go.activeInHierarchy) return false;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(false);
            return rs.Any(r => r.enabled);
        }

        /// <summary>
        /// Why a renderer stays off in the copy, or null when it can be shown.
        /// </summary>
        private static string WhyNotShown(Renderer r, bool origAllOff)
        {
            if (r == null) return "missing";
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) return r.GetType().Name;
            if (!r.enabled && !origAllOff) return "off in vanilla";

            GameObject go = r.gameObject;
            // Objects that carry an interact trigger or a trigger collider are treated as
            // interaction volumes, not visible geometry.
            if (go.GetComponent<InteractTrigger>() != null || go.GetComponent<Collider>() is Collider c && c.isTrigger) return "trigger volume";
            if (go.GetComponent<Light>() != null || go.GetComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>() != null || go.GetComponent<UnityEngine.Rendering.HighDefinition.LocalVolumetricFog>() != null)
                return "light/decal/fog object";

            foreach (Material m in r.sharedMaterials)
            {
                string bad = BadMaterial(m);
                if (bad != null) return bad;
            }
            return null;
        }

        private static string BadMaterial(Material m)
        {
            if (m == null) return "no material";
            // An unsupported shader or Unity's error shader would draw incorrectly, so such a
            // renderer stays off.
            if (m.shader == null || !m.shader.isSupported || m.shader.name.StartsWith("Hidden/InternalErrorShader")) return "broken shader";

            string s = m.shader.name;
            if (s.IndexOf("Decal", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("Volumetric", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("Particle", System.StringComparison.OrdinalIgnoreCase) >= 0)
                return "decal/volumetric shader";

            // 2501 is the first render queue value after AlphaTest, so it and above mean
            // transparent. HDRP also marks a transparent surface by its keyword, its RenderType
            // tag or a _SurfaceType above 0.5.
            if (m.renderQueue >= 2501 || m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT") ||
                string.Equals(m.GetTag("RenderType", false), "Transparent", System.StringComparison.OrdinalIgnoreCase) ||
                (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > 0.5f))
                return "transparent material";
            return null;
        }

        /// <summary>The components a copy keeps: transforms, meshes, renderers, LOD groups and solid colliders.</summary>
        private static bool Keep(Component c)
        {
            // Trigger colliders are dropped and solid colliders are kept, so the copy still blocks
            // movement.
            return c is Transform || c is MeshFilter || c is Renderer || c is LODGroup || (c is Collider col && !col.isTrigger);
        }

        /// <summary>
        /// Per copy: switch off every light, then remove every other component that is not kept, in an order that
        /// respects RequireComponent lists. Removal is wrapped in a try.
        /// </summary>
        private static void Strip(GameObject go)
        {
            // Lights are only disabled, not removed, because the HDRP light data depends on them.
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
                if (l != null) l.enabled = false;

            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                StripOne(t.gameObject);
        }

        private static void StripOne(GameObject go)
        {
            List<Component> doomed = new List<Component>();
            foreach (Component c in go.GetComponents<Component>())
                if (c != null && !Keep(c)) doomed.Add(c);

            // HDRP additional data goes first, then scripts, then built-in components. This way a
            // dependent is normally removed before the component it needs.
            doomed.Sort((a, b) => Order(a).CompareTo(Order(b)));

            // Each pass removes whatever nothing depends on anymore. It stops after 6 passes or
            // after a pass that removed nothing.
            for (int pass = 0; pass < 6 && doomed.Count > 0; pass++)
            {
                bool removed = false;
                for (int i = 0; i < doomed.Count; i++)
                {
                    Component c = doomed[i];
                    if (c == null) { doomed.RemoveAt(i--); continue; }
                    if (RequiredByOther(go, c)) continue;
                    // Destroys immediately so the next dependency check already sees the component
                    // gone.
                    try { Object.DestroyImmediate(c); } catch { }
                    doomed.RemoveAt(i--);
                    removed = true;
                }
                if (!removed) break;
            }

            if (doomed.Count > 0)
                Plugin.Debug($"[Exterior] '{go.name}': kept {doomed.Count} component(s) another one depends on: " +
                             $"{string.Join(", ", doomed.Where(c => c != null).Select(c => c.GetType().Name))}");
        }

        private static int Order(Component c)
        {
            if (c is UnityEngine.Rendering.HighDefinition.HDAdditionalLightData || c is UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData || c is UnityEngine.Rendering.HighDefinition.HDAdditionalReflectionData) return 0;
            if (c is MonoBehaviour) return 1;
            return 2;   // everything else: removed last
        }

        /// <summary>True if another component of the object requires this one (RequireComponent) and it is the only
        /// one of that type.</summary>
        private static bool RequiredByOther(GameObject go, Component c)
        {
            System.Type ct = c.GetType();
            foreach (Component other in go.GetComponents<Component>())
            {
                if (other == null || other == c) continue;
                foreach (System.Type need in Requires(other.GetType()))
                {
                    if (need == null || !need.IsAssignableFrom(ct)) continue;
                    int count = 0;
                    foreach (Component x in go.GetComponents(need))
                        if (x != null) count++;
                    // A component is kept only if it is the last one that satisfies the
                    // requirement. A duplicate may be removed.
                    if (count <= 1) return true;
                }
            }
            return false;
        }

        private static readonly Dictionary<System.Type, System.Type[]> _requires = new Dictionary<System.Type, System.Type[]>();

        private static System.Type[] Requires(System.Type t)
        {
            if (_requires.TryGetValue(t, out var cached)) return cached;
            var list = new List<System.Type>();
            try
            {
                foreach (object o in t.GetCustomAttributes(typeof(RequireComponent), true))
                {
                    if (o is RequireComponent rc)
                    {
                        if (rc.m_Type0 != null) list.Add(rc.m_Type0);
                        if (rc.m_Type1 != null) list.Add(rc.m_Type1);
                        if (rc.m_Type2 != null) list.Add(rc.m_Type2);
                    }
                }
            }
            catch { }
            // Attribute lookups are cached per type. An empty array is cached as well, including
            // after a lookup that threw.
            _requires[t] = list.ToArray();
            return list.ToArray();
        }
    }
}
