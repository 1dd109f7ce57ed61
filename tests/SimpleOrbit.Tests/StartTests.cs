/*
 * Loads the plug-in through Game.New as the mod loader would, then checks the config sections,
 * that every Harmony patch class has a patch applied under the owner id local.simpleorbit, and
 * that one frame of the runner brings the link up.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SimpleOrbit.Core;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginLoadsAsBepInExDoesWithEveryPatchApplied()
    {
        var s = Game.New();
        var cfg = File.ReadAllText(Path.Combine(Game.Dir, "BepInEx", "config", "local.simpleorbit.cfg"));
        foreach (var section in new[] { "[1. General]", "[2. Door]", "[6. Space]", "[7. Moon]", "[11. Voice]" }) Assert.Contains(section, cfg);

        var patchClasses = typeof(SimpleOrbit.Plugin).Assembly.GetTypes()
            .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
        // The count must exceed 40, so an empty reflection scan cannot pass.
        Assert.True(patchClasses.Count > 40);
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Finalizers).Concat(i.Transpilers))
            .Where(p => p.owner == "local.simpleorbit").Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // Names of patch classes with no applied prefix, postfix, finalizer or transpiler; the
        // list must be empty.
        Assert.Empty(patchClasses.Where(t => !applied.Contains(t)).Select(t => t.Name));

        // StartOfRound.Start made the runner, and a frame runs its ticks: the link comes up.
        Assert.NotNull(OrbitRunner.Instance);
        s.Frame();
        Assert.True(OrbitNet.On);
    }
}
