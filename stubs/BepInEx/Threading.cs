// Stand-in for BepInEx's ThreadingHelper and KeyboardShortcut. SynchronizingObject runs what other threads hand it
// (a FileSystemWatcher's events) on the frame loop's thread, in a coming frame; a shortcut is down in the frame its
// main key is pressed while its modifiers are held.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    public sealed class ThreadingHelper : MonoBehaviour, ISynchronizeInvoke
    {
        private static ThreadingHelper instance;
        private readonly Queue<Action> queue = new Queue<Action>();

        public static ISynchronizeInvoke SynchronizingObject
        {
            get
            {
                if (!instance)
                {
                    var host = new GameObject("BepInEx_ThreadingHelper");
                    DontDestroyOnLoad(host);
                    instance = host.AddComponent<ThreadingHelper>();
                }
                return instance;
            }
        }

        private void Update()
        {
            Action[] due;
            lock (queue) { due = queue.ToArray(); queue.Clear(); }
            foreach (var action in due) action();
        }

        public bool InvokeRequired { get { return true; } }

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            lock (queue) queue.Enqueue(() => method.DynamicInvoke(args));
            return null;
        }

        public object EndInvoke(IAsyncResult result) { return null; }
        public object Invoke(Delegate method, object[] args) { BeginInvoke(method, args); return null; }
    }
}

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }

        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? new KeyCode[0]).All(Input.GetKey); }

        /// <summary>The keys joined with " + ", main key first, as the .cfg file holds them.</summary>
        public override string ToString() { return string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? new KeyCode[0])); }

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+').Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true)).ToArray();
            return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }
}
