// Stand-in for the game Valheim (its assembly_valheim classes): the members that the add-on, the base
// mod and Build Camera call, each doing its work on plain in-memory data. Not the game: no network,
// rendering, input or physics; RPCs are delivered to the local handler, saves stay in memory.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    private void Awake() => m_itemData.m_dropPrefab ??= gameObject;

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_cheated;
        public GameObject? m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "";
            public int m_maxQuality = 1;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// Always appends a new stack and returns true; the game's inventory first tops up matching
    /// stacks and returns false when no slot is free.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        m_inventory.Add(item);
        return true;
    }

    /// <summary>Items below the world's current level don't count and aren't taken.</summary>
    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevelBased = true) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) &&
        (!worldLevelBased || item.m_worldLevel >= Game.m_worldLevel);

    public int CountItems(string name, int quality = -1)
    {
        var count = 0;
        foreach (var item in m_inventory)
            if (Matches(item, name, quality))
                count += item.m_stack;
        return count;
    }

    public ItemDrop.ItemData? GetItem(string name, int quality = -1) =>
        m_inventory.Find(item => Matches(item, name, quality));

    public bool ItemCheated(string name, int quality, bool worldLevelBased) =>
        m_inventory.Exists(item => Matches(item, name, quality, worldLevelBased) && item.m_cheated);

    /// <summary>Takes the amount from the matching stacks in inventory order.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0)
                break;
            if (!Matches(item, name, itemQuality, worldLevelBased))
                continue;
            var taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
                m_inventory.Remove(item);
        }
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
            return false;
        if (--item.m_stack == 0)
            m_inventory.Remove(item);
        return true;
    }
}

public static class Game
{
    public static int m_worldLevel;
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        // Stable across processes as the game's hash is, but it yields other values than the
        // game's, so hashes stored by the game don't match these.
        var hash = 2166136261;
        foreach (var c in text)
            hash = (hash ^ c) * 16777619;
        return unchecked((int)hash);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance = null!;
    public readonly List<GameObject> m_items = new();

    private void Awake() => instance = this;

    public GameObject? GetItemPrefab(string name) => m_items.Find(item => item.name == name);

    public GameObject? GetItemPrefab(int hash) => m_items.Find(item => item.name.GetStableHashCode() == hash);
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Delegate> m_functions = new();

    /// <summary>
    /// True while a game object is attached; the game's view is valid only while it holds a live
    /// ZDO.
    /// </summary>
    public bool IsValid() => gameObject != null;

    public void Register(string name, Delegate function) => m_functions[name] = function;

    /// <summary>Every peer here is local, so the call goes straight to the registered handler.</summary>
    public void InvokeRPC(string method, params object[] parameters) =>
        m_functions[method].DynamicInvoke(parameters);
}

public class StatusEffect
{
    public string m_name = "";
    public string m_tooltip = "";
}

public class Character : MonoBehaviour
{
    public readonly List<StatusEffect> m_statusEffects = new();

    public void Message(int type, string msg, int amount, string? icon, int priority) =>
        Console.WriteLine("[message] " + msg);
}

public class Player : Character
{
    public static Player? m_localPlayer;
    private readonly Inventory m_inventory = new();
    private readonly HashSet<string> m_knownMaterial = new();
    public int m_placementUpdates;

    public void SetLocalPlayer() => m_localPlayer = this;

    /// <summary>
    /// Empty here; the game's Player.Update handles input and calls UpdatePlacement every frame.
    /// </summary>
    private void Update()
    {
    }

    public Inventory GetInventory() => m_inventory;

    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);

    public void UpdatePlacement(bool takeInput, float dt) => m_placementUpdates++;

    /// <summary>The first requirement that one quality of the inventory covers on its own.</summary>
    public ItemDrop.ItemData? GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel,
        out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (var requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null)
                continue;
            var shared = requirement.m_resItem.m_itemData.m_shared;
            var need = requirement.GetAmount(qualityLevel) * craftMultiplier;
            for (var quality = 0; need > 0 && quality <= shared.m_maxQuality; quality++)
            {
                if (inventory.CountItems(shared.m_name, quality) < need)
                    continue;
                amount = need;
                extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                return inventory.GetItem(shared.m_name, quality);
            }
        }
        amount = 0;
        extraAmount = 0;
        return null;
    }

    /// <summary>Discovery asks whether the materials are known, crafting whether they are held.</summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        var any = false;
        foreach (var requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null)
                continue;
            var name = requirement.m_resItem.m_itemData.m_shared.m_name;
            var enough = discover ? IsMaterialKnown(name)
                : m_inventory.CountItems(name) >= requirement.GetAmount(qualityLevel) * amount;
            if (!enough && !piece.m_requireOnlyOneIngredient)
                return false;
            any |= enough;
        }
        return any || !piece.m_requireOnlyOneIngredient;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1,
        int multiplier = 1)
    {
        foreach (var requirement in requirements)
            if (requirement.m_resItem != null)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name,
                    requirement.GetAmount(qualityLevel) * multiplier, itemQuality);
    }
}

