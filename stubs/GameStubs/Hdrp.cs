// Stand-in for Unity's render pipeline core and HDRP, written from what SimpleOrbit calls:
// volumes, profiles and the overrides the plug-in adds, lights' extra data and local fog, all as
// values that the plug-in sets and the host or tests read. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Experimental.Rendering
{
    /// <summary>
    /// Keeps render pipeline and HDRP settings as plain fields; setting them changes nothing else,
    /// because no volume blending or lighting is computed.
    /// </summary>
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, RGBA_DXT1_SRGB = 96 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
    [Flags] public enum FormatUsage { Sample = 0, Linear = 1, Render = 3 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, Transparent = 3000, Overlay = 4000 }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter() { }
        public VolumeParameter(T value, bool overrideState = false) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool v) : base(v) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v) : base(v) { } }
    public class IntParameter : VolumeParameter<int> { public IntParameter(int v) : base(v) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v) : base(v) { } }
    public class Vector3Parameter : VolumeParameter<Vector3> { public Vector3Parameter(Vector3 v) : base(v) { } }
    public class TextureParameter : VolumeParameter<Texture> { public TextureParameter(Texture v) : base(v) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides argument is ignored here, so every parameter keeps its false
        /// overrideState, unlike Unity, which sets all of the new component's overrides to that
        /// argument.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (components.Any(c => c is T)) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            c.name = typeof(T).Name;
            components.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
        /// <summary>
        /// The getter hands back sharedProfile itself, so changes reach every volume sharing it,
        /// unlike Unity, which gives the volume its own copy of the shared profile on first access.
        /// </summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }

    // The blended result for a camera: the components the host configures.
    public class VolumeStack
    {
        public readonly List<VolumeComponent> Components = new List<VolumeComponent>();
        public T GetComponent<T>() where T : VolumeComponent
        {
            var c = Components.OfType<T>().FirstOrDefault();
            if (c == null) { c = ScriptableObject.CreateInstance<T>(); Components.Add(c); }
            return c;
        }
    }

    public class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public VolumeStack stack { get; set; } = new VolumeStack();
    }

    public class RenderPipeline { }

    public static class RenderPipelineManager
    {
        public static RenderPipeline currentPipeline { get; set; }
    }

    public class RTHandle { }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(true);
        public BoolParameter enableVolumetricFog = new BoolParameter(false);
        public FloatParameter meanFreePath = new FloatParameter(400f);
    }

    public class LocalVolumetricFog : MonoBehaviour { }

    public enum ExposureMode { Fixed, Automatic, AutomaticHistogram, CurveMapping, UsePhysicalCamera }

    public class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new VolumeParameter<ExposureMode>(ExposureMode.Fixed);
        public FloatParameter fixedExposure = new FloatParameter(0f);
        public FloatParameter limitMin = new FloatParameter(-1f);
    }

    public enum SkyType { HDRI = 1, Procedural = 2, Gradient = 3, PhysicallyBased = 4 }
    public enum SkyAmbientMode { Static, Dynamic }

    public class VisualEnvironment : VolumeComponent
    {
        public IntParameter skyType = new IntParameter(0);
        public IntParameter cloudType = new IntParameter(0);
        public VolumeParameter<SkyAmbientMode> skyAmbientMode = new VolumeParameter<SkyAmbientMode>(SkyAmbientMode.Dynamic);
    }

    public enum PhysicallyBasedSkyModel { EarthSimple, EarthAdvanced, Custom }
    public enum SkyIntensityMode { Exposure, Multiplier, Lux }
    public enum EnvironmentUpdateMode { OnChanged, OnDemand, Realtime }

    public abstract class SkySettings : VolumeComponent
    {
        public FloatParameter rotation = new FloatParameter(0f);
        public VolumeParameter<SkyIntensityMode> skyIntensityMode = new VolumeParameter<SkyIntensityMode>(SkyIntensityMode.Exposure);
        public FloatParameter exposure = new FloatParameter(0f);
        public FloatParameter multiplier = new FloatParameter(1f);
        public VolumeParameter<EnvironmentUpdateMode> updateMode = new VolumeParameter<EnvironmentUpdateMode>(EnvironmentUpdateMode.OnChanged);
        public FloatParameter updatePeriod = new FloatParameter(0f);
    }

    public class HDRISky : SkySettings { }

    public class PhysicallyBasedSky : SkySettings
    {
        public VolumeParameter<PhysicallyBasedSkyModel> type = new VolumeParameter<PhysicallyBasedSkyModel>(PhysicallyBasedSkyModel.EarthAdvanced);
        public BoolParameter sphericalMode = new BoolParameter(true);
        public FloatParameter planetaryRadius = new FloatParameter(6378100f);
        public Vector3Parameter planetCenterPosition = new Vector3Parameter(new Vector3(0, -6378100f, 0));
        public Vector3Parameter planetRotation = new Vector3Parameter(Vector3.zero);
        public Vector3Parameter spaceRotation = new Vector3Parameter(Vector3.zero);
        public ColorParameter groundTint = new ColorParameter(new Color(0.4f, 0.25f, 0.15f));
        public TextureParameter groundColorTexture = new TextureParameter(null);
        public TextureParameter groundEmissionTexture = new TextureParameter(null);
        public FloatParameter groundEmissionMultiplier = new FloatParameter(1f);
        public TextureParameter spaceEmissionTexture = new TextureParameter(null);
        public FloatParameter spaceEmissionMultiplier = new FloatParameter(1f);
        public FloatParameter aerosolDensity = new FloatParameter(0.01f);
        public FloatParameter airDensityR = new FloatParameter(0.04534f);
        public FloatParameter airDensityG = new FloatParameter(0.1023f);
        public FloatParameter airDensityB = new FloatParameter(0.2326f);
        public ColorParameter airTint = new ColorParameter(Color.white);
        public FloatParameter airMaximumAltitude = new FloatParameter(55261f);
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public LayerMask volumeLayerMask = -1;
    }

    public class HDCamera
    {
        static readonly Dictionary<Camera, HDCamera> ByCamera = new Dictionary<Camera, HDCamera>();
        public VolumeStack volumeStack { get; set; } = new VolumeStack();
        public static HDCamera GetOrCreate(Camera camera, int xrMultipassId = 0)
        {
            if (!ByCamera.TryGetValue(camera, out var hd)) ByCamera[camera] = hd = new HDCamera();
            return hd;
        }
        /// <summary>
        /// Always 0 here, whatever exposure the volumes set, while HDRP reads back the exposure
        /// computed on the GPU.
        /// </summary>
        public float GpuExposureValue() => 0f;
        public void RequestGpuExposureValue(RTHandle exposureTexture) { }
    }

    public class HDRenderPipeline : RenderPipeline
    {
        /// <summary>
        /// Gives null in this stub; HDRP returns the camera's exposure texture.
        /// </summary>
        public RTHandle GetExposureTexture(HDCamera hdCamera) => null;
    }

    public enum HDLightTypeAndShape { Point, BoxSpot, PyramidSpot, ConeSpot, Directional, RectangleArea, TubeArea, DiscArea, DirectionalLight = Directional }

    [RequireComponent(typeof(Light))]
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; set; } = 1f;
        public Color LightColor = Color.white;
        public bool ShadowsOn;
        public bool interactsWithSky { get; set; } = true;
        public bool affectsVolumetric { get; set; } = true;
        public float lightDimmer { get; set; } = 1f;
        public bool affectSpecular { get; set; } = true;
        public float volumetricDimmer { get; set; } = 1f;
        public float distance { get; set; } = 1.5e11f;
        public float angularDiameter { get; set; } = 0.5f;
        public Color surfaceTint { get; set; } = Color.white;
        public float flareSize { get; set; } = 2f;
        public float flareFalloff { get; set; } = 4f;
        public Color flareTint { get; set; } = Color.white;
        public void SetColor(Color c) => LightColor = c;
        public void EnableShadows(bool on) => ShadowsOn = on;
    }

    public static class GameObjectExtension
    {
        public static HDAdditionalLightData AddHDLight(this GameObject go, HDLightTypeAndShape type)
        {
            var hd = go.AddComponent<HDAdditionalLightData>();
            var l = go.GetComponent<Light>();
            // Only the directional shape changes the Light's type here; HDRP sets the light's type
            // and shape for every value.
            if (l != null && type == HDLightTypeAndShape.Directional) l.type = LightType.Directional;
            return hd;
        }
    }

    public static class HDMaterial
    {
        /// <summary>
        /// Empty here; HDRP sets up the material's keywords and passes from its properties.
        /// </summary>
        public static void ValidateMaterial(Material material) { }
    }

    public class DecalProjector : MonoBehaviour { }
    public class HDAdditionalReflectionData : MonoBehaviour { }
}
