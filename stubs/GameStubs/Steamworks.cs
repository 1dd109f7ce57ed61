// Stand-in for Facepunch.Steamworks' client and P2P networking, written from what SimpleOrbit
// calls: the local Steam id, session requests, and packets queued per channel. Packets sent go to
// an outbox that the host carries to the other player; packets that arrive are queued by Deliver.
// Not Steam: there is no sign-in, and the client is valid only when the host says so.
using System;
using System.Collections.Generic;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId : IEquatable<SteamId>
    {
        public ulong Value;
        public static implicit operator SteamId(ulong value) => new SteamId { Value = value };
        public static implicit operator ulong(SteamId id) => id.Value;
        public bool Equals(SteamId o) => Value == o.Value;
        public override bool Equals(object o) => o is SteamId s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public enum P2PSend { Unreliable, UnreliableNoDelay, Reliable, ReliableWithBuffering }

    public static class SteamClient
    {
        public static bool IsValid { get; set; }
        public static SteamId SteamId { get; set; }
    }

    public static class SteamNetworking
    {
        public static event Action<SteamId> OnP2PSessionRequest;

        static readonly Dictionary<int, Queue<P2Packet>> Inbox = new Dictionary<int, Queue<P2Packet>>();
        static readonly HashSet<ulong> Accepted = new HashSet<ulong>();
        // Packets sent and not yet carried: (to, channel, bytes).
        public static readonly Queue<(ulong To, int Channel, byte[] Data)> Outbox = new Queue<(ulong, int, byte[])>();

        public static bool AcceptP2PSessionWithUser(SteamId user) { Accepted.Add(user.Value); return true; }
        public static bool CloseP2PSessionWithUser(SteamId user) => Accepted.Remove(user.Value);

        public static bool SendP2PPacket(SteamId steamid, byte[] data, int length = -1, int nChannel = 0, P2PSend sendType = P2PSend.Reliable)
        {
            if (!SteamClient.IsValid) return false;
            Accepted.Add(steamid.Value);   // sending to a user accepts their answers
            var copy = new byte[length < 0 ? data.Length : length];
            Array.Copy(data, copy, copy.Length);
            Outbox.Enqueue((steamid.Value, nChannel, copy));
            return true;
        }

        public static bool IsP2PPacketAvailable(int channel = 0)
        {
            lock (Inbox) return Inbox.TryGetValue(channel, out var q) && q.Count > 0;
        }

        public static P2Packet? ReadP2PPacket(int channel = 0)
        {
            lock (Inbox) return Inbox.TryGetValue(channel, out var q) && q.Count > 0 ? q.Dequeue() : (P2Packet?)null;
        }

        // A packet from another player. The first from a user not yet accepted raises the
        // session request, as Steam does; a packet whose session stays refused is dropped.
        public static void Deliver(ulong from, int channel, byte[] data)
        {
            if (!Accepted.Contains(from)) OnP2PSessionRequest?.Invoke(from);
            if (!Accepted.Contains(from)) return;
            lock (Inbox)
            {
                if (!Inbox.TryGetValue(channel, out var q)) Inbox[channel] = q = new Queue<P2Packet>();
                q.Enqueue(new P2Packet { SteamId = from, Data = data });
            }
        }
    }
}

namespace Steamworks.Data
{
    public struct P2Packet
    {
        public SteamId SteamId;
        public byte[] Data;
    }
}
