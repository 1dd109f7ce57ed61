using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using SimpleOrbit.Features;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

namespace SimpleOrbit.Core
{
    /// <summary>
    /// Direct peer link used when the host has no SimpleOrbit: the open door, positions and
    /// masks travel between the SimpleOrbit players themselves over Steam networking. Peers
    /// discover each other by a hello sent to anyone who is still unknown.
    ///
    /// A Door/Mask/Feed message is accepted only from the Steam account that plays the
    /// sender's slot, and only when its payload names that same player.
    /// </summary>
    internal static class PeerP2P
    {
        /// <summary>A Steam channel of our own.</summary>
        private const int Channel = 21327;

        /// <summary>A stray packet that does not begin with these bytes is never parsed.</summary>
        private const uint Magic = 1332888147u;

        /// <summary>
        /// Message kinds. Kind 0 means "not a peer message" in SendAll.
        /// </summary>
        private const byte KHello = 1;
        private const byte KAck = 2;
        private const byte KDoor = 3;
        private const byte KMask = 4;
        private const byte KFeed = 5;
        private const byte KBye = 6;

        /// <summary>
        /// Seconds between hello rounds.
        /// </summary>
        private const float HelloEvery = 3f;

        /// <summary>How long discovery waits for a first peer before giving up.</summary>
        internal const float DiscoveryWindow = 15f;

        /// <summary>Largest packet accepted, frame included.</summary>
        private const int MaxPacket = 4200;

        private static bool _running;

        /// <summary>The Steam API refused us - stop asking for the rest of the session.</summary>
        private static bool _unavailable;

        private static bool _hooked;
        private static float _startedAt;
        private static float _nextHello;

        private const int MaxHellos = 5;

        /// <summary>"nobody here" logs at most once per session.</summary>
        private static bool _loggedWindow;
        /// <summary>
        /// Confirmed peers: Steam id mapped to the player slot it played when it answered.
        /// </summary>
        private static readonly Dictionary<ulong, int> _peers = new Dictionary<ulong, int>();
        /// <summary>
        /// Hellos sent per Steam id, capped at MaxHellos per session.
        /// </summary>
        private static readonly Dictionary<ulong, int> _asked = new Dictionary<ulong, int>();

        internal static bool Running { get { return _running; } }
        internal static int PeerCount { get { return _running ? _peers.Count : 0; } }

        /// <summary>
        /// Example: started at 100 s with no peer, this turns true at 115 s. A peer answering later
        /// makes it false again unless Steam is unavailable.
        /// </summary>
        internal static bool GaveUp
        {
            get
            {
                return _unavailable
                    || (_running && _peers.Count == 0 && Time.realtimeSinceStartup - _startedAt >= DiscoveryWindow);
            }
        }

        /// <summary>True only for a client id currently answering as a direct peer.</summary>
        internal static bool IsPeerClient(ulong clientId)
        {
            if (!_running || _peers.Count == 0)
            {
                return false;
            }

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null)
            {
                return false;
            }

            foreach (int idx in _peers.Values)
            {
                // The stored slot is bounds-checked because the player array is read live.
                if (idx >= 0 && idx < sor.allPlayerScripts.Length
                    && sor.allPlayerScripts[idx] != null
                    && sor.allPlayerScripts[idx].actualClientId == clientId)
                {
                    return true;
                }
            }

            return false;
        }

        internal static void Start()
        {
            if (_running || _unavailable)
            {
                return;
            }

            try
            {
                StartSteam();
            }
            catch (Exception e)
            {
                // Without the Steam API the link stays off for this session.
                _unavailable = true;
                Plugin.Logger.LogInfo("[Sync] direct link to other SimpleOrbit players is not available ("
                    + e.GetType().Name + "); you stay hidden from everyone as before");
            }
        }

        /// <summary>
        /// Steamworks types stay out of Start, so a missing or failing Steam API raises inside
        /// Start's try rather than when Start is first compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartSteam()
        {
            if (!SteamClient.IsValid)
            {
                throw new InvalidOperationException("Steam not running");
            }

            if (!_hooked)
            {
                // _hooked survives Stop failures and restarts, so the handler is never added
                // twice.
                SteamNetworking.OnP2PSessionRequest += OnSessionRequest;
                _hooked = true;
            }

            _peers.Clear();
            _asked.Clear();
            _loggedWindow = false;
            _startedAt = Time.realtimeSinceStartup;
            _nextHello = 0f;
            _running = true;
            Plugin.Logger.LogInfo("[Sync] the host does not have SimpleOrbit - looking for other SimpleOrbit players directly");
        }

