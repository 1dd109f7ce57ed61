using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using SimpleOrbit.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SimpleOrbit.Features;

/// <summary>
/// While in orbit, keeps the star sphere visible, centred on the camera, scaled to sit behind
/// the planet and slowly turning around the vertical axis. With RotateSceneSky on, the relay
/// scene's HDRI / physically based sky volumes are turned by the same angle. On leaving orbit
/// the sphere and the sky volumes get their original state back.
/// </summary>
internal static class StarSky
{
    /// <summary>
    /// _active gates Begin/Restore so the original sphere and sky state is captured exactly once
    /// per orbit stay and only restored if it was captured.
    /// </summary>
    private static bool _active;
    private static float _angle, _since;

    private static Quaternion _sphereRot;
    private static Vector3 _sphereScale;
    private static bool _sphereWasActive;
    private static float _baseRadius;

    // Original sky rotation state of a scene volume profile, restored on exit.
    private class SkyRecord
    {
        public HDRISky Hdri;
        public float HdriRot;
        public bool HdriOverride;
        public PhysicallyBasedSky Pbs;
        public Vector3 PbsRot;
        public bool PbsOverride;
    }

    private static readonly List<SkyRecord> _skies = new();


    internal static void Tick(StartOfRound sor)
    {
        // Any failing condition ends the effect on the next frame; Restore runs only if Begin ran.
        bool want = Plugin.SkyAllowed && OrbitState.InOrbitVisual(sor) && sor.starSphereObject != null;
        if (!want)
        {
            if (_active) Restore(sor);
            return;
        }
        if (!_active) Begin(sor);

        _since += Time.deltaTime;
        float ease = Ease(_since);
        float speed = ModConfig.SkyRotationSpeed.Value * ModConfig.SkyRotationMultiplier.Value * ease;
        // Angle wraps into [0, 360) so it never grows unbounded; speed ramps from 0 to the
        // configured rate while Ease climbs to 1.
        _angle = Mathf.Repeat(_angle + speed * Time.deltaTime, 360f);

        // Re-fit the sphere as the camera/ship distance changes (it stays behind the planet).

        Camera cam = sor.activeCamera != null ? sor.activeCamera : Camera.main;
        GameObject go = sor.starSphereObject;
        if (cam != null)
        {
            // The sphere follows the camera so it always surrounds the view; scale is taken from
            // the captured original, not the current scale, so it never compounds frame to frame.
            go.transform.position = cam.transform.position;
            go.transform.localScale = _sphereScale * ScaleFactor(sor, cam);
        }
        // The turn is applied on top of the captured rotation, so Restore can return exactly to
        // _sphereRot.
        go.transform.rotation = Quaternion.AngleAxis(_angle, Vector3.up) * _sphereRot;

        // Scene sky: push the accumulated angle into any runtime HDRI / PBS volume records.
        for (int i = 0; i < _skies.Count; i++)
        {
            SkyRecord rec = _skies[i];
            if (rec.Hdri != null)
                rec.Hdri.rotation.value = Mathf.Repeat(rec.HdriRot + _angle, 360f);
            if (rec.Pbs != null)
                rec.Pbs.spaceRotation.value = rec.PbsRot + new Vector3(0f, _angle, 0f);
        }
    }

    /// <summary>0 -> 1 over EaseInSeconds with smoothstep; instant when EaseInSeconds is 0.</summary>
    internal static float Ease(float t)
    {
        float d = ModConfig.EaseInSeconds.Value;
        // A zero or negative ease time means full speed from the first frame.
        if (d <= 0f) return 1f;
        float u = Mathf.Clamp01(t / d);
        // Smoothstep: u = 0.5 gives 0.5, u = 0.25 gives 0.15625; the slope is zero at both ends.
        return u * u * (3f - 2f * u);
    }