public class PlayerController : MonoBehaviour
{
    public bool TakeInput() => Player.m_localPlayer != null;
}

public class GameCamera : MonoBehaviour
{
    public float m_updates;

    private void UpdateCamera(float dt) => m_updates += dt;
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop? m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item = null!;
    public Piece.Requirement[] m_resources = Array.Empty<Piece.Requirement>();
    public int m_amount = 1;
    public bool m_requireOnlyOneIngredient;
    public float m_qualityResultAmountMultiplier = 1;

    /// <summary>
    /// The crafted amount. A single-ingredient recipe also names the item and amount that it
    /// consumes, and a higher ingredient quality crafts more.
    /// </summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData? singleReqItem, int craftMultiplier = 1)
    {
        var amount = m_amount;
        need = 0;
        singleReqItem = null;
        if (m_requireOnlyOneIngredient && Player.m_localPlayer != null)
        {
            singleReqItem = Player.m_localPlayer.GetFirstRequiredItem(Player.m_localPlayer.GetInventory(), this,
                quality, out need, out var extraAmount, craftMultiplier);
            if (singleReqItem != null)
                amount += (int)Mathf.Ceil((singleReqItem.m_quality - 1) * m_amount * m_qualityResultAmountMultiplier) +
                          extraAmount;
        }
        return amount * craftMultiplier;
    }
}

public class InventoryGui : MonoBehaviour
{
    private Recipe? m_craftRecipe;

    /// <summary>What the crafting screen's craft button calls.</summary>
    public void OnCraftPressed(Player player, Recipe recipe)
    {
        m_craftRecipe = recipe;
        DoCrafting(player);
    }

    private void DoCrafting(Player player)
    {
        if (m_craftRecipe == null || !player.HaveRequirementItems(m_craftRecipe, false, 1))
            return;
        var amount = m_craftRecipe.GetAmount(1, out var need, out var singleReqItem);
        var inventory = player.GetInventory();
        var cheated = CraftCheated(inventory, m_craftRecipe.m_resources);
        if (m_craftRecipe.m_requireOnlyOneIngredient)
        {
            if (singleReqItem == null)
                return;
            inventory.RemoveItem(singleReqItem.m_shared.m_name, need, singleReqItem.m_quality, true);
        }
        else
        {
            player.ConsumeResources(m_craftRecipe.m_resources, 1);
        }
        var crafted = m_craftRecipe.m_item.m_itemData.Clone();
        crafted.m_stack = amount;
        crafted.m_cheated = cheated;
        inventory.AddItem(crafted);
    }

    /// <summary>A craft is cheated when the inventory holds a cheated item of one of its resources.</summary>
    private static bool CraftCheated(Inventory inventory, Piece.Requirement[] resources)
    {
        foreach (var requirement in resources)
            if (requirement.m_resItem != null &&
                inventory.ItemCheated(requirement.m_resItem.m_itemData.m_shared.m_name, -1, true))
                return true;
        return false;
    }
}

public class Container : MonoBehaviour
{
    private Inventory m_inventory = new();
    private List<ItemDrop.ItemData> m_saved = new();

    private void Awake() => Load();

    private void Load()
    {
        m_inventory = new Inventory();
        foreach (var item in m_saved)
            m_inventory.AddItem(item.Clone());
    }

    public Inventory GetInventory() => m_inventory;

    public void Save() => m_saved = m_inventory.GetAllItems().ConvertAll(item => item.Clone());
}

public class ItemConversion
{
    public ItemDrop m_from = null!;
    public ItemDrop m_to = null!;

    /// <summary>The first inventory item that one of the conversions takes.</summary>
    public static ItemDrop.ItemData? Find(List<ItemConversion> conversions, Inventory inventory)
    {
        foreach (var conversion in conversions)
            if (inventory.GetItem(conversion.m_from.m_itemData.m_shared.m_name) is { } item)
                return item;
        return null;
    }
}

