/*
 * Holds the admin-only radii and excluded stations plus the client key bindings, and keeps them
 * current by watching the config file. Initialize must run first: it binds the entries, saves the
 * file and starts a watcher whose events only schedule a reload. Update performs that reload after
 * a short delay and retries on file access errors. RadiusFor and StationAllowed read the live
 * values on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace MultiUserChest
{
    /// <summary>Runtime settings; CraftRadius also bounds station input.</summary>
    internal static class NearbySettings
    {
        internal static ConfigEntry<float> StackRadius, CraftRadius, FillRadius;
        internal static ConfigEntry<string> ExcludedStations;
        internal static ConfigEntry<KeyboardShortcut> StackKey, SortKey;
        internal static ConfigEntry<KeyCode> FavoriteKey;
        private static ConfigFile config;
        private static FileSystemWatcher watcher;
        /// <summary>
        /// Pending reload state, written by Changed and consumed by Update.
        /// </summary>
        private static float reloadAt; private static bool reload; private static int retries;
        internal static void Initialize(ConfigFile file)
        {
            config = file;
            StackRadius = Radius("StackRadius", 15f, "Stack-to-nearby radius in metres. Server enforced; updates live.", 0f);
            CraftRadius = Radius("CraftRadius", 30f, "Craft/build radius in metres. Server enforced; updates live.", 0f);
            // -1 is allowed as a marker that makes RadiusFor fall back to CraftRadius.
            FillRadius = Radius("FillRadius", -1f, "Station input radius. -1 uses CraftRadius. Server enforced; updates live.", -1f);
            ExcludedStations = file.Bind("Server", "ExcludedStations", "", new ConfigDescription("Comma-separated station prefab names that cannot draw from chests (for example smelter,charcoal_kiln). Case insensitive. Server enforced; updates live.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            StackKey = file.Bind("Controls", "StackKey", new KeyboardShortcut(KeyCode.G), "Stack matching inventory items into all nearby chests. No mouse interaction or notifications.");
            SortKey = file.Bind("Controls", "SortKey", new KeyboardShortcut(KeyCode.H), "Sort the currently opened chest.");
            FavoriteKey = file.Bind("Controls", "FavoriteModifier", KeyCode.LeftAlt, "Hold with left click to toggle a protected inventory slot.");
            // Saved before the watcher exists, so this write does not schedule a reload.
            file.Save();
            watcher = new FileSystemWatcher(Path.GetDirectoryName(file.ConfigFilePath), Path.GetFileName(file.ConfigFilePath));
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName;
            // Routes the watcher's callbacks through BepInEx's synchronizing object instead of the
            // watcher's own thread.
            watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;
            watcher.Changed += Changed; watcher.Created += Changed; watcher.Renamed += Changed; watcher.EnableRaisingEvents = true;
        }
        private static ConfigEntry<float> Radius(string key, float value, string description, float min)
        { return config.Bind("Server", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, 100), new ConfigurationManagerAttributes { IsAdminOnly = true })); }
        /// <summary>
        /// Each event restarts the 0.3 s delay and the retry count, so a burst of writes leads to
        /// one reload.
        /// </summary>
        private static void Changed(object sender, FileSystemEventArgs args) { reload = true; reloadAt = Time.realtimeSinceStartup + 0.3f; retries = 0; }
        /// <summary>Reloads the settings file on the Unity thread.</summary>
        internal static void Update()
        {
            if (!reload || Time.realtimeSinceStartup < reloadAt) return;
            reload = false;
            try { config.Reload(); }
            catch (IOException exception) {
                // Each IOException schedules another try 0.5 s later; the fifth consecutive
                // failure stops retrying and logs a warning.
                reload = ++retries < 5;
                reloadAt = Time.realtimeSinceStartup + 0.5f;
                if (!reload) Log.LogWarning("Could not reload chest settings: " + exception.Message);
            }
        }
        internal static float RadiusFor(int purpose)
        {
            // Purpose 0 is stacking and 2 is station input; every other value uses CraftRadius.
            // For example, purpose 2 with FillRadius -1 returns CraftRadius.
            float value = purpose == 0 ? StackRadius.Value : purpose == 2 && FillRadius.Value >= 0f ? FillRadius.Value : CraftRadius.Value;
            // NaN or infinite values become 0; everything else is clamped to 0..100.
            return float.IsNaN(value) || float.IsInfinity(value) ? 0f : Mathf.Clamp(value, 0f, 100f);
        }
        internal static bool StationAllowed(string prefab)
        { return !Array.Exists(ExcludedStations.Value.Split(','), x => string.Equals(x.Trim(), prefab, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Stops file watching; reloads can no longer be scheduled.
        /// </summary>
        internal static void Dispose() { watcher?.Dispose(); watcher = null; }
    }
}
