namespace SimpleOrbit.Space
{
  // A linear colour of three floats. BakeStore hashes these fields into the disk-cache key.
  internal struct Rgb
  {
    public float R, G, B;

    public Rgb(float r, float g, float b) { R = r; G = g; B = b; }

    public float Luma => 0.2126f * R + 0.7152f * G + 0.0722f * B;

    public string Hex => $"#{Byte(R):X2}{Byte(G):X2}{Byte(B):X2}";

    static int Byte(float v) => (int)System.Math.Round(System.Math.Clamp(v, 0f, 1f) * 255f);

    // t is clamped to 0..1, as with Unity's Color.Lerp.
    public static Rgb Lerp(Rgb a, Rgb b, float t)
    {
      t = System.Math.Clamp(t, 0f, 1f);
      return
      new Rgb(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    }

    public static Rgb operator *(Rgb c, float k) => new Rgb(c.R * k, c.G * k, c.B * k);

    public static Rgb operator +(Rgb a, Rgb b) => new Rgb(a.R + b.R, a.G + b.G, a.B + b.B);
  }
}
