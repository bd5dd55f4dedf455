// The loader's part, as BepInEx plays it in the game: sets up BepInEx's folders and log, creates each
// [BepInPlugin] class of the parts' assemblies on its own GameObject, and runs the frames.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

public static class Loader
{
    public const float FrameSeconds = 1f / 60f;

    /// <summary>Makes gameRoot/BepInEx with its config folder and a new LogOutput.log, which Unity's log also reaches.</summary>
    public static void Start(string gameRoot)
    {
        Paths.BepInExRootPath = Path.Combine(gameRoot, "BepInEx");
        Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        BepInEx.Logging.Logger.LogFilePath = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        File.WriteAllText(BepInEx.Logging.Logger.LogFilePath, "");
        var unity = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
        Application.logMessageReceived += (text, stackTrace, type) =>
            unity.Log(type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, text);
    }

    /// <summary>Loads the named assemblies and starts each plug-in class in them.</summary>
    public static void LoadPlugins(params string[] assemblyNames)
    {
        var log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        foreach (var name in assemblyNames)
            foreach (var type in Assembly.Load(name).GetTypes())
            {
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                var host = new GameObject(metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                var plugin = (BaseUnityPlugin)host.AddComponent(type);
                Chainloader.PluginInfos[metadata.GUID] = plugin.Info;
            }
    }

    public static void RunFrames(int count)
    {
        for (int i = 0; i < count; i++) Engine.RunFrame(FrameSeconds);
    }

    public static void RunSeconds(float seconds) { RunFrames((int)Math.Ceiling(seconds / FrameSeconds)); }

    /// <summary>Runs frames at 60 a second of real time until stop is cancelled.</summary>
    public static void RunUntil(CancellationToken stop)
    {
        var clock = Stopwatch.StartNew();
        for (long frame = 1; !stop.IsCancellationRequested; frame++)
        {
            Engine.RunFrame(FrameSeconds);
            var ahead = TimeSpan.FromSeconds(frame * FrameSeconds) - clock.Elapsed;
            if (ahead > TimeSpan.Zero) stop.WaitHandle.WaitOne(ahead);
        }
    }
}
