/*
 * Tests for the auto-fishing plug-in feed newline-separated commands such as give, equip, press,
 * wait, fish, biome, turn and show to the shared Host, then check the local player's messages,
 * inventory counts and live floats. The static constructor writes the config and loads the plug-in
 * once. Each instance constructor spawns a new player and resets every setting a test may change,
 * because the config entries are static and outlive a test. Parallel runs are disabled since all
 * tests share Host, Player.m_localPlayer and those entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AFKFishing;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays a new player's commands through the start; the plug-in is loaded once, from a config file
// that sets RecastSeconds only.
public class JobTests
{
    /// <summary>
    /// The starting kit of a rod, 20 plain bait and the rod in hand; the bait counts asserted below
    /// go down from this 20.
    /// </summary>
    private const string Ready = "give FishingRod\ngive FishingBait 20\nequip FishingRod\n";
    private const string Config = "BepInEx/config/AFKFishing.cfg";

    static JobTests()
    {
        // The file must exist before Host.Load so the plug-in reads RecastSeconds 12 from it; the
        // Load test then checks that the other defaults were written back beside it.
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText(Config, "[General]\nRecastSeconds = 12\n");
        Host.Load();
    }

    public JobTests()
    {
        // Settings are reset after the spawn because an earlier test may have left LineCount,
        // CastDelay or the other switches changed.
        Host.Spawn();
        (Plugin.ModEnabled.Value, Plugin.LineCount.Value, Plugin.CastDelay.Value) = (true, 1, 1f);
        (Plugin.SpawnFishIfNone.Value, Plugin.SpawnDelay.Value) = (false, 20f);
        (Plugin.NoStamina.Value, Plugin.NoDurability.Value) = (false, false);
    }

    /// <summary>
    /// Always read through Player.m_localPlayer, so after Host.Spawn it shows the new player's
    /// messages.
    /// </summary>
    private static List<string> Messages => Player.m_localPlayer.m_messages;

    private static string Play(string commands)
    {
        // A new writer on each call means the returned text covers only these commands.
        var output = new StringWriter();
        Host.Out = output;
        // Lines run in order; a trailing newline would also pass an empty line to Host.Run.
        foreach (string line in commands.Split('\n')) Host.Run(line);
        return output.ToString();
    }

    // A new player plays the commands; the last message they got.
    private static string Last(string commands)
    {
        // Spawning here lets one test call Last several times, each time starting from an empty
        // inventory and message list.
        Host.Spawn();
        Play(commands);
        return Messages.Last();
    }

    /// <summary>
    /// Adds up the stacks in every slot whose prefab has this name, so split stacks count together;
    /// gives 0 when none are held.
    /// </summary>
    private static int Count(string item) => Player.m_localPlayer.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);

    [Fact]
    public void Load_TakesTheConfigFileWritesTheDefaultsAndPatches()
    {
        Assert.Equal(12f, Plugin.RecastSeconds.Value);
        string file = File.ReadAllText(Config);
        Assert.Contains("RecastSeconds = 12", file);
        Assert.Contains("ToggleKey = F6", file);
        Assert.Contains("SpawnDelay = 20", file);
        // Adding or removing a patch in the plug-in changes this expected count of 8.
        Assert.Equal(8, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void Toggle_StartsAndStops()
    {
        Play(Ready + "press F6\npress F6");
        Assert.Equal(new[] { "Auto fishing started (F6 to stop)", "Auto fishing stopped" }, Messages);
    }

    [Fact]
    public void Toggle_RefusedWithoutRodAndIgnoredInMenu()
    {
        // The first press comes before the rod is equipped and is refused; the second is made in
        // the menu and gives no message at all.
        Play("give FishingRod\npress F6\nequip FishingRod\nmenu\npress F6\nwait 1");
        Assert.Equal(new[] { "Hold a fishing rod to start auto fishing" }, Messages);
    }

    [Fact]
    public void Toggle_StopsSilentlyWhenDisabledOrDead()
    {
        Play(Ready + "press F6");
        Plugin.ModEnabled.Value = false;
        Play("wait 1");
        Plugin.ModEnabled.Value = true;
        Play("press F6");
        Player.m_localPlayer.m_dead = true;
        Play("wait 1");
        Player.m_localPlayer.m_dead = false;
        Play("press F6");
        // Turning the mod off or dying ends the run without a message, so each later press starts
        // it again: three start messages and nothing else.
        Assert.Equal(Enumerable.Repeat("Auto fishing started (F6 to stop)", 3), Messages);
    }

    [Fact]
    public void Cast_AfterStartThenCastDelayAfterTheFloatIsGone()
    {
        Plugin.CastDelay.Value = 5f;
        // With CastDelay 5 the first cast lands between 0.16 and 0.22 s, when bait goes from 20 to
        // 19. The perch is caught within 12 s with no new bait spent. The next cast follows
        // CastDelay after the float is gone, within the next 3 s.
        Play(Ready + "fish Perch 2 14\npress F6\nwait 0.16");
        Assert.Equal(20, Count("FishingBait"));
        Play("wait 0.06");
        Assert.Equal(19, Count("FishingBait"));
        Play("wait 12");
        Assert.Equal((1, 19), (Count("Perch"), Count("FishingBait")));
        Play("wait 3");
        Assert.Equal(18, Count("FishingBait"));
    }

    [Fact]
    public void Cast_StopsWhenInventoryFullBaitOutOrRodGone()
    {
        // Each case goes through Last, so it starts from a new player.
        Assert.Equal("Auto fishing stopped: inventory full", Last(Ready + "give Perch 30\npress F6\nwait 0.5"));
        Assert.Equal("Auto fishing stopped: out of bait", Last("give FishingRod\nequip FishingRod\npress F6\nwait 0.5"));
        Assert.Equal("Auto fishing stopped (no fishing rod in hand)", Last(Ready + "press F6\nunequip\nwait 0.1"));
    }

    [Fact]
    public void Bait_NearbyFishFirstClosestCountingMoreThenRegionThenBiome()
    {
        const string Baits = "give FishingBaitForest 5\ngive FishingBaitSwamp 5\n";
        // When fish are near, they decide the bait even in BlackForest, so plain bait is chosen;
        // with no fish, the region or biome picks it.
        Assert.Equal("Bait: Fishing bait", Last("biome BlackForest\n" + Ready + Baits + "fish Pike 6 22\nfish Perch 0 15\npress F6\nwait 0.3"));
        Assert.Equal("Bait: Forest bait", Last("biome BlackForest\n" + Ready + Baits + "press F6\nwait 0.3"));
        Assert.Equal("Bait: Swamp bait", Last("biome Swamp\n" + Ready + Baits + "press F6\nwait 0.3"));
    }

    [Fact]
    public void Bait_NoneCarriedIsSaidOnce()
    {
        // The missing Swamp bait is reported only once in 16 s, while plain bait is still cast (20
        // to 19).
        Play("biome Swamp\n" + Ready + "press F6\nwait 16");
        Assert.Equal(19, Count("FishingBait"));
        Assert.Equal(new[] { "Auto fishing started (F6 to stop)", "You need Swamp bait to fish here",
            "No fish near the float - try another spot, recasting" }, Messages);
    }

    [Fact]
    public void Hook_FishNearTheFloatOrSpawnsOne()
    {
        string output = Play(Ready + "fish Perch 2 14\npress F6\nwait 2\nshow");
        Assert.Contains("$msg_fishing_hooked", Messages);
        Assert.Contains("Fish stat 1", output);

        Host.Spawn();
        (Plugin.SpawnFishIfNone.Value, Plugin.SpawnDelay.Value) = (true, 2f);
        Play(Ready + "press F6\nwait 3");
        Assert.DoesNotContain("$msg_fishing_hooked", Messages);
        Play("wait 2");
        Assert.Contains("$msg_fishing_hooked", Messages);
    }

    [Fact]
    public void Reel_BringsTheHookedFishIn()
    {
        string output = Play(Ready + "fish Perch 2 14\npress F6\nwait 12\nshow");
        Assert.Contains("You caught a Perch", Messages);
        Assert.Contains("Perch 1", output);
    }

    [Fact]
    public void Recast_TakesTheFloatInAndSaysWhy()
    {
        // Past RecastSeconds of 12, the float is taken in and its bait given back: 20 bait and no
        // floats left.
        Assert.Equal("No fish near the float - try another spot, recasting", Last(Ready + "press F6\nwait 14.2"));
        Assert.Equal((20, 0), (Count("FishingBait"), FishingFloat.GetAllInstances().Count));
        Assert.Equal("Fish nearby don't take Fishing bait - try another bait, recasting", Last(Ready + "fish Pike 2 14\npress F6\nwait 14.2"));
        // Turned away from the water, the float lands on ground and the recast comes by 7.5 s.
        Assert.Equal("Float landed out of water - face open water, recasting", Last(Ready + "turn 180\npress F6\nwait 7.5"));
    }

    [Fact]
    public void Lines_ThrowsExtraLinesOnOpenWaterApart()
    {
        // Three lines take three bait (20 to 17), and each float lies in water at least 3 units
        // from the others in XZ.
        Plugin.LineCount.Value = 3;
        Play(Ready + "press F6\nwait 3");
        List<FishingFloat> floats = FishingFloat.GetAllInstances();
        Assert.Equal((3, 17), (floats.Count, Count("FishingBait")));
        Assert.All(floats, f => Assert.True(f.IsInWater()));
        Assert.All(floats, f => Assert.All(floats.Where(o => o != f), o => Assert.True(Utils.DistanceXZ(f.transform.position, o.transform.position) >= 3f)));

        Assert.Equal("Casting 2 of 3 lines (not enough bait)", Last("give FishingRod\ngive FishingBait 2\nequip FishingRod\npress F6\nwait 0.3"));
        Assert.Equal("Casting 2 of 3 lines (not enough free inventory slots)", Last(Ready + "give Perch 28\npress F6\nwait 0.3"));
        Assert.Equal("Casting 1 of 3 lines (only room for 1 in the water in front of you)", Last(Ready + "turn 180\npress F6\nwait 0.3"));
    }

    [Fact]
    public void NoEscape_HookedFishStaysWhileAutoFishing()
    {
        Play(Ready + "fish Perch 2 14\npress F6\nwait 2");
        // With no stamina the hooked fish must still stay on, and its float remains out.
        Player.m_localPlayer.m_stamina = 0f;
        string output = Play("wait 20\nshow");
        Assert.DoesNotContain("The fish got away", Messages);
        Assert.Contains("floats out 1", output);
    }

    [Fact]
    public void NoStamina_NoneSpentReeling()
    {
        Plugin.NoStamina.Value = true;
        Assert.Contains("Stamina 100.0", Play(Ready + "fish Perch 2 14\npress F6\nwait 12\nshow"));
        Player.m_localPlayer.m_stamina = 0f;
        // The second catch still succeeds with stamina at zero.
        Play("fish Perch 2 14\nwait 12");
        Assert.Equal(2, Count("Perch"));
    }

    [Fact]
    public void NoDurability_RodRefilled()
    {
        Plugin.NoDurability.Value = true;
        Assert.Contains("(durability 100/100)", Play(Ready + "press F6\nwait 1\nshow"));
    }
}
