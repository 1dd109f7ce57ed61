using System.IO;

namespace SimpleOrbit.Core;

// Picks the OrbitMode that is actually running and decides which visuals each part of the
// mod may show under it. The host resolves the mode and writes it into the look packet;
// clients read that resolved value back.
internal static class OrbitModeMath
{
    // The byte that opens the mode marker in the look packet.
    internal const byte ModeMarker = 0x2A;

    /// <summary>
    /// Full and PhysicsOnly pass through. Any other setting becomes PhysicsOnly when celestialTint
    /// or shipWindows is set, else Full.
    /// </summary>
    internal static OrbitMode Resolve(OrbitMode configured, bool celestialTint, bool shipWindows) =>
        configured == OrbitMode.Full ? OrbitMode.Full
            : configured == OrbitMode.PhysicsOnly ? OrbitMode.PhysicsOnly
            : celestialTint || shipWindows ? OrbitMode.PhysicsOnly
            : OrbitMode.Full;

    /// <summary>
    /// The host's mode only vetoes when it was sent; without one, the local choice decides.
    /// </summary>
    internal static bool VisualsAllowed(OrbitMode localResolved, bool hostSentMode, OrbitMode hostResolved)
    {
        if (localResolved != OrbitMode.Full) return false;
        if (hostSentMode && hostResolved == OrbitMode.PhysicsOnly) return false;
        return true;
    }

    internal static bool DoorAllowed(bool doorInOrbit) => doorInOrbit;

    internal static bool ExteriorAllowed(bool showShipExterior) => showShipExterior;

    /// <summary>
    /// Yielding only matters when one of the two is present; otherwise sky visuals follow
    /// visualsAllowed.
    /// </summary>
    internal static bool SkyVisualsAllowed(bool visualsAllowed, bool yieldToOriginals,
        bool celestialTint, bool shipWindows) =>
        visualsAllowed && (!yieldToOriginals || !(celestialTint || shipWindows));

    /// <summary>
    /// The planet only yields to celestialTint; shipWindows alone does not hide it.
    /// </summary>
    internal static bool PlanetVisualsAllowed(bool visualsAllowed, bool yieldToOriginals, bool celestialTint) =>
        visualsAllowed && !(yieldToOriginals && celestialTint);

    internal static bool FogOffAllowed(bool noFog, bool visualsAllowed, bool yieldToOriginals,
        bool celestialTint, bool shipWindows) =>
        noFog && SkyVisualsAllowed(visualsAllowed, yieldToOriginals, celestialTint, shipWindows);

    internal static bool LightsAllowed(bool visualsAllowed) => visualsAllowed;

    internal static bool BakeAllowed(bool visualsAllowed) => visualsAllowed;

    internal static bool HideVanillaPlanetAllowed(bool visualsAllowed, bool proceduralMoon) =>
        visualsAllowed && proceduralMoon;

    /// <summary>
    /// Textures travel only with Full, since PhysicsOnly clients do not apply the host look.
    /// </summary>
    internal static bool ShouldSendLookTextures(OrbitMode hostResolved) =>
        hostResolved == OrbitMode.Full;

    /// <summary>
    /// A look without a mode marker is still applied.
    /// </summary>
    internal static bool ShouldApplyHostLook(bool hostSentMode, OrbitMode hostResolved) =>
        !hostSentMode || hostResolved != OrbitMode.PhysicsOnly;

    internal static void Write(BinaryWriter w, OrbitMode resolved)
    {
        // Two bytes, marker then mode, matching the two-byte minimum TryRead checks.
        w.Write(ModeMarker);
        w.Write((byte)resolved);
    }

    // Reads the marker and the mode; on anything else the stream is left where it was.
    internal static bool TryRead(BinaryReader r, out OrbitMode mode)
    {
        // On failure the caller gets Full.
        mode = OrbitMode.Full;
        var s = r.BaseStream;
        // Length and Position need a seekable stream. With fewer than two bytes left nothing is
        // read.
        if (s.Length - s.Position < 2) return false;
        long start = s.Position;
        if (r.ReadByte() != ModeMarker)
        {
            s.Position = start;
            return false;
        }
        byte value = r.ReadByte();
        // Only bytes 0 to 2 are accepted as a mode.
        if (value > 2)
        {
            s.Position = start;
            return false;
        }
        mode = (OrbitMode)value;
        return true;
    }
}
