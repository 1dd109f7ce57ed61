/*
 * Checks the sky bake and look choice: SkyGen.Generate turns a LookInfo into six square faces of
 * four bytes per pixel, and Palettes maps a moon name and seed to a look.
 */
using System.Linq;
using SimpleOrbit.Space;
using Xunit;

public class SkyGenTests
{
    /// <summary>
    /// A fixed test look in which only the palette name and seed vary.
    /// </summary>
    static LookInfo Look(string sky, int seed) => new LookInfo
    {
        Seed = seed, Sky = Palettes.SkyByName(sky), WantSky = true, SkyRes = 32,
        StarDensity = 1f, NebulaStrength = 1f, NebulaAmount = 0.45f, PlanetY = 0.3f,
    };

    [Fact]
    public void SameLookBakesByteEqualAndOtherLooksDiffer()
    {
        var a = SkyGen.Generate(Look("GoldenGiant", 7), 2);
        // The second argument differs from the bake above, yet every face must match byte for
        // byte.
        var again = SkyGen.Generate(Look("GoldenGiant", 7), 1);
        Assert.Equal(6, a.Length);
        Assert.All(a, f => Assert.Equal(32 * 32 * 4, f.Length));
        for (int f = 0; f < 6; f++) Assert.Equal(a[f], again[f]);
        var other = SkyGen.Generate(Look("CrimsonRift", 8), 2);
        Assert.NotEqual(a[4], other[4]);
        // Stars are lit.
        Assert.Contains(a[2].Where((b, i) => i % 4 == 0), b => b > 100);

        var none = Look("GoldenGiant", 7);
        none.WantSky = false; none.SkyRes = 16;
        var plain = SkyGen.Generate(none, 1);
        // With WantSky off, each face has the smaller size and zeros in the first three bytes of
        // every pixel.
        Assert.All(plain, f => Assert.True(f.Length == 16 * 16 * 4 && f.Where((b, i) => i % 4 != 3).All(b => b == 0)));
    }

    [Fact]
    public void AutoLookKeepsVanillaAndLegacyPicksAndExtendsWithTheNewLooks()
    {
        Assert.Equal("GoldenGiant", Palettes.AutoLook("assurance", 5, true).Name);
        // A modded moon whose seed rolls into the newer looks: only when extended.
        int seed = 11 << 20 | 7 << 8;   // (seed >> 8) % 10 == 3
        // Without extension the seed stays on Looks[3]; with it the seed reaches a newer look,
        // while 3 << 8 stays on Looks[3] either way.
        Assert.Equal(Palettes.Looks[3], Palettes.AutoLook("modded", seed, false));
        Assert.Equal("PearlCurrent", Palettes.AutoLook("modded", seed, true).Name);
        Assert.Equal(Palettes.Looks[3], Palettes.AutoLook("modded", 3 << 8, true));
        // Lookup by name ignores case.
        Assert.Equal("ScarletShoal", Palettes.SkyByName("scarletshoal").Name);
    }
}
