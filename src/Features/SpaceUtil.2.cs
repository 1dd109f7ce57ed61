using System;
using SimpleOrbit.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace SimpleOrbit.Features
{
    internal static class SpaceUtil
    {
        /// <summary>
        /// High enough that these volumes override most scene volumes of the same layer.
        /// </summary>
        internal const float VolumePriority = 900f;

        static Camera _evCam;

        // The camera gameplay effects should target: the local player's camera,
        // falling back to the ship camera, then the main camera.
        internal static Camera Cam(StartOfRound sor)
        {
            var me = OrbitState.Local;
            if (me && me.gameplayCamera) return me.gameplayCamera;
            if (sor && sor.activeCamera) return sor.activeCamera;
            return Camera.main;
        }

        // Lowest layer in the camera's HDRP volume layer mask; layer 0 when the
        // camera has no HDAdditionalCameraData or the mask is empty or everything.
        internal static int VolumeLayer(Camera cam)
        {
            int mask = -1;
            if (cam && cam.TryGetComponent(out HDAdditionalCameraData hd))
                mask = hd.volumeLayerMask.value;
            // An empty or all-bits mask gives no single layer to prefer, so layer 0 is used.
            if (mask == 0 || mask == -1) return 0;
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0) return i;
            return 0;
        }

        // A layer-assigned, parented global volume with a fresh profile.
        // The caller must DestroyVolume() it.
        internal static Volume MakeVolume(string name, Camera cam, out VolumeProfile profile)
        {
            var go = new GameObject(name);
            // Without a runner instance the volume stays unparented at scene root.
            if (OrbitRunner.Instance)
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
            if (v) UnityEngine.Object.Destroy(v.gameObject);
            if (profile)
            {
                // Profile components are separate ScriptableObjects and are destroyed with the
                // profile.
                foreach (var c in profile.components)
                    if (c) UnityEngine.Object.Destroy(c);
                UnityEngine.Object.Destroy(profile);
            }
        }

        // The camera's HDRP volume stack, falling back to the global stack.
        internal static VolumeStack Stack(Camera cam)
        {
            VolumeStack s = null;
            // Failures creating the HDRP camera are swallowed so callers still get the global
            // stack.
            try { if (cam) s = HDCamera.GetOrCreate(cam, 0).volumeStack; } catch { }
            return s ?? VolumeManager.instance.stack;
        }

        // "White level" derived from the camera's current EV100 (clamped to
        // -8..18). "how" describes where the exposure value came from.
        internal static float WhiteLevel(Camera cam, out string how)
        {
            float ev100 = 0f;
            how = "no exposure override (EV 0)";
            try
            {
                var exposure = Stack(cam)?.GetComponent<Exposure>();
                if (exposure)
                {
                    switch (exposure.mode.value)
                    {
                        case ExposureMode.Fixed:
                            ev100 = exposure.fixedExposure.value;
                            how = $"fixed EV {ev100:0.##}";
                            break;
                        case ExposureMode.UsePhysicalCamera:
                            if (cam)
                            {
                                float ss = Mathf.Max(1e-5f, cam.shutterSpeed);
                                float iso = Mathf.Max(1f, cam.iso);
                                // EV100 = log2(N^2 / t * 100 / ISO); f/2, 1/100 s and ISO 100 give
                                // log2(400) ≈ 8.64. The floors keep a zero shutter speed or ISO
                                // from dividing by zero.
                                ev100 = Mathf.Log((cam.aperture * cam.aperture) / ss * 100f / iso, 2f);
                            }
                            how = $"physical camera EV {ev100:0.##}";
                            break;
                        default: // Automatic / CurveMapping: exposure adapts
                            if (MeasuredEv(cam, out float measured))
                            {
                                ev100 = measured;
                                how = $"automatic ({exposure.mode.value}) measured from the camera";
                            }
                            else
                            {
                                // Until a measured value is available, the lower adaptation limit
                                // stands in for the exposure.
                                ev100 = exposure.limitMin.value;
                                how = $"automatic ({exposure.mode.value}) using limitMin EV {ev100:0.##} (measuring)";
                            }
                            break;
                    }
                }
            }
            catch (Exception e) { how = "exposure read failed: " + e.GetType().Name; }
            ev100 = Mathf.Clamp(ev100, -8f, 18f);
            // EV 0 gives 1.2, EV 2 gives 4.8; after the clamp the result stays between about
            // 0.0047 and 314573.
            return 1.2f * Mathf.Pow(2f, ev100);
        }

        // Reads the GPU exposure value back and converts it to EV100 as
        // log2(1 / (1.2 * value)). The readback is requested every call; a value
        // is only used once the same camera was requested on a previous call.
        static bool MeasuredEv(Camera cam, out float ev)
        {
            ev = 0f;
            if (!cam || !(RenderPipelineManager.currentPipeline is HDRenderPipeline pipeline)) return false;
            try
            {
                var hd = HDCamera.GetOrCreate(cam, 0);
                bool warm = _evCam == cam;
                float ee = warm ? hd.GpuExposureValue() : 0f;
                var tex = pipeline.GetExposureTexture(hd);
                // The request runs even on a cold call so the next call for this camera has a
                // value to read back.
                if (tex != null) hd.RequestGpuExposureValue(tex);
                _evCam = cam;
                // GPU readback arrives on a later frame, so a value is trusted only when the
                // previous call asked for the same camera; switching cameras yields false once
                // before a new value is ready.
                if (!warm || !(ee > 1e-9f) || float.IsInfinity(ee) || float.IsNaN(ee))
                    return false;
                // Inverse of the white-level formula: a GPU value of 1/1.2 gives EV 0, and
                // 1/(1.2*4) gives EV 2.
                ev = Mathf.Log(1f / (1.2f * ee), 2f);
                return true;
            }
            catch { return false; }
        }

        internal static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: 0.5 maps to 0.5, 0.25 to 0.15625.
            return x * x * (3f - 2f * x);
        }
    }
}
