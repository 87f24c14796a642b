/*
 * Maps the dependency's assembly identity to a supported compatibility profile, and throws
 * NotSupportedException for any other name or version, including a null assembly.
 */
using System;
using System.Reflection;

namespace PelteNo;

internal static class BaseModCompatibility
{
    internal static BaseModProfile Resolve(AssemblyName assembly)
    {
        if (assembly?.Name == "WelteraCraftyBoxes")
        {
            if (assembly.Version == new Version(1, 8, 19, 0)) return BaseModProfile.Official1819;
            if (assembly.Version == new Version(1, 8, 18, 0)) return BaseModProfile.LegacyFork1818;
        }

        throw new NotSupportedException("No verified WelteraCraftyBoxes compatibility profile exists for " +
            (assembly == null ? "an unknown assembly" : assembly.FullName) +
            ". This release supports official Renberex WelteraCraftyBoxes 1.8.19 and the legacy zennezo 1.8.18 rebuild.");
    }

    internal static bool RequiresFermenterReplacement(AssemblyName assembly) =>
        Resolve(assembly) == BaseModProfile.LegacyFork1818;
}
