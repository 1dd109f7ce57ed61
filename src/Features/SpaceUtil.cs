/*
 * Shared helpers for the space features. They choose the camera, create and tear down
 * high-priority global HDRP volumes, find the volume stack that applies to a camera, and estimate
 * how bright a white surface appears at the current exposure. MakeVolume gives each volume its own
 * profile, and DestroyVolume destroys that profile along with its components. WhiteLevel reads the
 * Exposure override from Stack. For automatic modes it relies on MeasuredEv, which needs calls on
 * the same camera over successive frames and reports through the static WhiteReady flag.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using SimpleOrbit.Core;

namespace SimpleOrbit.Features;

internal static class SpaceUtil
{
    internal const float VolumePriority = 900f;

    /// <summary>
    /// The camera that the last GPU exposure request was made for. A readback is trusted only when
    /// the same camera asks again.
    /// </summary>
    private static Camera _evCam;

    // The local gameplay camera first; activeCamera and Camera.main are
    // fallbacks.
    internal static Camera Cam(StartOfRound sor)
    {
        var local = OrbitState.Local;
        if (local != null && local.gameplayCamera != null) return local.gameplayCamera;
        if (sor != null && sor.activeCamera != null) return sor.activeCamera;
        return Camera.main;
    }

    internal static int VolumeLayer(Camera cam)
    {
        // Both 0 and -1 map to layer 0. Otherwise the lowest set bit is used, so a mask of 0b1000
        // gives layer 3.
        var mask = -1;
        if (cam != null && cam.TryGetComponent<HDAdditionalCameraData>(out var hd)) mask = hd.volumeLayerMask.value;
        if (mask == 0 || mask == -1) return 0;
        for (var i = 0; i < 32; i++)
            if ((mask & (1 << i)) != 0) return i;
        return 0;
    }

    internal static Volume MakeVolume(string name, Camera cam, out VolumeProfile profile)
    {
        var go = new GameObject(name);
        // The volume object is parented under the runner when one exists, so it shares that
        // object's lifetime.
        if (OrbitRunner.Instance != null)
            go.transform.SetParent(OrbitRunner.Instance.transform, false);
        go.layer = VolumeLayer(cam);
        var v = go.AddComponent<Volume>();
        v.isGlobal = true;
        v.priority = VolumePriority;
        v.weight = 1f;
        profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = name + "_Profile";
        v.sharedProfile = profile;
        return v;
    }

    internal static void DestroyVolume(Volume v, VolumeProfile profile)
    {
        if (v != null) Object.Destroy(v.gameObject);
        if (profile != null)
        {
            // The profile was created at runtime, so its components are destroyed here along with
            // it.
            foreach (var c in profile.components)
                if (c != null) Object.Destroy(c);
            Object.Destroy(profile);
        }
    }

    internal static VolumeStack Stack(Camera cam)
    {
        VolumeStack s = null;
        try
        {
            if (cam != null)
                s = HDCamera.GetOrCreate(cam, 0).volumeStack;
        }
        catch { }
        // If the per-camera stack cannot be obtained, any exception is swallowed and the global
        // VolumeManager stack is used.
        return s ?? VolumeManager.instance.stack;
    }

    // Brightness of a white surface at the current exposure. Automatic modes
    // read the camera's exposure from the previous frame; until that is
    // available limitMin is used and WhiteReady is false.
    internal static bool WhiteReady = true;

    internal static float WhiteLevel(Camera cam, out string how)
    {
        var ev = 0f;
        how = "no exposure override (EV 0)";
        // This is reset on each call and cleared only by the automatic branch while no measurement
        // exists yet.
        WhiteReady = true;
        try
        {
            var exposure = Stack(cam)?.GetComponent<Exposure>();
            if (exposure != null)
            {
                switch (exposure.mode.value)
                {
                    case ExposureMode.Fixed:
                        ev = exposure.fixedExposure.value;
                        how = $"fixed EV {ev:0.##}";
                        break;
                    case ExposureMode.UsePhysicalCamera:
                        if (cam != null)
                        {
                            var shutter = Mathf.Max(1e-5f, cam.shutterSpeed);
                            var iso = Mathf.Max(1f, cam.iso);
                            // Physical EV is log2(N² / t × 100 / ISO). An aperture of 16 at 1/125
                            // s and ISO 100 gives log2(32000), about 15.
                            ev = Mathf.Log(cam.aperture * cam.aperture / shutter * 100f / iso, 2f);
                        }
                        how = $"physical camera EV {ev:0.##}";
                        break;
                    default:
                        if (MeasuredEv(cam, out var measured))
                        {
                            ev = measured;
                            how = $"automatic ({exposure.mode.value}) measured from the camera";
                        }
                        else
                        {
                            ev = exposure.limitMin.value;
                            WhiteReady = false;
                            how = $"automatic ({exposure.mode.value}) using limitMin EV {ev:0.##} (measuring)";
                        }
                        break;
                }
            }
        }
        catch (System.Exception e) { how = "exposure read failed: " + e.GetType().Name; }
        // EV is clamped to -8..18 and converted to brightness as 1.2·2^EV. EV 0 gives 1.2 and EV
        // 10 gives about 1229.
        ev = Mathf.Clamp(ev, -8f, 18f);
        return 1.2f * Mathf.Pow(2f, ev);
    }

    private static bool MeasuredEv(Camera cam, out float ev)
    {
        ev = 0f;
        if (cam == null || !(RenderPipelineManager.currentPipeline is HDRenderPipeline pipeline)) return false;
        try
        {
            var hd = HDCamera.GetOrCreate(cam, 0);
            // The first call for a camera only issues a readback request and returns false. Later
            // calls read the value from the earlier request and queue another one.
            var reused = _evCam == cam;
            var ev100 = reused ? hd.GpuExposureValue() : 0f;
            var exposureTexture = pipeline.GetExposureTexture(hd);
            if (exposureTexture != null) hd.RequestGpuExposureValue(exposureTexture);
            _evCam = cam;
            // Readbacks that are non-positive, infinite or NaN are rejected.
            if (!reused || ev100 <= 1e-9f || float.IsInfinity(ev100) || float.IsNaN(ev100)) return false;
            // With WhiteLevel's 1.2·2^EV, this EV gives a white level equal to 1/ev100 before
            // clamping.
            ev = Mathf.Log(1f / (1.2f * ev100), 2f);
            return true;
        }
        catch { return false; }
    }

    internal static float Smooth01(float x)
    {
        // Smoothstep on the clamped input: for example, 0.25 maps to 0.15625, and 0.5 stays 0.5.
        x = Mathf.Clamp01(x);
        return x * x * (3f - 2f * x);
    }
}
