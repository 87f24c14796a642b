/*
 * Brackets two groups of game methods with call-context markers, so code that runs inside them can
 * tell what kind of caller is active. Each patch class supplies its targets through TargetMethods.
 * It enters the context in a first-priority prefix and leaves it in a last-priority finalizer,
 * which Harmony runs whether or not the original throws. Both hooks do nothing while
 * Plugin.IsReady is false, and the finalizers return the incoming exception unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PelteNo;

/// <summary>
/// Marks cooking, fermenting, fire, smelting, shield and turret interactions
/// as machine operations for the duration of the call.
/// </summary>
[HarmonyPatch]
internal static class MachineOperationContextPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Every declared overload with a listed name is added, and the set keeps each method only
        // once.
        var methods = new HashSet<MethodBase>();
        AddDeclaredMethods(methods, typeof(CookingStation), "OnAddFuelSwitch", "FindCookableItem");
        AddDeclaredMethods(methods, typeof(Fermenter), "GetHoverText", "FindCookableItem");
        AddDeclaredMethods(methods, typeof(Fireplace), "Interact", "GetHoverText");
        AddDeclaredMethods(methods, typeof(Smelter), "OnHoverAddOre", "OnHoverAddFuel", "OnAddOre",
            "OnAddFuel");
        AddDeclaredMethods(methods, typeof(ShieldGenerator), "OnHoverAddFuel", "OnAddFuel");
        AddDeclaredMethods(methods, typeof(Turret), "UseItem", "GetHoverText");
        return methods;
    }

    private static void AddDeclaredMethods(ISet<MethodBase> methods, Type type,
        params string[] methodNames)
    {
        // GetDeclaredMethods returns only methods declared on the type itself, so inherited
        // members with these names are not patched.
        foreach (var method in AccessTools.GetDeclaredMethods(type))
        {
            foreach (var name in methodNames)
            {
                if (method.Name == name)
                {
                    methods.Add(method);
                    // This stops comparing names once the method is added, but the outer loop goes
                    // on, so further overloads with the same name are still collected.
                    break;
                }
            }
        }
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
        if (!Plugin.IsReady)
        {
            return;
        }
        // First priority sets the marker before other prefixes on the same method run.
        WelteraCallContext.EnterMachine();
    }

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Finalizer(Exception? __exception)
    {
        if (!Plugin.IsReady)
        {
            return __exception;
        }

        WelteraCallContext.ExitMachine();
        return __exception; // keep the native exception and rethrow semantics unchanged
    }
}

/// <summary>
/// Marks container, piece, player and object database lifecycle methods as
/// infrastructure context for the duration of the call.
/// </summary>
[HarmonyPatch]
internal static class WelteraInfrastructureContextPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        MethodBase?[] requiredEntry =
        {
            AccessTools.Method(typeof(Container), "Awake"),
            AccessTools.Method(typeof(Container), "Load"),
            AccessTools.Method(typeof(Container), "OnDestroyed"),
            AccessTools.Method(typeof(WearNTear), "OnDestroy"),
            AccessTools.Method(typeof(Player), "UpdateTeleport"),
            AccessTools.Method(typeof(ObjectDB), "Awake"),
        };
        // AccessTools.Method returns null when the type lacks the name, and such entries are
        // skipped instead of failing the patch.
        foreach (var method in requiredEntry)
        {
            if (method != null)
            {
                yield return method;
            }
        }

        // Because the method yields, these lookups run only when Harmony enumerates the targets.
        MethodBase?[] optionalEntry =
        {
            AccessTools.Method(typeof(Player), "SetLocalPlayer"),
            // Only the lifecycle methods this game version declares are patched.
            AccessTools.Method(typeof(Player), "OnSpawned"),
            AccessTools.Method(typeof(Player), "OnRespawn"),
        };
        foreach (var method in optionalEntry)
        {
            if (method != null)
            {
                yield return method;
            }
        }
    }

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
        if (!Plugin.IsReady)
        {
            return;
        }
        WelteraCallContext.EnterInfrastructure();
    }

    [HarmonyFinalizer]
    [HarmonyPriority(Priority.Last)]
    private static Exception? Finalizer(Exception? __exception)
    {
        if (!Plugin.IsReady)
        {
            return __exception;
        }

        WelteraCallContext.ExitInfrastructure();
        return __exception; // never suppress base management or storage behavior
    }
}
