// Stand-in for the game's process (Valheim started by the BepInEx loader): loads the plug-ins of a
// folder through the Chainloader, plays one short session in a small world and prints what each step
// did, then runs frames until standard input ends, and ends the plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

/// <summary>
/// Loads the plug-ins from the folder in the first argument (else out/plugins/default) and plays
/// the World session once. It then calls Chainloader.Update every 50 ms on the main thread until a
/// background thread sees standard input close and sets the shared flag through Volatile, and
/// finally stops the plug-ins.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        Chainloader.Start(args.Length > 0 ? args[0] : Path.Combine("out", "plugins", "default"));
        new World().Play();
        var ended = false;
        new Thread(() =>
        {
            while (Console.ReadLine() != null)
            {
            }
            Volatile.Write(ref ended, true);
        }) { IsBackground = true }.Start();
        Console.WriteLine("Running frames until standard input ends.");
        while (!Volatile.Read(ref ended))
        {
            Chainloader.Update();
            Thread.Sleep(50);
        }
        Chainloader.Stop();
    }
}

/// <summary>
/// A player with a chest in range and one out of range, a smelter, a cooking station, a fermenter and
/// a single-ingredient recipe: planks from 2 fine wood or 5 wood.
/// </summary>
public sealed class World
{
    public readonly Player Player;
    public readonly Container Chest, FarChest;
    public readonly Smelter Smelter;
    public readonly CookingStation CookingStation;
    public readonly Fermenter[] Fermenters;
    public readonly InventoryGui Gui;
    public readonly Recipe Planks;
    public readonly ItemDrop Wood, FineWood, Plank, CopperOre, Copper, Coal, RawMeat, CookedMeat, MeadBase, Mead;

    public World()
    {
        new GameObject("_GameMain").AddComponent<ObjectDB>();
        Wood = Prefab("Wood", "$item_wood");
        FineWood = Prefab("FineWood", "$item_finewood");
        Plank = Prefab("Plank", "$item_plank");
        CopperOre = Prefab("CopperOre", "$item_copperore");
        Copper = Prefab("Copper", "$item_copper");
        Coal = Prefab("Coal", "$item_coal");
        RawMeat = Prefab("RawMeat", "$item_boar_meat");
        CookedMeat = Prefab("CookedMeat", "$item_boar_meat_cooked");
        MeadBase = Prefab("MeadBaseTasty", "$item_meadbasetasty");
        Mead = Prefab("MeadTasty", "$item_mead_tasty");
        Player = Place<Player>("Player", 0);
        Player.SetLocalPlayer();
        Chest = Place<Container>("piece_chest_wood(Clone)", 5);
        FarChest = Place<Container>("piece_chest_wood(Clone)", 100);
        Smelter = Machine<Smelter>("smelter", CopperOre, Copper);
        Smelter.m_fuelItem = Coal;
        CookingStation = Machine<CookingStation>("piece_cookingstation", RawMeat, CookedMeat);
        Fermenters = new[] { Machine<Fermenter>("fermenter", MeadBase, Mead), Machine<Fermenter>("fermenter", MeadBase, Mead) };
        Gui = Place<InventoryGui>("InventoryGui", 0);
        Planks = new Recipe
        {
            name = "Recipe_Plank", m_item = Plank, m_amount = 2, m_requireOnlyOneIngredient = true,
            m_resources = new[] { new Piece.Requirement { m_resItem = FineWood, m_amount = 2 }, new Piece.Requirement { m_resItem = Wood, m_amount = 5 } }
        };
        // The player can pay for planks with his own 2 fine wood but not with his 2 wood, since 5
        // are needed. So the first craft uses his stock, and the second can only be met with 3
        // more wood from the chest at 5.
        Stock(Player.GetInventory(), Item(FineWood, 2, true), Item(Wood, 2), Item(CopperOre, 1, true), Item(RawMeat, 1, true),
            Item(MeadBase, 1, true));
        Player.AddKnownItem(Wood.m_itemData);
        Player.AddKnownItem(FineWood.m_itemData);
        Stock(Chest.GetInventory(), Item(Wood, 10, true), Item(CopperOre, 3, true), Item(RawMeat, 2, true), Item(MeadBase, 1, true));
        Stock(FarChest.GetInventory(), Item(FineWood, 10));
        Chest.Save();
        FarChest.Save();
    }

