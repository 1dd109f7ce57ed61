/*
 * Tests the plug-in's static helpers directly, without the ship scene: orbit mode resolution and
 * its two-byte wire form, the look settings packet with its optional tails, the bake cache on
 * disk, BC1 block encoding, and the slot and placement math. Most checks pin exact outputs for
 * fixed inputs, so a changed formula or byte layout shows up as a changed expected value. The bake
 * cache test points the static BakeStore.Dir and MaxBytes at a temporary folder and a small cap,
 * then puts both back.
 */
using System.IO;
using System.Threading.Tasks;
using SimpleOrbit;
using SimpleOrbit.Core;
using SimpleOrbit.Space;
using Xunit;

public class OrbitModeTests
{
    [Fact]
    public void AutoYieldsToOtherModsAndExplicitChoicesStand()
    {
        // Auto resolves to Full when both flags are false and to PhysicsOnly when the third
        // argument is true, while an explicit Full stays Full even with both flags true.
        Assert.Equal(OrbitMode.Full, OrbitModeMath.Resolve(OrbitMode.Auto, false, false));
        Assert.Equal(OrbitMode.PhysicsOnly, OrbitModeMath.Resolve(OrbitMode.Auto, false, true));
        Assert.Equal(OrbitMode.Full, OrbitModeMath.Resolve(OrbitMode.Full, true, true));
        // With the same Full and PhysicsOnly arguments, only the middle flag changes the result:
        // true blocks visuals and false allows them.
        Assert.False(OrbitModeMath.VisualsAllowed(OrbitMode.Full, true, OrbitMode.PhysicsOnly));
        Assert.True(OrbitModeMath.VisualsAllowed(OrbitMode.Full, false, OrbitMode.PhysicsOnly));
    }

    [Fact]
    public void ModeByteRoundTripsAndForeignBytesAreLeftUnread()
    {
        var ms = new MemoryStream();
        OrbitModeMath.Write(new BinaryWriter(ms), OrbitMode.PhysicsOnly);
        Assert.Equal(new byte[] { 0x2A, 2 }, ms.ToArray());
        ms.Position = 0;
        Assert.True(OrbitModeMath.TryRead(new BinaryReader(ms), out var mode));
        Assert.Equal(OrbitMode.PhysicsOnly, mode);

        // An unknown mode byte, 7 here, must fail, rewind the reader to position 0 so nothing is
        // consumed, and leave mode at Full.
        var bad = new MemoryStream(new byte[] { 0x2A, 7 });
        Assert.False(OrbitModeMath.TryRead(new BinaryReader(bad), out mode));
        Assert.Equal(0, bad.Position);
        Assert.Equal(OrbitMode.Full, mode);
    }
}

public class LookWireTests
{
    [Fact]
    public void LookPacketRoundTripsWithRosterTailAndUnknownPaletteBecomesAuto()
    {
        var s = new LookWire.Settings { Style = SpaceStyle.Classic, Palette = SkyPaletteChoice.Violet,
            Colors = MoonColorSource.Planet, MoonSize = 20f, Variance = true, Orbit = true, OrbitSpin = 0.6f,
            Looks = true, SunCycle = 12f };
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The sections are read back in the order they were written: the base packet, the orbit
        // and sun tails, then the roster.
        LookWire.Write(w, s); LookWire.WriteOrbit(w, s); LookWire.WriteSun(w, s); LookRoster.Write(w);
        ms.Position = 0;
        var r = new BinaryReader(ms);
        var back = LookWire.Read(r);
        Assert.True(LookWire.ReadOrbit(r, ref back));
        Assert.True(LookWire.ReadSun(r, ref back));
        Assert.True(LookRoster.TryRead(r, out int id));
        Assert.Equal(s, back);
        Assert.True(LookRoster.Matches(true, id));

        // A palette number this build does not know, and a packet with no tails.
        var old = new MemoryStream();
        var ow = new BinaryWriter(old);
        LookWire.Write(ow, new LookWire.Settings { Palette = (SkyPaletteChoice)99 });
        old.Position = 0;
        var or = new BinaryReader(old);
        var legacy = LookWire.Read(or);
        Assert.Equal(SkyPaletteChoice.Auto, legacy.Palette);
        Assert.False(LookWire.ReadOrbit(or, ref legacy));
        Assert.False(LookRoster.TryRead(or, out _));
    }
}

public class BakeStoreTests
{
    static LookInfo Look(string moon, int seed) => new LookInfo
    {
        MoonName = moon, Seed = seed, SkyRes = 8, MoonRes = 8, WantSky = true, WantMoon = true,
        Sky = Palettes.Sky[0], Moon = new MoonPalette(), HasFeature = true, FeatureX = 0.5f,
    };

    static byte[][] Faces(int res, byte v)
    {
        var f = new byte[6][];
        for (int i = 0; i < 6; i++) { f[i] = new byte[res * res * 4]; f[i][0] = v; }
        return f;
    }

