using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using SimpleOrbit.Features;
using UnityEngine;
namespace SimpleOrbit.Core
{
    /// <summary>
    /// Shares door, mask, feed and look state between SimpleOrbit players over Netcode named
    /// messages. The host relays everything, and when the host lacks the mod, PeerP2P carries it
    /// directly between peers.
    /// </summary>
    internal static class OrbitNet
    {
        internal const string NDoor = "SimpleOrbit.Door";
        internal const string NMask = "SimpleOrbit.Mask";
        internal const string NFeed = "SimpleOrbit.Feed";
        /// <summary>
        /// Every payload starts with this byte. Open and Raw drop any message whose first byte
        /// differs, so changing the wire layout means bumping this.
        /// </summary>
        private const byte Proto = 1;
        private const string NHello = "SimpleOrbit.Hello";
        private const string NRoster = "SimpleOrbit.Roster";
        private const string NLook = "SimpleOrbit.Look";
        /// <summary>
        /// Upper bound on a declared payload length, checked before allocating. A length outside
        /// 1..4096 drops the message instead of allocating whatever a peer claims.
        /// </summary>
        private const int MaxPayload = 4096;
        private static NetworkManager _nm;
        private static bool _registered;
        private static float _nextTry;
        private static bool _rosterFromHost;
        private static float _nextHello;
        private static int _helloTries;
        private static bool _loggedNoHost;
        private static byte[] _lastDoor;
        private static readonly HashSet<ulong> _modded = new HashSet<ulong>();
        private static readonly Dictionary<int, byte[]> _lastMask = new Dictionary<int, byte[]>();

