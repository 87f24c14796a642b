/*
 * Checks that the dependency's plug-in finished its own startup, without changing anything, and
 * returns its assembly only when the check passes. RequireInitialized finds the loaded plug-in and
 * confirms its type and a supported assembly profile. It then reads fields by reflection: two file
 * watchers must be running, a static status effect must carry its final name and tooltip, and
 * named Harmony patch classes owned by the dependency must be installed. Any failure is wrapped in
 * one InvalidOperationException that carries the shared explanation, with the specific cause kept
 * as the inner exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace PelteNo;

/// <summary>
/// Verifies the observable evidence that the dependency's own startup has finished.
/// It never repairs or supplements incomplete base startup.
/// </summary>
internal static class BaseModHealth
{
    /// <summary>
    /// Covers public and non-public, static and instance fields, so one lookup finds both the
    /// private instance watchers and the static status-effect field.
    /// </summary>
    private const BindingFlags Fields = BindingFlags.Public | BindingFlags.NonPublic |
        BindingFlags.Static | BindingFlags.Instance;
    private const string Explanation = "WelteraCraftyBoxes did not establish a " +
        "complete, supported startup. This add-on will not register ServerSync or install integration patches. " +
        "Check the earlier WelteraCraftyBoxes/ServerSync error in the client or server log. " +
        "Use official Renberex-WelteraCraftyBoxes-1.8.19 (recommended), or the supported " +
        "legacy zennezo-WelteraCraftyBoxes-1.8.18, never both. This add-on does not " +
        "repair a failed base mod or treat a version registration as startup success.";

    /// <summary>Requires that the dependency's startup completed successfully.</summary>
    internal static Assembly RequireInitialized()
    {
        try
        {
            // A missing entry and an entry whose Instance is null are treated alike, because
            // either way there is no plug-in object to inspect.
            if (!Chainloader.PluginInfos.TryGetValue("Renberex.WelteraCraftyBoxes", out var info) ||
                info?.Instance == null)
            {
                throw new InvalidOperationException("The dependency has no loaded plug-in instance.");
            }

            var type = info.Instance.GetType();
            if (type.FullName != "WelteraCraftyBoxes.WelteraCraftyBoxesPlugin")
            {
                throw new NotSupportedException("No startup-completion contract has been verified for " +
                    type.Assembly.GetName() + ".");
            }

            // This identifies the supported strategy, but no success branch is
            // taken until the common startup-completion markers are also present.
            BaseModCompatibility.Resolve(type.Assembly.GetName());

            RequireWatcher(type, info.Instance, "_watcher");
            RequireWatcher(type, info.Instance, "_yamlwatcher");

            // Passing true makes GetType throw if the patch type is absent, and the catch below
            // turns that into the common explanation.
            var pull = type.Assembly.GetType(
                "WelteraCraftyBoxes.Patches.SE_ContainerPull", true)!;
            var status = RequiredField(pull, "SE_ContainerPulling").GetValue(null) as StatusEffect;
            // Both the name and the tooltip must match exactly, so a status effect that exists but
            // lacks its final text still counts as incomplete startup.
            if (status == null || status.m_name != "Preventing Pulling" ||
                status.m_tooltip != "Prevents pulling from nearby containers & backpacks")
            {
                throw new InvalidOperationException("The final Awake status-effect initialization was not completed.");
            }

            RequireInstalledCallbacks(type.Assembly, "Renberex.WelteraCraftyBoxes", new[]
            {
                "ContainerAwakePatch", "ContainerLoadPatch", "PlayerHaveRequirementsPatch",
                "ConsumeResourcesPatch", "ConsumeLaterConsumptionItemsInventoryGuiDoCraftingPatch",
                "SmelterOnAddOrePatch", "SmelterOnAddFuelPatch", "SearchContainersAsWell"
            });
            return type.Assembly;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(Explanation, ex);
        }
    }

    /// <summary>
    /// Throws MissingFieldException instead of returning null, so a renamed field surfaces as a
    /// specific inner exception.
    /// </summary>
    private static FieldInfo RequiredField(Type type, string name) =>
        type.GetField(name, Fields) ??
        throw new MissingFieldException(type.FullName, name);

    private static void RequireWatcher(Type type, object instance, string name)
    {
        // Fails when the field holds null, holds something other than a watcher, or holds a
        // watcher whose EnableRaisingEvents is false.
        if (RequiredField(type, name).GetValue(instance) is not FileSystemWatcher watcher ||
            !watcher.EnableRaisingEvents)
        {
            throw new InvalidOperationException("Base startup marker " + name + " is absent or not running.");
        }
    }

    /// <summary>
    /// Scans every method Harmony has patched in the process. It collects the simple type names of
    /// patch classes that carry the given owner id and are declared in the given assembly, pooling
    /// prefixes, postfixes, transpilers and finalizers. Each required name must then appear in that
    /// set under ordinal, case-sensitive comparison.
    /// </summary>
    internal static void RequireInstalledCallbacks(Assembly assembly, string owner,
        IEnumerable<string> required)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var method in Harmony.GetAllPatchedMethods())
        {
            var info = Harmony.GetPatchInfo(method);
            if (info == null)
            {
                continue;
            }
            var callbacks = new List<Patch>();
            callbacks.AddRange(info.Prefixes);
            callbacks.AddRange(info.Postfixes);
            callbacks.AddRange(info.Transpilers);
            callbacks.AddRange(info.Finalizers);
            foreach (var patch in callbacks)
            {
                if (patch.owner == owner && patch.PatchMethod?.DeclaringType?.Assembly == assembly)
                {
                    found.Add(patch.PatchMethod.DeclaringType.Name);
                }
            }
        }

        foreach (var callback in required)
        {
            if (!found.Contains(callback))
            {
                throw new InvalidOperationException("Required base callback " + callback + " is not installed.");
            }
        }
    }
}
