using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOrbit.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SimpleOrbit.Features
{
    internal static class OrbitDoor
    {
        internal static Vector3 LastInsideLocal;
        internal static bool HaveInside;

        // --- cross-mod tells ----------------------------------------------

        internal static bool IsOpen { get; private set; }
        /// <summary>
        /// False after a remote open; set true when this client opens the door or adopts one opened
        /// remotely.
        /// </summary>
        internal static bool LocalOpener { get; private set; }    // this client triggered it
        internal static bool PlayerOutside { get; private set; }
        /// <summary>the last TeleportPlayer we did ourselves</summary>
        internal static bool OwnTeleport => _ownTeleport;
        private static bool _ownTeleport;

        /// <summary>
        /// True for 4 s after the last open or close; _lastToggle starts at -10 so this is false
        /// from startup.
        /// </summary>
        internal static bool RecentlyToggled => Time.realtimeSinceStartup - _lastToggle < 4f;

        /// <summary>
        /// Clears scene-bound state; _lastToggle, the toggle key cache, the rescue depth and
        /// _ownTeleport are kept across calls.
        /// </summary>
        internal static void Reset()
        {
            IsOpen = false;
            LocalOpener = false;
            PlayerOutside = false;
            HaveInside = false;
            _door = null;
            _doorTriggers.Clear();
            _origInteractable.Clear();
            _triggersScanned = false;
            _loggedScan = false;
            _pressFrame = -1;
            _pressTrigger = null;
            _leaves.Clear();
            _leafClosedPos.Clear();
            _hiddenColliders.Clear();
            _hiddenRenderers.Clear();
            _verifyAt = -1f;
            _lastEligible = null;
            PresenceMask.Reset();
        }

        private static readonly List<InteractTrigger> _doorTriggers = new List<InteractTrigger>();
        private static readonly Dictionary<InteractTrigger, bool> _origInteractable = new Dictionary<InteractTrigger, bool>();
        private static HangarShipDoor _door;
        private static bool _triggersScanned;
        private static float _lastToggle = -10f;
        private static string _keyText;
        private static Key _key = Key.None;
        private static int _pressFrame = -1;
        private static bool? _lastEligible;
        private static InteractTrigger _pressTrigger;
        private static float _nextScan;
        private static bool _loggedScan;

        internal static Transform DoorTransform
        {
            get
            {
                HangarShipDoor d = Door;
                if (d == null) return null;
                return d.shipDoorsAnimator != null ? d.shipDoorsAnimator.transform : d.transform;
            }
        }

        private static HangarShipDoor Door
        {
            get
            {
                // Unity's null check also catches a destroyed door, so a lookup runs again after a
                // scene change.
                if (_door == null) _door = UnityEngine.Object.FindObjectOfType<HangarShipDoor>();
                return _door;
            }
        }

        internal static void Tick(StartOfRound sor, PlayerControllerB p)
        {
            if (!Plugin.DoorAllowed) return;
            bool eligible = OrbitState.DoorEligible(sor, p);
            // log the verdict whenever it changes - the only way to see why the door is locked
            if (eligible != _lastEligible)
            {
                _lastEligible = eligible;
                Plugin.Debug("[Door] orbit door " + (eligible ? "AVAILABLE" : "unavailable") +
                    " (" + OrbitState.WhyNotEligible(sor, p) + ")");
            }
            // the player's actual spot, the controller's: thisPlayerBody is the visual model, which during an EVA
            // animation can still be standing in the room while the controller is already flying
            Vector3 pos = p.transform.position;
            bool inRoom = OrbitState.IsInsideRoom(sor, pos);
            // A spot is recorded only when grounded and well inside the room with the 0.9 margin,
            // so a position on the doorway threshold or mid-jump never becomes the put-back
            // target.
            if (inRoom && p.thisController != null && p.thisController.isGrounded &&
                sor.elevatorTransform != null && OrbitState.IsWellInsideRoom(sor, pos, 0.9f))
            {
                // remember the last firmly-grounded inside spot; only a fall caused by leaving this
                // can then be answered with a put-back
                LastInsideLocal = sor.elevatorTransform.InverseTransformPoint(pos);
                HaveInside = true;
            }

            // Losing eligibility while open closes with putInside true, so a player standing
            // outside is not left in space when the ship lands or leaves orbit.
            if (!eligible)
            {
                // The close here is not broadcast; every client runs this check itself when it
                // stops being eligible.
                if (IsOpen) Close(sor, p, putInside: true, why: "landing / leaving / routing / death");
                // RestoreTriggers returns at once when nothing is recorded, so calling it every
                // ineligible frame costs nothing.
                RestoreTriggers();   // make sure a door button is never left disabled for the real session
                PlayerOutside = false;
                return;
            }

            // set the animator up first, so the one-time log shows the real ready state
            if (ModConfig.UseShipDoorButtons.Value) EnsureTriggers();
            PollKey(p);
            VerifyOpened();
            // PlayerOutside is only true while the door is open; it is recomputed every eligible
            // frame from the body position checked above.
            PlayerOutside = IsOpen && !inRoom;
        }

        // --- open/close -----------------------------------------------------

        private static void PollKey(PlayerControllerB p)
        {
            // resolve the configured key by name so any keyboard key works, or none if blank
            string wanted = ModConfig.ToggleKey.Value;
            // The key name is parsed again only when the config text changes; an unknown name logs
            // one warning and disables the key, while blank or "None" silently disables it.
            if (wanted != _keyText)
            {
                _keyText = wanted;
                if (string.IsNullOrWhiteSpace(wanted) ||
                    !Enum.TryParse(wanted.Trim(), true, out _key))
                    _key = Key.None;
                if (_key == Key.None && !string.IsNullOrWhiteSpace(wanted) &&
                    !wanted.Trim().Equals("None", StringComparison.OrdinalIgnoreCase))
                    Plugin.Logger.LogWarning("[Door] DoorToggleKey '" + wanted + "' is not a Unity Input System key name - key disabled.");
                else
                    Plugin.Debug($"[Door] toggle key = {_key}");
            }
            if (_key == Key.None || Keyboard.current == null) return;
            // a locked / busy player must never be opening or closing the door
            if (p.isTypingChat || p.inTerminalMenu || p.inSpecialInteractAnimation || p.inSpecialMenu ||
                (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen))
                return;
            if (Keyboard.current[_key].wasPressedThisFrame)
            {
                Plugin.Debug($"[Door] toggle key {_key} pressed (door is {(IsOpen ? "open" : "closed")})");
                Toggle(StartOfRound.Instance, p);
            }
        }

        internal static void Toggle(StartOfRound sor, PlayerControllerB p, InteractTrigger pressed = null)
        {
            if (IsOpen) Close(sor, p, false, "button", broadcast: true);
            else Open(sor, pressed, pressed != null ? "ship button" : "toggle key");
        }

        internal static void Open(StartOfRound sor, InteractTrigger pressed = null, string why = "button")
        {
            // Reaching Open while IsOpen is set means a remote open was applied earlier
            // (ApplyRemote sets LocalOpener false); a local press then adopts the open door
            // instead of toggling it shut.
            if (IsOpen)
            {
                // someone else opened it first - from now on it is THEIR door. Do not touch the animator
                // (still open) and do not re-send. Capture the presence sweep under their session while
                // their animation runs.
                if (!LocalOpener)
                {
                    LocalOpener = true;
                    PresenceMask.Begin(sor, OrbitState.Local, pressed, why);
                }
                return;
            }
            if (!OpenAnimator()) return;
            LocalOpener = true;
            Plugin.Logger.LogInfo("[Door] orbit door opened (" +
                (OrbitNet.Linked ? "you and other SimpleOrbit players see it open" : "this client only") + ")");
            PresenceMask.Begin(sor, OrbitState.Local, pressed, why);
            PeerSync.SendDoor(true);
        }

        /// <summary>another player's door open/close, applied to this client's door</summary>
        internal static void ApplyRemote(bool open, PlayerControllerB by)
        {
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB p = OrbitState.Local;
            string who = by != null ? by.playerUsername : "someone";
            if (open)
            {
                // A remote open is ignored unless this client is itself visibly in orbit and not
                // landing or loading a level, so a late message cannot open the door on the
                // ground.
                if (IsOpen || !Plugin.DoorAllowed || sor == null || !OrbitState.InOrbitVisual(sor) ||
                    OrbitState.LandingLatched || sor.beganLoadingNewLevel)
                    return;
                if (!OpenAnimator()) return;
                // A remote open leaves this client as a non-opener, so a later local press goes
                // through the adopt branch in Open rather than re-sending the open.
                LocalOpener = false;
                Plugin.Logger.LogInfo("[Door] orbit door opened by " + who + " (SimpleOrbit players see it open)");
                return;
            }
            // A remote close is applied with putInside true and is never re-broadcast, which keeps
            // two clients from echoing the close back and forth.
            if (IsOpen) Close(sor, p, true, "closed by " + who);
        }

        /// <summary>the animator half of opening. No sync, so a remote poke is safe</summary>
        private static bool OpenAnimator()
        {
            if (Door == null || Door.shipDoorsAnimator == null)
            {
                Plugin.Logger.LogWarning("[Door] cannot open: HangarShipDoor " +
                    (Door == null ? "not found" : "has no shipDoorsAnimator"));
                return false;
            }
            UnityEngine.Animator a = Door.shipDoorsAnimator;
            // ArmVerify records the leaf positions before the animator is told to open, so
            // VerifyOpened measures movement from the closed pose; in the other order the leaves
            // may already have moved.
            ArmVerify();
            // IsOpen is set before the animator call and stays set even if the leaves never move;
            // VerifyOpened then hides them rather than reverting the flag.
            IsOpen = true;
            _lastToggle = Time.realtimeSinceStartup;
            if (!a.enabled)
            {
                // inside orbit the ship animator can be switched off, which leaves the "Closed" bool
                // reading true forever and the door looking shut while the host sees it open
                a.enabled = true;
                Plugin.Debug("[Door] door animator was disabled - enabled it locally");
            }
            // the game's own open call (PlayDoorAnimation("")), forced locally because orbit
            // suppresses it - the door moves for YOU even though the host sees it shut
            a.SetBool("Closed", false);
            return true;
        }

        internal static void Close(StartOfRound sor, PlayerControllerB p, bool putInside, string why, bool broadcast = false)
        {
            if (!IsOpen) return;
            IsOpen = false;
            LocalOpener = false;
            _lastToggle = Time.realtimeSinceStartup;
            // Leaves hidden by VerifyOpened are restored before the animator closes, otherwise the
            // closed door would stay invisible and walk-through.
            RestoreLeaves();
            if (Door != null && Door.shipDoorsAnimator != null) Door.shipDoorsAnimator.SetBool("Closed", true);
            // keep the host's "shut" cache true so the door leaf colliders stay solid for landing / EVA
            if (sor != null) sor.hangarDoorsClosed = true;

            if (putInside && sor != null && p != null && !p.isPlayerDead &&
                !OrbitState.IsInsideRoom(sor, p.transform.position))
                PutInside(sor, p);

            PlayerOutside = false;
            Plugin.Logger.LogInfo("[Door] orbit door closed (" + why + ")");
            if (broadcast) PeerSync.SendDoor(false);
        }

        /// <summary>put a player back inside the ship, on (or just above) the hangar floor</summary>
        internal static void PutInside(StartOfRound sor, PlayerControllerB p)
        {
            Vector3 inside = HaveInside && sor.elevatorTransform != null
                ? sor.elevatorTransform.TransformPoint(LastInsideLocal) + Vector3.up * 0.1f
                : sor.GetPlayerSpawnPosition((int)p.playerClientId, true);
            // The flag is set only for the length of the teleport call; OnTeleported checks it so
            // this put-back does not close the door a second time. The finally clears it even if
            // the teleport throws.
            _ownTeleport = true;
            try { p.TeleportPlayer(inside); }
            finally { _ownTeleport = false; }
            // a player rescued MID-FALL must not still fall the rest of the way along their old track
            p.fallValue = 0f;
            p.fallValueUncapped = 0f;
            p.takingFallDamage = false;
        }

        // --- players outside the ship ----------------------------------------

        /// <summary>
        /// the door is open and this player is no longer inside the ship. Decide whether that was an
        /// ordinary walk out through the doorway or an actual fall or drift, and answer the latter
        /// </summary>
        internal static bool HandleOutOfRoom(StartOfRound sor, PlayerControllerB p)
        {
            if (!IsOpen || !OrbitState.DoorEligible(sor, p)) return false;
            Vector3 pos = p.transform.position;
            if (OrbitState.IsInsideRoom(sor, pos)) return true;   // back inside already

            Vector3 shipPos = sor.elevatorTransform != null ? sor.elevatorTransform.position : pos;
            // The fall threshold is measured from the last grounded inside spot's height when one
            // exists, otherwise from the ship origin. Example: floor y = 10 with FallLimit 5
            // counts as a fall below y = 5.
            float floor = HaveInside && sor.elevatorTransform != null
                ? sor.elevatorTransform.TransformPoint(LastInsideLocal).y
                : shipPos.y;
            bool fell = pos.y < floor - ModConfig.FallLimit.Value;
            // Drift is the straight-line distance from the ship origin, not from the door, so
            // MaxDistance is a radius around the ship.
            bool drifted = Vector3.Distance(pos, shipPos) > ModConfig.MaxDistance.Value;

            if (!fell && !drifted) return true;   // just walked out through the doorway

            // a real fall or drift
            if (ModConfig.FallBehaviour.Value == FallMode.Kill && p.AllowPlayerDeath())
            {
                Plugin.Logger.LogInfo("Fell off the ship in orbit (FallBehaviour = Kill).");
                // The door is closed before the kill with putInside false, so the dying player is
                // not teleported back inside first.
                Close(sor, p, putInside: false, why: "fell (kill)", broadcast: true);
                // Weightless flight ends first, or its own block would refuse this gravity death.
                ZeroG.Reset(p);
                p.KillPlayer(Vector3.zero, false, CauseOfDeath.Gravity);
            }
            else
            {
                Plugin.Logger.LogInfo("Drifted off the ship in orbit - put back inside.");
                PutInside(sor, p);
                HUDManager.Instance?.DisplayTip("SimpleOrbit", "You drifted off the ship. Back inside!");
            }
            return true;
        }

        // --- the two wall buttons -------------------------------------------

        /// <summary>noted by the StartButton / StopButton peers while a button is pressed locally</summary>
        internal static bool LocalPressThisFrame => _pressFrame == Time.frameCount;
        internal static void NoteLocalPress(InteractTrigger t) { _pressFrame = Time.frameCount; _pressTrigger = t; }

        // --- ship-button triggers -------------------------------------------

        /// <summary>THE ship's own door button, found in ANY scene</summary>
        internal static bool IsDoorTrigger(InteractTrigger t)
        {
            if (t == null) return false;
            EnsureScanned(false);
            return _doorTriggers.Contains(t);
        }

        /// <summary>
        /// Collect the REAL door button(s): the one wired to the game's HangarShipDoor component
        /// plus any other trigger that plainly drives the ship door. Cheap when already scanned.
        /// </summary>
        internal static void EnsureScanned(bool force)
        {
            // Two or more found buttons ends rescanning unless forced; with fewer, a rescan runs
            // at most every 2 s so buttons loaded later are still picked up.
            if (!force && _triggersScanned && _doorTriggers.Count >= 2) return;
            if (!force && _triggersScanned && Time.realtimeSinceStartup < _nextScan) return;
            _triggersScanned = true;
            _nextScan = Time.realtimeSinceStartup + 2f;

            HangarShipDoor door = Door;
            if (door != null && door.triggerScript != null && !_doorTriggers.Contains(door.triggerScript))
                _doorTriggers.Add(door.triggerScript);      // ALWAYS the button the game's own door script uses

            int before = _doorTriggers.Count;
            // The true argument includes inactive objects, so buttons on disabled panels are found
            // too.
            foreach (InteractTrigger t in UnityEngine.Object.FindObjectsOfType<InteractTrigger>(true))
            {
                if (t == null || _doorTriggers.Contains(t)) continue;
                if (LooksLikeDoorButton(t, door)) _doorTriggers.Add(t);
            }

            if (ModConfig.DebugLogging.Value && (!_loggedScan || _doorTriggers.Count != before || force))
            {
                _loggedScan = true;
                Plugin.Debug($"[Door] scan: HangarShipDoor={(door != null ? Path(door.transform) : "NOT FOUND")}, " +
                    $"triggerScript={(door != null && door.triggerScript != null ? Path(door.triggerScript.transform) : "null")}, " +
                    $"animator={(door != null && door.shipDoorsAnimator != null ? Path(door.shipDoorsAnimator.transform) + (door.shipDoorsAnimator.isActiveAndEnabled ? " (enabled)" : " (DISABLED)") : "null")}, " +
                    $"buttonsEnabled={door != null && door.buttonsEnabled}");
                Plugin.Debug($"[Door] {_doorTriggers.Count} door button(s) found:");
                foreach (InteractTrigger t in _doorTriggers)
                    if (t != null) Plugin.Debug("[Door]   " + Describe(t));
            }
        }

        private static bool LooksLikeDoorButton(InteractTrigger t, HangarShipDoor door)
        {
            if (TargetsDoor(t.onInteract) || TargetsDoor(t.onInteractEarly)) return true;
            // a button panel named StartButton/StopButton in the hangar
            for (Transform c = t.transform; c != null && c != t.transform.root; c = c.parent)
                if (c.name == "StartButton" || c.name == "StopButton") return true;
            // inside the door object, with door-ish hover text
            if (door != null && t.transform.IsChildOf(door.transform))
            {
                string tip = t.hoverTip ?? "";
                if (tip.IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private static bool TargetsDoor(UnityEngine.Events.UnityEventBase ev)
        {
            if (ev == null) return false;
            for (int i = 0; i < ev.GetPersistentEventCount(); i++)
            {
                UnityEngine.Object target = ev.GetPersistentTarget(i);
                string method = ev.GetPersistentMethodName(i) ?? "";
                if (target is HangarShipDoor) return true;
                if (target is StartOfRound && method.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (method == "PlayDoorAnimation" || method == "SetDoorOpen" || method == "SetDoorClosed" ||
                    method == "SetDoorsClosedServerRpc") return true;
            }
            return false;
        }

        /// <summary>
        /// The MOD's SYNCHRONOUS mirror of the vanilla PlayDoorAnimation handlers.
        /// Returns true when the local player pressed the real door button - the caller then skips
        /// the vanilla handler entirely, so the door can never double-toggle.
        /// </summary>
        internal static bool HandlePlayDoorAnimation(bool closed)
        {
            // Only a press noted this very frame counts as local; a PlayDoorAnimation from
            // anywhere else returns false and runs the vanilla handler unchanged.
            if (!LocalPressThisFrame) return false;
            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB p = OrbitState.Local;
            if (sor == null || p == null || !OrbitState.DoorEligible(sor, p)) return false;

            // a button the mod has not classified yet becomes the learned one right here
            InteractTrigger t = _pressTrigger;
            // A trigger that reached PlayDoorAnimation but failed every scan heuristic is added
            // here, and its interactable flag is recorded so RestoreTriggers can put it back
            // later.
            if (t != null && !_doorTriggers.Contains(t))
            {
                _doorTriggers.Add(t);
                if (!_origInteractable.ContainsKey(t)) _origInteractable[t] = t.interactable;
                Plugin.Logger.LogInfo("[Door] learned door button from PlayDoorAnimation: " + Describe(t));
            }
            Plugin.Debug($"[Door] PlayDoorAnimation(closed={closed}) from a local press -> local door");
            // A second route for the same press (the PressButton path or the key) already toggled
            // within the last 0.4 s; still returning true keeps the vanilla handler skipped, so
            // one press never opens and then immediately closes the door.
            if (Time.realtimeSinceStartup - _lastToggle < 0.4f) return true;   // press already being handled
            if (closed) Close(sor, p, false, "button (PlayDoorAnimation)", broadcast: true);
            else Open(sor, t, "ship button (PlayDoorAnimation)");
            return true;
        }

        /// <summary>
        /// The wall-panel position: the centre of the door's button triggers (named buttons first,
        /// then any other door-driving trigger, then the pressed one).
        /// </summary>
        internal static bool TryGetButtonPanel(InteractTrigger pressed, out Vector3 panel)
        {
            panel = Vector3.zero;
            EnsureScanned(false);
            HangarShipDoor door = Door;
            InteractTrigger driver = door != null ? door.triggerScript : null;

            var named = new List<Vector3>();   // a trigger called StartButton / StopButton
            var others = new List<Vector3>();  // any other door-driving trigger
            foreach (InteractTrigger t in _doorTriggers)
            {
                // The door script's own trigger is left out of the panel average; only the wall
                // buttons set the panel position, and the pressed trigger is used only when no
                // other trigger is found.
                if (t == null || t == driver) continue;
                bool isButton = false;
                for (Transform c = t.transform; c != null && c != t.transform.root; c = c.parent)
                    if (c.name == "StartButton" || c.name == "StopButton") { isButton = true; break; }
                (isButton ? named : others).Add(t.transform.position);
            }

            List<Vector3> use = named.Count > 0 ? named : others;
            if (use.Count == 0 && pressed != null) use.Add(pressed.transform.position);
            if (use.Count == 0) return false;

            foreach (Vector3 v in use) panel += v;
            // The panel is the plain mean of the chosen positions; two buttons at x = 1 and x = 3
            // give x = 2.
            panel /= use.Count;
            Plugin.Debug($"[Mask] button panel at {panel:F2} from {use.Count} " +
                (named.Count > 0 ? "named button(s)" : others.Count > 0 ? "door button(s)" : "pressed button"));
            return true;
        }

        /// <summary>which way a button pushes the door: +1 = open, -1 = close, 0 = toggle (bare lever)</summary>
        internal static int ButtonDirection(InteractTrigger t)
        {
            int d = DirectionFromEvent(t.onInteract);
            if (d != 0) return d;
            // With no direction in the event, the hover text, object name and parent name are
            // matched as text; "open" or "start" is checked before "close" or "stop", so a name
            // containing both reads as open.
            string s = t.hoverTip + " " + t.gameObject.name + " " + (t.transform.parent != null ? t.transform.parent.name : "");
            if (s.IndexOf("open", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("start", StringComparison.OrdinalIgnoreCase) >= 0) return 1;
            if (s.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0 ||
                s.IndexOf("stop", StringComparison.OrdinalIgnoreCase) >= 0) return -1;
            return 0;
        }

        private static int DirectionFromEvent(UnityEngine.Events.UnityEventBase ev)
        {
            try
            {
                if (ev == null) return 0;
                // The persistent calls are read through Unity's private serialized fields to reach
                // the bool argument, which the public UnityEvent API does not expose; any failure,
                // including renamed fields, falls through to 0.
                object calls = AccessTools.Field(typeof(UnityEngine.Events.UnityEventBase), "m_PersistentCalls")?.GetValue(ev);
                if (calls == null) return 0;
                System.Collections.IList list = AccessTools.Field(calls.GetType(), "m_Calls")?.GetValue(calls) as System.Collections.IList;
                if (list == null) return 0;
                foreach (object c in list)
                {
                    string method = AccessTools.Field(c.GetType(), "m_MethodName")?.GetValue(c) as string ?? "";
                    if (method != "PlayDoorAnimation" && method != "SetDoorsClosedServerRpc") continue;
                    object args = AccessTools.Field(c.GetType(), "m_Arguments")?.GetValue(c);
                    if (args == null) continue;
                    object b = AccessTools.Field(args.GetType(), "m_BoolArgument")?.GetValue(args);
                    // A bool argument of true means closed, so it maps to -1 (close); false maps
                    // to +1 (open).
                    if (b is bool) return (bool)b ? -1 : 1;
                }
            }
            catch { }
            return 0;
        }

        internal static void PressButton(InteractTrigger t, StartOfRound sor, PlayerControllerB p)
        {
            // Presses within 0.4 s of the last open or close are dropped, the same window
            // HandlePlayDoorAnimation uses.
            if (Time.realtimeSinceStartup - _lastToggle < 0.4f) { Plugin.Debug("[Door] press ignored (debounce)"); return; }
            int dir = ButtonDirection(t);
            Plugin.Debug("[Door] button pressed: " + Describe(t) + " -> " +
                (dir > 0 ? "OPEN" : dir < 0 ? "CLOSE" : "TOGGLE") + " (door is " + (IsOpen ? "open" : "closed") + ")");
            if (dir > 0) Open(sor, t, "ship button");
            else if (dir < 0) Close(sor, p, false, "button", broadcast: true);
            else Toggle(sor, p, t);
        }

        // --- trigger management ---------------

        private static void EnsureTriggers()
        {
            EnsureScanned(false);
            foreach (InteractTrigger t in _doorTriggers)
            {
                if (t == null) continue;
                // Only the first seen interactable value is kept, so repeated calls never
                // overwrite the original with the forced true.
                if (!_origInteractable.ContainsKey(t)) _origInteractable[t] = t.interactable;
                if (!t.interactable) t.interactable = true;   // host switched them off - assist button
            }
        }

        private static void RestoreTriggers()
        {
            if (_origInteractable.Count == 0) return;
            foreach (var kv in _origInteractable)
                if (kv.Key != null) kv.Key.interactable = kv.Value;
            // Clearing after restoring lets the next eligible period record fresh originals.
            _origInteractable.Clear();
        }

        // --- does the door really move --------

        private static readonly List<Transform> _leaves = new List<Transform>();
        private static readonly List<Vector3> _leafClosedPos = new List<Vector3>();
        private static readonly List<Collider> _hiddenColliders = new List<Collider>();
        private static readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        private static float _verifyAt = -1f;

        private static void FindLeaves()
        {
            _leaves.Clear();
            UnityEngine.Animator a = Door != null ? Door.shipDoorsAnimator : null;
            Transform root = a != null ? a.transform : (Door != null ? Door.transform : null);
            if (root == null) return;
            foreach (string n in new[] { "HangarDoorLeft (1)", "HangarDoorRight (1)" })
            {
                Transform t = root.Find(n);
                if (t == null)
                {
                    foreach (Transform d in root.GetComponentsInChildren<Transform>(true))
                        if (d.name == n) { t = d; break; }
                }
                if (t != null) _leaves.Add(t);
            }
        }

        private static void ArmVerify()
        {
            FindLeaves();
            _leafClosedPos.Clear();
            foreach (Transform t in _leaves) _leafClosedPos.Add(t.position);
            // The check runs 1.6 s after opening, giving the animation time to move the leaves
            // before VerifyOpened measures them.
            _verifyAt = Time.realtimeSinceStartup + 1.6f;
            Plugin.Debug($"[Door] watching {_leaves.Count} door leaf/leaves to confirm they move");
        }

        /// <summary>
        /// If the door never moved, hide the door leaves' renderers and solid colliders locally so
        /// the doorway at least OPENS for this player.
        /// </summary>
        private static void VerifyOpened()
        {
            if (_verifyAt < 0f || Time.realtimeSinceStartup < _verifyAt) return;
            // The check fires once per open; clearing the time first keeps it from repeating every
            // frame.
            _verifyAt = -1f;
            if (!IsOpen) return;
            float moved = 0f;
            for (int i = 0; i < _leaves.Count && i < _leafClosedPos.Count; i++)
                if (_leaves[i] != null) moved = Mathf.Max(moved, Vector3.Distance(_leaves[i].position, _leafClosedPos[i]));
            UnityEngine.Animator a = Door != null ? Door.shipDoorsAnimator : null;
            string reason = "";
            if (a != null && a.isActiveAndEnabled)
            {
                try
                {
                    AnimatorStateInfo s = a.GetCurrentAnimatorStateInfo(0);
                    reason = $" animator state hash={s.shortNameHash} t={s.normalizedTime:0.00} Closed={a.GetBool("Closed")}";
                }
                catch { }
            }
            Plugin.Debug($"[Door] open check: leaves moved {moved:0.00} m (found {_leaves.Count}).{reason}");
            // At least one leaf must be found and one must have moved 0.3 m or more; finding no
            // leaves also counts as not moving, so the hide pass runs with nothing to hide.
            if (_leaves.Count > 0 && moved >= 0.3f) return;   // it really moves - nothing to hide

            Plugin.Logger.LogWarning($"[Door] the door animator did not move the door ({moved:0.00} m, {_leaves.Count} leaves found) - hiding the door leaves locally so the doorway is open.");
            foreach (Transform root in _leaves)
            {
                if (root == null) continue;
                foreach (Collider c in root.GetComponentsInChildren<Collider>())
                    if (c.enabled && !c.isTrigger) { c.enabled = false; _hiddenColliders.Add(c); }
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>())
                    if (r.enabled) { r.enabled = false; _hiddenRenderers.Add(r); }
            }
            if (ModConfig.DebugLogging.Value) LogBlockers();
        }

        private static void RestoreLeaves()
        {
            _verifyAt = -1f;
            foreach (Collider c in _hiddenColliders) { if (c != null) c.enabled = true; }
            foreach (Renderer r in _hiddenRenderers) { if (r != null) r.enabled = true; }
            _hiddenColliders.Clear();
            _hiddenRenderers.Clear();
        }

        private static void LogBlockers()
        {
            try
            {
                if (Door == null) return;
                Vector3 centre = Door.outsideDoorPoint != null ? Door.outsideDoorPoint.position : Door.transform.position;
                if (_leaves.Count == 2 && _leaves[0] != null && _leaves[1] != null)
                    centre = (_leaves[0].position + _leaves[1].position) * 0.5f;
                Collider[] hits = Physics.OverlapSphere(centre, 2f, -1, QueryTriggerInteraction.Ignore);
                foreach (Collider c in hits)
                    Plugin.Debug($"[Door]   doorway collider: {Path(c.transform)} layer={c.gameObject.layer} {c.GetType().Name}");
            }
            catch { }
        }

        // --- debug descriptions --------------------------------------

        private static string Path(Transform t)
        {
            if (t == null) return "null";
            string s = t.name;
            for (Transform p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
            return s;
        }

        private static string Events(UnityEngine.Events.UnityEventBase ev)
        {
            if (ev == null) return "-";
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < ev.GetPersistentEventCount(); i++)
            {
                UnityEngine.Object target = ev.GetPersistentTarget(i);
                parts.Add((target != null ? target.GetType().Name : "null") + "." + ev.GetPersistentMethodName(i));
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "-";
        }

        internal static string Describe(InteractTrigger t)
        {
            if (t == null) return "null";
            return $"'{Path(t.transform)}' tip='{t.hoverTip}' interactable={t.interactable} hold={t.holdInteraction} " +
                $"active={t.isActiveAndEnabled} onInteract=[{Events(t.onInteract)}] early=[{Events(t.onInteractEarly)}]";
        }

        private static int _rescueDepth;
        private static string _rescueWhat;

        /// <summary>sanctioned ways to put a player back inside are not an "escape"</summary>
        internal static void BeginRescue(string what)
        {
            // Calls may nest; only the outermost call sets the label, and EndRescue never drops
            // the depth below zero.
            if (_rescueDepth++ == 0) _rescueWhat = what;
        }

        internal static void EndRescue()
        {
            if (_rescueDepth > 0) _rescueDepth--;
        }

        /// <summary>
        /// A teleport of the local player ends weightless flight with a hard stop: no drift is
        /// carried to where the player lands, and the body stands upright again.
        /// </summary>
        internal static void NoteTeleport(bool allowInteractTrigger)
        {
            var p = OrbitState.Local;
            if (!ZeroG.Active || p == null) return;
            if (ZeroG.NeedsUpright(p)) ZeroG.StandUpright(p, "teleported");
            ZeroG.Reset(p);
        }

        /// <summary>
        /// Any teleport while the door is open means the player moved from OUTSIDE the ship to
        /// somewhere else - eject, EVA, elevator / scrap / shelter snap / retrieve, landing,
        /// terminal, routing, death, state reset. Close the door exactly once. No per-frame work,
        /// no re-closing an already-closed door, and never booting a player the game put back inside.
        /// </summary>
        internal static void OnTeleported(PlayerControllerB p, bool ladderSnap)
        {
            if (!IsOpen || !ModConfig.CloseOnTeleport.Value) return;
            // Each filter below lets a teleport through without closing the door: our own
            // put-back, a ladder re-anchor, and a game rescue between BeginRescue and EndRescue.
            if (_ownTeleport) return;                    // the put-back-inside we did ourselves
            if (ladderSnap)
            {
                // the vanilla ladder system re-anchored the player to a spot round the ladder
                // (OnStoppedClimbingLadder sets AvoidTeleportingBackToLadder before its own
                // TeleportPlayer) - a ladder top or mid is not an escape from the open door
                Plugin.Debug("[Door] ladder snap teleport - door stays open");
                return;
            }
            if (_rescueDepth > 0)
            {
                Plugin.Logger.LogInfo("[Door] put back inside by the game (" + _rescueWhat + ") - door stays open");
                return;
            }
            if (ModConfig.DebugLogging.Value)
            {
                // Skipping two frames leaves out this method and its direct caller; at most five
                // frames are logged.
                var st = new System.Diagnostics.StackTrace(2);
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < st.FrameCount && i < 5; i++)
                {
                    MethodBase m = st.GetFrame(i)?.GetMethod();
                    if (m != null) sb.Append(i > 0 ? " <- " : "").Append(m.DeclaringType?.Name).Append('.').Append(m.Name);
                }
                Plugin.Debug($"[Door] teleported by {sb}");
            }
            // The close is not broadcast, so one player's teleport closes only their own door.
            Close(StartOfRound.Instance, p, false, "teleported", broadcast: false);
        }
    }
}
