using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Loads the part's plug-ins once, as BepInEx does (the assembly that the test project's name, less
    /// ".Tests", names), and gives each test a fresh scene and the log it wrote.</summary>
    public abstract class PluginTest : IDisposable
    {
        protected readonly List<string> Log = new List<string>();

        static PluginTest()
        {
            var tests = typeof(PluginTest).Assembly.GetName().Name;
            Loader.Start(Path.Combine(Path.GetTempPath(), tests + "-" + Guid.NewGuid().ToString("N")));
            Loader.LoadPlugins(tests.Substring(0, tests.Length - ".Tests".Length));
        }

        protected PluginTest()
        {
            Engine.UnloadScene();
            Loader.RunFrames(1);
            Player.m_localPlayer = null;
            BepInEx.Logging.Logger.MessageLogged += Record;
        }

        private void Record(BepInEx.Logging.LogLevel level, string source, string text) { Log.Add(level + " " + text); }

        public virtual void Dispose() { BepInEx.Logging.Logger.MessageLogged -= Record; }
    }
}
