/*
 * Registers named messages on the game's network manager once it is listening, then carries small
 * versioned payloads between players who run the same mod. Tick drives all of it: it retries
 * registration every second and tears everything down when sync is switched off or the network
 * stops. On a client it repeats a hello to the host until a roster comes back or eight tries have
 * passed, and after that it starts the direct peer transport. The host keeps the set of modded
 * client ids and answers each hello with the roster, the look and cached door and mask state. It
 * also relays door, mask and feed messages to the other modded clients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SimpleOrbit.Features;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOrbit.Core
{
    /// <summary>
    /// SimpleOrbit-to-SimpleOrbit link. Keeps a roster of who has the mod and relays door, mask and feed state between
    /// them, plus the host's space look. Without a modded host, state goes directly between peers instead.
    /// </summary>
    internal static class OrbitNet
    {
        /// <summary>
        /// Protocol version that Payload writes as the first byte of every payload; Open and Raw
        /// drop any message whose first byte differs.
        /// </summary>
        private const byte Proto = 1;

        private const string NHello = "SimpleOrbit.Hello";   // client -> server: "I have SimpleOrbit"
        private const string NRoster = "SimpleOrbit.Roster"; // server -> client: who else has it
        private const string NLook = "SimpleOrbit.Look";     // host -> clients: the moon textures + orbit geometry
        internal const string NDoor = "SimpleOrbit.Door";    // any -> everyone else: door is up/down
        internal const string NMask = "SimpleOrbit.Mask";    // any -> everyone else: your mask
        internal const string NFeed = "SimpleOrbit.Feed";    // any -> everyone else: "feed me, I have SimpleOrbit"
        /// <summary>
        /// Upper bound on a payload's declared length; Open and Raw reject lengths below 1 or above
        /// this before they allocate a buffer.
        /// </summary>
        private const int MaxPayload = 4096;
        /// <summary>
        /// Client ids known to run the mod. On the host it holds the host's own id plus each client
        /// that sent a valid hello; on a client each roster from the host replaces it wholesale.
        /// </summary>
        private static readonly HashSet<ulong> _modded = new HashSet<ulong>();
        /// <summary>
        /// Host-only cache of the latest mask payload per player slot index, replayed to each
        /// newcomer in OnHello and dropped when that slot's client disconnects.
        /// </summary>
        private static readonly Dictionary<int, byte[]> _lastMask = new Dictionary<int, byte[]>();
        private static NetworkManager _nm;
        private static bool _registered;
        /// <summary>
        /// Real time before which Tick will not retry registration; each attempt pushes it one
        /// second ahead.
        /// </summary>
        private static float _nextTry;

        /// <summary>
        /// Set on a client once a roster arrives from the server id; it makes HostModded true on a
        /// client and stops the hello retries.
        /// </summary>
        private static bool _rosterFromHost;
        /// <summary>
        /// Time of the next hello attempt; _helloTries counts attempts up to eight.
        /// </summary>
        private static float _nextHello;
        private static int _helloTries;
        /// <summary>
        /// Makes the no-host log and PeerP2P.Start run once per registration, since the else-if
        /// branch in Tick would otherwise match on every frame after the eighth try.
        /// </summary>
        private static bool _loggedNoHost;
        /// <summary>
        /// Host-only copy of the most recent door payload, kept whole so it can be resent unchanged
        /// to a client that says hello later.
        /// </summary>
        private static byte[] _lastDoor;

        /// <summary>
        /// Reads the config switch live, so toggling it takes effect on the next Tick.
        /// </summary>
        internal static bool On
        {
            get { return ModConfig.SyncWithModdedPlayers.Value; }
        }

        /// <summary>
        /// True only after the handlers are registered and while the captured manager is still
        /// listening; most other members check this first.
        /// </summary>
        internal static bool Ready
        {
            get { return _registered && _nm != null && _nm.IsListening; }
        }

        internal static bool IsServer
        {
            get { return Ready && _nm.IsServer; }
        }

        internal static bool HostModded
        {
            // The host always has the mod itself; a client knows once the host's roster arrived.
            get { return Ready && (_nm.IsServer || _rosterFromHost); }
        }

        internal static bool Linked
        {
            // Either transport counts: a modded host, or a direct peer.
            get { return HostModded || (Ready && PeerP2P.PeerCount > 0); }
        }

        /// <summary>
        /// With a modded host this is true if the roster holds any id besides the local one; a
        /// roster holding only the host's own id gives false. Without a modded host, any direct
        /// peer counts.
        /// </summary>
        internal static bool AnyModdedPeer
        {
            get
            {
                if (!HostModded) { return Ready && PeerP2P.PeerCount > 0; }
                foreach (ulong id in _modded) { if (id != _nm.LocalClientId) { return true; } }
                return false;
            }
        }

        /// <summary>
        /// Answered from the roster when the host is modded, otherwise from the peer transport's
        /// own list.
        /// </summary>
        internal static bool IsModdedClient(ulong clientId)
        {
            if (!HostModded) { return Ready && PeerP2P.IsPeerClient(clientId); }
            return _modded.Contains(clientId);
        }

        internal static void Tick()
        {
            if (!On)
            {
                // Shutdown runs only while registered, so turning the switch off costs nothing on
                // later frames.
                if (_registered) { Shutdown("SyncWithModdedPlayers switched off"); }
                return;
            }

            float now = Time.realtimeSinceStartup;

            if (!_registered)
            {
                if (now < _nextTry) { return; }
                _nextTry = now + 1f;
                TryRegister();
                return;
            }

            // Registration does not outlive the network: once the manager stops listening,
            // everything is torn down and Tick goes back to retrying registration.
            if (_nm == null || !_nm.IsListening)
            {
                Shutdown("network stopped");
                return;
            }

            // Client hello loop, with the first hello one second after registration and the rest
            // four seconds apart. Hellos go out at about 1, 5, 9 … 29 s; the eighth sets the next
            // time to 33 s, and at that point the else branch logs and starts the peers.
            if (!_nm.IsServer && !_rosterFromHost)
            {
                if (_helloTries < 8 && now >= _nextHello)
                {
                    // Retried for a while in case the host's mod registers a little later than ours.
                    _helloTries++;
                    _nextHello = now + 4f;
                    // The hello carries the local resolved orbit mode, but OnHello on the host
                    // only checks that the payload opens.
                    Send(NHello, 0UL, Payload(delegate(BinaryWriter w) { OrbitModeMath.Write(w, Plugin.LocalResolved); }));
                }
                else if (_helloTries >= 8 && !_loggedNoHost && now >= _nextHello)
                {
                    _loggedNoHost = true;
                    Plugin.Logger.LogInfo("[Sync] the host does not have SimpleOrbit (no answer). Moon placement still matches other modded players.");
                    PeerP2P.Start();
                }
            }

            // The peer transport is ticked whether or not the host answered; OnRoster stops it
            // once a modded host is found.
            PeerP2P.Tick();
        }

        private static void TryRegister()
        {
            try
            {
                NetworkManager nm = NetworkManager.Singleton;
                // Returns quietly while the network is not up, and Tick tries again a second
                // later.
                if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null) { return; }

                _nm = nm;
                CustomMessagingManager cmm = nm.CustomMessagingManager;
                cmm.RegisterNamedMessageHandler(NHello, OnHello);
                cmm.RegisterNamedMessageHandler(NRoster, OnRoster);
                cmm.RegisterNamedMessageHandler(NLook, OnLook);
                cmm.RegisterNamedMessageHandler(NDoor, OnDoor);
                cmm.RegisterNamedMessageHandler(NMask, OnMask);
                cmm.RegisterNamedMessageHandler(NFeed, OnFeed);

                // Each registration starts from empty roster, hello and cache state, so nothing
                // from an earlier lobby carries over.
                _modded.Clear();
                _rosterFromHost = false;
                _helloTries = 0;
                _nextHello = Time.realtimeSinceStartup + 1f;
                _loggedNoHost = false;
                _lastDoor = null;
                _lastMask.Clear();

                // The host counts itself as modded and listens for departures so that the roster
                // can shrink.
                if (nm.IsServer)
                {
                    _modded.Add(nm.LocalClientId);
                    nm.OnClientDisconnectCallback += OnClientDisconnect;
                }

                _registered = true;
                Plugin.Logger.LogInfo("[Sync] listening for other SimpleOrbit players (" + (nm.IsServer ? "host" : "client, asking the host") + ")");
            }
            catch (Exception ex)
            {
                // _registered stays false here, so Tick retries one second later.
                Plugin.Logger.LogWarning("[Sync] could not register messages: " + ex.Message);
            }
        }

        internal static void Shutdown(string why)
        {
            // The flag is cleared before anything is unhooked, so a second call returns at once.
            if (!_registered) { return; }
            _registered = false;

            try
            {
                if (_nm != null)
                {
                    _nm.OnClientDisconnectCallback -= OnClientDisconnect;
                    CustomMessagingManager cmm = _nm.CustomMessagingManager;
                    if (cmm != null)
                    {
                        // Keep this list in step with the names registered in TryRegister.
                        string[] all = { NHello, NRoster, NLook, NDoor, NMask, NFeed };
                        for (int i = 0; i < all.Length; i++) { cmm.UnregisterNamedMessageHandler(all[i]); }
                    }
                }
            }
            catch { }

            _modded.Clear();
            _rosterFromHost = false;
            _lastDoor = null;
            _lastMask.Clear();
            // Peer models and the space look the host sent must not outlive the lobby - the next one starts clean.
            PeerView.ClearAll();
            LookSync.Clear(false);
            _loggedNoHost = false;
            PeerP2P.Stop(why);
            // The manager is dropped last; Ready then stays false until TryRegister captures a
            // fresh one.
            _nm = null;
            Plugin.Debug("[Sync] stopped (" + why + ")");
        }

        private static void OnClientDisconnect(ulong clientId)
        {
            try
            {
                // Host only. An id that was never in the roster changes nothing and sends no
                // roster.
                if (_nm == null || !_nm.IsServer) { return; }
                if (!_modded.Remove(clientId)) { return; }
                // The leaver's stored mask goes too, so it is never replayed onto whoever takes the slot next.
                GameNetcodeStuff.PlayerControllerB[] all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
                for (int i = 0; all != null && i < all.Length; i++)
                {
                    if (all[i] != null && all[i].actualClientId == clientId) { _lastMask.Remove(i); }
                }
                Plugin.Debug("[Sync] modded client " + clientId + " left");
                // The remaining modded clients get the smaller roster.
                BroadcastRoster();
            }
            catch { }
        }

        #region Wire

        /// <summary>
        /// The server's clock, which the whole lobby agrees on. False until the network is up.
        /// </summary>
        internal static bool NetworkTime(out double t)
        {
            // Unlike SharedTime, this ignores the sync switch and registration; a time of zero
            // counts as not ready.
            t = 0;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) { return false; }
            try
            {
                t = nm.ServerTime.Time;
                return t > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// The lobby's shared clock, from the network manager's server time. False while sync is off or until the
        /// network is up.
        /// </summary>
        internal static bool SharedTime(out double t)
        {
            t = 0;
            // Same as NetworkTime, but gated by the config switch.
            if (!On) { return false; }
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) { return false; }
            try
            {
                t = nm.ServerTime.Time;
                return t > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a payload from the protocol byte followed by whatever body writes. Receivers must
        /// read the fields in the same order that body writes them.
        /// </summary>
        internal static byte[] Payload(Action<BinaryWriter> body)
        {
            using (MemoryStream ms = new MemoryStream(64))
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Proto);
                body(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Wire form is the payload length as a 4-byte int followed by the payload bytes, in a
        /// buffer sized at the payload plus 8 bytes. A failed send is only logged at debug level.
        /// </summary>
        private static void Send(string name, ulong clientId, byte[] payload)
        {
            NetworkManager nm = _nm;
            if (nm == null || !nm.IsListening || payload == null) { return; }

            FastBufferWriter writer = new FastBufferWriter(payload.Length + 8, Unity.Collections.Allocator.Temp, -1);
            try
            {
                int len = payload.Length;
                writer.WriteValueSafe(in len);
                writer.WriteBytesSafe(payload, -1, 0);
                // ReliableSequenced keeps messages between two ends in order, so an older door or
                // mask state cannot arrive after a newer one.
                nm.CustomMessagingManager.SendNamedMessage(name, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                Plugin.Debug("[Sync] send " + name + " to " + clientId + " failed: " + ex.Message);
            }
            finally
            {
                // The Temp-allocated native buffer is released on every path, including a failed
                // send.
                writer.Dispose();
            }
        }

        /// <summary>
        /// Reverses Send: it reads the length prefix and the bytes, then checks the protocol byte.
        /// Null means the message is ignored; otherwise the reader sits just past the protocol
        /// byte.
        /// </summary>
        private static BinaryReader Open(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int len);
            if (len < 1 || len > MaxPayload) { return null; }
            byte[] data = new byte[len];
            reader.ReadBytesSafe(ref data, len, 0);
            BinaryReader br = new BinaryReader(new MemoryStream(data));
            if (br.ReadByte() != Proto) { return null; }
            return br;
        }

        /// <summary>
        /// Host-only fan-out to each modded client except the excluded id, the host itself and ids
        /// no longer connected; ulong.MaxValue as the excluded id skips no client. The loop runs
        /// over a copy of the roster set.
        /// </summary>
        private static void Relay(string name, byte[] payload, ulong except)
        {
            NetworkManager nm = _nm;
            if (nm == null || !nm.IsServer) { return; }
            foreach (ulong id in new List<ulong>(_modded))
            {
                if (id == except || id == nm.LocalClientId) { continue; }
                if (!nm.ConnectedClients.ContainsKey(id)) { continue; }
                Send(name, id, payload);
            }
        }

        /// <summary>
        /// Hands a modded player's state to the rest of them: directly to peers when the host has no mod, otherwise
        /// through the host, which relays it.
        /// </summary>
        internal static void Publish(string name, byte[] payload)
        {
            if (!On) { return; }
            // With no modded host, the payload goes to every direct peer and nothing else happens.
            if (!HostModded) { PeerP2P.SendAll(name, payload); return; }

            // The host caches only its own door state here; door messages from clients are cached
            // in OnDoor when they reach the host.
            if (name == NDoor && _nm.IsServer) { _lastDoor = payload; }
            if (_nm.IsServer) { Relay(name, payload, _nm.LocalClientId); }
            else { Send(name, NetworkManager.ServerClientId, payload); }
        }

        /// <summary>
        /// Host-only: stores a mask payload under a player slot index so that OnHello can replay it
        /// to later joiners.
        /// </summary>
        internal static void RememberMask(int idx, byte[] payload)
        {
            if (_nm == null || !_nm.IsServer) { return; }
            _lastMask[idx] = payload;
        }

        private static void OnHello(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Only the host answers hellos, and it ignores its own.
                if (_nm == null || !_nm.IsServer) { return; }
                if (sender == _nm.LocalClientId) { return; }
                BinaryReader r = Open(reader);
                if (r == null) { return; }

                // Repeated hellos from a retrying client do no harm, because the set ignores
                // duplicates and the replies are simply sent again.
                bool added = _modded.Add(sender);
                if (added) { Plugin.Logger.LogInfo("[Sync] client " + sender + " has SimpleOrbit"); }

                // The new player gets the roster, the room's space look and the last known door and mask state.
                BroadcastRoster();
                // The look goes only to the newcomer, while the roster above goes to every modded
                // client.
                Send(NLook, sender, LookPayload());

                // Cached door and mask payloads are resent exactly as received. Who on the client
                // accepts them because their sender is the server.
                if (_lastDoor != null)
                {
                    Send(NDoor, sender, _lastDoor);
                }

                foreach (KeyValuePair<int, byte[]> m in _lastMask)
                {
                    Send(NMask, sender, m.Value);
                }
            }
            catch (Exception ex)
            {
                Plugin.Debug("[Sync] hello: " + ex.Message);
            }
        }

        /// <summary>
        /// Payload layout is the count as int32, each id as uint64, then the host's orbit mode.
        /// OnRoster reads in that order and rejects counts outside 0 to 256.
        /// </summary>
        private static void BroadcastRoster()
        {
            byte[] data = Payload(delegate(BinaryWriter w)
            {
                w.Write(_modded.Count);
                foreach (ulong id in _modded) { w.Write(id); }
                // The host decides the orbit mode for the lobby.
                OrbitModeMath.Write(w, Plugin.LocalResolved);
            });
            Relay(NRoster, data, ulong.MaxValue);
        }

        private static void OnRoster(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Accepted only on clients and only from the server id.
                if (_nm == null || _nm.IsServer || sender != NetworkManager.ServerClientId) { return; }
                BinaryReader r = Open(reader);
                if (r == null) { return; }

                int count = r.ReadInt32();
                if (count < 0 || count > 256) { return; }
                _modded.Clear();
                // The new roster replaces the previous one rather than merging with it.
                for (int i = 0; i < count; i++) { _modded.Add(r.ReadUInt64()); }

                if (!_rosterFromHost) { Plugin.Logger.LogInfo("[Sync] the host has SimpleOrbit - " + count + " player(s) with it in this lobby; door and positions are shared between them"); }
                _rosterFromHost = true;
                OrbitMode m;
                // If no mode follows the ids, the recorded host mode is left unchanged.
                if (OrbitModeMath.TryRead(r, out m)) { LookSync.ApplyHostMode(true, m); }
                // Once the host relays, the direct peer transport is stopped.
                PeerP2P.Stop("the host has SimpleOrbit");
                PeerView.Prune();
            }
            catch (Exception ex)
            {
                Plugin.Debug("[Sync] roster: " + ex.Message);
            }
        }

        /// <summary>The host's space look: moon textures + the room's geometry, sent as one message so the two land together.</summary>
        private static byte[] LookPayload()
        {
            // Field order is settings, placement flag, zone, above, star, orbit, sun, look roster
            // and mode, and OnLook reads it the same way. When the mode says not to send textures,
            // default settings and a false flag still go out, so the layout never changes.
            return Payload(delegate(BinaryWriter w)
            {
                OrbitMode mode = Plugin.LocalResolved;
                bool textures = OrbitModeMath.ShouldSendLookTextures(mode);
                LookWire.Settings s = textures ? LookSync.Local() : default(LookWire.Settings);
                LookWire.Write(w, s);
                int zone = 0, above = 0, star = 0;
                bool have = textures && SpaceView.CurrentPlacement(out zone, out above, out star);
                w.Write(have);
                w.Write(zone);
                w.Write(above);
                w.Write(star);
                LookWire.WriteOrbit(w, s);
                LookWire.WriteSun(w, s);
                LookRoster.Write(w);
                OrbitModeMath.Write(w, mode);
            });
        }

        /// <summary>A look tweak or a zone sweep changed the room's shape. Idempotent on the receiving end, so this can fire often.</summary>
        internal static void HostLookChanged()
        {
            if (!IsServer || !On) { return; }
            // Sent to every modded client, since each receiver simply applies the newest look it
            // gets.
            Relay(NLook, LookPayload(), ulong.MaxValue);
        }

        /// <summary>A new placement was picked on the host; the clients get the updated look.</summary>
        internal static void OnPlacementPicked(int seed, int level, int zone)
        {
            if (!IsServer || !On) { return; }
            Relay(NLook, LookPayload(), ulong.MaxValue);
        }

        private static void OnLook(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Accepted only on clients and only from the server id.
                if (_nm == null || _nm.IsServer || sender != NetworkManager.ServerClientId) { return; }
                BinaryReader r = Open(reader);
                if (r == null) { return; }
                LookWire.Settings s = LookWire.Read(r);
                bool have = r.ReadBoolean();
                int zone = r.ReadInt32(), above = r.ReadInt32(), star = r.ReadInt32();
                // Each later section is read only if the one before it was read. If the sun
                // section is missing, for example, sun, rosterHave and haveMode are false and
                // hostMode stays Full.
                bool orbit = LookWire.ReadOrbit(r, ref s), sun = orbit && LookWire.ReadSun(r, ref s);
                int roster = 0;
                bool rosterHave = sun && LookRoster.TryRead(r, out roster);
                OrbitMode hostMode = OrbitMode.Full;
                bool haveMode = rosterHave && OrbitModeMath.TryRead(r, out hostMode);
                // Record before branching - a physics-only host sends no textures and must veto space on the client.
                LookSync.ApplyHostMode(haveMode, hostMode);
                if (OrbitModeMath.ShouldApplyHostLook(haveMode, hostMode))
                {
                    LookSync.ApplyHost(s, orbit, sun, LookRoster.Matches(rosterHave, roster));
                    // The zone is applied only when the host had a placement to send.
                    if (have) { SpaceView.ZoneFromHost(zone, above, star); }
                }
                else
                {
                    LookSync.Clear(true);
                    Plugin.Debug("[Sync] host is PhysicsOnly - not applying space look or zone");
                }
            }
            catch (Exception ex)
            {
                Plugin.Debug("[Sync] look: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the player slot index that opens every relay body and returns that player, or null
        /// to drop the message. Out-of-range slots and the local player are rejected. On the host
        /// the slot must belong to the sending client and that client must be in the roster; on a
        /// client only messages from the server pass.
        /// </summary>
        private static GameNetcodeStuff.PlayerControllerB Who(ulong sender, BinaryReader r, out int idx)
        {
            idx = r.ReadInt32();
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.allPlayerScripts == null || idx < 0 || idx >= sor.allPlayerScripts.Length) { return null; }
            GameNetcodeStuff.PlayerControllerB pb = sor.allPlayerScripts[idx];
            if (pb == null || pb == OrbitState.Local) { return null; }

            if (_nm.IsServer)
            {
                if (sender == _nm.LocalClientId || pb.actualClientId != sender || !_modded.Contains(sender)) { return null; }
            }
            else if (sender != NetworkManager.ServerClientId) { return null; }
            return pb;
        }

        /// <summary>Reads the header a relay message shares and returns a reader positioned at the body.</summary>
        private static byte[] Raw(FastBufferReader reader, out BinaryReader r)
        {
            // Same checks as Open, but it also returns the whole payload, protocol byte included,
            // so the host can cache or relay it unchanged.
            r = null;
            reader.ReadValueSafe(out int len);
            if (len < 1 || len > MaxPayload) { return null; }
            byte[] data = new byte[len];
            reader.ReadBytesSafe(ref data, len, 0);
            r = new BinaryReader(new MemoryStream(data));
            if (r.ReadByte() != Proto) { return null; }
            return data;
        }

        private static void OnDoor(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Both ends handle door messages: the host caches, relays and applies, while a
                // client only applies.
                if (_nm == null || !On) { return; }
                BinaryReader r;
                byte[] data = Raw(reader, out r);
                if (data == null) { return; }
                GameNetcodeStuff.PlayerControllerB who = Who(sender, r, out int idx);
                if (who == null) { return; }

                bool open = r.ReadBoolean();
                // The host keeps the exact bytes for late joiners and relays them to everyone
                // except the sender before it applies the door locally.
                if (_nm.IsServer) { _lastDoor = data; Relay(NDoor, data, sender); }
                OrbitDoor.ApplyRemote(open, who);
            }
            catch (Exception ex)
            {
                Plugin.Debug("[Sync] door: " + ex.Message);
            }
        }

        private static void OnMask(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (_nm == null || !On) { return; }
                BinaryReader r;
                byte[] data = Raw(reader, out r);
                if (data == null) { return; }
                GameNetcodeStuff.PlayerControllerB who = Who(sender, r, out int idx);
                if (who == null) { return; }
                // The mask cache is keyed by the slot index that Who validated, so a player's
                // newer mask replaces their older one.
                if (_nm.IsServer) { _lastMask[idx] = data; Relay(NMask, data, sender); }
                PeerView.ApplyMask(who, r);
            }
            catch (Exception ex)
            {
                Plugin.Debug("[Sync] mask: " + ex.Message);
            }
        }

        private static void OnFeed(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (_nm == null || !On) { return; }
                BinaryReader r;
                byte[] data = Raw(reader, out r);
                if (data == null) { return; }
                GameNetcodeStuff.PlayerControllerB who = Who(sender, r, out int idx);
                if (who == null) { return; }
                // Feed is relayed but never cached, so a late joiner gets no earlier feed state.
                if (_nm.IsServer) { Relay(NFeed, data, sender); }
                PeerView.ApplyFeed(who, r);
            }
            catch (Exception ex)
            {
                Plugin.Debug("[Sync] feed: " + ex.Message);
            }
        }

        #endregion
    }
}
