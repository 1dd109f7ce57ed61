/*
 * Tests ZeroGMath's pure functions with plain floats and bools and no scene: flight stepping with
 * drag and a cap, the old steering, carried-over speed, gravity-ahead prediction, item and magnet
 * decisions, eject force, tilt and yaw, and jetpack resync.
 */
using SimpleOrbit.Core;
using Xunit;

public class ZeroGMathTests
{
    [Fact]
    public void FlightStepDragsToAnExactStopInAboutFourSecondsCapsAndThrusts()
    {
        float vx = 30f, vy = 0f, vz = 0f, t = 0f;
        while (vx > 0f && t < 10f)
        {
            // From 30 with no thrust, steps of 1/60 s must bring vx to exactly 0 after 3.5 to 4.5
            // s; the loop gives up at 10 s.
            ZeroGMath.FlyStep(ref vx, ref vy, ref vz, false, 0f, 1f, 0f, 15f, 1.2f, 30f, 1f / 60f);
            t += 1f / 60f;
        }
        Assert.Equal(0f, vx);
        Assert.InRange(t, 3.5f, 4.5f);

        // Thrust along the jetpack's axis, never past the cap.
        for (int i = 0; i < 600; i++)
            ZeroGMath.FlyStep(ref vx, ref vy, ref vz, true, 0f, 2f, 0f, 15f, 1.2f, 30f, 1f / 60f);
        Assert.Equal(0f, vx);
        Assert.Equal(30f, vy, 3);

        // The older steering takes the game's push and drags only when there is none.
        vx = vy = vz = 0f;
        // A push of 60 on z is cut to the cap of 10 in one step.
        ZeroGMath.Step(ref vx, ref vy, ref vz, 0f, 0f, 60f, 1.2f, 10f, 0.5f);
        Assert.Equal(10f, vz, 3);
        // With no push the next step drags vz below 10 but not to a stop.
        ZeroGMath.Step(ref vx, ref vy, ref vz, 0f, 0f, 0f, 1.2f, 10f, 0.5f);
        Assert.InRange(vz, 0.1f, 9.9f);

        float cx = 0f, cy = -20f, cz = 0f;
        // The carried vertical speed of -20 is limited to a magnitude of 8.
        ZeroGMath.CarryOver(ref cx, ref cy, ref cz, 8f);
        Assert.Equal(-8f, cy, 3);
    }

    [Fact]
    public void GravityAheadOnlyWhenCoastingBackEndsInsideTheZone()
    {
        // 70 m out, heading in at 20 m/s: the coast (about 12 m) ends inside 60 m.
        Assert.True(ZeroGMath.GravityAhead(70f, 0f, 0f, -20f, 0f, 0f, 1.2f, 60f));
        // Slowly: stops well outside.
        Assert.False(ZeroGMath.GravityAhead(70f, 0f, 0f, -1f, 0f, 0f, 1.2f, 60f));
        // Flying away, or floating still.
        Assert.False(ZeroGMath.GravityAhead(70f, 0f, 0f, 30f, 0f, 0f, 1.2f, 60f));
        Assert.False(ZeroGMath.GravityAhead(70f, 0f, 0f, 0f, 0f, 0f, 1.2f, 60f));
    }

    [Fact]
    public void ItemReturnMagnetRefusalAndEjectDecisions()
    {
        // A return needs the first flag and is blocked by the fifth, or by the fourth when the
        // third is set.
        Assert.True(ZeroGMath.ShouldReturnItem(true, true, false, false, false));
        Assert.True(ZeroGMath.ShouldReturnItem(true, true, true, false, false));
        Assert.False(ZeroGMath.ShouldReturnItem(true, true, true, true, false));
        Assert.False(ZeroGMath.ShouldReturnItem(true, true, false, false, true));
        Assert.False(ZeroGMath.ShouldReturnItem(false, true, false, false, false));

        // A refusal needs the second flag and is lifted by the third or the fourth.
        Assert.True(ZeroGMath.RefuseMagnetRequest(true, true, false, false, true));
        Assert.False(ZeroGMath.RefuseMagnetRequest(true, true, true, false, true));
        Assert.False(ZeroGMath.RefuseMagnetRequest(true, false, false, false, true));
        Assert.False(ZeroGMath.RefuseMagnetRequest(true, true, false, true, true));

        // Both flags set give an extra of 30 from 10 and 4; the second false gives none.
        Assert.Equal(30f, ZeroGMath.EjectExtra(true, true, 10f, 4f));
        Assert.Equal(0f, ZeroGMath.EjectExtra(true, false, 10f, 4f));
    }

    [Fact]
    public void TiltWrapsAtThreeSixtyAndUprightYawFollowsTheLook()
    {
        // 359 and 1 are 2 degrees apart across the wrap, within the limit of 2; 0 and 340 are 20
        // apart.
        Assert.False(ZeroGMath.IsTilted(359f, 1f, 2f));
        Assert.True(ZeroGMath.IsTilted(0f, 340f, 2f));
        Assert.True(ZeroGMath.IsTilted(90f, 0f, 2f));
        // Looking along +x gives a yaw of 90.
        Assert.Equal(90f, ZeroGMath.UprightYaw(1f, 0f, 0f, 0f, 1f, 0f), 3);
        // Looking straight down, the head points where the player faced.
        Assert.Equal(180f, ZeroGMath.UprightYaw(0f, -1f, 0f, 0f, 0f, -1f), 3);
    }

    [Fact]
    public void JetpackResyncFeedsPeersWhileMaskedAndResendsVanillaAfter()
    {
        // Masked with the jetpack on: peers are fed and vanilla is not resent; afterwards one
        // resend and no feed.
        ZeroGMath.JetpackResync(true, false, true, true, out bool resend, out bool feed);
        Assert.False(resend); Assert.True(feed);
        ZeroGMath.JetpackResync(false, false, true, false, out resend, out feed);
        Assert.True(resend); Assert.False(feed);
    }
}
