// Stand-in for the base mod's patches (see WelteraCraftyBoxesPlugin.cs): each does its name's work.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using WelteraCraftyBoxes.Util.Functions;

namespace WelteraCraftyBoxes.Patches
{
    public static class SE_ContainerPull
    {
        public static StatusEffect SE_ContainerPulling = null!;
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    public static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance) => Boxes.AddContainer(__instance);
    }

    [HarmonyPatch(typeof(Container), "Load")]
    public static class ContainerLoadPatch
    {
        private static void Postfix(Container __instance) => Boxes.AddContainer(__instance);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
    public static class PlayerHaveRequirementsPatch
    {
        /// <summary>What the player lacks may be in the containers in range.</summary>
        private static void Postfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            if (__result || discover || MiscFunctions.ShouldPrevent())
                return;
            var boxes = Boxes.GetNearbyContainers(__instance, WelteraCraftyBoxesPlugin.mRange.Value);
            bool Enough(Piece.Requirement requirement)
            {
                var name = requirement.m_resItem!.m_itemData.m_shared.m_name;
                return __instance.GetInventory().CountItems(name) + boxes.Sum(box => box.ItemCount(name)) >=
                       requirement.GetAmount(qualityLevel) * amount;
            }
            var resources = piece.m_resources.Where(requirement => requirement.m_resItem != null);
            __result = piece.m_requireOnlyOneIngredient ? resources.Any(Enough) : resources.All(Enough);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
    public static class ConsumeResourcesPatch
    {
        /// <summary>During a craft, the player gives what he holds; the rest is owed by the containers.</summary>
        private static bool Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            if (!WelteraCraftyBoxesPlugin.skip)
                return true;
            foreach (var requirement in requirements.Where(requirement => requirement.m_resItem != null))
            {
                var name = requirement.m_resItem!.m_itemData.m_shared.m_name;
                var need = requirement.GetAmount(qualityLevel) * multiplier;
                var held = System.Math.Min(need, __instance.GetInventory().CountItems(name, itemQuality));
                __instance.GetInventory().RemoveItem(name, held, itemQuality);
                if (need > held)
                    ConsumptionManager.PendingConsumptions.Add(new KeyValuePair<ItemDrop, int>(requirement.m_resItem, need - held));
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    public static class ConsumeLaterConsumptionItemsInventoryGuiDoCraftingPatch
    {
        private static void Prefix() => WelteraCraftyBoxesPlugin.skip = true;

        /// <summary>Once the craft is done, what it owes is taken from the containers.</summary>
        private static void Postfix(Player player)
        {
            WelteraCraftyBoxesPlugin.skip = false;
            while (ConsumptionManager.PendingConsumptions.TryTake(out var pending))
                Boxes.Pull(player, pending.Key, pending.Value);
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
    public static class SmelterOnAddOrePatch
    {
        /// <summary>Ore that the player carries goes in first, else ore from a container in range.</summary>
        private static bool Prefix(Smelter __instance, Player user, ItemDrop.ItemData item, ref bool __result)
        {
            if (item != null || MiscFunctions.ShouldPrevent())
                return true;
            var view = __instance.GetComponent<ZNetView>()!;
            var ore = __instance.FindCookableItem(user.GetInventory());
            if (ore != null)
            {
                user.GetInventory().RemoveOneItem(ore);
                view.InvokeRPC("RPC_AddOre", ore.m_dropPrefab!.name, ore.m_cheated);
                __result = true;
                return false;
            }
            var pulled = Boxes.PullOne(__instance, __instance.m_conversion.Select(conversion => conversion.m_from));
            if (pulled == null)
                return true;
            // Taken by name from the container, so that item's flag is not at hand here.
            view.InvokeRPC("RPC_AddOre", pulled.name, false);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
    public static class SmelterOnAddFuelPatch
    {
        /// <summary>Fuel that the player lacks is first moved to him from a container in range.</summary>
        private static void Prefix(Smelter __instance, Player user, ItemDrop.ItemData item)
        {
            var fuel = __instance.m_fuelItem;
            if (item == null && user.GetInventory().GetItem(fuel.m_itemData.m_shared.m_name) == null)
                Boxes.PullInto(__instance, new List<ItemConversion> { new() { m_from = fuel } }, user.GetInventory());
        }
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.FindCookableItem))]
    public static class CookingStationFindCookableItemPatch
    {
        private static void Postfix(CookingStation __instance, Inventory inventory, ref ItemDrop.ItemData __result) =>
            __result ??= Boxes.PullInto(__instance, __instance.m_conversion, inventory)!;
    }

    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.FindCookableItem))]
    public static class SearchContainersAsWell
    {
        /// <summary>The 1.8.18 rebuild lacks the container path for fermenters.</summary>
        public static void Postfix(Fermenter __instance, Inventory inventory, ref ItemDrop.ItemData __result)
        {
#if !LEGACY
            __result ??= Boxes.PullInto(__instance, __instance.m_conversion, inventory)!;
#endif
        }
    }
}
