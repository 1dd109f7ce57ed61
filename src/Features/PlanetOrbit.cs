using UnityEngine;
using SimpleOrbit.Core;

namespace SimpleOrbit.Features
{
    // ── the planet moving is a LOCAL illusion ──────────────
    // While in orbit, StartOfRound.planetContainer is moved on a circle around
    // the CURRENT ship position, tilted and spinning, eased in from the start.
    // Transform-only and local: when orbit ends, the container's original
    // local position and rotation are restored.
    internal static class PlanetOrbit
    {
        private static bool _active;
        private static Vector3 _baseLocalPos;
        private static Quaternion _baseLocalRot;
        private static float _angle, _spin, _since;

        internal static void Tick(StartOfRound sor)
        {
            bool want = Plugin.PlanetAllowed && OrbitState.InOrbitVisual(sor)
                        && sor.planetContainer != null && sor.elevatorTransform != null;
            if (!want) { if (_active) Restore(sor); return; }

            Transform c = sor.planetContainer;
            if (!_active)
            {
                _active = true;
                // Later frames compute everything from this saved pose, so errors never pile up
                // from frame to frame.
                _baseLocalPos = c.localPosition;       // captured ONCE: the anchor never drifts
                _baseLocalRot = c.localRotation;
                _angle = 0f;
                _spin = 0f;
                _since = 0f;
            }
            _since += Time.deltaTime;
            // Settle scales both rates, so the motion starts from rest and eases in.
            float settle = StarSky.Ease(_since);

            // Degrees per second equal 360 divided by the period, with the period never below 30.
            // A period of 120 gives 3°/s. Anything at or under 30 gives 12°/s.
            _angle = Mathf.Repeat(_angle + (360f / Mathf.Max(30f, ModConfig.OrbitPeriod.Value)) * settle * Time.deltaTime, 360f);
            _spin = Mathf.Repeat(_spin + ModConfig.PlanetSpin.Value * settle * Time.deltaTime, 360f);

            // base point/rotation via the container's PARENT frame (same
            // frame localPosition lives in)
            Transform parent = c.parent;
            // Rebuilt every frame, so the anchor follows the parent if the parent moves.
            Vector3 basePt = parent != null ? parent.TransformPoint(_baseLocalPos) : _baseLocalPos;
            Quaternion baseRot = parent != null ? parent.rotation * _baseLocalRot : _baseLocalRot;

            // world frame: circle around the ship's CURRENT position
            Vector3 ship = sor.elevatorTransform.position;
            Vector3 off = basePt - ship;
            float r0 = off.magnitude;
            // Within 1 unit the offset direction is unreliable. The frame is skipped and the
            // container keeps its last pose.
            if (r0 < 1f) return;                       // never center ON the ship

            Vector3 tang = Vector3.Cross(off, Vector3.up);             // tangent axis
            // When the offset is nearly vertical, the cross product with up is close to zero, so
            // the ship's right axis is used instead.
            if (tang.sqrMagnitude < 1e-4f) tang = sor.elevatorTransform.right;
            // Tilting around the offset keeps the axis perpendicular to it, so the rotated offset
            // keeps its length.
            tang = Quaternion.AngleAxis(ModConfig.OrbitTilt.Value, off.normalized) * tang.normalized;

            Quaternion q = Quaternion.AngleAxis(_angle, tang);
            // Rotation preserves length, so the planet stays exactly r0 from the ship's current
            // position.
            c.position = ship + q * off;           // ||off|| = r0: exact circle
            c.rotation = q * Quaternion.AngleAxis(_spin, Vector3.up) * baseRot;
        }

        internal static void Restore(StartOfRound sor)
        {
            if (!_active) return;
            _active = false;
            if (sor != null && sor.planetContainer != null)
            {
                // Writes the saved local pose back exactly, with no easing out.
                sor.planetContainer.localPosition = _baseLocalPos;
                sor.planetContainer.localRotation = _baseLocalRot;
            }
            Plugin.Debug($"[Planet] restored");
        }
    }
}
