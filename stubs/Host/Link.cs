// Host example, the network's part: players in several processes on this machine, joined over
// loopback TCP. The hosting process is the hub: it carries Netcode's named messages, Steam's P2P
// packets, the game's own position sync, grabs and drops, magnet and lever requests, the player
// list and the server clock between them.
// A stand-in for the game's transport and Steam's relay, not either of them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Steamworks;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Moves length-prefixed frames (a kind byte, an Int32 length, then the payload) between processes,
/// with one reader thread per peer putting frames on a concurrent queue that Poll empties on the
/// game's thread after sending the Netcode and Steam outboxes. Host or Join must come before
/// Attach, and Attach must come before Poll, since Poll and Players use the scene. The hub passes
/// position and hold frames on to every peer except the sender. It routes Steam packets by the
/// account's offset from SteamBase and sends the connected-player bitmask to all. A failed read
/// drops that peer and queues a disconnect frame.
/// </summary>
public sealed class Link
{
    const byte KNamed = 1, KSteam = 2, KPos = 3, KTime = 4, KPlayers = 5, KMagnet = 6, KHold = 7;
    public const ulong SteamBase = 76561190000000000UL;

    public int Index { get; private set; }
    public bool IsHub => _listener != null;
    TcpListener _listener;
    readonly Dictionary<int, NetworkStream> _peers = new Dictionary<int, NetworkStream>();
    readonly ConcurrentQueue<(int From, byte Kind, byte[] Data)> _in = new ConcurrentQueue<(int, byte, byte[])>();
    ShipScene _s;
    int _frames, _received, _sent;

    public static Link Host(int port)
    {
        var l = new Link { Index = 0, _listener = new TcpListener(IPAddress.Loopback, port) };
        l._listener.Start();
        new Thread(l.Accept) { IsBackground = true }.Start();
        return l;
    }

    public static Link Join(int port)
    {
        var l = new Link();
        var c = new TcpClient();
        c.Connect(IPAddress.Loopback, port);
        var ns = c.GetStream();
        var r = new BinaryReader(ns);
        l.Index = r.ReadInt32();
        lock (l._peers) l._peers[0] = ns;
        new Thread(() => l.Read(0, ns)) { IsBackground = true }.Start();
        return l;
    }

    public void Attach(ShipScene s)
    {
        _s = s;
        SteamClient.IsValid = true;
        SteamClient.SteamId = SteamBase + (ulong)Index;
        GameRpc.OnSent += OnGameRpc;
        if (IsHub) Players();
    }

    void Accept()
    {
        int next = 1;
        while (true)
        {
            TcpClient c;
            try { c = _listener.AcceptTcpClient(); } catch { return; }
            int id = next++;
            var ns = c.GetStream();
            new BinaryWriter(ns).Write(id);
            lock (_peers) _peers[id] = ns;
            _in.Enqueue((id, KPlayers, new byte[] { 1 }));
            new Thread(() => Read(id, ns)) { IsBackground = true }.Start();
        }
    }

    void Read(int from, NetworkStream ns)
    {
        var r = new BinaryReader(ns);
        try
        {
            while (true)
            {
                byte kind = r.ReadByte();
                int len = r.ReadInt32();
                _in.Enqueue((from, kind, r.ReadBytes(len)));
            }
        }
        catch
        {
            lock (_peers) _peers.Remove(from);
            _in.Enqueue((from, KPlayers, new byte[] { 0 }));
        }
    }

    void Send(int to, byte kind, byte[] data)
    {
        NetworkStream ns;
        lock (_peers) if (!_peers.TryGetValue(to, out ns)) return;
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(kind); w.Write(data.Length); w.Write(data);
        try { lock (ns) ns.Write(ms.ToArray()); _sent++; } catch { }
    }

    void ToAll(byte kind, byte[] data, int except = -1)
    {
        int[] ids;
        lock (_peers) ids = _peers.Keys.ToArray();
        foreach (int id in ids) if (id != except) Send(id, kind, data);
    }

    static byte[] Pack(Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        body(new BinaryWriter(ms));
        return ms.ToArray();
    }

