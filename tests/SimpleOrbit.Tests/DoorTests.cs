/*
 * Drives a fresh ship scene from Game.New with key presses, button uses, landing and config
 * changes, and checks the door through the animator's Closed flag, the leaf position, the exterior
 * and ladder objects and the sent RPC log. Each test advances frames with Run; 30 frames is the
 * settling time used after each toggle.
 */
using System.Linq;
using SimpleOrbit.Features;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

public class DoorTests
{
    /// <summary>
    /// Reads the state from the game's own door animator, so the tests check what the game sees;
    /// true means closed.
    /// </summary>
    static bool Closed(ShipScene s) => s.Door.shipDoorsAnimator.GetBool("Closed");

    [Fact]
    public void KeyAndButtonsOpenAndCloseTheDoorAndTheLeverClosesIt()
    {
        var s = Game.New();
        // After 30 frames the left leaf has travelled fully out to z -2.5.
        Keyboard.current.Press(Key.O); s.Run(30);
        Assert.False(Closed(s));
        Assert.Equal(-2.5f, s.LeftLeaf.localPosition.z);
        // While the orbit door is in use, the game's own door RPC is held back.
        s.Sor.SetDoorsClosedServerRpc(true);
        // GameRpc.Sent is a log of sent calls as strings, so a substring search proves the game's
        // RPC never went out.
        Assert.DoesNotContain(GameRpc.Sent, l => l.Contains("SetDoorsClosedServerRpc"));
        s.StopButton.Interact(s.Local.transform); s.Run(30);
        Assert.True(Closed(s));
        s.StartButton.Interact(s.Local.transform); s.Run(30);
        Assert.False(Closed(s));
        // Landing must close the door within two frames.
        s.Land(); s.Run(2);
        Assert.True(Closed(s));

        // A name that is no key: no key toggles, the buttons still work.
        s.Orbit(); s.Run(30);
        // With a key name that parses to no key, pressing O must leave the door closed.
        Game.Set("DoorToggleKey", "Bogus");
        Keyboard.current.Press(Key.O); s.Run(30);
        Assert.True(Closed(s));
        // Only 2 frames here, so the animator flag must flip as soon as the button is used.
        s.StartButton.Interact(s.Local.transform); s.Run(2);
        Assert.False(Closed(s));
    }

    [Fact]
    public void AFallOffTheShipIsRescuedOrKills()
    {
        var s = Game.New();
        Keyboard.current.Press(Key.O); s.Run(30);
        // Walking along x for 300 frames carries the player out of the open door; the rescue
        // brings them back inside with a tip and leaves the door open.
        s.Local.Walk = new Vector3(3, 0, 0); s.Run(300); s.Local.Walk = Vector3.zero;
        Assert.True(s.Local.isInHangarShipRoom);
        Assert.Contains(s.Hud.Tips, t => t.Contains("Back inside"));
        Assert.False(Closed(s));

        // Under Kill a drift past SafetyDistance kills, though the player is weightless out there.
        Game.Set("FallBehaviour", SimpleOrbit.FallMode.Kill);
        // The first move to x 70 stays inside the 100 limit and the second to x 150 passes it;
        // each gets 2 frames to be noticed.
        Game.Set("SafetyDistance", 100f);
        s.Local.transform.position = new Vector3(70, 3, 0); s.Run(2);
        s.Local.transform.position = new Vector3(150, 3, 0); s.Run(2);
        Assert.True(s.Local.isPlayerDead);
        Assert.Contains(GameRpc.Sent, l => l.EndsWith("KillPlayerServerRpc(Gravity)"));
        Assert.True(Closed(s));
    }

    [Fact]
    public void ExteriorAndLaddersShowWhileTheDoorIsOpenAndGoBackAfter()
    {
        var s = Game.New();
        Keyboard.current.Press(Key.O); s.Run(30);
        Assert.NotNull(GameObject.Find("SimpleOrbit_Exterior"));
        Assert.True(s.Ladder.gameObject.activeSelf && s.Ladder.interactable);
        Keyboard.current.Press(Key.O); s.Run(30);
        Assert.Null(GameObject.Find("SimpleOrbit_Exterior"));
        Assert.False(s.Ladder.gameObject.activeSelf || s.Ladder.interactable);
    }

    [Fact]
    public void OthersSeeThePanelPoseWhileOpenAndTheRealOneAfter()
    {
        var s = Game.New();
        Keyboard.current.Press(Key.O); s.Run(30);
        s.Local.Walk = new Vector3(3, 0, 0); s.Run(60); s.Local.Walk = Vector3.zero;
        GameRpc.Sent.Clear(); s.Run(12);
        // Every position update in the 12-frame window carries the same fixed pose, printed to two
        // decimals.
        Assert.All(GameRpc.Sent.Where(l => l.Contains("PositionRpc")), l => Assert.Contains("(6.80, 0.00, -3.50)", l));
        Keyboard.current.Press(Key.O); s.Run(30);
        GameRpc.Sent.Clear(); s.Run(12);
        Assert.Contains(GameRpc.Sent, l => l.Contains("PositionRpc") && !l.Contains("(6.80, 0.00, -3.50)"));

        Game.Set("OthersSeeYouAt", SimpleOrbit.MaskSpot.WhereYouOpened);
        Keyboard.current.Press(Key.O); s.Run(30);
        GameRpc.Sent.Clear(); s.Run(12);
        Assert.DoesNotContain(GameRpc.Sent, l => l.Contains("(6.80, 0.00, -3.50)"));
    }
}