        /// <summary>Leaves the session. Tears the Steam session down when it was up and
        /// resets the state regardless, so the next game session starts fresh.</summary>
        internal static void Stop(string why)
        {
            bool wasRunning = _running;
            // Cleared first, so Tick and SendAll stop at once even if the teardown throws.
            _running = false;

            try
            {
                if (wasRunning)
                {
                    StopSteam();
                }
            }
            catch
            {
                // Nothing useful to do at shutdown.
            }

            _peers.Clear();
            _asked.Clear();
            // Reset so the next session tries Steam again. TickSteam sets it back to true after
            // its own Stop, which keeps a lost Steam client off.
            _unavailable = false;
            if (wasRunning)
            {
                Plugin.Debug("[Sync] direct link stopped (" + why + ")");
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StopSteam()
        {
            // The goodbye goes before the close so the peer drops this player at once instead of
            // waiting for its slot check.
            foreach (ulong steam in _peers.Keys)
            {
                SendTo(steam, KBye, null);
                SteamNetworking.CloseP2PSessionWithUser(steam);
            }

            if (_hooked)
            {
                SteamNetworking.OnP2PSessionRequest -= OnSessionRequest;
                _hooked = false;
            }

            // Unread packets would otherwise linger into the next session's first reads.
            while (SteamNetworking.IsP2PPacketAvailable(Channel))
            {
                SteamNetworking.ReadP2PPacket(Channel);
            }
        }

        /// <summary>Accepts a session request only from an account playing in this game.</summary>
        private static void OnSessionRequest(SteamId who)
        {
            try
            {
                if (_running && IndexOfSteam(who.Value) >= 0)
                {
                    SteamNetworking.AcceptP2PSessionWithUser(who);
                }
            }
            catch
            {
                // Ignored: the request simply goes unanswered.
            }
        }

        /// <summary>The slot a Steam account is playing, never the local player's. -1 when none.</summary>
        private static int IndexOfSteam(ulong steam)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (steam == 0 || sor == null || sor.allPlayerScripts == null)
            {
                return -1;
            }

            PlayerControllerB local = OrbitState.Local;
            for (int i = 0; i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                // Skips empty slots and slots nobody controls. A dead player still counts, because
                // they stay in the game.
                if (p == null || p == local || (!p.isPlayerControlled && !p.isPlayerDead))
                {
                    continue;
                }
                if (p.playerSteamId == steam)
                {
                    return i;
                }
            }
            return -1;
        }

        internal static void Tick()
        {
            if (!_running)
            {
                return;
            }

            try
            {
                TickSteam();
            }
            catch (Exception e)
            {
                // A failure here must never reach the caller's update loop.
                Plugin.Debug("[Sync] direct link: " + e.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TickSteam()
        {
            if (!SteamClient.IsValid)
            {
                Stop("Steam stopped");
                _unavailable = true;
                return;
            }

            float now = Time.realtimeSinceStartup;

            // A slot that no longer belongs to the account drops the link at once.
            if (_peers.Count > 0)
            {
                // Iterates a copy, because Drop removes entries from _peers.
                foreach (KeyValuePair<ulong, int> kv in new List<KeyValuePair<ulong, int>>(_peers))
                {
                    // A mismatch also covers an account that moved to a different slot. The next
                    // hello round can rediscover it.
                    if (IndexOfSteam(kv.Key) != kv.Value)
                    {
                        Drop(kv.Key, "left");
                    }
                }
            }

            if (now >= _nextHello)
            {
                _nextHello = now + HelloEvery;
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null && sor.allPlayerScripts != null)
                {
                    PlayerControllerB local = OrbitState.Local;
                    foreach (PlayerControllerB p in sor.allPlayerScripts)
                    {
                        // Skips the local player, unknown Steam ids, our own account and confirmed
                        // peers.
                        if (p == null || p == local || !p.isPlayerControlled
                            || p.playerSteamId == 0 || p.playerSteamId == SteamClient.SteamId.Value
                            || _peers.ContainsKey(p.playerSteamId))
                        {
                            continue;
                        }

                        // At most MaxHellos hellos per account.
                        int asks;
                        _asked.TryGetValue(p.playerSteamId, out asks);
                        if (asks >= MaxHellos)
                        {
                            continue;
                        }
                        _asked[p.playerSteamId] = asks + 1;
                        SendTo(p.playerSteamId, KHello, null);
                    }
                }
            }

            // The "nobody answered" result is logged once.
            if (!_loggedWindow && GaveUp)
            {
                _loggedWindow = true;
                Plugin.Logger.LogInfo("[Sync] no other SimpleOrbit player answered - you stay hidden from everyone as before");
            }

            // Bounded per tick: a relay burst must not stall the frame.
            int limit = 256;
            // At most 256 packets per tick. The rest wait for the next tick.
            while (limit-- > 0 && SteamNetworking.IsP2PPacketAvailable(Channel))
            {
                P2Packet? packet = SteamNetworking.ReadP2PPacket(Channel);
                if (packet.HasValue)
                {
                    Receive(packet.Value.SteamId.Value, packet.Value.Data);
                }
            }
        }

        private static void Drop(ulong steam, string why)
        {
            int index;
            if (!_peers.TryGetValue(steam, out index))
            {
                return;
            }
            _peers.Remove(steam);
            try
            {
                SteamNetworking.CloseP2PSessionWithUser(steam);
            }
            catch
            {
                // Forgetting the peer suffices.
            }
            PeerView.Forget(index);
            Plugin.Debug(string.Format("[Sync] direct link: player {0} {1}", index, why));
        }

        private static void SendTo(ulong steam, byte kind, byte[] body)
        {
            // The frame names the local player's client id as the sender. Nothing is sent before a
            // local player exists.
            int sender = OrbitState.Local != null ? (int)OrbitState.Local.playerClientId : -1;
            if (sender < 0)
            {
                return;
            }

            // Frame layout: 4-byte magic, 1-byte kind, 4-byte sender (9 bytes), then the body.
            // Receive relies on this 9-byte header.
            using (MemoryStream ms = new MemoryStream(16 + (body != null ? body.Length : 0)))
            {
                using (BinaryWriter w = new BinaryWriter(ms))
                {
                    w.Write(Magic);
                    w.Write(kind);
                    w.Write(sender);
                    if (body != null)
                    {
                        w.Write(body);
                    }
                }
                byte[] data = ms.ToArray();
                SteamNetworking.SendP2PPacket(steam, data, data.Length, Channel, P2PSend.Reliable);
            }
        }

        /// <summary>Sends a Door/Mask/Feed payload to every known peer directly.</summary>
        internal static void SendAll(string name, byte[] payload)
        {
            if (!_running)
            {
                return;
            }

            byte kind = name == OrbitNet.NDoor ? KDoor
                : name == OrbitNet.NMask ? KMask
                : name == OrbitNet.NFeed ? KFeed : (byte)0;
            if (kind == 0)
            {
                return;
            }

            try
            {
                SendAllSteam(kind, payload);
            }
            catch (Exception e)
            {
                Plugin.Debug("[Sync] direct send failed: " + e.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SendAllSteam(byte kind, byte[] payload)
        {
            foreach (ulong steam in _peers.Keys)
            {
                SendTo(steam, kind, payload);
            }
        }

        private static void Receive(ulong steam, byte[] data)
        {
            // Anything shorter than the 9-byte header, or over MaxPacket, is dropped unread.
            if (data == null || data.Length < 9 || data.Length > MaxPacket)
            {
                return;
            }

            using (BinaryReader r = new BinaryReader(new MemoryStream(data)))
            {
                if (r.ReadUInt32() != Magic)
                {
                    return;
                }

                byte kind = r.ReadByte();
                int sender = r.ReadInt32();
                // The claimed sender must be the slot this Steam account plays. Because
                // IndexOfSteam never returns the local slot, our own echoes are rejected too.
                if (sender < 0 || IndexOfSteam(steam) != sender)
                {
                    return;
                }

                StartOfRound sor = StartOfRound.Instance;
                // StartOfRound is non-null here, because IndexOfSteam returned a slot.
                PlayerControllerB peer = sor.allPlayerScripts[sender];

                if (kind == KHello || kind == KAck)
                {
                    bool firstTime = !_peers.ContainsKey(steam);
                    // Both hello and ack confirm a peer, so each side learns of the other. Only a
                    // hello is answered, so the two never ping-pong.
                    _peers[steam] = sender;

                    if (kind == KHello)
                    {
                        SendTo(steam, KAck, null);
                    }
                    if (firstTime)
                    {
                        Plugin.Logger.LogInfo(string.Format(
                            "[Sync] player {0} has SimpleOrbit - door and positions are shared with them directly", sender));

                        // Catch the new peer up with the door and my mask.
                        if (OrbitDoor.IsOpen && OrbitDoor.LocalOpener)
                        {
                            PeerSync.SendDoor(true);
                        }
                        if (PresenceMask.Active && OrbitState.Local != null)
                        {
                            PeerSync.SendMask(OrbitState.Local, true);
                        }
                    }
                    return;
                }

                if (kind == KBye)
                {
                    Drop(steam, "said goodbye");
                    return;
                }

                // Door, mask and feed messages count only from accounts that completed the
                // hello/ack exchange.
                if (!_peers.ContainsKey(steam))
                {
                    return;
                }

                int bodyLength = data.Length - 9;
                byte[] body = r.ReadBytes(bodyLength);

                using (BinaryReader b = new BinaryReader(new MemoryStream(body)))
                {
                    // The payload must carry version 1 and be about the sender itself.
                    if (b.ReadByte() != 1 || b.ReadInt32() != sender)
                    {
                        return;
                    }
                    switch (kind)
                    {
                        case KDoor:
                            {
                                bool open = b.ReadBoolean();
                                OrbitDoor.ApplyRemote(open, peer);
                                break;
                            }
                        case KMask:
                            PeerView.ApplyMask(peer, b);
                            break;
                        case KFeed:
                            PeerView.ApplyFeed(peer, b);
                            break;
                    }
                }
            }
        }
    }
}
