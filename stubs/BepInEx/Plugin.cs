// Stand-in for BepInEx's plug-in types: the attribute, the base class that gives each plug-in its config file and
// log source as BepInEx does, the plug-in registry and the folder paths. The loader itself is the example's.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata;
        public BaseUnityPlugin Instance;
        public string Location;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
        }
    }

    public static class Paths
    {
        /// <summary>The game's BepInEx folder and its config folder; the loader sets them.</summary>
        public static string BepInExRootPath, ConfigPath;
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>The loaded plug-ins by GUID; the loader fills it.</summary>
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
    }
}
