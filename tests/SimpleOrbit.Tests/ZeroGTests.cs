/*
 * Plays zero gravity in a live ship scene: Outside opens the door and puts the local player 70 m
 * out, past ZeroGDistance, and tests then apply forces, hold and use the jetpack, drop items, ask
 * for the magnet, eject from the cruiser and read the ship marker. Results come from the character
 * controller, HUD tips, the GUI draw log and the sent RPC log.
 */
using System.Linq;
using SimpleOrbit.Features;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class ZeroGTests
{
    // Door open, the local player 70 m out, past ZeroGDistance.
    static ShipScene Outside()
    {
        var s = Game.New();
        Keyboard.current.Press(Key.O); s.Run(30);
        // No frames are run here, so each test decides how long to settle.
        s.Local.transform.position = new Vector3(70, 0, 0);
        return s;
    }

    [Fact]
    public void FarFromTheShipThePlayerFloatsSlowsToAHoverAndTakesNoGravityDamage()
    {
        var s = Outside();
        // A push of 50 shows as a speed of about 25 to 30 in the first frames, then drag brings a
        // full stop at unchanged height within 400 frames.
        s.Local.externalForceAutoFade = new Vector3(50, 0, 0);
        s.Run(2);
        Assert.True(ZeroG.Active);
        Assert.InRange(s.Local.thisController.velocity.magnitude, 25f, 30.01f);
        s.Run(400);
        Assert.Equal(0f, s.Local.thisController.velocity.magnitude);
        Assert.Equal(0f, s.Local.transform.position.y, 3);
        // Gravity damage of 500 leaves the weightless player alive.
        s.Local.DamagePlayer(500, true, true, CauseOfDeath.Gravity);
        Assert.False(s.Local.isPlayerDead);

        // Heading back at speed: the warning; inside the zone, gravity is back.
        s.Local.transform.position = new Vector3(65, 0, 0);
        // At x 65, pitched and turned toward the ship with the jetpack on, so the player flies
        // back in fast enough for the warning.
        s.Local.transform.localEulerAngles = new Vector3(90, 270, 0);
        s.Hold(s.Local, s.Jetpack); s.Use(s.Local, true);
        s.Run(90);
        Assert.Contains(s.Hud.Tips, t => t.StartsWith("GRAVITY DETECTED"));
        s.Run(60);
        // Inside the zone zero-g ends, the jetpack is switched off and the pitch returns to 0.
        Assert.False(ZeroG.Active);
        Assert.False(s.Jetpack.jetpackActivated);
        Assert.Equal(0f, s.Local.transform.localEulerAngles.x, 3);
        // Jetpack mode was held: the server is told once that the player left it.
        Assert.Single(GameRpc.Sent, l => l.Contains("DisableJetpackModeServerRpc"));
    }

    [Fact]
    public void AnActiveJetpackThrustsUpToTheCapAndItsCrashRayIsSuppressed()
    {
        var s = Outside();
        // A cap of 10 against a thrust of 200, so the speed check below proves the clamp.
        Game.Set("ZeroGMaxSpeed", 10f);
        s.Hold(s.Local, s.Jetpack);
        s.Jetpack.Thrust = 200f;
        // A wall right above: the vanilla crash ray would kill.
        var wall = new GameObject("Wall") { layer = 8 };
        // A layer 8 box 12 above the player, in the path of the upward thrust.
        wall.transform.position = new Vector3(70, 12, 0);
        wall.AddComponent<BoxCollider>().size = new Vector3(20, 1, 20);
        s.Use(s.Local, true);
        s.Run(120);
        Assert.False(s.Local.isPlayerDead);
        // After 120 frames the player is alive, at the cap and more than 3 up.
        Assert.Equal(10f, s.Local.thisController.velocity.magnitude, 2);
        Assert.True(s.Local.transform.position.y > 3f);
    }

    [Fact]
    public void AnItemDroppedIntoSpaceComesBackIntoTheShip()
    {
        var s = Outside();
        s.Run(2);
        s.Hold(s.Local, s.Flashlight);
        s.Local.DiscardHeldObject();
        // Dropped in space, the flashlight lands inside the ship's inner room, and the placement
        // RPC ends with two true flags.
        Assert.True(s.Sor.shipInnerRoomBounds.bounds.Contains(s.Flashlight.transform.position));
        Assert.Contains(GameRpc.Sent, l => l.Contains("PlaceObjectServerRpc(Flashlight") && l.EndsWith("True, True)"));
    }

    [Fact]
    public void InOrbitOthersCannotSwitchTheMagnetAndTheHostCan()
    {
        var s = Game.New();
        // Slot 1 asking in orbit is refused and the magnet is sent as off; slot 0, the host, is
        // obeyed.
        Link.AskMagnet(s, true, 1);
        Assert.False(s.Sor.magnetOn);
        Assert.Contains(GameRpc.Sent, l => l.Contains("SetMagnetOnClientRpc(False)"));
        Link.AskMagnet(s, true, 0);
        Assert.True(s.Sor.magnetOn);
        // The lever's request is judged the same way.
        Link.AskMagnet(s, true, 1, lever: true);
        Assert.False(s.Sor.magnetLever.boolValue);
        Link.AskMagnet(s, true, 0, lever: true);
        Assert.True(s.Sor.magnetLever.boolValue);
    }

    [Fact]
    public void TheCruiserEjectThrowsFarInOrbit()
    {
        var s = Game.New();
        s.Cruiser.currentDriver = s.Local;
        for (int i = 0; i < 2; i++)
        {
            s.Run(2);
            s.Local.externalForceAutoFade = Vector3.zero;
            s.Cruiser.SpringDriverSeatClientRpc();
            // On each of two ejects the upward force is four times the spring force, so the boost
            // holds after the first.
            Assert.Equal(4f * s.Cruiser.springForce, s.Local.externalForceAutoFade.y, 3);
        }
    }

    [Fact]
    public void TheMarkerPointsAtTheShipWithItsDistanceOrAnArrowWhenBehind()
    {
        var s = Outside();
        // Yaw 270 faces the ship from x 70: a label with the rounded distance and a texture turned
        // 45 degrees.
        s.Local.transform.eulerAngles = new Vector3(0, 270, 0);
        s.Run(2);
        Assert.Contains(GUI.Drawn, d => d.What == "label:SHIP 70 m");
        var facing = GUI.Drawn.First(d => d.What == "texture");
        // Yaw 90 faces away; the last texture drawn is the edge arrow.
        s.Local.transform.eulerAngles = new Vector3(0, 90, 0);
        s.Run(1);
        var behind = GUI.Drawn.Last(d => d.What == "texture");
        // On screen a diamond (the square turned 45°); behind, an arrow at the screen's edge.
        Assert.Equal(45f, facing.Angle);
        Assert.NotEqual(45f, behind.Angle);
        Assert.True(behind.Where.y < 100f || behind.Where.y > 900f || behind.Where.x < 100f || behind.Where.x > 1800f);
    }

    [Fact]
    public void WhileMaskedTheJetpackIsFedToModdedPeersAndVanillaCatchesUpAfter()
    {
        var s = Game.New();
        s.Run(1);
        Peers.Join(s, 1);
        Keyboard.current.Press(Key.O); s.Run(30);
        Peers.Drain(s, 1);
        s.Hold(s.Local, s.Jetpack);
        s.Use(s.Local, true);
        // With the door open the switch goes to the modded peer as a Feed message, not as the
        // game's own RPC.
        Assert.DoesNotContain(GameRpc.Sent, l => l.Contains("ActivateItemRpc"));
        Assert.Contains(Peers.Drain(s, 1), m => m.Name == "SimpleOrbit.Feed");
        Keyboard.current.Press(Key.O); s.Run(30);
        // Closing the door sends the game's RPC with the held state.
        Assert.Contains(GameRpc.Sent, l => l.Contains("ActivateItemRpc(True, True)"));

        // The other way: a modded peer's switch drives this copy of the jetpack it holds.
        s.Local.DiscardHeldObject();
        s.Hold(s.All[1], s.Jetpack);
        s.Jetpack.jetpackActivated = false;
        // Feed body: slot 1, the jetpack kind, the item's network id and two flags; receiving it
        // sets the local copy active.
        var feed = SimpleOrbit.Core.OrbitNet.Payload(w => { w.Write(1); w.Write(PeerSync.FJetpack); w.Write(s.Jetpack.NetworkObjectId); w.Write(true); w.Write(true); });
        s.Net.CustomMessagingManager.Receive("SimpleOrbit.Feed", 1, Peers.Wire(feed));
        Assert.True(s.Jetpack.jetpackActivated);
    }
}
