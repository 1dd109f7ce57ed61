namespace SimpleOrbit
{
    // Config choices. Their numbers travel in the look packet (OrbitMode as a byte, the rest as
    // ints), so a value keeps its number.
    internal enum OrbitMode { Auto, Full, PhysicsOnly }

    internal enum SpaceStyle { Procedural, Classic }

    // Every value after Auto is a palette of Palettes.Sky, looked up by its name.
    internal enum SkyPaletteChoice { Auto, RedPurple, TealBlue, GoldOrange, Green, Pink, DeepSparse, IcyBlue, Violet, Ember, Aurora }

    internal enum MoonColorSource { Auto, Table, Planet }

    internal enum FallMode { Rescue, Kill }

    internal enum MaskSpot { ButtonPanel, WhereYouOpened }
}

namespace SimpleOrbit.Core
{
    internal enum MoonSlotChoice { Default, Door, Above }

    internal enum OrbitSlot { Door, Above }

    internal enum VoiceRoute { Vanilla, Intercom }
}
