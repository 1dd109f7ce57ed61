/*
 * Tests the plug-in's own messages between players: hellos and door relays through the host's
 * custom messaging, look and mode sync to clients, a direct Steam link when the host lacks the
 * plug-in, and the voice intercom. Peers.Join adds a simulated modded peer, Peers.Drain takes the
 * messages queued for it, and Peers.Wire with OrbitNet.Payload builds a received body. Scenes made
 * with server: false play a client in the given slot.
 */
using System.IO;
using System.Linq;
using SimpleOrbit.Core;
using SimpleOrbit.Features;
using Steamworks;
using UnityEngine;
using Xunit;

public class MultiplayerTests
{
    /// <summary>
    /// Door body: the sender's slot index as an int, then the open flag.
    /// </summary>
    static byte[] Door(int idx, bool open) => Peers.Wire(OrbitNet.Payload(w => { w.Write(idx); w.Write(open); }));

    [Fact]
    public void AModdedHostAnswersHellosAndRelaysDoorsOnlyFromTheSlotsOwner()
    {
        var s = Game.New();
        s.Run(1);
        Peers.Join(s, 1);
        Peers.Join(s, 2);
        // A newly joined peer is sent the roster and the current look at once.
        var toOne = Peers.Drain(s, 1).Select(m => m.Name).ToList();
        Assert.Contains("SimpleOrbit.Roster", toOne);
        Assert.Contains("SimpleOrbit.Look", toOne);

        var cmm = s.Net.CustomMessagingManager;
        // Peer 1 claims slot 2's door, so the host ignores it and relays nothing to peer 2.
        cmm.Receive("SimpleOrbit.Door", 1, Door(2, true));
        Assert.True(s.Door.shipDoorsAnimator.GetBool("Closed"));
        Assert.Empty(Peers.Drain(s, 2));
        // A claim for its own slot opens the door and is relayed to the other peer.
        cmm.Receive("SimpleOrbit.Door", 1, Door(1, true));
        Assert.False(s.Door.shipDoorsAnimator.GetBool("Closed"));
        Assert.Contains(Peers.Drain(s, 2), m => m.Name == "SimpleOrbit.Door");

        // A leaver's mask is not replayed to a later joiner.
        cmm.Receive("SimpleOrbit.Mask", 1, Peers.Wire(OrbitNet.Payload(w => { w.Write(1); w.Write(true); for (int i = 0; i < 3; i++) w.Write(0f); w.Write(true); w.Write(true); w.Write(0f); w.Write(0f); })));
        // Slot 1 leaving must drop its stored mask, so peer 3 joining afterwards is sent none.
        s.Net.Disconnect(1);
        Peers.Join(s, 3);
        Assert.DoesNotContain(Peers.Drain(s, 3), m => m.Name == "SimpleOrbit.Mask");

        // Turning sync off takes the link down by the next frame.
        Game.Set("SyncWithModdedPlayers", false);
        s.Run(1);
        Assert.False(OrbitNet.On);
    }

    [Fact]
    public void ClientsFollowTheHostsLookAndModeAndGoBackToTheirOwnWhenSyncIsOff()
    {
        var s = Game.New();
        Game.Set("SkyPalette", SimpleOrbit.SkyPaletteChoice.Violet);
        Peers.Join(s, 1);
        var look = Peers.Drain(s, 1);
        // Changing the mode on the host sends a second batch, kept to replay to the client below.
        Game.Set("OrbitMode", SimpleOrbit.OrbitMode.PhysicsOnly);
        var physicsOnly = Peers.Drain(s, 1);

        // A new scene as the client in slot 1; the host's batches are replayed as if from slot 0.
        s = Game.New(1, server: false);
        s.Run(61);
        var cmm = s.Net.CustomMessagingManager;
        foreach (var m in look) cmm.Receive(m.Name, 0, m.Data);
        Assert.Equal(SimpleOrbit.SkyPaletteChoice.Violet, LookSync.Palette);
        Assert.True(SimpleOrbit.Plugin.ModeAllowsVisuals);
        foreach (var m in physicsOnly) cmm.Receive(m.Name, 0, m.Data);
        Assert.False(SimpleOrbit.Plugin.ModeAllowsVisuals);
        // With sync off the client drops the host's palette and mode, returning to Auto with
        // visuals allowed.
        Game.Set("SyncWithModdedPlayers", false);
        s.Run(1);
        Assert.Equal(SimpleOrbit.SkyPaletteChoice.Auto, LookSync.Palette);
        Assert.True(SimpleOrbit.Plugin.ModeAllowsVisuals);
    }

