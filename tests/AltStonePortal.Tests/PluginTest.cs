using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AltStonePortal.Tests
{
    /// <summary>Loads the plug-in once, as BepInEx does, and gives each test a fresh scene and the log it wrote.</summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly List<string> Log = new List<string>();

        static PluginTest()
        {
            Loader.Start(Path.Combine(Path.GetTempPath(), "AltStonePortal.Tests-" + Guid.NewGuid().ToString("N")));
            Loader.LoadPlugins("AltStonePortal");
        }

        protected PluginTest()
        {
            Engine.UnloadScene();
            Loader.RunFrames(1);
            Player.m_localPlayer = null;
            BepInEx.Logging.Logger.MessageLogged += Record;
        }

        private void Record(BepInEx.Logging.LogLevel level, string source, string text) { Log.Add(level + " " + text); }

        public void Dispose() { BepInEx.Logging.Logger.MessageLogged -= Record; }
    }
}
