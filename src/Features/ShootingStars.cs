/*
 * Shows an occasional faint shooting-star streak in the procedural sky, for the local player only.
 * Tick advances the ShootingStarMath state machine each call. When a shot is live, Draw rewrites a
 * small world-space strip mesh, which EnsureObjects creates on first use with an HDRP unlit
 * transparent material. While the backdrop is up but no shot is active, the renderer is only
 * disabled. ReleaseObjects destroys everything once the backdrop goes away. Drop also resets the
 * priming state and releases the objects.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Unity.Netcode;
using Steamworks;
using SimpleOrbit.Core;

namespace SimpleOrbit.Features;

internal static class ShootingStars
{
    private const int Segments = 8;

    /// <summary>
    /// Timing, RNG and current-shot parameters live in this struct and are passed by ref to
    /// ShootingStarMath.
    /// </summary>
    private static ShootingStarMath.State _state;
    private static int _seed;
    /// <summary>
    /// Holds the shot counter already logged, so each new streak is logged once.
    /// </summary>
    private static int _loggedShown;
    private static bool _shaderMissLogged;

    // The streak is an HDRP unlit mesh in world space, two verts per step
    // along the arc.
    private static GameObject _go;
    private static Mesh _mesh;
    private static MeshRenderer _renderer;
    private static Material _mat;
    private static Vector3[] _verts;
    private static Color32[] _cols;
    private static int[] _tris;

    internal static void Tick(StartOfRound sor)
    {
        var showing = Plugin.ProceduralSky && SpaceView.BackdropUp;
        var cfg = new ShootingStarMath.Config
        {
            Enabled = ModConfig.ShootingStars.Value,
            GapMinutes = ModConfig.ShootingStarGapMinutes.Value,
        };
        // A zero seed marks the RNG as not yet seeded, so the tick-count-derived seed is picked on
        // the first tick.
        if (_seed == 0) _seed = Environment.TickCount ^ 0x5A17C3;
        ShootingStarMath.EnsureRng(ref _state, _seed);
        ShootingStarMath.Step(ref _state, Time.timeAsDouble, showing, cfg);
        // If the backdrop is up but no shot is running, the mesh objects are kept and merely
        // hidden. They are destroyed only when the backdrop itself is down.
        if (!_state.Showing || !showing)
        {
            if (_renderer != null) _renderer.enabled = false;
            if (!showing) ReleaseObjects();
            return;
        }
        if (_loggedShown != _state.Shown)
        {
            _loggedShown = _state.Shown;
            Plugin.Debug($"[Stars] streak {_state.Shown} for {_state.Shot.Duration:0.00}s (local only)");
        }
        Draw(sor);
    }

    internal static void Drop(string why)
    {
        var had = _go != null || _state.Showing;
        _state.Showing = false;
        _state.Primed = false;
        ReleaseObjects();
        if (had) Plugin.Debug("[Stars] cleared (" + why + ")");
    }

    private static void Draw(StartOfRound sor)
    {
        var cam = SpaceUtil.Cam(sor);
        // The streak is placed on a shell whose radius TryShellRadius derives from the far clip
        // plane. Without a usable radius the streak is hidden for this frame.
        if (cam == null || !ShootingStarMath.TryShellRadius(cam.farClipPlane, out var radius))
        {
            if (_renderer != null) _renderer.enabled = false;
            return;
        }
        if (!EnsureObjects(cam)) return;

        var shot = _state.Shot;
        var elapsed = (float)(Time.timeAsDouble - shot.StartTime);
        var fade = ShootingStarMath.Alpha(elapsed, shot.Duration);
        // A zero duration gives progress 0 and avoids dividing by zero.
        var progress = shot.Duration > 0f ? Mathf.Clamp01(elapsed / shot.Duration) : 0f;

        // Unit direction for (az,el), swept about world up as the shot
        // progresses, centred on the camera.
        var el = shot.ElDeg * Mathf.Deg2Rad;
        // The conversion measures azimuth from +z toward +x and elevation up from the horizon. For
        // example, az=90 and el=0 give (1,0,0).
        var az = shot.AzDeg * Mathf.Deg2Rad;
        var d0 = new Vector3(Mathf.Cos(el) * Mathf.Sin(az), Mathf.Sin(el), Mathf.Cos(el) * Mathf.Cos(az));
        var dir = Quaternion.AngleAxis(shot.TravelDeg * progress, Vector3.up) * d0;

        // Converts the angular width to a linear half-width on the shell. A width of 0.2 degrees
        // at radius 1000 gives about 1.75 units.
        var halfWidth = radius * (shot.WidthDeg * 0.5f * Mathf.Deg2Rad);
        var origin = cam.transform.position;
        var peak = (byte)Mathf.Clamp(Mathf.RoundToInt(170f * fade), 0, 170); // faint, unobtrusive by design
        // The strip has 9 columns of two vertices each, running from t=0 at the tail to t=1 at the
        // head.
        for (var i = 0; i <= Segments; i++)
        {
            var t = (float)i / Segments;
            var back = shot.TailDeg * (1f - t);   // 0 = head, tailDeg = tail
            var p = Quaternion.AngleAxis(-back, Vector3.up) * dir;
            var across = Vector3.Cross(p, Vector3.up);
            // At an elevation near ±90 degrees the cross product with up degenerates, so a fixed
            // right vector is used instead.
            across = across.sqrMagnitude > 1e-6f ? across.normalized * halfWidth : Vector3.right * halfWidth;
            var center = origin + p * radius;
            var v = i * 2;
            _verts[v] = center + across;
            _verts[v + 1] = center - across;
            // Alpha rises with t squared, so the tail is transparent and the head is brightest; at
            // the midpoint it is a quarter of peak. The colour warms from grey toward bluish white
            // along the streak.
            var brightness = (byte)(peak * t * t);
            var heat = (byte)(40 + 160 * t);
            var color = new Color32(heat, (byte)(heat + 8), (byte)Mathf.Min(255, heat + 24), brightness);
            _cols[v] = color;
            _cols[v + 1] = color;
        }
        _mesh.vertices = _verts;
        _mesh.colors32 = _cols;
        _mesh.RecalculateBounds();
        // The renderer stays off while the fade is at zero, so a finished or unstarted shot draws
        // nothing.
        _renderer.enabled = peak > 0;
    }

    private static bool EnsureObjects(Camera cam)
    {
        // Once the objects exist, success depends only on the material having been made.
        if (_go != null) return _mat != null;
        var shader = Shader.Find("HDRP/Unlit");
        // A missing shader is warned about once. Each later call retries the lookup and returns
        // false.
        if (shader == null)
        {
            if (!_shaderMissLogged)
            {
                _shaderMissLogged = true;
                Plugin.Logger.LogWarning("[Stars] HDRP/Unlit is not loaded; shooting stars stay hidden.");
            }
            return false;
        }

        _go = new GameObject("SimpleOrbit_ShootingStar") { hideFlags = HideFlags.HideAndDontSave };
        var layer = 0;
        // The object goes on the first layer in the camera's culling mask, so that camera renders
        // it. If the mask is empty, layer 0 is used.
        for (var i = 0; i < 32; i++)
            if ((cam.cullingMask & (1 << i)) != 0) { layer = i; break; }
        _go.layer = layer;

        _mesh = new Mesh { name = "SimpleOrbit_ShootingStar" };
        _mesh.MarkDynamic();
        _verts = new Vector3[(Segments + 1) * 2];
        _cols = new Color32[_verts.Length];
        _tris = new int[Segments * 6];
        // Each segment joins columns i and i+1 with the triangles (v, v+1, v+2) and (v+2, v+1,
        // v+3), giving 48 indices for 8 segments. Culling is off, so the winding order does not
        // matter.
        for (var i = 0; i < Segments; i++)
        {
            var v = i * 2;
            var t = i * 6;
            _tris[t] = v; _tris[t + 1] = v + 1; _tris[t + 2] = v + 2;
            _tris[t + 3] = v + 2; _tris[t + 4] = v + 1; _tris[t + 5] = v + 3;
        }
        _mesh.vertices = _verts;
        _mesh.colors32 = _cols;
        _mesh.triangles = _tris;

        var mf = _go.AddComponent<MeshFilter>();
        mf.sharedMesh = _mesh;
        _renderer = _go.AddComponent<MeshRenderer>();
        _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
        _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
        _renderer.allowOcclusionWhenDynamic = false;

        _mat = new Material(shader) { name = "SimpleOrbit_ShootingStar" };
        // Each property is set only if the shader has it. Together they make the material
        // transparent, double-sided, without depth write or fog, and tinted by vertex colours.
        if (_mat.HasProperty("_UnlitColor")) _mat.SetColor("_UnlitColor", new Color(0.45f, 0.5f, 0.62f, 1f));
        if (_mat.HasProperty("_EmissiveExposureWeight")) _mat.SetFloat("_EmissiveExposureWeight", 0f);
        if (_mat.HasProperty("_SurfaceType")) _mat.SetFloat("_SurfaceType", 1f);
        if (_mat.HasProperty("_BlendMode")) _mat.SetFloat("_BlendMode", 0f);
        if (_mat.HasProperty("_ZWrite")) _mat.SetFloat("_ZWrite", 0f);
        if (_mat.HasProperty("_ZTest")) _mat.SetFloat("_ZTest", (float)UnityEngine.Rendering.CompareFunction.LessEqual);
        if (_mat.HasProperty("_CullMode")) _mat.SetFloat("_CullMode", (float)UnityEngine.Rendering.CullMode.Off);
        if (_mat.HasProperty("_DoubleSidedEnable")) _mat.SetFloat("_DoubleSidedEnable", 1f);
        if (_mat.HasProperty("_EnableFogOnTransparent")) _mat.SetFloat("_EnableFogOnTransparent", 0f);
        if (_mat.HasProperty("_EnableVertexColor")) _mat.SetFloat("_EnableVertexColor", 1f);
        _mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        _mat.DisableKeyword("_ENABLE_FOG_ON_TRANSPARENT");
        _mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        // ValidateMaterial derives HDRP keywords and passes from the properties above. If it
        // fails, the error is only logged and the material is still used.
        try { HDMaterial.ValidateMaterial(_mat); }
        catch (Exception e) { Plugin.Debug("[Stars] material validate: " + e.Message); }
        _renderer.sharedMaterial = _mat;
        // The renderer stays hidden until Draw has filled real vertices.
        _renderer.enabled = false;
        return true;
    }

    private static void ReleaseObjects()
    {
        // The buffers are nulled with the objects, so the next EnsureObjects rebuilds everything
        // from scratch.
        if (_go == null && _mesh == null && _mat == null) return;
        if (_renderer != null) _renderer.enabled = false;
        if (_go != null) UnityEngine.Object.Destroy(_go);
        if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
        if (_mat != null) UnityEngine.Object.Destroy(_mat);
        _go = null;
        _mesh = null;
        _mat = null;
        _renderer = null;
        _verts = null;
        _cols = null;
        _tris = null;
    }
}
