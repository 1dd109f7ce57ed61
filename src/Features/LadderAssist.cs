/*
 * Tick is meant to be called repeatedly with the round and the local player, and it decides each
 * time whether orbit ladders are wanted. On the first wanted call, Enable scans every loaded
 * ladder trigger near the ship and saves its prior state in a Managed record. It then switches the
 * trigger and its trigger colliders on. Restore undoes each saved change and empties both
 * collections. Reset does the same and also clears the retry timer. _managed and _set always hold
 * the same triggers: the list keeps the per-trigger records, and the set answers IsManaged and
 * duplicate checks quickly.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using SimpleOrbit.Core;
using UnityEngine;

namespace SimpleOrbit.Features
{
    /// <summary>
    /// While in orbit with the door open, switches on the vanilla ladder triggers of the ship so the vanilla
    /// ladder logic runs on them. Puts them back as they were when leaving orbit, landing or closing the door.
    /// </summary>
    internal static class LadderAssist
    {
        /// <summary>
        /// Snapshot of one trigger taken before Enable changed it, so Restore can undo each change
        /// field by field.
        /// </summary>
        private sealed class Managed
        {
            public InteractTrigger T;
            public Transform OrigParent;
            public int Sibling;
            public bool Reparented;
            public bool WasActiveSelf;
            public bool OrigInteractable;
            public MeshRenderer Mr;
            public bool MrOn;
            /// <summary>
            /// Every collider on the trigger paired with its enabled flag from before Enable,
            /// including colliders that Enable left untouched.
            /// </summary>
            public readonly List<(Collider col, bool wasEnabled)> Cols = new List<(Collider, bool)>();
        }

        private static readonly List<Managed> _managed = new List<Managed>();
        private static readonly HashSet<InteractTrigger> _set = new HashSet<InteractTrigger>();
        private static bool _active;
        /// <summary>
        /// Realtime after which Enable may scan again; zero lets the next Tick scan at once.
        /// </summary>
        private static float _nextTry;

        internal static bool IsManaged(InteractTrigger t) => t != null && _set.Contains(t);
        internal static bool LocalOnLadder
        {
            get
            {
                // Destroyed triggers are skipped, so a trigger removed mid-climb no longer counts.
                foreach (var m in _managed)
                    if (m.T != null && m.T.usingLadder)
                        return true;
                return false;
            }
        }

        internal static void Tick(StartOfRound sor, PlayerControllerB p)
        {
            // Every condition must hold; if any one turns false while ladders are active, the next
            // Tick restores them.
            bool want = Plugin.DoorAllowed && ModConfig.LadderInOrbit.Value && OrbitDoor.IsOpen
                        && OrbitState.InOrbitVisual(sor) && !OrbitState.LandingLatched
                        && sor.elevatorTransform != null;
            // _nextTry limits a scan that found nothing to one try every 3 seconds, since _active
            // stays false when no ladder was taken.
            if (want && !_active && Time.realtimeSinceStartup >= _nextTry)
                Enable(sor);
            else if (!want && _active)
                Restore(p, OrbitDoor.IsOpen ? "leaving orbit / landing" : "door closed");
        }

        private static void Enable(StartOfRound sor)
        {
            _nextTry = Time.realtimeSinceStartup + 3f;
            var root = sor.elevatorTransform;
            var center = root.position;
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets; the
            // scene.IsValid check below drops triggers that are not in a scene.
            var all = Resources.FindObjectsOfTypeAll<InteractTrigger>();
            for (int i = 0; i < all.Length; i++)
            {
                var t = all[i];
                if (t == null || !t.isLadder || !t.gameObject.scene.IsValid() || _set.Contains(t))
                    continue;
                // Kept if it shares the ship's root hierarchy or lies within 40 units of the
                // elevator position; for example, a trigger elsewhere at 35 units is kept and one
                // at 41 is skipped.
                if (!(t.transform.IsChildOf(root.root) || Vector3.Distance(t.transform.position, center) <= 40f))
                    continue;
                // The vanilla ladder logic reads all four of these transforms.
                if (t.topOfLadderPosition == null || t.bottomOfLadderPosition == null
                    || t.ladderHorizontalPosition == null || t.ladderPlayerPositionNode == null)
                {
                    Plugin.Debug("[Ladder] skipped " + Path(t.transform) + ": ladder positions not set");
                    continue;
                }
                var m = new Managed
                {
                    T = t,
                    OrigParent = t.transform.parent,
                    Sibling = t.transform.GetSiblingIndex(),
                    WasActiveSelf = t.gameObject.activeSelf,
                    OrigInteractable = t.interactable
                };
                // Built before any change so the log shows the trigger's state as it was found.
                string why = $"active={t.gameObject.activeInHierarchy} (self {t.gameObject.activeSelf}), script {(t.enabled ? "on" : "off")}, interactable={t.interactable}, layer {LayerMask.LayerToName(t.gameObject.layer)}, tag {t.tag}";
                if (!t.gameObject.activeInHierarchy && t.transform.parent != null && !t.transform.parent.gameObject.activeInHierarchy)
                {
                    // A parent is inactive too: move the trigger under the nearest active ancestor,
                    // it goes back to its original parent on restore.
                    var newParent = t.transform.parent;
                    // Climbs until an active ancestor is found. For example, with the parent and
                    // grandparent inactive and the great-grandparent active, the trigger moves
                    // under the great-grandparent. worldPositionStays keeps its world placement.
                    while (newParent != null && !newParent.gameObject.activeInHierarchy)
                        newParent = newParent.parent;
                    if (newParent == null)
                    {
                        Plugin.Debug("[Ladder] skipped " + Path(t.transform) + ": no active parent");
                        continue;
                    }
                    t.transform.SetParent(newParent, true);
                    m.Reparented = true;
                }
                // Keep the trigger's own mesh hidden; only its colliders are needed.
                m.Mr = t.GetComponent<MeshRenderer>();
                if (m.Mr != null)
                {
                    m.MrOn = m.Mr.enabled;
                    m.Mr.enabled = false;
                }
                // Only trigger colliders are switched on; solid colliders keep their state but are
                // still recorded.
                foreach (var c in t.GetComponents<Collider>())
                {
                    m.Cols.Add((c, c.enabled));
                    if (c.isTrigger)
                        c.enabled = true;
                }
                if (!t.gameObject.activeSelf)
                    t.gameObject.SetActive(true);
                if (m.Mr != null)
                    m.Mr.enabled = false;
                // Forced on here; OrigInteractable puts the old value back on restore.
                t.interactable = true;
                _managed.Add(m);
                _set.Add(t);
                Plugin.Debug($"[Ladder] enabled {Path(t.transform)}: was {why}{(m.Reparented ? "; moved under " + Path(t.transform.parent) : "")}; bottom y {t.bottomOfLadderPosition.position.y:0.0}, top y {t.topOfLadderPosition.position.y:0.0}");
            }
            // Left false with nothing found, so Tick tries again; the 3 second wait spaces out the
            // retries.
            _active = _managed.Count > 0;
            if (_managed.Count == 0)
                Plugin.Debug("[Ladder] no vanilla ladder trigger found near the ship");
        }

        internal static void Restore(PlayerControllerB p, string why)
        {
            // Nothing was taken, so there is nothing to undo.
            if (!_active && _managed.Count == 0)
                return;
            for (int i = _managed.Count - 1; i >= 0; i--)
            {
                var m = _managed[i];
                // A destroyed trigger is skipped, but its record is still cleared below.
                if (m.T == null)
                    continue;
                try
                {
                    // The animation is cancelled only when the given player is climbing this
                    // trigger. Any exception is swallowed so that the remaining state is still
                    // restored.
                    if (m.T.usingLadder && p != null && p.currentTriggerInAnimationWith == m.T)
                        m.T.CancelLadderAnimation();
                }
                catch
                {
                }
                m.T.interactable = m.OrigInteractable;
                foreach (var (col, wasEnabled) in m.Cols)
                    if (col != null)
                        col.enabled = wasEnabled;
                if (m.Mr != null)
                    m.Mr.enabled = m.MrOn;
                // Active state is restored before reparenting, so an inactive original parent gets
                // back an object in its original active state.
                if (m.T.gameObject.activeSelf != m.WasActiveSelf)
                    m.T.gameObject.SetActive(m.WasActiveSelf);
                if (m.Reparented && m.OrigParent != null)
                {
                    // The sibling index puts the trigger back in its old order. If the original
                    // parent was destroyed, the trigger stays under the ancestor it was moved to.
                    m.T.transform.SetParent(m.OrigParent, true);
                    m.T.transform.SetSiblingIndex(m.Sibling);
                }
            }
            if (_managed.Count > 0)
                Plugin.Debug($"[Ladder] {_managed.Count} ladder(s) put back ({why})");
            _managed.Clear();
            _set.Clear();
            _active = false;
        }

        internal static void Reset()
        {
            // Errors from Restore are ignored, and all state is cleared below in any case.
            try { Restore(OrbitState.Local, "reset"); } catch { }
            _managed.Clear();
            _set.Clear();
            _active = false;
            _nextTry = 0f;
        }

        private static string Path(Transform t)
        {
            string s = t.name;
            // The check runs before the name is prepended, so the result can pass 160 characters
            // by one name. A very deep path loses its top ancestors.
            while (t.parent != null && s.Length < 160)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }
    }
}