    // A P2P frame as the plug-in writes it: magic, kind, sender slot, then the payload.
    static byte[] Frame(byte kind, int sender, byte[] body)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The magic value, then a one-byte kind and the four-byte sender slot; a null body leaves
        // a header-only frame.
        w.Write(1332888147u); w.Write(kind); w.Write(sender);
        if (body != null) w.Write(body);
        return ms.ToArray();
    }

    [Fact]
    public void WithoutAModdedHostClientsLinkOverSteamAndTrustOnlyTheSlotsAccount()
    {
        var s = Game.New(1, server: false);
        s.All[2].isPlayerControlled = s.All[3].isPlayerControlled = true;
        // Forty seconds of frames with slots 2 and 3 controlled lets the client start sending to
        // their Steam accounts.
        s.Run(60 * 40);
        Assert.Contains(SteamNetworking.Outbox, p => p.To == Link.SteamBase + 2);
        ulong two = Link.SteamBase + 2, three = Link.SteamBase + 3;
        // A kind 1 frame from each account, under its own slot, links both peers.
        SteamNetworking.Deliver(two, 21327, Frame(1, 2, null));
        SteamNetworking.Deliver(three, 21327, Frame(1, 3, null));
        s.Run(1);
        var door = OrbitNet.Payload(w => { w.Write(2); w.Write(true); });
        // Account three sends a door frame in slot 2's name; it is not slot 2's account, so the
        // door stays closed.
        SteamNetworking.Deliver(three, 21327, Frame(3, 2, door));
        s.Run(1);
        Assert.True(s.Door.shipDoorsAnimator.GetBool("Closed"));
        // The same frame from slot 2's own account opens it.
        SteamNetworking.Deliver(two, 21327, Frame(3, 2, door));
        s.Run(1);
        Assert.False(s.Door.shipDoorsAnimator.GetBool("Closed"));
    }

    [Fact]
    public void AVoiceBetweenTheCabinAndOutsideGoesByIntercomUntilBothAreInside()
    {
        var s = Game.New();
        var speaker = s.All[1];
        speaker.isPlayerControlled = true;
        // Speaker at x 60, outside while the local player is in the cabin: the voice goes 2D with
        // the low-pass override and the high-pass filter on.
        speaker.transform.position = new Vector3(60, 0, 0);
        s.Run(2);
        var voice = speaker.currentVoiceChatAudioSource;
        Assert.Equal(0f, voice.spatialBlend);
        Assert.Equal(4000f, voice.GetComponent<OccludeAudio>().lowPassOverride);
        Assert.True(voice.GetComponent<AudioHighPassFilter>().enabled);
        // Both in the cabin: full 3D and the high-pass filter off.
        speaker.transform.position = new Vector3(-4, 0, 0);
        s.Run(2);
        Assert.Equal(1f, voice.spatialBlend);
        Assert.False(voice.GetComponent<AudioHighPassFilter>().enabled);
        // Heard from outside (through the open door): the ears are on the local player.
        UnityEngine.InputSystem.Keyboard.current.Press(UnityEngine.InputSystem.Key.O); s.Run(30);
        s.Local.transform.position = new Vector3(70, 0, 0);
        s.Run(2);
        Assert.Equal(0f, voice.spatialBlend);
    }
}
