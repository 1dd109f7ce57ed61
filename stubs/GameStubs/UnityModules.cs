// Stand-in for Unity's physics, rendering objects, textures, camera, animator, audio, IMGUI,
// UnityEvent and Input System modules, written from what SimpleOrbit calls. Rays and overlaps
// test box colliders for real, textures keep their pixels, the camera projects for real; what
// the engine would draw or play is only stored, for the host and tests to read.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// A collider that is not a BoxCollider has zero-size bounds at its position in this stub,
        /// where Unity sizes the bounds from the collider's shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        // The world-space box around the rotated, scaled local box.
        public override Bounds bounds
        {
            // The physics queries test this axis-aligned box around the turned box, so a rotated
            // collider is hit over a larger volume than in Unity, which tests the oriented box.
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                Vector3 h = size * 0.5f;
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z)));
                return b;
            }
        }
    }

    public class CharacterController : Collider
    {
        public bool isGrounded { get; set; }
        public Vector3 velocity { get; set; }
    }

    public static class Physics
    {
        /// <summary>
        /// A CharacterController is never hit here, while Unity's queries do report it; UseGlobal
        /// counts as Collide whatever the global setting.
        /// </summary>
        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore) && !(c is CharacterController));

        // Slab test of a ray against a box; false when it misses within maxDistance.
        static bool Hit(Bounds b, Vector3 o, Vector3 d, float maxDistance, out float t)
        {
            // A ray that starts inside a box gets a hit at distance 0, where Unity does not report
            // colliders that contain the ray's origin.
            float tmin = 0f, tmax = maxDistance;
            Vector3 lo = b.min, hi = b.max;
            for (int a = 0; a < 3; a++)
            {
                float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                float la = a == 0 ? lo.x : a == 1 ? lo.y : lo.z, ha = a == 0 ? hi.x : a == 1 ? hi.y : hi.z;
                if (Math.Abs(da) < 1e-9f) { if (oa < la || oa > ha) { t = 0; return false; } continue; }
                float t1 = (la - oa) / da, t2 = (ha - oa) / da;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) { t = 0; return false; }
            }
            t = tmin;
            return true;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            float best = float.MaxValue;
            foreach (var c in Candidates(layerMask, queryTriggerInteraction))
                if (Hit(c.bounds, origin, d, maxDistance, out float t) && t < best)
                {
                    best = t;
                    // normal is left zero, unlike Unity, which gives the surface normal at the
                    // hit.
                    hitInfo = new RaycastHit { point = origin + d * t, distance = t, collider = c };
                }
            return hitInfo.collider != null;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.SqrDistance(position) <= radius * radius).ToArray();
    }

    // ---- rendering objects -------------------------------------------------------------------


    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        /// <summary>
        /// In Unity, reading material makes a per-renderer copy; here it is the shared material
        /// itself, as is mesh on MeshFilter.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Bounds LocalBounds = new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                // Only the scale is applied to LocalBounds, not the rotation, so a turned renderer
                // keeps an unturned box, where Unity encloses the rotated one.
                Vector3 s = transform.lossyScale;
                var sz = Vector3.Scale(LocalBounds.size, new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)));
                return new Bounds(transform.TransformPoint(LocalBounds.center), sz);
            }
        }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; }
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public bool allowOcclusionWhenDynamic { get; set; } = true;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class LineRenderer : Renderer { }
    public class TrailRenderer : Renderer { }
    public class LODGroup : Component { }

    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public void MarkDynamic() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class Shader : Object
    {
        public bool isSupported { get; set; } = true;
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            lock (Known)
            {
                // An unknown name makes a new shader here, where Unity returns null.
                if (!Known.TryGetValue(name, out var s)) Known[name] = s = new Shader { name = name };
                return s;
            }
        }
    }

    // Properties, keywords and tags as stored values.
    public class Material : Object
    {
        readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }

        /// <summary>
        /// True only after a Set call for that name, while Unity asks the shader's properties.
        /// </summary>
        public bool HasProperty(string n) => _props.ContainsKey(n);
        public Color GetColor(string n) => _props.TryGetValue(n, out var v) && v is Color c ? c : default;
        public void SetColor(string n, Color c) => _props[n] = c;
        public float GetFloat(string n) => _props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetFloat(string n, float f) => _props[n] = f;
        public Texture GetTexture(string n) => _props.TryGetValue(n, out var v) ? v as Texture : null;
        public Texture mainTexture => GetTexture("_MainTex");
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        /// <summary>
        /// Always an empty string, as nothing fills _tags, and searchFallbacks is ignored; Unity
        /// reads the tag from the shader.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => _tags.TryGetValue(tag, out var v) ? v : "";
    }

    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3, DXT1 = 10 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
    }

    public class Texture2D : Texture
    {
        internal Color[] Pixels;
        /// <summary>
        /// The format and mipChain are ignored, so mipmapCount stays 1.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true)
        {
            this.width = width; this.height = height;
            Pixels = new Color[width * height];
        }
        public void SetPixel(int x, int y, Color c) => Pixels[y * width + x] = c;
        /// <summary>
        /// Coordinates are always clamped, whatever wrapMode says; Unity repeats them under Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => Pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixels(Color[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        public Color32[] GetPixels32() => Pixels.Select(c => (Color32)c).ToArray();
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }

        // Copies from the active render texture, as the GPU read-back would.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var rt = RenderTexture.active;
            if (rt == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x, ty = destY + y;
                    if (tx < width && ty < height) Pixels[ty * width + tx] = rt.GetPixel((int)source.x + x, (int)source.y + y);
                }
        }
    }

    /// <summary>
    /// In Unity a RenderTexture is a Texture, not a Texture2D; here it inherits the pixel array and
    /// its calls.
    /// </summary>
    public class RenderTexture : Texture2D
    {
        public static RenderTexture active { get; set; }
        RenderTexture(int w, int h) : base(w, h) { }
        /// <summary>
        /// Depth, format and read/write are ignored and nothing is pooled; every call makes a new
        /// texture.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        // Resamples the source's pixels into the target (nearest texel).
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null target does nothing here, where Unity draws to the screen.
            if (!(source is Texture2D src) || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.SetPixel(x, y, src.GetPixel(x * src.width / dest.width, y * src.height / dest.height));
        }
    }

    // Keeps the bytes set per face and mip level.
    public class Cubemap : Texture
    {
        public GraphicsFormat graphicsFormat { get; }
        public readonly byte[][][] Data;
        // A test can make the upload fail the way an unsupported format does.
        public static Func<GraphicsFormat, bool> Fails = _ => false;
        public bool Readable { get; private set; } = true;

        public Cubemap(int width, GraphicsFormat format, TextureCreationFlags flags)
        {
            if (Fails(format)) throw new ArgumentException("format not supported: " + format);
            this.width = height = width;
            graphicsFormat = format;
            mipmapCount = (flags & TextureCreationFlags.MipChain) != 0 ? (int)Math.Log2(width) + 1 : 1;
            Data = new byte[6][][];
            for (int f = 0; f < 6; f++) Data[f] = new byte[mipmapCount][];
        }

        public void SetPixelData(byte[] data, int mipLevel, CubemapFace face)
        {
            if (!Readable) throw new InvalidOperationException("texture is not readable");
            Data[(int)face][mipLevel] = (byte[])data.Clone();
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) Readable = false; }
    }

    // ---- camera, light, animator ---------------------------------------------------------------

    public class Camera : Behaviour
    {
        /// <summary>
        /// Set by the host; Unity finds the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public int cullingMask { get; set; } = -1;
        public float shutterSpeed { get; set; } = 0.005f;
        public float iso { get; set; } = 200f;
        public float aperture { get; set; } = 16f;
        /// <summary>
        /// Always the screen ratio and read-only, whereas Unity's aspect can be set.
        /// </summary>
        public float aspect => (float)Screen.width / Screen.height;

        // x, y in 0..1 across the view, z the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = transform.InverseTransformPoint(position);
            float z = p.z;
            float th = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            float dz = Math.Abs(z) < 1e-6f ? 1e-6f : z;
            return new Vector3(0.5f + p.x / (dz * th * aspect) * 0.5f, 0.5f + p.y / (dz * th) * 0.5f, z);
        }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public int shortNameHash;
        public float normalizedTime;
    }

    // Parameters as a store; the host moves what an animation would move.
    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public AnimatorStateInfo State;
        public bool InTransition;
        public event Action<string, bool> BoolSet;

        public void SetBool(string n, bool v) { _bools[n] = v; BoolSet?.Invoke(n, v); }
        public bool GetBool(string n) => _bools.TryGetValue(n, out var v) && v;
        public void SetFloat(string n, float v) => _floats[n] = v;
        public float GetFloat(string n) => _floats.TryGetValue(n, out var v) ? v : 0f;
        public bool IsInTransition(int layer) => InTransition;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => State;
    }

    // ---- audio ----------------------------------------------------------------------------------

    public class AudioClip : Object
    {
        public float[] Samples;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples => Samples.Length / Math.Max(1, channels);
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, Samples = new float[lengthSamples * channels], channels = channels, frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, Samples, offsetSamples * channels, Math.Min(data.Length, Samples.Length - offsetSamples * channels));
            return true;
        }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Only sets the flag, so isPlaying stays true until Stop, while in Unity it turns false
        /// once a clip ends.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class AudioListener : Behaviour { }

    public class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    // ---- IMGUI: every call is recorded ---------------------------------------------------------

    public enum EventType { MouseDown, MouseUp, Repaint = 7, Layout = 8 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// normal, and with it textColor, is not copied, unlike Unity's copy constructor.
        /// </summary>
        public GUIStyle(GUIStyle other) { if (other != null) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; wordWrap = other.wordWrap; } }
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        // What was drawn since the host last cleared it: "texture" or "label:<text>", with its
        // rectangle and the rotation in force.
        public static readonly List<(string What, Rect Where, float Angle)> Drawn = new List<(string, Rect, float)>();
        internal static float Rotation;
        /// <summary>
        /// Reading gives the default matrix and setting any value only clears the rotation, while
        /// Unity keeps the assigned matrix.
        /// </summary>
        public static Matrix4x4 matrix { get => default; set => Rotation = 0f; }
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void DrawTexture(Rect position, Texture image) => Drawn.Add(("texture", position, Rotation));
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(("label:" + text, position, Rotation));
    }

    public static class GUIUtility
    {
        /// <summary>
        /// The pivot is ignored; angles add up until GUI.matrix is set.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) => GUI.Rotation += angle;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
    // The persistent-call layout that the plug-in reads by reflection.
    public class PersistentCall
    {
        internal Object m_Target;
        internal string m_MethodName;
        internal ArgumentCache m_Arguments = new ArgumentCache();
    }

    public class ArgumentCache
    {
        internal bool m_BoolArgument;
    }

    public class PersistentCallGroup
    {
        internal List<PersistentCall> m_Calls = new List<PersistentCall>();
    }

    public abstract class UnityEventBase
    {
        internal PersistentCallGroup m_PersistentCalls = new PersistentCallGroup();

        public int GetPersistentEventCount() => m_PersistentCalls.m_Calls.Count;
        public Object GetPersistentTarget(int index) => m_PersistentCalls.m_Calls[index].m_Target;
        public string GetPersistentMethodName(int index) => m_PersistentCalls.m_Calls[index].m_MethodName;

        // Set up as the scene would: a call of target.method(bool).
        public void AddPersistentCall(Object target, string method, bool argument) =>
            m_PersistentCalls.m_Calls.Add(new PersistentCall { m_Target = target, m_MethodName = method, m_Arguments = new ArgumentCache { m_BoolArgument = argument } });
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<Action<T0>> _listeners = new List<Action<T0>>();
        public void AddListener(Action<T0> a) => _listeners.Add(a);
        // Runs the persistent calls (bool argument, by name) and then the listeners.
        public void Invoke(T0 arg)
        {
            foreach (var c in m_PersistentCalls.m_Calls)
            {
                var m = c.m_Target?.GetType().GetMethod(c.m_MethodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (m == null) continue;
                var ps = m.GetParameters();
                // The event's own argument never reaches persistent calls: a one-bool method gets
                // the stored bool and other parameters get null, whereas Unity can pass the event
                // argument to dynamic calls.
                m.Invoke(c.m_Target, ps.Length == 1 && ps[0].ParameterType == typeof(bool) ? new object[] { c.m_Arguments.m_BoolArgument } : ps.Length == 0 ? null : new object[ps.Length]);
            }
            foreach (var a in _listeners) a(arg);
        }
    }
}

namespace UnityEngine.InputSystem
{
    // Key names as the Input System spells them.
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        /// <summary>
        /// Always a keyboard here, where Unity gives null when none is connected.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        public KeyControl this[Key key]
        {
            get { if (!_keys.TryGetValue(key, out var k)) _keys[key] = k = new KeyControl(); return k; }
        }

        // The host presses a key for one frame, then ends the frame.
        public void Press(Key key) => this[key].wasPressedThisFrame = true;
        public void EndFrame() { foreach (var k in _keys.Values) k.wasPressedThisFrame = false; }
    }
}
