/*
 * Keeps every patch of the add-on under one Harmony owner id, so the whole set can be undone at
 * once. Plugin creates it from its GUID, installs each stage's patches through Apply or
 * PatchClass, and calls Unpatch from its cleanup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace PelteNo;

/// <summary>
/// The add-on's one Harmony instance, which records each method it patched. Its unpatch answers
/// whether no patch of this owner remains anywhere in the process.
/// </summary>
internal sealed class PatchSession
{
    private readonly Harmony _harmony;

    internal PatchSession(string id) => _harmony = new Harmony(id);

    /// <summary>
    /// For example, a method Bar(int, string) of type N.Foo gives "N.Foo.Bar(Int32, String)";
    /// parameter types use their short name.
    /// </summary>
    internal static string Describe(MethodBase method) =>
        method.DeclaringType?.FullName + "." + method.Name + "(" +
        string.Join(", ", Array.ConvertAll(method.GetParameters(), parameter => parameter.ParameterType.Name)) + ")";

    internal void Apply(MethodBase original, HarmonyMethod? prefix, HarmonyMethod? postfix,
        HarmonyMethod? transpiler, HarmonyMethod? finalizer, HarmonyMethod? ilmanipulator)
    {
        _harmony.Patch(original, prefix, postfix, transpiler, finalizer, ilmanipulator);
    }

    internal void PatchClass(Type patchClass) => _harmony.CreateClassProcessor(patchClass).Patch();

    internal bool Unpatch()
    {
        // Iterates a copy, since each Unpatch below changes the set of patched methods being
        // listed.
        foreach (var method in new List<MethodBase>(_harmony.GetPatchedMethods()))
        {
            // Passing the id limits removal to this owner's patches, so other mods' patches on the
            // same methods stay.
            _harmony.Unpatch(method, HarmonyPatchType.All, _harmony.Id);
        }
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
