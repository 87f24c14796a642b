/*
 * Carries the per-item cheated flag across item transfers that run while
 * WelteraCallContext.InMachine is set. The removal prefixes on Inventory record, in a per-thread
 * set, the shared names of cheated items being taken out. The rewritten RPC_AddOre call and the
 * cooking postfix then look those names up and mark the added or chosen item as cheated. Clear
 * creates the set, so it must run on a thread before Record adds to it. The Fermenter prefix
 * replaces a WelteraCraftyBoxes postfix: it pulls one item from a nearby container and sends that
 * item's own cheated flag with RPC_AddItem.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
namespace PelteNo
{
    internal static class MachineTransferMetadata
    {
        /// <summary>
        /// Each thread has its own set, and the set stays null on a thread until Clear runs there.
        /// </summary>
        [ThreadStatic]
        private static HashSet<string> _cheatedNames;

        /// <summary>
        /// Starts a fresh recording for the current thread. It creates an ordinal, case-sensitive
        /// set on first use and empties it after that.
        /// </summary>
        internal static void Clear()
        {
            if (_cheatedNames == null)
                _cheatedNames = new HashSet<string>(StringComparer.Ordinal);
            else
                _cheatedNames.Clear();
        }

        /// <summary>
        /// Returns false for a null name, or when Clear has never run on this thread.
        /// </summary>
        internal static bool RemovedCheated(string name)
        {
            return name != null && _cheatedNames != null && _cheatedNames.Contains(name);
        }

        /// <summary>
        /// Entries are only added, never removed. Once a name is recorded, later non-cheated
        /// removals of the same name leave it marked until the next Clear.
        /// </summary>
        internal static void Record(string name, bool cheated)
        {
            if (WelteraCallContext.InMachine && cheated && name != null) _cheatedNames.Add(name);
        }

        /// <summary>
        /// Static replacement for ZNetView.InvokeRPC(string, object[]) that WelteraGameApiAdapter
        /// writes into the ore patch. Any other method name or argument shape is forwarded
        /// unchanged.
        /// </summary>
        public static void InvokeRPC(ZNetView view, string method, object[] parameters)
        {
            // This branch is only reachable when WelteraCraftyBoxes is installed.
            if (WelteraCallContext.InMachine && method == "RPC_AddOre" && parameters != null && parameters.Length == 2 && parameters[0] is string && parameters[1] is bool)
            {
                // The RPC carries a prefab name, but Record stored shared item names, so the
                // prefab is resolved to its shared name before the lookup.
                var prefab = ObjectDB.instance.GetItemPrefab((string)parameters[0]);
                // Each link in the chain is null-checked. A missing prefab, ItemDrop, item data or
                // shared data gives a null name, which RemovedCheated treats as not cheated.
                var itemName = prefab == null ? null : prefab.GetComponent<ItemDrop>() == null || prefab.GetComponent<ItemDrop>().m_itemData == null || prefab.GetComponent<ItemDrop>().m_itemData.m_shared == null ? null : prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                parameters = WithRemovedMetadata(parameters, RemovedCheated(itemName));
            }
            view.InvokeRPC(method, parameters);
        }

        /// <summary>
        /// Only ever turns a false flag into true, and builds a new array instead of writing into
        /// the caller's. Example: {"name", false} with removedCheated true returns {"name", true}.
        /// {"name", true}, or any array when removedCheated is false, comes back as the same array.
        /// </summary>
        internal static object[] WithRemovedMetadata(object[] parameters, bool removedCheated)
        {
            if (parameters == null || parameters.Length != 2 || !(parameters[0] is string) || !(parameters[1] is bool) || !removedCheated || (bool)parameters[1]) return parameters;
            return new object[] { parameters[0], true };
        }
    }

    /// <summary>
    /// Hooks the RemoveItem overload taking (string, int, int, bool). Harmony binds the prefix
    /// arguments by parameter name.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "RemoveItem", new[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class MachineItemRemovalMetadataPatch
    {
        // Runs before the removal, so ItemCheated can still see the matching items in the
        // inventory.
        [HarmonyPrefix]
        private static void Prefix(Inventory __instance, string name, int itemQuality, bool worldLevelBased)
        {
            // Until the plugin reports ready, removals pass through without being recorded.
            if (!Plugin.IsReady) return;
            if (WelteraCallContext.InMachine)
                MachineTransferMetadata.Record(name, __instance.ItemCheated(name, itemQuality, worldLevelBased));
        }
    }

    /// <summary>
    /// Hooks RemoveOneItem, the path the Fermenter prefix below uses to take an item out of a
    /// container.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "RemoveOneItem", new[] { typeof(ItemDrop.ItemData) })]
    internal static class MachineSingleItemMetadataPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ItemDrop.ItemData item)
        {
            if (!Plugin.IsReady) return;
            // Record applies the InMachine check itself. A missing shared data block records
            // nothing, because the name is null.
            if (item != null) MachineTransferMetadata.Record(item.m_shared == null ? null : item.m_shared.m_name, item.m_cheated);
        }
    }

    [HarmonyPatch(typeof(CookingStation), "FindCookableItem")]
    internal static class CookingMetadataPatch
    {
        /// <summary>
        /// Runs after WelteraCraftyBoxes' postfix, so it sees the final chosen item before marking it
        /// cheated.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyAfter("Azumatt.WelteraCraftyBoxes")]
        private static void Postfix(ItemDrop.ItemData __result)
        {
            if (!Plugin.IsReady) return;
            // Only sets the flag, never clears it. An item that is already cheated stays cheated
            // either way.
            if (__result != null && MachineTransferMetadata.RemovedCheated(__result.m_shared == null ? null : __result.m_shared.m_name)) __result.m_cheated = true;
        }
    }

    // Add the missing Fermenter container pull path.
    [HarmonyPatch]
    internal static class FermenterTransferCompatibilityPatch
    {
        /// <summary>
        /// The private Fermenter.GetStatus and IsItemAllowed methods are bound once, through
        /// reflection, with their exact parameter lists.
        /// </summary>
        private static readonly System.Reflection.MethodInfo Status = typeof(Fermenter).GetMethod("GetStatus", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        private static readonly System.Reflection.MethodInfo Allowed = typeof(Fermenter).GetMethod("IsItemAllowed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(ItemDrop.ItemData) }, null);
        /// <summary>
        /// Harmony calls this to choose the method to patch: the postfix of WelteraCraftyBoxes'
        /// SearchContainersAsWell.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method("WelteraCraftyBoxes.Patches.SearchContainersAsWell:Postfix");
        }

        /// <summary>
        /// Returns false on every path once the plugin is ready, so the WelteraCraftyBoxes postfix
        /// body never runs and this code takes its place. Before that point, the postfix runs
        /// unchanged.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(object[] __args)
        {
            if (!Plugin.IsReady) return true;
            var fermenter = (Fermenter)__args[0];
            var inventory = (Inventory)__args[1];
            var player = Player.m_localPlayer;
            // Works only when the third argument is null, the target is the local player's
            // inventory, pulling is allowed, and GetStatus converts to 0.
            if (__args[2] != null || player == null || !ReferenceEquals(inventory, player.GetInventory()) || WelteraRuntimeBridge.PullingIsPrevented() || Convert.ToInt32(Status.Invoke(fermenter, null)) != 0) return false;
            foreach (var container in WelteraRuntimeBridge.GetNearbyContainers(fermenter))
            {
                var source = WelteraRuntimeBridge.GetInventory(container);
                // Skips the player's own inventory, so an item is never pulled from and added back
                // to the same place.
                if (source == null || ReferenceEquals(source, inventory)) continue;
                foreach (var conversion in fermenter.m_conversion)
                {
                    if (conversion.m_from == null) continue;
                    var name = conversion.m_from.m_itemData.m_shared.m_name;
                    // Pull permission is checked by prefab name, but the count check uses the
                    // shared name. A container needs a non-zero allowed removal for that item.
                    if ((!WelteraRuntimeBridge.CanPullItem(container, conversion.m_from.name)) || WelteraRuntimeBridge.GetAllowedRemoval(source.CountItems(name)) <= 0) continue;
                    var item = source.GetItem(name);
                    // Needs a drop prefab, because the RPC identifies the item by the stable hash
                    // of that prefab's name.
                    if (item == null || item.m_dropPrefab == null || !(bool)Allowed.Invoke(fermenter, new object[] { item })) continue;
                    var view = fermenter.GetComponent<ZNetView>();
                    // If the view is unusable or the removal fails, the whole search stops and
                    // nothing is sent.
                    if (view == null || !view.IsValid() || !source.RemoveOneItem(item)) return false;
                    // Sends the removed item's own cheated flag, so fermented output keeps the
                    // metadata of the input.
                    view.InvokeRPC("RPC_AddItem", StringExtensionMethods.GetStableHashCode(item.m_dropPrefab.name), item.m_cheated);
                    __args[2] = null;
                    // Moves at most one item per call: the first container and conversion that
                    // pass every check win.
                    return false;
                }
            }
            return false;
        }
    }
}
