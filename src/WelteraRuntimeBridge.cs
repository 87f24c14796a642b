/*
 * Reaches WelteraCraftyBoxes internals through reflection. Initialize resolves the static members
 * once and throws if any is missing. Instance methods of container objects are resolved on first
 * use for each runtime type and cached. GetInventory and SaveContainer let invocation errors
 * propagate. PullingIsPrevented answers true on error, and the other helpers fall back to 0,
 * false, an empty list or a no-op.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PelteNo
{
    /// <summary>
    /// Reflection bridge to WelteraCraftyBoxes internals. Initialize must succeed first. Most helpers
    /// then swallow errors and return the value that prevents a pull.
    /// </summary>
    internal static class WelteraRuntimeBridge
    {
        /// <summary>
        /// Holds the container methods found on one runtime type. Any of them may be null.
        /// </summary>
        private sealed class ContainerMethods
        {
            internal readonly MethodInfo ItemCount;
            internal readonly MethodInfo GetPrefabName;
            internal readonly MethodInfo ProcessContainerInventory;
            internal readonly MethodInfo GetInventory;
            internal readonly MethodInfo Save;

            /// <summary>
            /// A member that is absent under the exact parameter list is left null here rather than
            /// throwing.
            /// </summary>
            internal ContainerMethods(Type type)
            {
                var anyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                ItemCount = type.GetMethod("ItemCount", anyInstance, null, new[] { typeof(string) }, null);
                GetPrefabName = type.GetMethod("GetPrefabName", anyInstance, null, Type.EmptyTypes, null);
                GetInventory = type.GetMethod("GetInventory", anyInstance, null, Type.EmptyTypes, null);
                Save = type.GetMethod("Save", anyInstance, null, Type.EmptyTypes, null);
                ProcessContainerInventory = type.GetMethod(
                    "ProcessContainerInventory", anyInstance, null,
                    new[] { typeof(string), typeof(int), typeof(int) }, null);
            }

            /// <summary>
            /// Only three methods are required. GetInventory and Save may be missing, and their
            /// callers check for that separately.
            /// </summary>
            internal bool IsComplete
            {
                get { return ItemCount != null && GetPrefabName != null && ProcessContainerInventory != null; }
            }
        }

        /// <summary>
        /// Keyed by runtime type and not synchronized. Incomplete entries are cached too, so a type
        /// that lacks members is not reflected over again on every call.
        /// </summary>
        private static readonly Dictionary<Type, ContainerMethods> ContainerMethodCache =
            new Dictionary<Type, ContainerMethods>();

        private static MethodInfo _shouldPrevent;
        private static MethodInfo _getNearbyContainers;
        private static MethodInfo _canItemBePulled;
        private static MethodInfo _checkAndDecrement;
        private static FieldInfo _rangeField;
        private static FieldInfo _skipField;
        private static PropertyInfo _pendingConsumptionsProperty;

        private static ManualLogSource _log;

        /// <summary>
        /// Any failure, from a missing type to a missing member, is wrapped in a single
        /// InvalidOperationException.
        /// </summary>
        internal static void Initialize(ManualLogSource log)
        {
            _log = log;
            try
            {
                var anyStatic = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

                var plugin = AccessTools.TypeByName("WelteraCraftyBoxes.WelteraCraftyBoxesPlugin");
                var miscFunctions = AccessTools.TypeByName("WelteraCraftyBoxes.Util.Functions.MiscFunctions");
                var boxes = AccessTools.TypeByName("WelteraCraftyBoxes.Util.Functions.Boxes");
                if (plugin == null || miscFunctions == null || boxes == null)
                    throw new TypeLoadException("One or more WelteraCraftyBoxes runtime types are missing.");

                _shouldPrevent = miscFunctions.GetMethod("ShouldPrevent", anyStatic, null, Type.EmptyTypes, null);
                _canItemBePulled = boxes.GetMethod("CanItemBePulled", anyStatic, null, new[] { typeof(string), typeof(string), typeof(string) }, null);
                _checkAndDecrement = boxes.GetMethod("CheckAndDecrement", anyStatic, null, new[] { typeof(int) }, null);

                // Takes the first generic GetNearbyContainers definition with two parameters and
                // closes it over Component.
                foreach (var method in boxes.GetMethods(anyStatic))
                {
                    if (method.Name != "GetNearbyContainers" || !method.IsGenericMethodDefinition || method.GetParameters().Length != 2)
                        continue;
                    _getNearbyContainers = method.MakeGenericMethod(typeof(Component));
                    break;
                }

                _rangeField = plugin.GetField("mRange", anyStatic);
                _skipField = plugin.GetField("skip", anyStatic);

                // A missing manager type leaves the property null, which the check below then
                // rejects.
                var manager = AccessTools.TypeByName("WelteraCraftyBoxes.Util.Functions.ConsumptionManager");
                _pendingConsumptionsProperty = manager == null ? null : manager.GetProperty("PendingConsumptions", anyStatic);

                if (_shouldPrevent == null || _getNearbyContainers == null || _canItemBePulled == null ||
                    _checkAndDecrement == null || _rangeField == null || _skipField == null ||
                    _pendingConsumptionsProperty == null)
                    throw new MissingMemberException("A required member of the supported WelteraCraftyBoxes runtime contract is missing.");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("WelteraCraftyBoxes runtime bridge initialization failed.", ex);
            }
        }

        /// <summary>
        /// On error, reports pulling as prevented.
        /// </summary>
        internal static bool PullingIsPrevented()
        {
            try { return (bool)_shouldPrevent.Invoke(null, null); }
            catch (Exception ex)
            {
                _log.LogError("Could not read WelteraCraftyBoxes pulling state: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Null entries are dropped, and any error gives an empty list, so callers simply loop zero
        /// times.
        /// </summary>
        internal static List<object> GetNearbyContainers(Component origin)
        {
            var results = new List<object>();
            try
            {
                var rangeEntry = _rangeField.GetValue(null);
                var valueProp = rangeEntry == null ? null : rangeEntry.GetType().GetProperty("Value");
                // The range comes from the Value property of the mRange object. A missing entry or
                // property becomes Convert.ToSingle(null), which is 0.
                var range = Convert.ToSingle(valueProp == null ? null : valueProp.GetValue(rangeEntry, null));
                var enumerable = _getNearbyContainers.Invoke(null, new object[] { origin, range }) as IEnumerable;
                if (enumerable == null) return results;
                foreach (var container in enumerable)
                    if (container != null) results.Add(container);
            }
            catch (Exception ex)
            {
                _log.LogError("Could not query nearby WelteraCraftyBoxes containers: " + ex.Message);
            }
            return results;
        }

        /// <summary>
        /// Returns 0 for a null or incomplete container, or when the call fails.
        /// </summary>
        internal static int GetItemCount(object container, string sharedName)
        {
            try
            {
                var methods = GetContainerMethods(container);
                return methods == null ? 0 : Convert.ToInt32(methods.ItemCount.Invoke(container, new object[] { sharedName }));
            }
            catch { return 0; }
        }

        /// <summary>
        /// Not wrapped in try: errors from the invoked method reach the caller. Returns null when
        /// the type has no GetInventory or the result is not an Inventory.
        /// </summary>
        internal static Inventory GetInventory(object container)
        {
            var methods = GetContainerMethods(container);
            return methods == null || methods.GetInventory == null ? null : methods.GetInventory.Invoke(container, null) as Inventory;
        }

        internal static bool CanSave(object container)
        {
            var methods = GetContainerMethods(container);
            return methods != null && methods.Save != null;
        }

        /// <summary>
        /// Throws MissingMethodException when no Save method exists. Checking CanSave first avoids
        /// that.
        /// </summary>
        internal static void SaveContainer(object container)
        {
            var methods = GetContainerMethods(container);
            if (methods == null || methods.Save == null) throw new MissingMethodException("The source container cannot save its inventory.");
            methods.Save.Invoke(container, null);
        }

        /// <summary>
        /// Needs a non-blank box prefab name. The third argument is always an empty string.
        /// </summary>
        internal static bool CanPullItem(object container, string itemPrefabName)
        {
            try
            {
                var methods = GetContainerMethods(container);
                if (methods == null) return false;
                var boxPrefabName = methods.GetPrefabName.Invoke(container, null) as string;
                if (string.IsNullOrWhiteSpace(boxPrefabName)) return false;
                return (bool)_canItemBePulled.Invoke(null, new object[] { boxPrefabName, itemPrefabName, string.Empty });
            }
            catch { return false; }
        }

        /// <summary>
        /// Passes the available count to CheckAndDecrement and returns its converted result, or 0
        /// if the call fails.
        /// </summary>
        internal static int GetAllowedRemoval(int itemCount)
        {
            try { return Convert.ToInt32(_checkAndDecrement.Invoke(null, new object[] { itemCount })); }
            catch { return 0; }
        }

        /// <summary>
        /// A zero or negative amount returns 0 without calling the container. Otherwise it calls
        /// ProcessContainerInventory(sharedName, 0, amount) and returns its converted result.
        /// </summary>
        internal static int RemoveFromContainer(object container, string sharedName, int amount)
        {
            if (amount <= 0)
                return 0;
            try
            {
                var methods = GetContainerMethods(container);
                if (methods == null)
                    return 0;

                return Convert.ToInt32(
                    methods.ProcessContainerInventory.Invoke(container, new object[] { sharedName, 0, amount }));
            }
            catch (Exception ex)
            {
                _log.LogError("Could not remove a building material from a nearby container: " + ex.Message);
                return 0;
            }
        }

        internal static void ResetTransientCraftingState()
        {
            // Sets the plugin's skip flag back to false, and ignores any error.
            try { if (_skipField != null) _skipField.SetValue(null, false); } catch { }
        }

        /// <summary>
        /// Drains the collection by calling TryTake until it returns false. Each taken item is
        /// written into args[0] as the out value, so the slot is reset to null before the next
        /// call.
        /// </summary>
        internal static void ClearPendingConsumptions()
        {
            try
            {
                var collection = _pendingConsumptionsProperty == null ? null : _pendingConsumptionsProperty.GetValue(null, null);
                if (collection == null) return;
                var tryTake = collection.GetType().GetMethod("TryTake");
                if (tryTake == null) return;
                var args = new object[] { null };
                while ((bool)tryTake.Invoke(collection, args)) { args[0] = null; }
            }
            catch { }
        }

        /// <summary>
        /// Returns null for a null container, or for a type whose required methods are incomplete.
        /// </summary>
        private static ContainerMethods GetContainerMethods(object container)
        {
            if (container == null)
                return null;

            var containerType = container.GetType();
            ContainerMethods methods;
            if (!ContainerMethodCache.TryGetValue(containerType, out methods))
            {
                methods = new ContainerMethods(containerType);
                ContainerMethodCache[containerType] = methods;
            }

            return methods.IsComplete ? methods : null;
        }
    }
}