    public static ItemDrop.ItemData Item(ItemDrop prefab, int stack, bool cheated = false, int quality = 1)
    {
        var item = prefab.m_itemData.Clone();
        item.m_stack = stack;
        item.m_cheated = cheated;
        item.m_quality = quality;
        return item;
    }

    public static void Stock(Inventory inventory, params ItemDrop.ItemData[] items)
    {
        foreach (var item in items)
            inventory.AddItem(item);
    }

    private static ItemDrop Prefab(string name, string sharedName)
    {
        var prefab = new GameObject(name).AddComponent<ItemDrop>();
        prefab.m_itemData.m_shared.m_name = sharedName;
        prefab.m_itemData.m_shared.m_maxQuality = 4;
        ObjectDB.instance.m_items.Add(prefab.gameObject);
        return prefab;
    }

    private static T Place<T>(string name, float x) where T : Component, new()
    {
        var gameObject = new GameObject(name);
        gameObject.transform.position = new Vector3(x, 0, 0);
        gameObject.AddComponent<ZNetView>();
        return gameObject.AddComponent<T>();
    }

    private static T Machine<T>(string name, ItemDrop from, ItemDrop to) where T : global::Machine, new()
    {
        var machine = Place<T>(name, 3);
        machine.m_conversion.Add(new ItemConversion { m_from = from, m_to = to });
        return machine;
    }

    public static string Describe(Inventory inventory) => string.Join(", ", inventory.GetAllItems()
        .Select(item => item.m_stack + " " + item.m_shared.m_name + " q" + item.m_quality + (item.m_cheated ? " (cheated)" : ""))
        .DefaultIfEmpty("nothing"));

    /// <summary>Each step twice: with what the player carries, then with what only the chest in range holds.</summary>
    public void Play()
    {
        Console.WriteLine("The player carries " + Describe(Player.GetInventory()) + "\nThe chest in range holds " +
                          Describe(Chest.GetInventory()) + "\nThe chest out of range holds " + Describe(FarChest.GetInventory()));
        for (var round = 0; round < 2; round++)
        {
            Console.WriteLine(round == 0 ? "\n== With what the player carries" : "\n== With what only the chest in range holds");
            Gui.OnCraftPressed(Player, Planks);
            Console.WriteLine("Crafted planks: the player carries " + Describe(Player.GetInventory()) + "; the chest in range holds " +
                              Describe(Chest.GetInventory()));
            Smelter.OnAddOre(Player, null);
            Console.WriteLine("Added ore: the smelter's queue holds " + Flags(Smelter.m_queue));
            CookingStation.OnAddItem(Player, null);
            Console.WriteLine("Cooked: the cooking station's slots hold " + Flags(CookingStation.m_slots));
            Fermenters[round].OnAddItem(Player, null);
            Console.WriteLine("Filled fermenter " + (round + 1) + ": the fermenters hold " +
                              Flags(Fermenters.Select(fermenter => (fermenter.m_content ?? "nothing", fermenter.m_contentCheated))));
        }
        Console.WriteLine("\nThe player carries " + Describe(Player.GetInventory()) + "\nThe chest in range holds " + Describe(Chest.GetInventory()));
    }

    private static string Flags(IEnumerable<(string name, bool cheated)> contents) =>
        string.Join(", ", contents.Select(content => content.name + (content.cheated ? " (cheated)" : "")).DefaultIfEmpty("nothing"));
}
