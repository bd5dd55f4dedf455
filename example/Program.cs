// The example plays BepInEx's and the game's part: it loads the parts' plug-ins, starts a dedicated-server world in
// the stand-in game with the prefabs they look up, and runs frames until Ctrl+C.
using System.IO;
using System.Threading;
using UnityEngine;

Loader.Start(Directory.GetCurrentDirectory());
Loader.LoadPlugins("GetOffMyLawn", "BetterCraftingList", "SyncedWebMap", "MultiUserChest", "AltStonePortal");
World.Start(World.Prefabs(), dedicated: true);
using var stop = new CancellationTokenSource();
System.Console.CancelKeyPress += (sender, args) => { args.Cancel = true; stop.Cancel(); };
Loader.RunUntil(stop.Token);
Engine.Quit();
