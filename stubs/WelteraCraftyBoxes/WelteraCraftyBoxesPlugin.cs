// Stand-in for the base mod WelteraCraftyBoxes 1.8.19 (built with LEGACY: the 1.8.18 rebuild) and the
// ServerSync copy it bundles: the plug-in, the helpers the add-on reflects on, and the registry of
// version checks. Crafting and machines take what the player lacks from tracked containers in range.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using WelteraCraftyBoxes.Patches;
using WelteraCraftyBoxes.Util.Functions;
using YamlDotNet.Serialization;

namespace WelteraCraftyBoxes
{
    [BepInPlugin(ModGUID, "WelteraCraftyBoxes", Version)]
    public class WelteraCraftyBoxesPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "Renberex.WelteraCraftyBoxes";
#if LEGACY
        public const string Version = "1.8.18";
#else
        public const string Version = "1.8.19";
#endif
        public static ConfigEntry<float> mRange = null!;
        public static ConfigEntry<int> mLeaveInContainers = null!;
        /// <summary>Set while a craft runs: container consumption waits until it ends.</summary>
        public static bool skip;
        private readonly Harmony _harmony = new(ModGUID);
        private FileSystemWatcher? _watcher;
        private FileSystemWatcher? _yamlwatcher;

        private void Awake()
        {
            mRange = Config.Bind("General", "Container range", 20f, "How far, in metres, containers are searched");
            mLeaveInContainers = Config.Bind("General", "Leave in containers", 0, "How many of each item stay in a container");
            _ = new ConfigSync(ModGUID)
            {
                DisplayName = "WelteraCraftyBoxes", CurrentVersion = Version, MinimumRequiredVersion = Version, ModRequired = true
            };
            Boxes.LoadRestrictions();
            _watcher = Watch(Config.ConfigFilePath, Config.Reload);
            _yamlwatcher = Watch(Boxes.RestrictionsPath, Boxes.LoadRestrictions);
            _harmony.PatchAll(typeof(WelteraCraftyBoxesPlugin).Assembly);
            SE_ContainerPull.SE_ContainerPulling = new StatusEffect
            {
                m_name = "Preventing Pulling", m_tooltip = "Prevents pulling from nearby containers & backpacks"
            };
        }

        private FileSystemWatcher Watch(string file, Action reload)
        {
            var watcher = new FileSystemWatcher(Path.GetDirectoryName(file)!, Path.GetFileName(file));
            watcher.Changed += (_, _) =>
            {
                try { reload(); }
                catch (Exception exception) { Logger.LogWarning("Could not reload " + file + ": " + exception.Message); }
            };
            watcher.EnableRaisingEvents = true;
            return watcher;
        }

        private void OnDestroy()
        {
            _harmony.UnpatchAll(_harmony.Id);
            _watcher?.Dispose();
            _yamlwatcher?.Dispose();
            Boxes.Containers.Clear();
        }
    }
}

namespace WelteraCraftyBoxes.Util.Functions
{
    public static class MiscFunctions
    {
        public static bool ShouldPrevent() => Player.m_localPlayer != null &&
            Player.m_localPlayer.m_statusEffects.Exists(effect => effect.m_name == SE_ContainerPull.SE_ContainerPulling.m_name);
    }

    public static class ConsumptionManager
    {
        /// <summary>What a craft still owes, by item, to be taken from containers once it ends.</summary>
        public static ConcurrentBag<KeyValuePair<ItemDrop, int>> PendingConsumptions { get; } = new();
    }

    public static class Boxes
    {
        public static readonly List<Container> Containers = new();
        private static Dictionary<string, List<string>> _restrictions = new();

        internal static string RestrictionsPath => Path.Combine(Paths.ConfigPath, WelteraCraftyBoxesPlugin.ModGUID + ".yml");

        /// <summary>The restrictions file: item prefab names that may not be pulled, by container prefab name or All.</summary>
        internal static void LoadRestrictions()
        {
            if (!File.Exists(RestrictionsPath))
                File.WriteAllText(RestrictionsPath, "# Item prefabs that may not be pulled, by container prefab name, or All for every one\nAll: []\n");
            _restrictions = new DeserializerBuilder().Build()
                .Deserialize<Dictionary<string, List<string>>?>(File.ReadAllText(RestrictionsPath)) ?? new();
        }

        public static void AddContainer(Container container)
        {
            if (!Containers.Contains(container))
                Containers.Add(container);
        }

        public static List<VanillaContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component =>
            Containers.Where(container => Vector3.Distance(container.transform.position, gameObject.transform.position) <= rangeToUse)
                .Select(container => new VanillaContainer(container)).ToList();

        public static bool CanItemBePulled(string container, string prefab, string station) =>
            !new[] { "All", container, station }.Any(key => _restrictions.TryGetValue(key, out var items) && items?.Contains(prefab) == true);

        /// <summary>How many of a container's count may be taken: all but the setting's share.</summary>
        public static int CheckAndDecrement(int count) => count - WelteraCraftyBoxesPlugin.mLeaveInContainers.Value;

        /// <summary>Takes up to amount of the item from the containers in range; answers how many.</summary>
        public static int Pull(Component near, ItemDrop item, int amount)
        {
            var taken = 0;
            if (MiscFunctions.ShouldPrevent())
                return 0;
            foreach (var box in GetNearbyContainers(near, WelteraCraftyBoxesPlugin.mRange.Value))
                if (taken < amount && CanItemBePulled(box.GetPrefabName(), item.name, ""))
                    taken = box.ProcessContainerInventory(item.m_itemData.m_shared.m_name, taken, amount);
            return taken;
        }

        /// <summary>One item of the first conversion that a container in range gives, as a fresh item in the inventory.</summary>
        public static ItemDrop.ItemData? PullInto(Component machine, List<ItemConversion> conversions, Inventory inventory)
        {
            var pulled = PullOne(machine, conversions.Select(conversion => conversion.m_from));
            if (pulled == null)
                return null;
            var item = pulled.m_itemData.Clone();
            item.m_stack = 1;
            inventory.AddItem(item);
            return item;
        }

        public static ItemDrop? PullOne(Component machine, IEnumerable<ItemDrop> items) =>
            items.FirstOrDefault(item => Pull(machine, item, 1) == 1);
    }

    public class VanillaContainer
    {
        private readonly Container _container;

        public VanillaContainer(Container container) => _container = container;

        public int ItemCount(string name) => GetInventory().CountItems(name);
        public string GetPrefabName() => Utils.GetPrefabName(_container.gameObject);
        public Inventory GetInventory() => _container.GetInventory();
        public void Save() => _container.Save();

        /// <summary>Takes what is still required, as far as the container may give it; answers the new total.</summary>
        public int ProcessContainerInventory(string reqName, int totalAmount, int totalRequirement)
        {
            var taken = Math.Min(totalRequirement - totalAmount, Math.Max(0, Boxes.CheckAndDecrement(ItemCount(reqName))));
            if (taken <= 0)
                return totalAmount;
            GetInventory().RemoveItem(reqName, taken);
            Save();
            return totalAmount + taken;
        }
    }
}

namespace ServerSync
{
    /// <summary>One mod's version-check registration; each made is listed in All, where the check reads it.</summary>
    public class ConfigSync
    {
        public static readonly List<ConfigSync> All = new();
        public readonly string Name;
        public string? DisplayName, CurrentVersion, MinimumRequiredVersion;
        public bool ModRequired;

        public ConfigSync(string name)
        {
            Name = name;
            lock (All)
                All.Add(this);
        }
    }
}
