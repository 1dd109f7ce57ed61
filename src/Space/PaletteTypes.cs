namespace SimpleOrbit.Space
{
  // Sky presets: a colour family plus overall intensities for the sky bake.
  internal sealed class SkyPalette
  {
    public string Name;
    public Rgb NebulaA, NebulaB, Core, Haze, StarTint;
    public float Stars = 1f, Nebula = 1f, Dust = 0.5f, BandChance = 0.5f;
    public float StarBright = 1f;          // how bright the bright-star tail gets
    public float BrightFrac = 1f;          // fraction of stars allowed into that tail
    /// <summary>
    /// Shallow copy: the clone shares the original's PlanetLook instance, so give a clone its own
    /// before changing Planet.
    /// </summary>
    public SkyPalette Clone() => (SkyPalette)MemberwiseClone();
    public bool IsLook;
    public float Galaxy;                   // galaxy-band visibility
    public Rgb GalaxyTint = new Rgb(1.0f, 0.95f, 0.9f);
    public float GalaxyWidth = 0.14f;      // band width
    public PlanetLook Planet;              // a planet floating out in the sky
    public float Rift = 0.6f;              // dark-rift strength
    public float Belt;                     // asteroid-belt visibility
    public Rgb BeltTint = new Rgb(0.6f, 0.55f, 0.5f);
    public float BeltLat = 16f;
    public string Blurb = "";
  }

  // A ringed planet: banded body with a tilted ring.
  internal sealed class PlanetLook
  {
    public Rgb BandA, BandB, BandC, RingA, RingB;
    public float RadiusDeg = 3.0f;        // body angular radius
    /// <summary>
    /// With RadiusDeg 3, the ring spans 3.9 to 6.9 degrees.
    /// </summary>
    public float RingInner = 1.3f, RingOuter = 2.3f; // in body radii
    public float OpenDeg = 22f;            // viewer's tilt above the ring plane
    public float TiltDeg = -18f;           // ring-plane inclination
    public float Bands = 1f;               // band contrast
  }

  internal sealed class MoonPalette
  {
    public string Source = "table";        // how the colours were chosen
    public string Kind = "rock";
    public Rgb Dark, Mid, Light;           // surface gradient colours
    public Rgb Accent;
    public Rgb WaterDeep = new Rgb(0.03f, 0.1f, 0.2f), WaterShallow = new Rgb(0.1f, 0.3f, 0.38f);    // standing water, deep -> shallow end
    public Rgb ForestDark = new Rgb(0.05f, 0.14f, 0.06f), ForestLight = new Rgb(0.2f, 0.36f, 0.14f);
    public Rgb CloudTint = new Rgb(0.92f, 0.94f, 0.96f);                  // cloud tint
    public Rgb Snow = new Rgb(0.93f, 0.96f, 1f);                       // polar cap colour
    public float Ice;
    public float Dunes;
    public float Water;
    public float Rivers;
    public float Forest;
    public float Mud;
    public float Clouds;
    public float Polar;
    public float Canyons;
    public float Latitude = 0.5f;
    public float Craters = 1f;             // crater density
    public float Ridges = 0.5f;            // mountain ridge strength
    public float Maria = 0.4f;             // dark low-lying plains
    public float AccentAmount = 0.35f;
    public int BigCraters = 0;
    public float BigCraterSize = 0.3f;
    public float Scars = 0f;
    public float Industry = 0f;
    public float Mesas = 0f;
    public float Streaks = 0f;
    public float Mottle = 0f;
    public float Detail = 1f;
    public float DuneTurn = 0f;
    public Rgb Air;
    public bool HasAir;
    /// <summary>
    /// Shallow copy via MemberwiseClone; any reference-type fields stay shared with the original.
    /// </summary>
    public MoonPalette Clone() => (MoonPalette)MemberwiseClone();
    /// <summary>
    /// Optional features print only when above zero. Numbers use the current culture's decimal
    /// separator.
    /// </summary>
    public override string ToString() =>
      $"{Kind}: dark {Dark.Hex} mid {Mid.Hex} light {Light.Hex} accent {Accent.Hex} " +
      $"ice {Ice:0.00} craters {Craters:0.00} ridges {Ridges:0.00} maria {Maria:0.00} dunes {Dunes:0.00}" +
      (Water > 0 ? $" water {Water:0.00}" : "") + (Forest > 0 ? $" forest {Forest:0.00}" : "") +
      (Rivers > 0 ? $" rivers {Rivers:0.00}" : "") + (Clouds > 0 ? $" clouds {Clouds:0.00}" : "") +
      (Polar > 0 ? $" polar {Polar:0.00}" : "") + (Canyons > 0 ? $" canyons {Canyons:0.00}" : "") +
      (BigCraters > 0 ? $" big craters {BigCraters}" : "") + (Scars > 0 ? $" scars {Scars:0.00}" : "") +
      (Industry > 0 ? $" industry {Industry:0.00}" : "") + (Mesas > 0 ? $" mesas {Mesas:0.00}" : "") +
      (Streaks > 0 ? $" streaks {Streaks:0.00}" : "") + (Mottle > 0 ? $" mottle {Mottle:0.00}" : "") +
      $" [{Source}]";
  }

  // One full look: sky and moon settings with their bake parameters.
  internal sealed class LookInfo
  {
    public string Key;                     // log-friendly description
    public string MoonName;
    public int Seed;
    public SkyPalette Sky;
    public MoonPalette Moon;
    public bool WantSky;
    public bool WantMoon;
    public int SkyRes;
    public int MoonRes;
    public float StarDensity;
    public float NebulaAmount = 1f;
    public float NebulaStrength;
    public Rgb MoonLight;
    public Rgb AirTint;
    /// <summary>
    /// PlanetZ defaults to 1 so that an unset direction is +Z rather than the zero vector.
    /// </summary>
    public float PlanetX, PlanetY, PlanetZ = 1;
    public byte[][] WaterMask;
    public int MaskRes;
    public bool HasFeature;
    public bool Compress;
    public float FeatureX, FeatureY, FeatureZ;
    /// <summary>
    /// Shallow copy: Sky, Moon and the WaterMask arrays are shared with the original, so clone them
    /// before editing a copy.
    /// </summary>
    public LookInfo Clone() => (LookInfo)MemberwiseClone();
  }
}
