using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelteNo.Tests;

/// <summary>
/// The host's part: one plug-in folder of out/plugins/ loaded through the Chainloader, then a fresh
/// world; Dispose ends the plug-ins. The console, where the plug-ins log, is kept in Log.
/// </summary>
internal sealed class Game : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    internal readonly StringWriter Log = new();
    internal readonly World World;

    internal Game(string folder = "default")
    {
        Console.SetOut(Log);
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "PelteNo.slnx")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        Chainloader.Start(Path.Combine(root, "out", "plugins", folder));
        World = new World();
    }

    internal Inventory Player => World.Player.GetInventory();
    internal Inventory Chest => World.Chest.GetInventory();

    internal static bool AddOnPatchesRemain() =>
        Harmony.GetAllPatchedMethods().Any(method => Harmony.GetPatchInfo(method).Owners.Contains(Plugin.Guid));

    internal static object? Send(object target, string method, params object[] arguments) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, arguments);

    public void Dispose()
    {
        Chainloader.Stop();
        Console.SetOut(_console);
    }
}