/// <summary>Smelters, cooking stations and fermenters: a conversion list and the RPC view.</summary>
public abstract class Machine : MonoBehaviour
{
    public readonly List<ItemConversion> m_conversion = new();
    protected ZNetView m_nview = null!;

    protected void Register(string name, Delegate handler)
    {
        m_nview = GetComponent<ZNetView>()!;
        m_nview.Register(name, handler);
    }
}

public class Smelter : Machine
{
    public ItemDrop m_fuelItem = null!;
    public readonly List<(string ore, bool cheated)> m_queue = new();
    public int m_fuel;

    private void Awake()
    {
        Register("RPC_AddOre", new Action<string, bool>((name, cheated) => m_queue.Add((name, cheated))));
        Register("RPC_AddFuel", new Action(() => m_fuel++));
    }

    public ItemDrop.ItemData? FindCookableItem(Inventory inventory) => ItemConversion.Find(m_conversion, inventory);

    /// <summary>
    /// No checks beyond the inventory here. The game's smelter refuses ore that its conversions
    /// don't take, even when the item is passed in, and refuses ore once its queue is full.
    /// </summary>
    public bool OnAddOre(Player user, ItemDrop.ItemData? item)
    {
        item ??= FindCookableItem(user.GetInventory());
        if (item == null || !user.GetInventory().RemoveOneItem(item))
            return false;
        m_nview.InvokeRPC("RPC_AddOre", item.m_dropPrefab!.name, item.m_cheated);
        return true;
    }

    /// <summary>
    /// No fuel cap here either; the game's smelter refuses fuel once it holds its maximum.
    /// </summary>
    public bool OnAddFuel(Player user, ItemDrop.ItemData? item)
    {
        item ??= user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name);
        if (item == null || !user.GetInventory().RemoveOneItem(item))
            return false;
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
}

public class CookingStation : Machine
{
    public readonly List<(string item, bool cheated)> m_slots = new();

    private void Awake() =>
        Register("RPC_AddItem", new Action<string, bool>((name, cheated) => m_slots.Add((name, cheated))));

    public ItemDrop.ItemData? FindCookableItem(Inventory inventory) => ItemConversion.Find(m_conversion, inventory);

    /// <summary>Puts the given item, or the first cookable one that the user carries, on a slot.</summary>
    public bool OnAddItem(Player user, ItemDrop.ItemData? item)
    {
        // No free-slot check: the game's station refuses an item when all its slots are taken, and
        // also refuses a given item that no conversion takes.
        item ??= FindCookableItem(user.GetInventory());
        if (item == null || !user.GetInventory().RemoveOneItem(item))
            return false;
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab!.name, item.m_cheated);
        return true;
    }
}

public class Fermenter : Machine
{
    public string? m_content;
    public bool m_contentCheated;

    private enum Status
    {
        Empty,
        Fermenting
    }

    private void Awake() => Register("RPC_AddItem", new Action<int, bool>((hash, cheated) =>
    {
        m_content = ObjectDB.instance.GetItemPrefab(hash)!.name;
        m_contentCheated = cheated;
    }));

    private Status GetStatus() => m_content == null ? Status.Empty : Status.Fermenting;

    private bool IsItemAllowed(ItemDrop.ItemData item) =>
        m_conversion.Exists(conversion => conversion.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public ItemDrop.ItemData? FindCookableItem(Inventory inventory) => ItemConversion.Find(m_conversion, inventory);

    public bool OnAddItem(Player user, ItemDrop.ItemData? item)
    {
        if (GetStatus() != Status.Empty)
            return false;
        item ??= FindCookableItem(user.GetInventory());
        if (item == null || !IsItemAllowed(item) || !user.GetInventory().RemoveOneItem(item))
            return false;
        m_nview.InvokeRPC("RPC_AddItem", item.m_dropPrefab!.name.GetStableHashCode(), item.m_cheated);
        return true;
    }
}

/// <summary>
/// Empty here, as are the three classes below: only the types exist, while the game's classes carry
/// their own state, behaviour and RPCs.
/// </summary>
public class Fireplace : MonoBehaviour
{
}

public class ShieldGenerator : MonoBehaviour
{
}

public class Turret : MonoBehaviour
{
}

public class WearNTear : MonoBehaviour
{
}
