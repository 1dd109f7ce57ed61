using System.IO;
using System.Linq;
using BepInEx;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The plug-in is loaded once per test run, as BepInEx loads it once per game; each test gets a
// new lobby: the old scene is destroyed (the runner restores everything), the config goes back
// to its defaults, and the ship scene starts again.
internal static class Game
{
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), "simpleorbit-tests-" + System.Environment.ProcessId);
    static bool _loaded;

    // Small bakes and no background prebake keep the worker threads quick.
    public static ShipScene New(int local = 0, bool server = true)
    {
        var s = Scene(local, server);
        Set("SkyResolution", 256);
        Set("MoonResolution", 256);
        Set("PrebakeMoons", false);
        return s;
    }

    static ShipScene Scene(int local, bool server)
    {
        if (!_loaded)
        {
            _loaded = true;
            BepInEx.Logging.ManualLogSource.Echo = false;
            return ShipScene.Start(Dir, 0, true);
        }
        foreach (var t in Object.FindObjectsOfType<Transform>(true))
            if (t != null && t.parent == null && t.name != "BepInEx_Manager" && t.name != "NetworkManager") Object.Destroy(t.gameObject);
        var cfg = ((BaseUnityPlugin)SimpleOrbit.Plugin.Instance).Config;
        foreach (var k in cfg.Keys.ToArray()) cfg[k].BoxedValue = cfg[k].DefaultValue;
        GameRpc.Sent.Clear();
        var net = NetworkManager.Singleton;
        net.IsServer = server;
        net.LocalClientId = (ulong)local;
        net.ConnectedClientsMap.Clear();
        net.CustomMessagingManager.Outbox.Clear();
        if (server) net.Connect(0);
        Steamworks.SteamClient.IsValid = !server;
        Steamworks.SteamClient.SteamId = Link.SteamBase + (ulong)local;
        return ShipScene.Build(net, local);
    }

    public static void Set(string key, object value)
    {
        var cfg = ((BaseUnityPlugin)SimpleOrbit.Plugin.Instance).Config;
        cfg[cfg.Keys.First(k => k.Key == key)].BoxedValue = value;
    }
}

internal static class Peers
{
    // A named message as the plug-in frames it: an int32 length, then the payload.
    public static byte[] Wire(byte[] payload)
    {
        var w = new Unity.Netcode.FastBufferWriter(payload.Length + 4, Unity.Collections.Allocator.Temp);
        w.WriteValueSafe(payload.Length);
        w.WriteBytesSafe(payload);
        return w.ToArray();
    }

    // Client id joins with the plug-in and says hello to this host.
    public static void Join(ShipScene s, ulong id)
    {
        s.Run(61);
        s.Net.Connect(id);
        s.All[id].isPlayerControlled = true;
        s.Net.CustomMessagingManager.Receive("SimpleOrbit.Hello", id, Wire(SimpleOrbit.Core.OrbitNet.Payload(w => { })));
    }

    // Everything sent to client id since the last call: (name, bytes).
    public static System.Collections.Generic.List<(string Name, byte[] Data)> Drain(ShipScene s, ulong id)
    {
        var got = new System.Collections.Generic.List<(string, byte[])>();
        var q = s.Net.CustomMessagingManager.Outbox;
        while (q.Count > 0) { var m = q.Dequeue(); if (m.To == id) got.Add((m.Name, m.Data)); }
        return got;
    }
}