    private static void Begin(StartOfRound sor)
    {
        _active = true;
        _since = 0f;

        GameObject go = sor.starSphereObject;
        // Captured before SetActive(true) so Restore can return the sphere to hidden if it was
        // hidden.
        _sphereWasActive = go.activeSelf;
        _sphereRot = go.transform.rotation;
        _sphereScale = go.transform.localScale;
        go.SetActive(true);

        // Compute bounding radius from all renderers so we can auto-scale to any moon's size.
        _baseRadius = 0f;
        // Includes inactive children; the largest axis extent over all renderers is taken. With no
        // renderers the radius stays 0 and ScaleFactor returns 1.
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            _baseRadius = Mathf.Max(_baseRadius, r.bounds.extents.x, r.bounds.extents.y, r.bounds.extents.z);

        // Records from a previous stay are dropped; Restore already cleared them.
        _skies.Clear();

        // Optionally turn the relay scene's own sky volumes along with the sphere.
        if (ModConfig.RotateSceneSky.Value)
        {
            foreach (Volume v in Object.FindObjectsOfType<Volume>())
            {
                if (v == null || v.sharedProfile == null) continue;
                // Only volumes in this scene name are touched.
                if (v.gameObject.scene.name != "SampleSceneRelay") continue;

                var rec = new SkyRecord();
                if (v.sharedProfile.TryGet(out HDRISky hdri))
                {
                    rec.Hdri = hdri;
                    rec.HdriRot = hdri.rotation.value;
                    rec.HdriOverride = hdri.rotation.overrideState;
                    // Override is forced on so the changed value takes effect; the prior flag is
                    // kept for Restore.
                    hdri.rotation.overrideState = true;
                }
                if (v.sharedProfile.TryGet(out PhysicallyBasedSky pbs))
                {
                    rec.Pbs = pbs;
                    rec.PbsRot = pbs.spaceRotation.value;
                    rec.PbsOverride = pbs.spaceRotation.overrideState;
                    pbs.spaceRotation.overrideState = true;
                }
                // Volumes without either sky component are not recorded.
                if (rec.Hdri != null || rec.Pbs != null)
                    _skies.Add(rec);
            }
        }

        Plugin.Debug($"[Sky] on (star sphere radius {_baseRadius:0}, {_skies.Count} scene sky volume(s))");
    }

    // Fit the sphere so its surface stays just behind the planetary bodies.

    private static float ScaleFactor(StartOfRound sor, Camera cam)
    {
        float configVal = ModConfig.StarSphereScale.Value;
        // A positive configured scale wins over the automatic fit.
        if (configVal > 0f) return configVal;

        // Guards the division below.
        if (_baseRadius <= 0f) return 1f;
        float maxDist = 0f;
        Vector3 camPos = cam.transform.position;

        if (sor.currentPlanetPrefab != null)
            foreach (Renderer r in sor.currentPlanetPrefab.GetComponentsInChildren<Renderer>(false))
                maxDist = Mathf.Max(maxDist, Vector3.Distance(camPos, r.bounds.center) + r.bounds.extents.magnitude);

        if (sor.outerSpaceSunAnimator != null)
            maxDist = Mathf.Max(maxDist,
                Vector3.Distance(camPos, sor.outerSpaceSunAnimator.transform.position) + 5f);

        // 15% beyond the farthest body, never smaller than the sphere's own size; e.g. maxDist
        // 1000 and _baseRadius 500 give 1150, a factor of 2.3.
        float desired = Mathf.Max(_baseRadius, maxDist * 1.15f);
        // Never push the sphere past the camera's far clip plane or it gets clipped away entirely.
        float farCap = cam.farClipPlane * 0.9f;
        // Far clip 2000 caps desired at 1800.
        if (desired > farCap) desired = Mathf.Max(_baseRadius, farCap);

        return desired / _baseRadius;
    }

    internal static void Restore(StartOfRound sor)
    {
        // Safe to call repeatedly; only the first call after Begin does anything.
        if (!_active) return;
        _active = false;

        // sor may be null, so every access is checked; the sky volumes below are restored even
        // then.
        if (sor != null && sor.starSphereObject != null && !OrbitState.CutsceneRunning(sor))
        {
            GameObject go = sor.starSphereObject;
            go.transform.rotation = _sphereRot;
            go.transform.localScale = _sphereScale;
            // Outside the cutscene the sphere's original visibility comes back.
            go.SetActive(_sphereWasActive);
        }
        else if (sor != null && sor.starSphereObject != null)
        {
            // During the cutscene the sphere's active state is left alone.
            sor.starSphereObject.transform.rotation = _sphereRot;
            sor.starSphereObject.transform.localScale = _sphereScale;
        }

        // Restore every registered volume profile to its original sky rotation state.
        for (int i = 0; i < _skies.Count; i++)
        {
            SkyRecord rec = _skies[i];
            if (rec.Hdri != null)
            {
                rec.Hdri.rotation.value = rec.HdriRot;
                rec.Hdri.rotation.overrideState = rec.HdriOverride;
            }
            if (rec.Pbs != null)
            {
                rec.Pbs.spaceRotation.value = rec.PbsRot;
                rec.Pbs.spaceRotation.overrideState = rec.PbsOverride;
            }
        }
        // Cleared so the next Begin records fresh original values.
        _skies.Clear();

        Plugin.Debug("[Sky] restored");
    }
}
