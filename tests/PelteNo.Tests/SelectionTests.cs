/*
 * Tests the single-ingredient crafting selection in a started game. Each test builds a fresh game
 * and asks SingleIngredientCrafting.Select for a plan for one plank at quality 1. It then checks
 * which sources the plan uses, when no plan is given, and how crafting and removal follow that
 * plan.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace PelteNo.Tests;

/// <summary>
/// The single-ingredient selection in the started game: planks from 2 fine wood or 5 wood. Each
/// test drops the player's 2 fine wood first, so that he holds 2 wood and the chest in range 10.
/// </summary>
public class SelectionTests
{
    private static Game Start()
    {
        var game = new Game();
        game.Player.RemoveItem("$item_finewood", 2);
        return game;
    }

    private static SingleIngredientCrafting.Plan? Select(Game game) =>
        SingleIngredientCrafting.Select(game.World.Player, game.World.Planks, 1, 1);

    [Fact]
    public void ThePlayerComesBeforeTheChestAndQualitiesAreNeverMixed()
    {
        using var game = Start();

        var plan = Select(game)!;
        // The player's 2 wood come first and the chest adds the other 3 of the 5. A null Container
        // marks the player as the source.
        Assert.Equal(new[] { 2, 3 }, plan.Sources.Select(source => source.Amount));
        Assert.Null(plan.Sources[0].Container);

        game.Chest.RemoveItem("$item_wood", 10);
        // With the chest emptied, the player holds five wood in all, but split over two qualities,
        // so there is no plan.
        World.Stock(game.Player, World.Item(game.World.Wood, 1), World.Item(game.World.Wood, 2, quality: 2));
        Assert.Null(Select(game));
    }

    [Fact]
    public void AChestGivesOnlyWhatTheBaseModAllows()
    {
        using var game = Start();
        var leave = (ConfigEntry<int>)AccessTools.Field("WelteraCraftyBoxes.WelteraCraftyBoxesPlugin:mLeaveInContainers").GetValue(null)!;

        // Eight of the chest's 10 wood must now stay in the chest, which leaves 2 plus the
        // player's 2, short of 5.
        leave.Value = 8;

        Assert.Null(Select(game));
    }

    [Fact]
    public void NoChestIsReadInsideAMachineOrInfrastructureCallOrWhilePullingIsPrevented()
    {
        using var game = Start();

        WelteraCallContext.EnterMachine();
        // Machine calls nest: after two enters and one exit the call is still inside a machine.
        WelteraCallContext.EnterMachine();
        WelteraCallContext.ExitMachine();
        Assert.Null(Select(game));
        WelteraCallContext.ExitMachine();
        WelteraCallContext.EnterInfrastructure();
        Assert.Null(Select(game));
        WelteraCallContext.ExitInfrastructure();
        game.World.Player.m_statusEffects.Add(new StatusEffect { m_name = "Preventing Pulling" });
        Assert.Null(Select(game));
        game.World.Player.m_statusEffects.Clear();
        // Once every guard is lifted, the same game gives a plan again.
        Assert.NotNull(Select(game));
    }

    [Fact]
    public void TheCraftedItemIsCheatedOnlyWhenTheSelectedSourcesAre()
    {
        using var game = Start();
        // The flagged fine wood is 1, short of the 2 the recipe needs, so the plan takes the
        // player's 5 wood and the chest keeps its 10.
        World.Stock(game.Player, World.Item(game.World.FineWood, 1, true), World.Item(game.World.Wood, 3));

        game.World.Gui.OnCraftPressed(game.World.Player, game.World.Planks);

        Assert.False(game.Player.GetItem("$item_plank")!.m_cheated);
        Assert.Equal(10, game.Chest.CountItems("$item_wood"));
    }

    [Fact]
    public void AConsumptionThatBreaksTheSelectionRemovesNothing()
    {
        using var game = Start();
        var plan = Select(game)!;
        SingleIngredientCrafting.Current = new SingleIngredientCrafting.CraftScope
        {
            Player = game.World.Player, Recipe = game.World.Planks, Selection = plan
        };
        try
        {
            // A request for 4 does not match the plan's 5, so it throws.
            Assert.Throws<InvalidOperationException>(() => SingleIngredientCrafting.RemoveItems(game.Player, "$item_wood", 4, 1, true));
            game.Chest.RemoveItem("$item_wood", 8);
            // The chest now holds 2 of the 3 the plan takes from it, so even the matching request
            // throws.
            Assert.Throws<InvalidOperationException>(() => SingleIngredientCrafting.RemoveItems(game.Player, "$item_wood", 5, 1, true));
            // The failed removals left the player's 2 wood in place.
            Assert.Equal(2, game.Player.CountItems("$item_wood"));
            Assert.Throws<InvalidOperationException>(() => SingleIngredientCrafting.RemoveItems(game.Player, "$item_wood", 5, 1, true));
        }
        finally
        {
            // Current is static, so it is cleared even when an assertion fails.
            SingleIngredientCrafting.Current = null;
        }
    }
}