    // Once a frame, before the game's frame: what went out, then what came in.
    public void Poll()
    {
        var net = NetworkManager.Singleton;
        var outbox = net.CustomMessagingManager.Outbox;
        while (outbox.Count > 0)
        {
            var (name, to, data) = outbox.Dequeue();
            byte[] msg = Pack(w => { w.Write(name); w.Write((ulong)Index); w.Write(data); });
            // A client can only reach the server; the server reaches any client.
            Send(IsHub ? (int)to : 0, KNamed, msg);
        }
        while (SteamNetworking.Outbox.Count > 0)
        {
            var (to, channel, data) = SteamNetworking.Outbox.Dequeue();
            Steam(Pack(w => { w.Write(SteamClient.SteamId.Value); w.Write(to); w.Write(channel); w.Write(data.Length); w.Write(data); }));
        }
        if (IsHub && ++_frames % 30 == 0) ToAll(KTime, Pack(w => w.Write(net.ServerTime.Time)));

        while (_in.TryDequeue(out var m))
        {
            _received++;
            var r = new BinaryReader(new MemoryStream(m.Data));
            switch (m.Kind)
            {
                case KNamed:
                {
                    string name = r.ReadString();
                    ulong from = r.ReadUInt64();
                    byte[] data = r.ReadBytes(m.Data.Length - (int)r.BaseStream.Position);
                    if (!net.CustomMessagingManager.Receive(name, from, data))
                        Console.WriteLine($"net: no handler for '{name}' from client {from} - dropped");
                    break;
                }
                case KSteam: Steam(m.Data); break;
                case KPos:
                {
                    int who = r.ReadInt32();
                    Vector3 pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    bool inE = r.ReadBoolean(), inS = r.ReadBoolean();
                    if (IsHub) ToAll(KPos, m.Data, m.From);
                    var p = _s.All[who];
                    if (p != _s.Local) p.ReceiveRpc(() => p.UpdatePlayerPositionRpc(pos, inE, inS, false, true));
                    break;
                }
                case KTime: net.ServerTime = new NetworkTime(r.ReadDouble()); break;
                case KPlayers:
                    if (IsHub)
                    {
                        if (m.Data[0] == 1) net.Connect((ulong)m.From);
                        else if (net.ConnectedClients.ContainsKey((ulong)m.From)) net.Disconnect((ulong)m.From);
                        Players();
                    }
                    else for (int i = 0; i < _s.All.Length; i++) _s.All[i].isPlayerControlled = i == Index || (m.Data[0] & (1 << i)) != 0;
                    break;
                case KMagnet: AskMagnet(_s, r.ReadBoolean(), (ulong)m.From, r.ReadBoolean()); break;
                case KHold:
                {
                    if (IsHub) ToAll(KHold, m.Data, m.From);
                    var p = _s.All[r.ReadInt32()];
                    var item = net.SpawnManager.SpawnedObjects[r.ReadUInt64()].GetComponent<GrabbableObject>();
                    if (r.ReadBoolean()) _s.Hold(p, item);
                    else if (item.playerHeldBy == p)
                    {
                        var at = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                        p.ReceiveRpc(() => p.DiscardHeldObject(true, null, at));
                    }
                    break;
                }
            }
        }
    }

    // The hub delivers a Steam packet to its own player or passes it to the process playing the
    // addressed Steam account.
    void Steam(byte[] packet)
    {
        var r = new BinaryReader(new MemoryStream(packet));
        ulong from = r.ReadUInt64(), to = r.ReadUInt64();
        int channel = r.ReadInt32();
        byte[] data = r.ReadBytes(r.ReadInt32());
        int target = (int)(to - SteamBase);
        if (target == Index) SteamNetworking.Deliver(from, channel, data);
        else if (IsHub) Send(target, KSteam, packet);
        else Send(0, KSteam, packet);
    }

    void Players()
    {
        var net = NetworkManager.Singleton;
        int mask = 1;
        foreach (ulong id in net.ConnectedClients.Keys) mask |= 1 << (int)id;
        for (int i = 0; i < _s.All.Length; i++) _s.All[i].isPlayerControlled = (mask & (1 << i)) != 0;
        ToAll(KPlayers, new[] { (byte)mask });
    }

    void OnGameRpc(NetworkBehaviour who, string rpc, object[] args)
    {
        // A client's lever pull goes to the server; the server's own ran its handler already.
        if (rpc == nameof(AnimatedObjectTrigger.UpdateAnimServerRpc) && !IsHub) Magnet((bool)args[0], (ulong)Index, lever: true);
        if (rpc != nameof(GameNetcodeStuff.PlayerControllerB.UpdatePlayerPositionRpc)) return;
        var p = (GameNetcodeStuff.PlayerControllerB)who;
        var pos = (Vector3)args[0];
        byte[] data = Pack(w => { w.Write((int)p.playerClientId); w.Write(pos.x); w.Write(pos.y); w.Write(pos.z); w.Write((bool)args[1]); w.Write((bool)args[2]); });
        Share(KPos, data);
    }

    // A player asks the server to switch the ship's magnet: the server's handler runs with the
    // asker as the sender.
    public void Magnet(bool on, ulong from, bool lever = false)
    {
        if (!IsHub) Send(0, KMagnet, new[] { (byte)(on ? 1 : 0), (byte)(lever ? 1 : 0) });
        else AskMagnet(_s, on, from, lever);
    }

    // The magnet switch or, with lever, the magnet lever's request.
    public static void AskMagnet(ShipScene s, bool on, ulong from, bool lever = false)
    {
        if (lever) GameRpc.Serve(AnimatedObjectTrigger.__rpc_handler_1461767556, s.Sor.magnetLever, on, from);
        else GameRpc.Serve(StartOfRound.__rpc_handler_3212216718, s.Sor, on, from);
        Console.WriteLine($"magnet: client {from} asked {(lever ? "the lever " : "")}{(on ? "on" : "off")}; magnet is {(s.Sor.magnetOn ? "on" : "off")}, lever {(s.Sor.magnetLever.boolValue ? "on" : "off")}");
    }

    // This player grabbed (holding) or dropped an item: every other process replays it.
    public void Held(GameNetcodeStuff.PlayerControllerB p, GrabbableObject item, bool holding)
    {
        var at = item.transform.position;
        byte[] data = Pack(w => { w.Write((int)p.playerClientId); w.Write(item.NetworkObjectId); w.Write(holding); w.Write(at.x); w.Write(at.y); w.Write(at.z); });
        Share(KHold, data);
    }

    // What this player did goes to everyone: the hub sends it to all, a client to the hub.
    void Share(byte kind, byte[] data)
    {
        if (IsHub) ToAll(kind, data); else Send(0, kind, data);
    }

    public void Show()
    {
        var net = NetworkManager.Singleton;
        Console.WriteLine($"net: player {Index} {(IsHub ? "host" : "client")}, connected [{string.Join(",", net.ConnectedClients.Keys)}], packets in {_received} out {_sent}, server time {net.ServerTime.Time:0.0}");
    }

    public void Close()
    {
        _listener?.Stop();
        lock (_peers) foreach (var ns in _peers.Values) ns.Close();
    }
}
