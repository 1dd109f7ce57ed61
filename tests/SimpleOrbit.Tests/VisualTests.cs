/*
 * Checks what orbit shows: the space volume with the baked sky and moon, the bake cache on disk,
 * the classic star sphere, fog, shooting stars and the routing rumble. Bakes run on a worker
 * thread, so tests that need the look wait in UntilShown, which steps frames with short real
 * sleeps. Tests then land and check that the game's own scene comes back.
 */
using System.IO;
using System.Linq;
using System.Threading;
using SimpleOrbit.Features;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

public class VisualTests
{
    /// <summary>
    /// Found by name on each read, so it reads null once the volume is destroyed.
    /// </summary>
    static Volume Space => Object.FindObjectsOfType<Volume>().FirstOrDefault(v => v.name == "SimpleOrbit_SpaceVolume");

    // Frames with the bake's worker given real time, until the look is shown.
    static void UntilShown(ShipScene s)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        // Stops when the volume exists and the backdrop is up, or after 60 seconds of real time,
        // when the assert below fails.
        while ((Space == null || !SpaceView.BackdropUp) && clock.Elapsed.TotalSeconds < 60) { s.Frame(); Thread.Sleep(2); }
        Assert.NotNull(Space);
    }

    [Fact]
    public void InOrbitTheSkyAndMoonAreBakedShownCachedAndRestoredOnLanding()
    {
        var s = Game.New();
        UntilShown(s);
        var pbs = Space.sharedProfile.components.OfType<PhysicallyBasedSky>().Single();
        var sky = (Cubemap)pbs.spaceEmissionTexture.value;
        // The emission cubemap is 256 pixels wide and its face data holds bright bytes, so the sky
        // is not blank.
        Assert.Equal(256, sky.width);
        Assert.Contains(sky.Data[4][0], b => b > 60);
        Assert.NotNull(pbs.groundColorTexture.value);
        // The game's planet mesh is hidden while the baked moon is shown.
        Assert.False(s.Planet.GetComponent<MeshRenderer>().enabled);
        // The worker saves the bake after the look is up.
        LookCache.Displayed.Job?.Wait();
        // Cache files are named after the moon, here experimentation, with the .sobake extension.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(Game.Dir, "BepInEx", "cache", "SimpleOrbit"), "experimentation-*.sobake"));
        var before = pbs.spaceRotation.value;
        s.Run(120);
        // 120 frames must turn the space rotation.
        Assert.NotEqual(before, pbs.spaceRotation.value);

        s.Land(); s.Run(2);
        Assert.Null(Space);
        Assert.True(s.Planet.GetComponent<MeshRenderer>().enabled);

        // A new lobby over the same moon: loaded from disk, not baked.
        s = Game.New();
        UntilShown(s);
        // The second scene finds the saved bake and reports a cache hit.
        Assert.True(LookCache.Displayed.CacheHit);
    }

    [Fact]
    public void PhysicsOnlyShowsNoVisualsButTheDoorStillOpens()
    {
        var s = Game.New();
        // PhysicsOnly leaves no volume at all and keeps the planet mesh on, but the door key still
        // works.
        Game.Set("OrbitMode", SimpleOrbit.OrbitMode.PhysicsOnly);
        s.Run(120);
        Assert.Empty(Object.FindObjectsOfType<Volume>());
        Assert.True(s.Planet.GetComponent<MeshRenderer>().enabled);
        Keyboard.current.Press(Key.O); s.Run(2);
        Assert.False(s.Door.shipDoorsAnimator.GetBool("Closed"));
    }

    [Fact]
    public void TheClassicSkyTurnsAtSpeedTimesMultiplierAndThePlanetCirclesUntilLanding()
    {
        var s = Game.New();
        Game.Set("SpaceStyle", SimpleOrbit.SpaceStyle.Classic);
        s.Run(60 * 20);
        float a = s.StarSphere.transform.eulerAngles.y;
        Vector3 planet = s.Sor.planetContainer.position;
        s.Run(60 * 10);
        // Ten seconds at the product 0.6 × 0.7 per second turns the sphere 4.2 degrees, checked to
        // one decimal place.
        Assert.Equal(0.6f * 0.7f * 10f, Mathf.DeltaAngle(a, s.StarSphere.transform.eulerAngles.y), 1);
        Assert.NotEqual(planet, s.Sor.planetContainer.position);
        s.Land(); s.Run(2);
        Assert.Equal(0f, s.StarSphere.transform.eulerAngles.y, 3);
        // Landing resets the yaw to 0 and the planet container to (0, -60, 200).
        Assert.Equal(new Vector3(0, -60, 200), s.Sor.planetContainer.position);
    }

    [Fact]
    public void FogIsOffInOrbitAndBackOnLanding()
    {
        var s = Game.New();
        // The one local fog is disabled in orbit while a volume with a disabled Fog override is
        // present; landing enables it again and removes the no-fog volume.
        var local = Object.FindObjectsOfType<LocalVolumetricFog>().Single();
        s.Run(2);
        Assert.False(local.enabled);
        Assert.Contains(Object.FindObjectsOfType<Volume>(), v => v.sharedProfile.components.OfType<Fog>().Any(f => !f.enabled.value));
        s.Land(); s.Run(2);
        Assert.True(local.enabled);
        Assert.DoesNotContain(Object.FindObjectsOfType<Volume>(), v => v.name == "SimpleOrbit_NoFogVolume");
    }

    [Fact]
    public void AShootingStarCrossesTheGeneratedSkyNowAndThen()
    {
        var s = Game.New();
        Game.Set("ShootingStarGapMinutes", 2f);
        UntilShown(s);
        MeshRenderer streak = null;
        // With a 2-minute gap, up to four minutes of frames at 60 per second are allowed to catch
        // a streak.
        for (int i = 0; i < 60 * 60 * 4 && streak == null; i++)
        {
            s.Frame();
            // A streak is any enabled mesh renderer named with Star, other than the star sphere.
            streak = Object.FindObjectsOfType<MeshRenderer>().FirstOrDefault(r => r.name.Contains("Star") && r.enabled && r.gameObject.name != "StarSphere");
        }
        Assert.NotNull(streak);
        s.Land(); s.Run(2);
        // Unity's bool check on a destroyed object: the streak is gone after landing.
        Assert.False(streak);
    }

    [Fact]
    public void RoutingPlaysTheRumbleWithTheMotorAndShakeThenFadesOut()
    {
        var s = Game.New();
        Game.Set("DebugLogging", true);
        s.Run(2);
        s.Route(1);
        // The confirm screen already started the next moon's bake.
        Assert.Contains(BepInEx.Logging.ManualLogSource.Lines, l => l.Contains("pre-generating 56-Vow (route confirm screen)"));
        s.Run(90);
        var rumble = Object.FindObjectsOfType<AudioSource>().Where(a => a.isPlaying).ToList();
        Assert.Contains(rumble, a => a.clip.name == "ShipMotor");
        Assert.True(s.Hud.Shakes > 0);
        s.Run(60 * 15);
        // Fifteen seconds on, every audio source has stopped.
        Assert.DoesNotContain(Object.FindObjectsOfType<AudioSource>(), a => a.isPlaying);
    }
}