    [Fact]
    public void SavedBakeLoadsBackAndCapPrunesOldestAndOldVersionsGo()
    {
        string dir = Path.Combine(Path.GetTempPath(), "so-bake-" + Path.GetRandomFileName());
        // The plug-in's own cache folder is put back afterwards.
        string wasDir = BakeStore.Dir;
        long wasMax = BakeStore.MaxBytes;
        BakeStore.Dir = dir;
        try
        {
            var a = Look("41-Experimentation", 1);
            string pa = BakeStore.PathOf(a);
            Assert.StartsWith("experimentation-", Path.GetFileName(pa));
            // The third, fourth and fifth arguments come back as TryLoad's sky, bc and rgba
            // outputs: byte 0 of each sky face is 7, bc is null, and byte 0 of each rgba face is
            // 9.
            BakeStore.Save(pa, a, Faces(8, 7), null, Faces(8, 9));

            var again = Look("41-Experimentation", 1);
            Assert.True(BakeStore.TryLoad(BakeStore.PathOf(again), again, out var sky, out var bc, out var rgba, out var why));
            Assert.Equal("hit", why);
            Assert.Equal(7, sky[5][0]);
            Assert.Null(bc);
            Assert.Equal(9, rgba[0][0]);
            Assert.Equal(0.5f, again.FeatureX);
            Assert.NotEqual(pa, BakeStore.PathOf(Look("41-Experimentation", 2)));

            // A second file past the cap evicts the older one, never the one just written.
            File.SetLastWriteTimeUtc(pa, System.DateTime.UtcNow.AddMinutes(-5));
            BakeStore.MaxBytes = new FileInfo(pa).Length;
            var b = Look("Vow", 3);
            BakeStore.Save(BakeStore.PathOf(b), b, Faces(8, 1), null, null);
            Assert.False(File.Exists(pa));
            Assert.True(BakeStore.Has(b));

            File.WriteAllBytes(Path.Combine(dir, "old.sobake"), new byte[] { 1, 2, 3 });
            Assert.Equal(1, BakeStore.DropOldVersions(out long bytes));
            Assert.Equal(3, bytes);
            Assert.True(BakeStore.Has(b));

            // A truncated file is a miss and is removed.
            var pb = BakeStore.PathOf(b);
            // Keeping only the first 40 bytes truncates b, and TryLoad then fails with a reason
            // starting "unreadable" and deletes the file.
            File.WriteAllBytes(pb, File.ReadAllBytes(pb)[..40]);
            Assert.False(BakeStore.TryLoad(pb, b, out _, out _, out _, out why));
            Assert.StartsWith("unreadable", why);
            Assert.False(File.Exists(pb));
        }
        finally
        {
            BakeStore.Dir = wasDir;
            BakeStore.MaxBytes = wasMax;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}

public class Bc1Tests
{
    [Fact]
    public void SolidAndTwoToneBlocksSurviveEncoding()
    {
        var po = new ParallelOptions { MaxDegreeOfParallelism = 1 };
        // One 4x4 block where i % 4 is the column: columns 0 and 1 are opaque pure red, columns 2
        // and 3 opaque pure blue.
        var rgba = new byte[4 * 4 * 4];
        for (int i = 0; i < 16; i++)
        {
            bool left = (i % 4) < 2;
            rgba[i * 4] = (byte)(left ? 255 : 0); rgba[i * 4 + 1] = 0; rgba[i * 4 + 2] = (byte)(left ? 0 : 255); rgba[i * 4 + 3] = 255;
        }
        var bc = Bc1.Encode(rgba, 4, po);
        // BC1 stores each 4x4 block in 8 bytes: two 16-bit endpoint colours and sixteen 2-bit
        // indices.
        Assert.Equal(8, bc.Length);
        var back = Bc1.Decode(bc, 4);
        for (int i = 0; i < 16; i++)
        {
            bool left = (i % 4) < 2;
            Assert.True(left ? back[i * 4] > 200 && back[i * 4 + 2] < 60 : back[i * 4] < 60 && back[i * 4 + 2] > 200);
        }
        // An 8-pixel side gives 4 levels: 8, 4, 2 and 1.
        Assert.Equal(4, Bc1.MipCount(8));
    }
}

public class SlotAndPlacementTests
{
    [Fact]
    public void GaletrySitsAboveUnlessForcedAndKeysIgnorePrefixAndSeparators()
    {
        Assert.Equal("emergencybunker", OrbitSlotMath.Key("70-Emergency Bunker"));
        Assert.Equal(OrbitSlot.Above, OrbitSlotMath.Resolve(MoonSlotChoice.Default, "Moon", "99-Galetry"));
        Assert.Equal(OrbitSlot.Door, OrbitSlotMath.Resolve(MoonSlotChoice.Door, "Galetry"));
        Assert.Equal(OrbitSlot.Above, OrbitSlotMath.Resolve(MoonSlotChoice.Above, "Vow"));
        // Fixed results pin the formulas: with these inputs the resting top is 38 for Above and 10
        // for Door, and a view top of 25 is raised to 34.
        Assert.Equal(38f, OrbitSlotMath.RestingTop(OrbitSlot.Above, 0f, 0f, 20f));
        Assert.Equal(10f, OrbitSlotMath.RestingTop(OrbitSlot.Door, 5f, 0f, 20f));
        Assert.Equal(34f, OrbitSlotMath.ClampViewTop(OrbitSlot.Above, 25f, 20f));
    }

    [Fact]
    public void AzimuthNeverRepeatsTheLastZone()
    {
        // u takes 0, 0.25, 0.5, 0.75 and 1, and because 0.25 is exact in binary the sum lands on
        // 1, so the loop runs five times.
        for (float u = 0f; u <= 1f; u += 0.25f)
        {
            float az = PlacementMath.PickAzimuth(90f, u, 0.5f, 0, out int zone);
            Assert.NotEqual(0, zone);
            Assert.InRange(System.Math.Abs(az), 30f, 90f);
        }
        PlacementMath.CenterDir(0f, 0f, 0f, 0f, out float x, out float y, out float z);
        Assert.Equal((0f, 0f, 1f), (x, y, z));
    }
}
