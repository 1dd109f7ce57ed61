using System.IO;

namespace SimpleOrbit
{
    // An optional tail on a look packet: a marker byte, then the look id.
    internal static class LookRoster
    {
        internal const byte Marker = 0x27;  // '
        internal const int Id = 12;

        internal static void Write(BinaryWriter w)
        {
            w.Write(Marker);
            w.Write(Id);
        }

        // false when the stream is too short or the marker is missing;
        // a missing marker leaves the stream where it was.
        internal static bool TryRead(BinaryReader r, out int id)
        {
            id = 0;
            var stream = r.BaseStream;
            // 5 = the marker byte plus the 4-byte id. A shorter remainder counts as no tail, and
            // nothing is read.
            if (stream.Length - stream.Position < 5L)
                return false;
            long start = stream.Position;
            if (r.ReadByte() != Marker)
            {
                stream.Position = start;
                return false;
            }
            id = r.ReadInt32();
            return true;
        }

        internal static bool Matches(bool tail, int id) => tail && id == Id;

        /// <summary>
        /// The extended look is used when this side is not following a host, or when the host's
        /// tail carried our id.
        /// </summary>
        internal static bool UseExtended(bool followingHost, bool hostMatched) =>
            !followingHost || hostMatched;
    }
}
