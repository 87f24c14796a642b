/*
 * Runs the add-on's start-up through a StartupSequence: a health check that yields the base mod's
 * assembly, then Initialize's stages, with Cleanup handed over as well. Configuration edits pass
 * through a debouncer in two halves. The file watcher's callbacks, raised on worker threads, only
 * record a timestamp, while Update, on the game's frame, reads the file's write time and reloads
 * once TryTake agrees. OnDestroy stops the sequence, disposes the watcher and runs Cleanup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;

namespace PelteNo;

/// <summary>
/// The add-on's start. Awake checks that the base mod started cleanly, then installs the add-on in
/// stages; a failure removes what was patched, so the game keeps its native behaviour.
/// </summary>
[BepInPlugin(Guid, "WelteraCraftyBoxes Fixes & Config", "1.6.5")]
[BepInDependency("Renberex.WelteraCraftyBoxes")]
[BepInDependency("Azumatt.BuildCameraCHE", BepInDependency.DependencyFlags.SoftDependency)]
internal sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "local.valheim.pelteno";

    /// <summary>
    /// One stage installs these in this order; if one throws, the ones before it stay patched under
    /// the session's owner id until Unpatch removes them.
    /// </summary>
    private static readonly Type[] PatchClasses =
    {
        typeof(MachineOperationContextPatch), typeof(WelteraInfrastructureContextPatch),
        typeof(MachineItemRemovalMetadataPatch), typeof(MachineSingleItemMetadataPatch),
        typeof(CookingMetadataPatch), typeof(SingleIngredientSelectionPatch),
        typeof(SingleIngredientRequirementsPatch), typeof(SingleIngredientAmountPatch),
        typeof(SingleIngredientCraftPatch), typeof(SingleIngredientCheatedFlagPatch)
    };

    /// <summary>
    /// Static because IsReady is static; each Awake replaces it.
    /// </summary>
    private static StartupSequence? _startup;
    private readonly PatchSession _patches = new(Guid);
    // Edits to the configuration file are taken once they have settled for half a second.
    private readonly ConfigReloadDebouncer _reload = new(Stopwatch.Frequency / 2);
    private FileSystemWatcher? _watcher;

    internal static ManualLogSource? Log { get; private set; }

    internal static bool IsReady => _startup?.Ready == true;

    private void Awake()
    {
        Log = Logger;
        var startup = _startup = new StartupSequence(Logger.LogError);
        // The health-check delegate assigns it and Initialize's delegate captures it, so the
        // health check must have run before Initialize reads it.
        Assembly weltera = null!;
        if (startup.Run(() =>
            {
                Logger.LogInfo("Startup: dependency health check");
                weltera = BaseModHealth.RequireInitialized();
            }, () => Initialize(startup, weltera), Cleanup))
        {
            Logger.LogInfo("Add-on ready.");
        }

        // Set up whether or not start-up succeeded, so configuration edits still reload when the
        // add-on stayed unpatched.
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath)!,
            Path.GetFileName(Config.ConfigFilePath));
        _watcher.Changed += (_, _) => _reload.Request(Stopwatch.GetTimestamp());
        _watcher.Created += (_, _) => _reload.Request(Stopwatch.GetTimestamp());
        _watcher.Renamed += (_, _) => _reload.Request(Stopwatch.GetTimestamp());
        _watcher.EnableRaisingEvents = true;
    }

    private void Initialize(StartupSequence startup, Assembly weltera)
    {
        // Logging before the stage runs leaves that stage's name as the last line when it fails.
        void Step(string stage, Action action)
        {
            Logger.LogInfo("Startup: " + stage);
            startup.Step(stage, action);
        }

        Step("initializing the WelteraCraftyBoxes runtime bridge", () => WelteraRuntimeBridge.Initialize(Logger));
        Step("registering the version check", () => WelteraServerSyncBridge.Initialize(Logger));
        Logger.LogInfo("Startup: discovering and preflighting compatibility targets");
        // Discovery runs before any stage that patches, and the targets it returns are what the
        // adapter stage installs.
        var targets = WelteraGameApiAdapter.Prepare(weltera, startup);
        Step("installing the add-on's patches", () => Array.ForEach(PatchClasses, _patches.PatchClass));
        Step("installing the compatibility adapters", () => WelteraGameApiAdapter.Install(_patches, targets));
        if (BaseModCompatibility.RequiresFermenterReplacement(weltera.GetName()))
        {
            Step("installing the legacy fermenter transfer",
                () => _patches.PatchClass(typeof(FermenterTransferCompatibilityPatch)));
        }
    }

    /// <summary>Removes every patch of the add-on and the base mod's transient crafting state.</summary>
    private bool Cleanup()
    {
        // The two resets below run even when Unpatch reports a remaining patch.
        var clean = _patches.Unpatch();
        WelteraRuntimeBridge.ResetTransientCraftingState();
        WelteraRuntimeBridge.ClearPendingConsumptions();
        if (clean)
        {
            Logger.LogInfo("Cleanup verified: no patch of this add-on remains.");
        }
        return clean;
    }

    /// <summary>Reloads the configuration once a burst of edits has settled.</summary>
    private void Update()
    {
        if (!_reload.Pending)
        {
            return;
        }
        var now = Stopwatch.GetTimestamp();
        // On every pending frame the file's current write time is passed along with now, before
        // TryTake decides whether to reload.
        _reload.ObserveRevision(File.GetLastWriteTimeUtc(Config.ConfigFilePath).Ticks, now);
        if (_reload.TryTake(now))
        {
            Config.Reload();
            Logger.LogInfo("Reloaded " + Config.ConfigFilePath);
        }
    }

    private void OnDestroy()
    {
        _startup?.Stop();
        _watcher?.Dispose();
        // Its result is dropped here; only Cleanup's own log line reports a verified removal.
        Cleanup();
    }
}
