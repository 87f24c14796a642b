/*
 * Initialize looks up ConfigSync inside WelteraCraftyBoxes' assembly and constructs it with this
 * add-on's identifier. It then sets display name, current and minimum version and the required
 * flag through SetMember, which tries a field first and then a property. The instance is kept in a
 * static field. Any failure is rethrown as one InvalidOperationException.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace PelteNo
{
    /// <summary>
    /// Creates a ConfigSync from the ServerSync copy bundled with WelteraCraftyBoxes, so this add-on
    /// takes part in its version check without syncing any settings.
    /// </summary>
    internal static class WelteraServerSyncBridge
    {
        /// <summary>
        /// Stays null until Initialize succeeds. SetMember writes into this instance.
        /// </summary>
        private static object _configSync;

        internal static void Initialize(ManualLogSource log)
        {
            try
            {
                var pluginType = AccessTools.TypeByName("WelteraCraftyBoxes.WelteraCraftyBoxesPlugin");
                if (pluginType == null)
                    throw new TypeLoadException("WelteraCraftyBoxes.WelteraCraftyBoxesPlugin was not found.");

                // Looked up inside WelteraCraftyBoxes' own assembly because that is where this
                // ServerSync copy lives.
                var configSyncType = pluginType.Assembly.GetType("ServerSync.ConfigSync", false);
                if (configSyncType == null)
                    throw new TypeLoadException("WelteraCraftyBoxes' bundled ServerSync.ConfigSync was not found.");

                // Allows a non-public constructor and passes the identifier string as its only
                // argument.
                _configSync = Activator.CreateInstance(
                    configSyncType,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    new object[] { "local.valheim.pelteno" },
                    null);
                if (_configSync == null)
                    throw new InvalidOperationException("ServerSync.ConfigSync could not be created.");

                // Current and minimum version are equal, so a peer needs exactly this version
                // string to pass the check.
                SetMember(configSyncType, "DisplayName", "WelteraCraftyBoxes Fixes & Config");
                SetMember(configSyncType, "CurrentVersion", "1.6.5");
                SetMember(configSyncType, "MinimumRequiredVersion", "1.6.5");
                SetMember(configSyncType, "ModRequired", true);

                log.LogInfo("Registered required-mod version checking only; per-player gameplay settings are intentionally not synchronized.");
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException("Add-on version-check registration failed.", exception);
            }
        }

        /// <summary>
        /// Checks for a field first and a property second, and throws MissingMemberException if
        /// neither exists. It must run after _configSync has been assigned.
        /// </summary>
        private static void SetMember(Type configSyncType, string name, object value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var field = configSyncType.GetField(name, flags);
            if (field != null)
            {
                field.SetValue(_configSync, value);
                return;
            }

            var property = configSyncType.GetProperty(name, flags);
            if (property == null)
                throw new MissingMemberException(configSyncType.FullName, name);
            property.SetValue(_configSync, value, null);
        }
    }
}
