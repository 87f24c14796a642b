/*
 * Replaces the game's choice of ingredient, for recipes that need only one of their listed
 * ingredients, with a plan made here. Select walks the requirements and quality levels, first
 * using only the local player's inventory and then also nearby container inventories. It keeps the
 * first combination whose amounts IngredientAllocation covers exactly. The GetFirstRequiredItem
 * postfix stores that plan in the thread-static Current scope, which the DoCrafting prefix opens
 * and its finalizer restores. Inside the scope, the requirements check, the cheated check and the
 * transpiled RemoveItem call all read the same plan. Outside a scope, availability is recomputed
 * and removal goes straight to the inventory.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PelteNo;

/// <summary>
/// Makes one choice for a recipe's single ingredient. The selected source,
/// amount and quality drive both the availability display and consumption.
/// </summary>
internal static class SingleIngredientCrafting
{
    /// <summary>
    /// Each thread has its own copy; it is set only by the DoCrafting prefix, restored by its
    /// finalizer, and null outside a one-ingredient craft by the local player.
    /// </summary>
    [ThreadStatic] internal static CraftScope? Current;

    /// <summary>
    /// An item counts only at the exact quality, at or above the current world level, and with a
    /// positive stack.
    /// </summary>
    private static bool Matches(ItemDrop.ItemData? item, string name, int quality) =>
        item != null && item.m_shared?.m_name == name && item.m_quality == quality &&
        item.m_worldLevel >= Game.m_worldLevel && item.m_stack > 0;

    private static ItemDrop.ItemData? FirstItem(Inventory inventory, string name, int quality)
    {
        foreach (var item in inventory.GetAllItems())
        {
            if (Matches(item, name, quality))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// A chest offers the smaller of its count at this quality and the bridge's allowed removal,
    /// clamped at zero; the bridge is given the count across all qualities. For example, 8 at this
    /// quality, 12 overall and an allowance of 5 give 5.
    /// </summary>
    private static int AvailableInChest(Inventory inventory, string name, int quality) =>
        Math.Min(inventory.CountItems(name, quality), Math.Max(0,
            WelteraRuntimeBridge.GetAllowedRemoval(inventory.CountItems(name))));

    internal static Plan? Select(Player player, Recipe recipe, int qualityLevel, int multiplier)
    {
        // Only the local player's one-ingredient recipes with a positive multiplier are planned;
        // anything else yields null, meaning no selection.
        if (player == null || player != Player.m_localPlayer || recipe?.m_resources == null ||
            !recipe.m_requireOnlyOneIngredient || multiplier <= 0)
        {
            return null;
        }

        var playerInventory = player.GetInventory();
        if (playerInventory == null)
        {
            return null;
        }

        List<object>? containers = null;
        // Try locally held matches first; only then request remote contents.
        for (var pass = 0; pass < 2; pass++)
        {
            // The second pass is reached only when the first found no plan. It returns null
            // outright when the call context forbids pulling, so no container is queried in that
            // context.
            if (pass == 1)
            {
                if (!WelteraCallContext.SingleIngredientPullingAllowed())
                {
                    return null;
                }
                containers = WelteraRuntimeBridge.GetNearbyContainers(player);
            }

            foreach (var requirement in recipe.m_resources)
            {
                if (!UpgraderRequirements.Matches(requirement, player) ||
                    requirement.m_resItem == null ||
                    requirement.m_resItem.m_itemData?.m_shared == null)
                {
                    continue;
                }

                // The checked multiplication turns an overflowing amount times multiplier into an
                // OverflowException instead of a wrapped count.
                var required = checked(requirement.GetAmount(qualityLevel) * multiplier);
                if (required <= 0)
                {
                    continue;
                }
                var name = requirement.m_resItem.m_itemData.m_shared.m_name;
                // The bridge tests pull permission against the prefab name, not the display name.
                var prefab = Utils.GetPrefabName(requirement.m_resItem.gameObject);

                // Try every quality level from the lowest to the highest.
                for (var wanted = 0; wanted <= requirement.m_resItem.m_itemData.m_shared.m_maxQuality; wanted++)
                {
                    // The sources and available lists stay parallel, so allocation index i belongs
                    // to sources[i]. The player's inventory is always index 0, so Allocate draws
                    // from it first.
                    var sources = new List<Source>
                    {
                        new() { Inventory = playerInventory }
                    };
                    var available = new List<int> { playerInventory.CountItems(name, wanted) };

                    if (pass == 1)
                    {
                        // Seeding the set with the player's inventory means a container exposing
                        // that same inventory, or two containers sharing one, is counted only
                        // once.
                        var inventories = new HashSet<Inventory> { playerInventory };
                        foreach (var container in containers!)
                        {
                            // Consume saves every container it draws from, so only containers that
                            // allow this prefab and report CanSave are offered.
                            if (!WelteraRuntimeBridge.CanPullItem(container, prefab) ||
                                !WelteraRuntimeBridge.CanSave(container))
                            {
                                continue;
                            }
                            var inventory = WelteraRuntimeBridge.GetInventory(container);
                            if (inventory == null || !inventories.Add(inventory))
                            {
                                continue;
                            }
                            var usable = AvailableInChest(inventory, name, wanted);
                            if (usable > 0)
                            {
                                sources.Add(new Source { Inventory = inventory, Container = container });
                                available.Add(usable);
                            }
                        }
                    }

                    // For example, a requirement of 10 with counts [4, 3, 5] gives [4, 3, 3]. With
                    // counts [4, 3, 2] the total falls short, Allocate returns null, and the next
                    // quality is tried.
                    var allocation = IngredientAllocation.Allocate(required, available.ToArray());
                    if (allocation == null)
                    {
                        continue;
                    }

                    var plan = new Plan
                    {
                        Player = player,
                        Recipe = recipe,
                        Name = name,
                        Prefab = prefab,
                        Quality = wanted,
                        Amount = required,
                        ExtraAmount = requirement.m_extraAmountOnlyOneIngredient
                    };
                    for (var i = 0; i < allocation.Length; i++)
                    {
                        // Sources allocated nothing are dropped, so the plan lists only the
                        // inventories it will withdraw from.
                        if (allocation[i] <= 0)
                        {
                            continue;
                        }
                        sources[i].Amount = allocation[i];
                        plan.Sources.Add(sources[i]);
                        // The item is the first matching stack in the earliest source drawn from,
                        // and it is what the selection postfix hands back as the required item.
                        plan.Item ??= FirstItem(sources[i].Inventory, name, wanted);
                    }
                    // A plan without an item cannot be returned, so the search moves on to the
                    // next quality or requirement.
                    if (plan.Item != null)
                    {
                        return plan;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The plan is stored only in an open, unconsumed scope for the same recipe, so a query about
    /// another recipe during the craft cannot replace it.
    /// </summary>
    internal static void Remember(Recipe recipe, Plan? plan)
    {
        if (Current is { Consumed: false } && recipe == Current.Recipe)
        {
            Current.Selection = plan;
        }
    }

    internal static bool HaveItems(Player player, Recipe recipe, int quality, int multiplier)
    {
        // Inside the scope, the stored plan is rechecked instead of reselected, so the answer
        // concerns exactly the sources that will be consumed.
        if (Current is { Consumed: false } && recipe == Current.Recipe &&
            player == Current.Player && Current.Selection != null)
        {
            return Current.Selection.Available();
        }

        // Preserve display availability outside an active crafting workflow.
        return Select(player, recipe, quality, multiplier) != null;
    }

    /// <summary>
    /// Returns true only when it answered for the active selection, after OR-ing the plan's cheated
    /// state into result; false leaves the decision to the game.
    /// </summary>
    internal static bool AddSelectedCheatedFlag(Inventory inventory,
        Piece.Requirement[]? resources, ref bool result)
    {
        var selection = Current?.Selection;
        // These are reference comparisons: the inventory must be the selecting player's own, and
        // the array must be the recipe's own resource array.
        if (selection == null || Current!.Consumed ||
            inventory != selection.Player.GetInventory() || resources != selection.Recipe.m_resources)
        {
            return false;
        }

        result |= selection.HasCheatedItems();
        return true;
    }

    /// <summary>
    /// Stands in for the single RemoveItem call in DoCrafting. Without a scope, it makes that call
    /// unchanged. Inside a scope, it demands the plan's exact name, amount and quality,
    /// world-level-based removal, the player's inventory and no earlier consumption, and then draws
    /// from the planned sources.
    /// </summary>
    internal static void RemoveItems(Inventory inventory, string name, int amount, int quality,
        bool worldLevelBased)
    {
        if (Current == null)
        {
            inventory.RemoveItem(name, amount, quality, worldLevelBased);
            return;
        }

        var selection = Current.Selection;
        if (Current.Consumed || selection == null || inventory != Current.Player.GetInventory() ||
            selection.Name != name || selection.Amount != amount || selection.Quality != quality ||
            !worldLevelBased)
        {
            throw new InvalidOperationException("Unexpected single-ingredient craft consumption contract.");
        }

        // The scope is marked consumed before withdrawing, so a second call in the same scope
        // throws even if Consume itself failed.
        Current.Consumed = true;
        selection.Consume();
    }

    /// <summary>
    /// One planned withdrawal; Container is null for the player's own inventory, which is how
    /// Available tells the two kinds apart.
    /// </summary>
    internal sealed class Source
    {
        internal Inventory Inventory = null!;
        internal object? Container;
        internal int Amount;
    }

    internal sealed class Plan
    {
        internal Player Player = null!;
        internal Recipe Recipe = null!;
        internal string Name = "";
        internal string Prefab = "";
        internal int Quality;
        internal int Amount;
        internal int ExtraAmount;
        internal ItemDrop.ItemData? Item;
        internal readonly List<Source> Sources = new();

        /// <summary>
        /// Rechecks the plan against the current state. Each container source must still expose the
        /// same inventory, allow the prefab and permit enough removal. The player's source must
        /// still be the player's inventory, and every source must still hold its amount.
        /// </summary>
        internal bool Available()
        {
            if (Player == null || Player != Player.m_localPlayer)
            {
                return false;
            }

            var guardedRead = false;
            foreach (var source in Sources)
            {
                if (source.Container != null)
                {
                    // Pulling permission is asked at most once per check, and only when some
                    // source is a container.
                    if (!guardedRead)
                    {
                        if (!WelteraCallContext.SingleIngredientPullingAllowed())
                        {
                            return false;
                        }
                        guardedRead = true;
                    }

                    // Do not reconstruct the original concrete source type.
                    // Whatever native container the storage mod supplies, verify
                    // that its locally readable inventory is the one selected.
                    if (WelteraRuntimeBridge.GetInventory(source.Container) != source.Inventory ||
                        !WelteraRuntimeBridge.CanPullItem(source.Container, Prefab) ||
                        AvailableInChest(source.Inventory, Name, Quality) < source.Amount)
                    {
                        return false;
                    }
                }
                else if (source.Inventory != Player.GetInventory())
                {
                    return false;
                }

                if (source.Inventory.CountItems(Name, Quality) < source.Amount)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Walks each source's stacks in inventory order up to its planned amount, and returns true
        /// as soon as a stack that would be used is marked cheated. For example, with 5 planned
        /// from stacks of 3, 4 and 6, only the first two stacks are examined.
        /// </summary>
        internal bool HasCheatedItems()
        {
            foreach (var source in Sources)
            {
                var remaining = source.Amount;
                foreach (var item in source.Inventory.GetAllItems())
                {
                    if (Matches(item, Name, Quality))
                    {
                        var used = Math.Min(remaining, item.m_stack);
                        if (used > 0 && item.m_cheated)
                        {
                            return true;
                        }
                        remaining -= used;
                        if (remaining <= 0)
                        {
                            break;
                        }
                    }
                }
            }
            return false;
        }

        internal void Consume()
        {
            // The whole plan is verified before the first removal, so a stale plan removes
            // nothing.
            if (!Available())
            {
                throw new InvalidOperationException(
                    "Single-ingredient sources changed during the craft; consumption cannot be verified.");
            }

            foreach (var source in Sources)
            {
                var before = source.Inventory.CountItems(Name, Quality);
                source.Inventory.RemoveItem(Name, source.Amount, Quality);
                var after = source.Inventory.CountItems(Name, Quality);
                // The container is saved before the count check, so a withdrawal of an unexpected
                // size is still saved before the exception.
                if (source.Container != null)
                {
                    WelteraRuntimeBridge.SaveContainer(source.Container);
                }

                // Sources withdrawn earlier stay withdrawn when a later source throws here.
                if (before - after != source.Amount)
                {
                    throw new InvalidOperationException(
                        "A single-ingredient withdrawal changed unexpectedly; expected " +
                        source.Amount + ", removed " + (before - after) + ".");
                }
            }
        }
    }

    /// <summary>
    /// Per-craft state: the player and recipe set when DoCrafting starts, the plan remembered
    /// during the craft, and whether that plan has been consumed.
    /// </summary>
    internal sealed class CraftScope
    {
        internal Player Player = null!;
        internal Recipe Recipe = null!;
        internal Plan? Selection;
        internal bool Consumed;
    }
}

/// <summary>
/// Runs after the native method and the other Harmony postfixes, including the
/// storage mod's, so the single-ingredient selection made here is final.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem), new[]
{
    typeof(Inventory), typeof(Recipe), typeof(int), typeof(int), typeof(int), typeof(int)
}, new[]
{
    ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal,
    ArgumentType.Out, ArgumentType.Out, ArgumentType.Normal
})]
internal static class SingleIngredientSelectionPatch
{
    // Last priority plus ordering after the dependency let this postfix overwrite the item and
    // amounts that the game and the dependency produced.
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("Renberex.WelteraCraftyBoxes")]
    private static void Postfix(Player __instance, Inventory inventory, Recipe recipe,
        int qualityLevel, ref int amount, ref int extraAmount, int craftMultiplier,
        ref ItemDrop.ItemData? __result)
    {
        // Only queries about the local player's own inventory are replaced; other inventories keep
        // the earlier answer.
        if (!Plugin.IsReady || recipe == null || !recipe.m_requireOnlyOneIngredient ||
            __instance != Player.m_localPlayer || inventory != __instance.GetInventory())
        {
            return;
        }

        var selection = SingleIngredientCrafting.Select(__instance, recipe, qualityLevel, craftMultiplier);
        __result = selection?.Item;
        amount = selection?.Amount ?? 0;
        extraAmount = selection?.ExtraAmount ?? 0;
        SingleIngredientCrafting.Remember(recipe, selection);
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems), new[]
{
    typeof(Recipe), typeof(bool), typeof(int), typeof(int)
})]
internal static class SingleIngredientRequirementsPatch
{
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("Renberex.WelteraCraftyBoxes")]
    private static void Postfix(Player __instance, [HarmonyArgument(0)] Recipe recipe,
        bool discover, int qualityLevel, int amount, ref bool __result)
    {
        // Calls with discover set keep their earlier result.
        if (!Plugin.IsReady || discover || recipe == null || !recipe.m_requireOnlyOneIngredient ||
            __instance != Player.m_localPlayer)
        {
            return;
        }

        // Native availability must be true for this one selected ingredient,
        // not merely for any other ingredient in the same recipe.
        __result = SingleIngredientCrafting.HaveItems(__instance, recipe, qualityLevel, amount);
    }
}

[HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))]
internal static class SingleIngredientAmountPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Recipe __instance, int quality, ref int need,
        ref ItemDrop.ItemData? singleReqItem, int craftMultiplier, ref int __result)
    {
        // Returning false below skips the original, so this becomes the whole GetAmount for
        // one-ingredient recipes whenever a local player exists.
        if (!Plugin.IsReady || !__instance.m_requireOnlyOneIngredient ||
            Player.m_localPlayer == null)
        {
            return true;
        }

        // The selected first required item supplies the item, the needed
        // amount and the requirement's extra amount.
        singleReqItem = Player.m_localPlayer.GetFirstRequiredItem(Player.m_localPlayer.GetInventory(),
            __instance, quality, out need, out var extraAmount, craftMultiplier);

        var amount = __instance.m_amount;
        if (singleReqItem != null)
        {
            // Add the quality bonus and the requirement's extra amount.
            amount += (int)Mathf.Ceil((singleReqItem.m_quality - 1) * __instance.m_amount *
                                      __instance.m_qualityResultAmountMultiplier) + extraAmount;
        }

        __result = checked(amount * craftMultiplier);
        return false;
    }
}

[HarmonyPatch(typeof(InventoryGui), "DoCrafting", new[] { typeof(Player) })]
internal static class SingleIngredientCraftPatch
{
    private static readonly FieldInfo CraftRecipe = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(InventoryGui __instance, Player player,
        out SingleIngredientCrafting.CraftScope? __state)
    {
        // The previous scope is kept in __state, so a nested DoCrafting call gets it back in the
        // finalizer.
        __state = SingleIngredientCrafting.Current;
        var recipe = Plugin.IsReady ? CraftRecipe?.GetValue(__instance) as Recipe : null;
        SingleIngredientCrafting.Current = recipe is { m_requireOnlyOneIngredient: true } &&
                                           player == Player.m_localPlayer
            ? new SingleIngredientCrafting.CraftScope { Player = player, Recipe = recipe }
            : null;
    }

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Finalizer(SingleIngredientCrafting.CraftScope? __state,
        Exception? __exception)
    {
        // Restoring the scope in a finalizer happens even when crafting throws, so a failed craft
        // leaves no stale scope on the thread.
        SingleIngredientCrafting.Current = __state;
        return __exception;
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var removeItem = typeof(Inventory).GetMethod(nameof(Inventory.RemoveItem),
            new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
        var intercepted = typeof(SingleIngredientCrafting)
            .GetMethod(nameof(SingleIngredientCrafting.RemoveItems),
                BindingFlags.NonPublic | BindingFlags.Static);
        var replaced = 0;

        foreach (var instruction in code)
        {
            // Rewrites call or callvirt to the four-argument RemoveItem as a static call. The
            // inventory already on the stack becomes RemoveItems' first argument, followed by the
            // same remaining arguments.
            if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) &&
                Equals(instruction.operand, removeItem))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = intercepted;
                replaced++;
            }
        }

        // Failing loudly prevents changing availability while consuming the
        // native inventory's first matching item.
        if (replaced != 1)
        {
            throw new NotSupportedException("Expected one native single-ingredient consumption call, found "
                + replaced + ".");
        }
        return code;
    }
}

/// <summary>
/// Before consumption, the game asks whether the craft is cheated. In a single-ingredient craft the
/// selected sources answer; otherwise the game decides.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "CraftCheated")]
internal static class SingleIngredientCheatedFlagPatch
{
    /// <summary>
    /// The game's own check is skipped only when the selection answered; otherwise the original
    /// runs.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(Inventory inventory, Piece.Requirement[] resources, ref bool __result) =>
        !Plugin.IsReady || !SingleIngredientCrafting.AddSelectedCheatedFlag(inventory, resources, ref __result);
}
