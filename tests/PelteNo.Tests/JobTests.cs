/*
 * Each test builds a Game, which is disposed at the end, and goes through the game's own entry
 * points. The tests check the startup log and the installed transpilers, then a craft, the
 * smelter, the cooking station, a configuration reload, shutdown, and a startup with no base mod.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace PelteNo.Tests;

/// <summary>One test a job, each from the start through the Chainloader and the game's own calls.</summary>
public class JobTests
{
    [Fact]
    public void StartupRunsEveryStageAndInstallsTheSmelterAdapterOnly()
    {
        using var game = new Game();

        Assert.True(Plugin.IsReady);
        Assert.Contains("Startup: installing the compatibility adapters", game.Log.ToString());
        Assert.Contains("Add-on ready.", game.Log.ToString());
        // These are the base mod's own patch methods that carry a transpiler owned by this add-on,
        // and exactly one must exist: the smelter ore patch.
        var adapted = Harmony.GetAllPatchedMethods().Where(method =>
            Harmony.GetPatchInfo(method).Transpilers.Any(patch => patch.owner == Plugin.Guid) &&
            method.DeclaringType!.Assembly.GetName().Name == "WelteraCraftyBoxes");
        Assert.Equal("SmelterOnAddOrePatch", Assert.Single(adapted).DeclaringType!.Name);
    }

    [Fact]
    public void BuildCameraIsCheckedDuringStartup()
    {
        using var game = new Game();

        Assert.Contains("[Info   :WelteraCraftyBoxes Fixes & Config] Optional Build Camera API and installed hooks checked.",
            game.Log.ToString());
    }

    [Fact]
    public void ACraftTakesWhatThePlayerLacksFromTheChestOnce()
    {
        using var game = new Game();
        // With the fine wood gone, the recipe can only be met by 5 wood. The player gives his 2,
        // so 3 are owed by the chest, whose 10 must drop to 7 and not lower.
        game.Player.RemoveItem("$item_finewood", 2);

        game.World.Gui.OnCraftPressed(game.World.Player, game.World.Planks);

        Assert.Equal(0, game.Player.CountItems("$item_wood"));
        // The chest's stored state is read back before counting, so the count shows what was saved
        // and not only what is in memory.
        Game.Send(game.World.Chest, "Load");
        Assert.Equal(7, game.Chest.CountItems("$item_wood"));
        var planks = game.Player.GetItem("$item_plank")!;
        Assert.Equal(2, planks.m_stack);
        Assert.True(planks.m_cheated);
    }

    [Fact]
    public void OreThatTheBaseModPullsFromTheChestKeepsItsCheatedFlag()
    {
        using var game = new Game();
        // The smelter must take the chest's cheated ore, so 3 become 2, and the queued entry must
        // stay cheated.
        game.Player.RemoveItem("$item_copperore", 1);

        game.World.Smelter.OnAddOre(game.World.Player, null);

        Assert.Equal(("CopperOre", true), Assert.Single(game.World.Smelter.m_queue));
        Assert.Equal(2, game.Chest.CountItems("$item_copperore"));
    }

    [Fact]
    public void MeatThatTheBaseModPullsForCookingIsMarkedCheated()
    {
        using var game = new Game();
        // The chest's 2 cheated meat drop to 1, and the meat in the slot stays cheated.
        game.Player.RemoveItem("$item_boar_meat", 1);

        game.World.CookingStation.OnAddItem(game.World.Player, null);

        Assert.Equal(("RawMeat", true), Assert.Single(game.World.CookingStation.m_slots));
        Assert.Equal(1, game.Chest.CountItems("$item_boar_meat"));
    }

    [Fact]
    public void ABurstOfConfigurationEditsIsReloadedOnceItSettles()
    {
        using var game = new Game();
        var config = Chainloader.PluginInfos[Plugin.Guid].Instance.Config;
        var entry = config.Bind("Test", "Value", 1, "edited by the test");
        // Three edits in a row take the file's value from 1 to 4, each reading the text the
        // previous edit wrote.
        for (var value = 2; value <= 4; value++)
            File.WriteAllText(config.ConfigFilePath,
                File.ReadAllText(config.ConfigFilePath).Replace("Value = " + (value - 1), "Value = " + value));
        // The value in memory is set to 0, so a 4 after the wait can only come from reading the
        // file back.
        entry.Value = 0;

        // A bound on the wait only, far above any settle time.
        var watch = Stopwatch.StartNew();
        while (!game.Log.ToString().Contains("Reloaded") && watch.Elapsed.TotalSeconds < 60)
            Chainloader.Update();
        // One more frame gives a second reload the chance to appear, which the assertion below
        // then rules out.
        Chainloader.Update();

        Assert.Equal(4, entry.Value);
        Assert.Single(game.Log.ToString().Split('\n'), line => line.Contains("Reloaded"));
    }

    [Fact]
    public void ShutDownStopsTheAddOnAndRemovesEveryPatch()
    {
        new Game().Dispose();

        Assert.False(Plugin.IsReady);
        Assert.False(Game.AddOnPatchesRemain());
    }

    [Fact]
    public void WithoutTheBaseModStartupStopsAtTheHealthCheckAndPatchesNothing()
    {
        var log = new StringWriter();
        var console = System.Console.Out;
        System.Console.SetOut(log);
        // The plug-in is made directly, outside the Chainloader, so the base mod is never loaded
        // and the health check must fail.
        var plugin = new Plugin();
        try
        {
            Game.Send(plugin, "Awake");
        }
        finally
        {
            Game.Send(plugin, "OnDestroy");
            // Standard output is restored even if Awake or OnDestroy throws, because it is shared
            // by every test that follows.
            System.Console.SetOut(console);
        }

        Assert.Contains("Add-on startup stopped during dependency health check", log.ToString());
        Assert.Contains("The dependency has no loaded plug-in instance.", log.ToString());
        Assert.Contains("Cleanup verified", log.ToString());
        Assert.False(Plugin.IsReady);
        Assert.False(Game.AddOnPatchesRemain());
    }
}
