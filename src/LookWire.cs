/*
 * Packs a look's Settings into a binary stream and unpacks it in three parts: the fixed base
 * fields, then an orbit block, then a sun block that opens with a marker byte. Readers must call
 * Read, ReadOrbit and ReadSun in the same order the writers ran, because every field is
 * positional. The two later readers first check how many bytes are left and return false on a
 * shorter packet. A stream that ends after the base fields therefore still reads, with the later
 * fields left at their defaults.
 */
using System.IO;

namespace SimpleOrbit
{
    internal static class LookWire
    {
        internal static void Write(BinaryWriter w, Settings s)
        {
            w.Write((int)s.Style);
            w.Write((int)s.Palette);
            w.Write((int)s.Colors);
            w.Write(s.StarDensity);
            w.Write(s.Nebula);
            w.Write(s.Atmosphere);
            w.Write(s.MoonSize);
            w.Write(s.MoonTop);
            w.Write(s.MoonDrift);
            w.Write(s.SkyRot);
            w.Write(s.Variance);
            w.Write(s.AzRange);
            w.Write(s.HeightRange);
            w.Write(s.SizeRange);
            w.Write(s.DriftRange);
        }

        /// <summary>
        /// Reads the 57 bytes that Write emits (three ints, seven floats, one bool, four floats) in
        /// exactly that order. Style and Colors are cast with no range check, while Palette goes
        /// through NormalizePalette.
        /// </summary>
        internal static Settings Read(BinaryReader r) => new Settings
        {
            Style = (SpaceStyle)r.ReadInt32(),
            Palette = NormalizePalette(r.ReadInt32()),
            Colors = (MoonColorSource)r.ReadInt32(),
            StarDensity = r.ReadSingle(),
            Nebula = r.ReadSingle(),
            Atmosphere = r.ReadSingle(),
            MoonSize = r.ReadSingle(),
            MoonTop = r.ReadSingle(),
            MoonDrift = r.ReadSingle(),
            SkyRot = r.ReadSingle(),
            Variance = r.ReadBoolean(),
            AzRange = r.ReadSingle(),
            HeightRange = r.ReadSingle(),
            SizeRange = r.ReadSingle(),
            DriftRange = r.ReadSingle(),
        };

        /// <summary>
        /// An int that names no SkyPaletteChoice member becomes Auto rather than an unnamed enum
        /// value.
        /// </summary>
        internal static SkyPaletteChoice NormalizePalette(int raw) =>
            System.Enum.IsDefined(typeof(SkyPaletteChoice), raw)
                ? (SkyPaletteChoice)raw : SkyPaletteChoice.Auto;

        internal static void WriteOrbit(BinaryWriter w, Settings s)
        {
            w.Write(s.Orbit);
            w.Write(s.OrbitSpeed);
            w.Write(s.OrbitSwing);
            w.Write(s.OrbitSpin);
        }

        // false when the stream is short — a legacy packet.
        internal static bool ReadOrbit(BinaryReader r, ref Settings s)
        {
            // 13 bytes is one bool plus three 4-byte floats; with fewer left nothing is read, so s
            // and the stream position stay as they were.
            if (r.BaseStream.Length - r.BaseStream.Position < 13L)
                return false;
            s.Orbit = r.ReadBoolean();
            s.OrbitSpeed = r.ReadSingle();
            s.OrbitSwing = r.ReadSingle();
            s.OrbitSpin = r.ReadSingle();
            return true;
        }

        /// <summary>
        /// A struct, so ReadOrbit and ReadSun fill it through ref; fields whose block is absent
        /// keep false or 0.
        /// </summary>
        internal struct Settings {
            public SpaceStyle Style;
            public SkyPaletteChoice Palette;
            public MoonColorSource Colors;
            public float StarDensity, Nebula, Atmosphere;
            public float MoonSize, MoonTop, MoonDrift, SkyRot;
            public bool Variance;
            public float AzRange, HeightRange, SizeRange, DriftRange;
            // v0.2.5
            public bool Orbit;
            public float OrbitSpeed, OrbitSwing, OrbitSpin;
            // v0.2.9
            public bool Looks, Planets, Belts, PlanetInView;
            public bool Sun, Eclipse;
            public float SunCycle;
        }

        internal static void WriteSun(BinaryWriter w, Settings s)
        {
            // This marker differs from LookRoster.Marker, so the first byte of a trailing block
            // tells which block follows; ReadSun rejects any other value.
            w.Write((byte)0x26);   // &
            w.Write(s.Looks);
            w.Write(s.Planets);
            w.Write(s.Belts);
            w.Write(s.PlanetInView);
            w.Write(s.Sun);
            w.Write(s.Eclipse);
            w.Write(s.SunCycle);
        }

        // false when the stream is short or the marker is not theirs.
        internal static bool ReadSun(BinaryReader r, ref Settings s)
        {
            // 11 bytes: the marker, six one-byte bools and a 4-byte float.
            if (r.BaseStream.Length - r.BaseStream.Position < 1L + 6L + 4L)
                return false;
            if (r.ReadByte() != 0x26)
                return false;
            s.Looks = r.ReadBoolean();
            s.Planets = r.ReadBoolean();
            s.Belts = r.ReadBoolean();
            s.PlanetInView = r.ReadBoolean();
            s.Sun = r.ReadBoolean();
            s.Eclipse = r.ReadBoolean();
            s.SunCycle = r.ReadSingle();
            return true;
        }
    }
}
