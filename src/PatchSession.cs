using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PelteNo;

/// <summary>
/// The add-on's one Harmony instance. It records each method it patched, and its unpatch answers
/// whether no patch of this owner remains anywhere in the process.
/// </summary>
internal sealed class PatchSession
{
    private readonly Harmony _harmony;
    private readonly HashSet<MethodBase> _patched = new();

    internal PatchSession(string id) => _harmony = new Harmony(id);

    internal static string Describe(MethodBase method) =>
        method.DeclaringType?.FullName + "." + method.Name + "(" +
        string.Join(", ", Array.ConvertAll(method.GetParameters(), parameter => parameter.ParameterType.Name)) + ")";

    internal void Apply(MethodBase original, HarmonyMethod? prefix, HarmonyMethod? postfix,
        HarmonyMethod? transpiler, HarmonyMethod? finalizer, HarmonyMethod? ilmanipulator)
    {
        _patched.Add(original);
        _harmony.Patch(original, prefix, postfix, transpiler, finalizer, ilmanipulator);
    }

    internal void PatchClass(Type patchClass)
    {
        _harmony.CreateClassProcessor(patchClass).Patch();
        _patched.UnionWith(_harmony.GetPatchedMethods());
    }

    internal bool Unpatch()
    {
        foreach (var method in _patched)
        {
            _harmony.Unpatch(method, HarmonyPatchType.All, _harmony.Id);
        }
        _patched.Clear();
        foreach (var method in Harmony.GetAllPatchedMethods())
        {
            if (Harmony.GetPatchInfo(method)?.Owners.Contains(_harmony.Id) == true)
            {
                return false;
            }
        }
        return true;
    }
}