        internal static bool On => ModConfig.SyncWithModdedPlayers.Value;
        internal static bool Ready => _registered && _nm != null && _nm.IsListening;
        internal static bool IsServer => Ready && _nm.IsServer;
        /// <summary>The host itself runs the mod.</summary>
        internal static bool HostModded => Ready && (_nm.IsServer || _rosterFromHost);
        /// <summary>Some other player here runs SimpleOrbit.</summary>
        internal static bool AnyModdedPeer
        {
            get
            {
                // Without a host roster, only a direct peer link counts as another modded player.
                if (!HostModded) return Ready && PeerP2P.PeerCount > 0;
                // The roster includes this machine itself, so one entry alone does not mean anyone
                // else is modded.
                foreach (ulong id in _modded) if (id != _nm.LocalClientId) return true;
                return false;
            }
        }
        /// <summary>Somebody on this server runs SimpleOrbit, either through a roster or directly between the two of us.</summary>
        internal static bool Linked => HostModded || (Ready && PeerP2P.PeerCount > 0);
        internal static bool IsModdedClient(ulong clientId) => HostModded ? _modded.Contains(clientId) : (Ready && PeerP2P.IsPeerClient(clientId));
        internal static void Tick()
        {
            // Turning the config off at runtime tears down the handlers. Turning it back on lets
            // the next tick register again.
            if (!On) { if (_registered) Shutdown("SyncWithModdedPlayers switched off"); return; }
            float now = Time.realtimeSinceStartup;
            if (!_registered)
            {
                // Registration is retried at most once per second until NetworkManager is
                // listening.
                if (now < _nextTry) return;
                _nextTry = now + 1f;
                TryRegister();
                return;
            }
            if (_nm == null || !_nm.IsListening) { Shutdown("network stopped"); return; }
            // A client keeps saying hello until the host answers with a roster. Eight tries four
            // seconds apart give about 32 seconds before the host is taken as unmodded and
            // peer-to-peer starts.
            if (!_nm.IsServer && !_rosterFromHost)
            {
                if (_helloTries < 8 && now >= _nextHello)
                {
                    _helloTries++;
                    _nextHello = now + 4f;
                    Send(NHello, 0, Payload(_ => { }));
                }
                else if (_helloTries >= 8 && !_loggedNoHost && now >= _nextHello)
                {
                    _loggedNoHost = true;
                    Plugin.Logger.LogInfo("[Sync] the host does not have SimpleOrbit (no answer). Moon placement still matches other modded players.");
                    PeerP2P.Start();
                }
            }
            PeerP2P.Tick();
        }
        private static void TryRegister()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) return;
                _nm = nm;
                CustomMessagingManager mgr = nm.CustomMessagingManager;
                mgr.RegisterNamedMessageHandler(NHello, OnHello);
                mgr.RegisterNamedMessageHandler(NRoster, OnRoster);
                mgr.RegisterNamedMessageHandler(NLook, OnLook);
                mgr.RegisterNamedMessageHandler(NDoor, OnDoor);
                mgr.RegisterNamedMessageHandler(NMask, OnMask);
                mgr.RegisterNamedMessageHandler(NFeed, OnFeed);
                // Every per-session cache is wiped here, so nothing from a previous lobby leaks
                // into the new one.
                _modded.Clear();
                _rosterFromHost = false;
                _helloTries = 0;
                _nextHello = Time.realtimeSinceStartup + 1f;
                _loggedNoHost = false;
                _lastDoor = null;
                _lastMask.Clear();
                if (nm.IsServer)
                {
                    // The host counts itself as modded. Only the host tracks disconnects, because
                    // only it owns the roster.
                    _modded.Add(nm.LocalClientId);
                    nm.OnClientDisconnectCallback += OnClientDisconnect;
                }
                _registered = true;
                Plugin.Logger.LogInfo("[Sync] listening for other SimpleOrbit players (" + (nm.IsServer ? "host" : "client, asking the host") + ")");
            }
            catch (Exception ex) { Plugin.Logger.LogWarning("[Sync] could not register messages: " + ex.Message); }
        }
        internal static void Shutdown(string why)
        {
            // Calling this twice is harmless, since the second call returns here.
            if (!_registered) return;
            _registered = false;
            try
            {
                if (_nm != null)
                {
                    _nm.OnClientDisconnectCallback -= OnClientDisconnect;
                    CustomMessagingManager mgr = _nm.CustomMessagingManager;
                    // Unregistering by name lets a later TryRegister register the same names again
                    // on a reused manager.
                    if (mgr != null) foreach (string n in new[] { NHello, NRoster, NLook, NDoor, NMask, NFeed }) mgr.UnregisterNamedMessageHandler(n);
                }
            }
            catch { }
            _modded.Clear();
            _rosterFromHost = false;
            _lastDoor = null;
            _lastMask.Clear();
            PeerView.ClearAll();
            LookSync.Clear();
            _loggedNoHost = false;
            PeerP2P.Stop(why);
            _nm = null;
            Plugin.Debug("[Sync] stopped (" + why + ")");
        }
        private static void OnClientDisconnect(ulong clientId)
        {
            try
            {
                // Remove returns false for unmodded clients, so only a modded client leaving
                // triggers a roster rebroadcast.
                if (_nm == null || !_nm.IsServer || !_modded.Remove(clientId)) return;
                Plugin.Debug("[Sync] modded client " + clientId + " left");
                BroadcastRoster();
            }
            catch { }
        }
        internal static bool NetworkTime(out double t)
        {
            t = 0;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return false;
            // A time of zero or less counts as unavailable, since the clock is not running yet.
            try { t = nm.ServerTime.Time; return t > 0; } catch { return false; }
        }
        internal static bool SharedTime(out double t)
        {
            t = 0;
            // Same as NetworkTime, but it reports no shared clock while syncing is switched off.
            if (!On) return false;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return false;
            try { t = nm.ServerTime.Time; return t > 0; } catch { return false; }
        }
        /// <summary>
        /// Builds a wire payload: the protocol byte, then whatever the body writes.
        /// </summary>
        internal static byte[] Payload(Action<BinaryWriter> body)
        {
            using (MemoryStream ms = new MemoryStream(64))
            using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8))
            {
                w.Write(Proto);
                body(w);
                w.Flush();
                return ms.ToArray();
            }
        }
        private static void Send(string name, ulong clientId, byte[] payload)
        {
            if (_nm == null || !_nm.IsListening || payload == null) return;
            // Eight extra bytes leave room for the int length prefix written ahead of the payload.
            FastBufferWriter writer = new FastBufferWriter(payload.Length + 8, Allocator.Temp);
            try
            {
                int length = payload.Length;
                writer.WriteValueSafe(in length);
                writer.WriteBytesSafe(payload);
                // ReliableSequenced keeps messages from one sender in order, so a stale door state
                // cannot arrive after a newer one.
                _nm.CustomMessagingManager.SendNamedMessage(name, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex) { Plugin.Debug("[Sync] send " + name + " to " + clientId + " failed: " + ex.Message); }
            finally { writer.Dispose(); }
        }
        /// <summary>
        /// Reads the length prefix, then the bytes, and positions the reader just after the
        /// protocol byte. It returns null on a bad length or a protocol mismatch.
        /// </summary>
        private static BinaryReader Open(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int length);
            if (length < 1 || length > MaxPayload) return null;
            byte[] data = new byte[length];
            reader.ReadBytesSafe(ref data, length);
            BinaryReader r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            if (r.ReadByte() != Proto) return null;
            return r;
        }
        private static void Relay(string name, byte[] payload, ulong except)
        {
            if (_nm == null || !_nm.IsServer) return;
            // The set is copied first because Send may fail or raise callbacks while the loop
            // runs.
            foreach (ulong id in new List<ulong>(_modded))
            {
                // The host never sends to itself and skips ids that are no longer connected.
                if (id == except || id == _nm.LocalClientId || !_nm.ConnectedClients.ContainsKey(id)) continue;
                Send(name, id, payload);
            }
        }
        internal static void Publish(string name, byte[] payload)
        {
            if (!On) return;
            if (!HostModded)
            {
                PeerP2P.SendAll(name, payload);
                return;
            }
            // The host keeps its own latest door state so clients who say hello later get it too.
            if (name == NDoor && _nm.IsServer) _lastDoor = payload;
            if (_nm.IsServer) Relay(name, payload, _nm.LocalClientId);
            else Send(name, 0, payload);
        }
        /// <summary>
        /// Only the host caches masks. They are replayed per player index to clients who join late.
        /// </summary>
        internal static void RememberMask(int idx, byte[] payload) { if (_nm != null && _nm.IsServer) _lastMask[idx] = payload; }
        private static void OnHello(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Only the host answers hellos, and it ignores one from itself.
                if (_nm == null || !_nm.IsServer || sender == _nm.LocalClientId) return;
                BinaryReader r = Open(reader);
                if (r == null) return;
                // A repeated hello from the same client still rebroadcasts and resends the state,
                // which covers lost replies.
                bool added = _modded.Add(sender);
                if (added) Plugin.Logger.LogInfo("[Sync] client " + sender + " has SimpleOrbit");
                BroadcastRoster();
                Send(NLook, sender, LookPayload());
                // A late joiner is brought up to date: look settings, the last door state, then
                // each cached mask.
                if (_lastDoor != null) Send(NDoor, sender, _lastDoor);
                foreach (KeyValuePair<int, byte[]> kv in _lastMask) Send(NMask, sender, kv.Value);
            }
            catch (Exception ex) { Plugin.Debug("[Sync] hello: " + ex.Message); }
        }
        private static void BroadcastRoster()
        {
            byte[] p = Payload(w => { w.Write(_modded.Count); foreach (ulong id in _modded) w.Write(id); });
            // ulong.MaxValue excludes nobody, so every modded client gets the roster.
            Relay(NRoster, p, ulong.MaxValue);
        }
        private static void OnRoster(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Only messages from the server, client id 0, are accepted, so another client
                // cannot fake the roster.
                if (_nm == null || _nm.IsServer || sender != 0) return;
                BinaryReader r = Open(reader);
                if (r == null) return;
                int n = r.ReadInt32();
                // A count outside 0..256 is treated as corrupt and leaves the current roster
                // untouched.
                if (n < 0 || n > 256) return;
                _modded.Clear();
                for (int i = 0; i < n; i++) _modded.Add(r.ReadUInt64());
                if (!_rosterFromHost) Plugin.Logger.LogInfo("[Sync] the host has SimpleOrbit - " + n + " player(s) with it in this lobby; door and positions are shared between them");
                _rosterFromHost = true;
                // Once the host relays, direct peer links are no longer needed and stop here.
                PeerP2P.Stop("the host has SimpleOrbit");
                PeerView.Prune();
            }
            catch (Exception ex) { Plugin.Debug("[Sync] roster: " + ex.Message); }
        }
        private static byte[] LookPayload()
        {
            return Payload(w =>
            {
                LookSync.Settings s = LookSync.Local();
                LookSync.Write(w, s);
                bool was = SpaceView.CurrentPlacement(out int seed, out int level, out int zone);
                w.Write(was); w.Write(seed); w.Write(level); w.Write(zone);
                LookSync.WriteOrbit(w, s);
                LookSync.WriteSun(w, s);
            });
        }
        internal static void HostLookChanged() { if (IsServer && On) Relay(NLook, LookPayload(), ulong.MaxValue); }
        /// <summary>
        /// The picked values are not used directly. LookPayload reads the current placement itself.
        /// </summary>
        internal static void OnPlacementPicked(int seed, int level, int zone) { if (IsServer && On) Relay(NLook, LookPayload(), ulong.MaxValue); }
        private static void OnLook(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (_nm == null || _nm.IsServer || sender != 0) return;
                BinaryReader r = Open(reader);
                if (r == null) return;
                LookSync.Settings s = LookSync.Read(r);
                bool routed = r.ReadBoolean();
                int seed = r.ReadInt32();
                int level = r.ReadInt32();
                int zone = r.ReadInt32();
                bool hasOrbit = LookSync.ReadOrbit(r, ref s);
                // Sun data follows orbit data, so sun is read only if orbit was present.
                bool hasSun = hasOrbit && LookSync.ReadSun(r, ref s);
                LookSync.ApplyHost(s, hasOrbit, hasSun);
                if (routed) SpaceView.ZoneFromHost(seed, level, zone);
            }
            catch (Exception ex) { Plugin.Debug("[Sync] look: " + ex.Message); }
        }
        /// <summary>
        /// Reads the player index and returns that player only if the sender may speak for it. It
        /// returns null for out-of-range indexes and for the local player.
        /// </summary>
        private static PlayerControllerB Who(ulong sender, BinaryReader r, out int idx)
        {
            idx = r.ReadInt32();
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null || idx < 0 || idx >= sor.allPlayerScripts.Length) return null;
            PlayerControllerB p = sor.allPlayerScripts[idx];
            if (p == null || p == OrbitState.Local) return null;
            // Only accept the player changing on a wire made by the computer that controls that player.
            if (_nm.IsServer)
            {
                // On the host the sender must own the player and be a known modded client. Clients
                // only trust relays from the server.
                if (sender == _nm.LocalClientId || p.actualClientId != sender || !_modded.Contains(sender)) return null;
            }
            else if (sender != 0) return null;
            return p;
        }
        /// <summary>
        /// Like Open, but it also returns the raw bytes so the host can cache and relay them
        /// unchanged.
        /// </summary>
        private static byte[] Raw(FastBufferReader reader, out BinaryReader r)
        {
            r = null;
            reader.ReadValueSafe(out int length);
            if (length < 1 || length > MaxPayload) return null;
            byte[] data = new byte[length];
            reader.ReadBytesSafe(ref data, length);
            r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            if (r.ReadByte() != Proto) return null;
            return data;
        }
        private static void OnDoor(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (_nm == null || !On) return;
                byte[] raw = Raw(reader, out BinaryReader r); if (raw == null) return;
                PlayerControllerB p = Who(sender, r, out int _);
                if (p == null) return;
                bool open = r.ReadBoolean();
                if (_nm.IsServer)
                {
                    // The stored bytes include the player index, so a replay to a late joiner
                    // names the same player.
                    _lastDoor = raw;
                    Relay(NDoor, raw, sender);
                }
                OrbitDoor.ApplyRemote(open, p);
            }
            catch (Exception ex) { Plugin.Debug("[Sync] door: " + ex.Message); }
        }
        private static void OnMask(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (_nm == null || !On) return;
                byte[] raw = Raw(reader, out BinaryReader r); if (raw == null) return;
                PlayerControllerB p = Who(sender, r, out int idx);
                if (p == null) return;
                if (_nm.IsServer)
                {
                    _lastMask[idx] = raw;
                    Relay(NMask, raw, sender);
                }
                PeerView.ApplyMask(p, r);
            }
            catch (Exception ex) { Plugin.Debug("[Sync] mask: " + ex.Message); }
        }
        private static void OnFeed(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (_nm == null || !On) return;
                byte[] raw = Raw(reader, out BinaryReader r); if (raw == null) return;
                PlayerControllerB p = Who(sender, r, out int _);
                if (p == null) return;
                // Feed is relayed but not cached, so late joiners get only new updates.
                if (_nm.IsServer) Relay(NFeed, raw, sender);
                PeerView.ApplyFeed(p, r);
            }
            catch (Exception ex) { Plugin.Debug("[Sync] feed: " + ex.Message); }
        }
    }
}
