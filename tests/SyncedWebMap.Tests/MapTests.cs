/*
 * Runs the map plug-in as a dedicated server or as a game client, with Connection objects playing
 * the other end, and steps the engine through Loader so queued work has time to run. Assertions
 * cover the messages each side sends, the files written under the config folder, the minimap's
 * explored bits and pins, and the HTTP responses of the built-in web map. Each test gets a free
 * loopback port for the web listener, fresh settings and a new random world UID, so no test reads
 * the world folder another test wrote. Tests run one at a time, so this static and process-wide
 * state is not shared by tests running at once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Tests;
using UnityEngine;
using Xunit;

namespace SyncedWebMap.Tests
{
    public sealed class MapTests : PluginTest
    {
        /// <summary>
        /// One client for every test; each test adds its own port to requests through address.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private readonly string address;

        public MapTests()
        {
            // Port 0 lets the operating system choose a free port, which is read back and released
            // so the plug-in's listener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "http://localhost:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            // Bind returns the entry the plug-in already bound, so the passed default is ignored
            // and only the assigned Value matters.
            Setting("Web", "ListenPrefix", "").Value = address;
            Setting("Exploration", "BoatRadius", 0f).Value = 150f;
            Setting("Web", "MapUpdatesPerSecond", 0).Value = 0;
            // Start at 1 so the UID is never zero; save paths include it.
            ZNet.m_worldUID = new System.Random().Next(1, int.MaxValue);
            Ship.s_localShip = null;
            // Gives the plug-in the same one-plus second that the config-file test waits for its
            // settings to take effect.
            Loader.RunSeconds(1.1f);
        }

        private static BepInEx.Configuration.ConfigEntry<T> Setting<T>(string section, string key, T value)
        {
            return Chainloader.PluginInfos[Plugin.Id].Instance.Config.Bind(section, key, value);
        }

        private static void Server()
        {
            // m_isServer is set after World.Start, and one frame then runs so the plug-in sees the
            // server role.
            World.Start(World.Prefabs(), dedicated: true);
            ZNet.m_isServer = true;
            Loader.RunFrames(1);
        }

        private static Player Client()
        {
            World.Start(World.Prefabs(), dedicated: false);
            ZNet.m_isServer = false;
            var player = World.LocalPlayer();
            // The chat test expects chat sent through this client to reach the server, so the
            // local player is given a Talker.
            player.gameObject.AddComponent<Talker>();
            return player;
        }

        public override void Dispose()
        {
            // Unloads before the base class unsubscribes the log handler, so anything logged
            // during unload is still recorded. m_isServer is reset because Client sets it to
            // false.
            Engine.UnloadScene();
            ZNet.m_isServer = true;
            base.Dispose();
        }

        private Task<string> Get(string path) { return Http.GetStringAsync(address + path); }

        /// <summary>
        /// Minimap keeps these fields private, so reflection reads the live objects, not copies.
        /// </summary>
        private static BitArray Explored() { return (BitArray)AccessTools.Field(typeof(Minimap), "m_explored").GetValue(Minimap.instance); }

        private static List<Minimap.PinData> Pins() { return (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance); }

        [Fact]
        public void ServerWelcomesClientsMergesTheirPagesAndPinsAndKeepsTheMapAcrossRestarts()
        {
            Server();
            var ann = Connection.Client(200L, "Ann", Vector3.zero);
            var bob = Connection.Client(300L, "Bob", Vector3.zero);
            Loader.RunFrames(1);
            // Bob announces size 512 instead of 256. The server only logs a warning and sends him
            // nothing until he says hello again with matching dimensions.
            bob.Hello(512);
            ann.Hello();
            Loader.RunFrames(5);
            Assert.Empty(bob.Received);
            Assert.Contains("Warning Map protocol/dimensions mismatch for a client.", Log);
            var welcome = ann.Of(Wire.Welcome).Single();
            // Welcome carries the world UID, map size, a float and the boat radius of 150 set in
            // the constructor.
            Assert.Equal((ZNet.m_worldUID, 256, 64f, 150f), (welcome.ReadInt64(), welcome.ReadInt32(), welcome.ReadSingle(), welcome.ReadSingle()));
            // Ann's whole received stream is checked by kind byte, in order, so any added, dropped
            // or reordered message fails here.
            Assert.Equal(new byte[] { 2, 9, 10, 3, 3, 3, 3, 3, 3, 3, 3, 5 }, ann.Received.Select(m => m[0]));
            bob.Hello();
            Loader.RunFrames(5);

            var page = new byte[1024];
            page[0] = 0x0F;
            var pin = Connection.Pin("Camp", 0L);
            ann.Send(Wire.Pin, w => Wire.WritePin(w, pin));
            // A second pin with the same id and the same revision 0 must lose. The server stores
            // Camp as revision 1, so Stale never reaches anyone.
            ann.Send(Wire.Pin, w => Wire.WritePin(w, Connection.Pin("Stale", 0L, pin.Id)));
            // A page is 1024 bytes, which is 8192 exploration bits. Page number, length and bytes
            // are written in that order.
            ann.Send(Wire.Exploration, w => { w.Write(5); w.Write(page.Length); w.Write(page); });
            Loader.RunFrames(2);
            Assert.Equal(0x0F, bob.Pages()[5][0]);
            var sent = bob.Of(Wire.Pin).Select(Wire.ReadPin).Single();
            Assert.Equal(("Camp", 1L), (sent.Name, sent.Revision));
            // The sender also gets the stored pin back, with the revision the server assigned.
            Assert.All(ann.Of(Wire.Pin).Select(Wire.ReadPin), echo => Assert.Equal(("Camp", 1L), (echo.Name, echo.Revision)));

            // Unloading saves map.bin under the world UID's folder. The restarted server then
            // hands a new client the same page and pin.
            Engine.UnloadScene();
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "SyncedWebMap", ZNet.m_worldUID.ToString(), "map.bin")));
            Server();
            var carl = Connection.Client(400L, "Carl", Vector3.zero);
            Loader.RunFrames(1);
            carl.Hello();
            Loader.RunFrames(5);
            Assert.Equal(0x0F, carl.Pages()[5][0]);
            Assert.Equal("Camp", carl.Of(Wire.Pin).Select(Wire.ReadPin).Single().Name);
        }

        [Fact]
        public void ClientMergesTheSharedMapSharesItsOwnAndKeepsSharedPinsOutOfItsSave()
        {
            var player = Client();
            var server = Connection.Server();
            Loader.RunFrames(2);
            Assert.Single(server.Of(Wire.Hello));
            var page = new byte[1024];
            page[1] = 0x01;
            var shared = Connection.Pin("Shared", 3L);
            // Welcome fields match the order the server test reads: UID, size, float, boat radius.
            server.Send(Wire.Welcome, w => { w.Write(ZNet.m_worldUID); w.Write(256); w.Write(64f); w.Write(150f); });
            server.Send(Wire.Exploration, w => { w.Write(7); w.Write(page.Length); w.Write(page); });
            server.Send(Wire.Pin, w => Wire.WritePin(w, shared));
            server.Send(Wire.Ready, w => { });
            Minimap.instance.AddPin(new Vector3(500f, 0f, 500f), Minimap.PinType.Icon0, "Camp", true, false);
            Loader.RunSeconds(1f);

            // Byte 1 of page 7 set to 0x01 is bit 8 of that page, so the client's explored index
            // is 7 * 8192 + 8 = 57352.
            Assert.True(Explored()[7 * 8192 + 8]);
            // The client uploads its own exploration. Page 4, byte 16 holds bits 4 * 8192 + 128 to
            // + 135.
            Assert.True(server.Pages()[4][16] != 0);
            var camp = server.Of(Wire.Pin).Select(Wire.ReadPin).Single();
            // A pin made locally goes up at revision 0; the server assigns revisions.
            Assert.Equal(("Camp", 0L, false), (camp.Name, camp.Revision, camp.Deleted));
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, "SyncedWebMap", "client", ZNet.m_worldUID.ToString(), "1001", "pins.bin")));
            Assert.Contains(Pins(), p => p.m_name == "Shared");
            string save = Encoding.UTF8.GetString(Minimap.instance.GetMapData());
            Assert.Contains("Camp", save);
            // The shared pin is shown on the minimap but left out of the game's own map save; the
            // local Camp pin stays in it.
            Assert.DoesNotContain("Shared", save);

            // Once the server answers with revision 1, a local removal must go up as a deletion
            // carrying that revision, as checked below.
            camp.Revision = 1L;
            server.Send(Wire.Pin, w => Wire.WritePin(w, camp));
            // Each wait of 0.6 seconds lets the pin sync run before the next step.
            Loader.RunSeconds(0.6f);
            Minimap.instance.RemovePin(Pins().Single(p => p.m_name == "Camp"));
            Loader.RunSeconds(0.6f);
            var deleted = server.Of(Wire.Pin).Select(Wire.ReadPin).Last();
            Assert.Equal((camp.Id, true, 1L), (deleted.Id, deleted.Deleted, deleted.Revision));

            // A full shared-map table: format, size 256, then one bool per cell for 256 * 256
            // cells, with only index 10 set.
            var table = new ZPackage();
            table.Write((int)Minimap.MapFormat.FullPins);
            table.Write(256);
            for (int i = 0; i < 256 * 256; i++) table.Write(i == 10);
            Assert.True(Minimap.instance.AddSharedMapData(table.GetArray()));
            // The table's cell index maps straight to the explored bit index.
            Assert.True(Explored()[10]);
        }

        [Fact]
        public async Task TheWebMapServesThePageStateTilesBiomesAndAlterations()
        {
            Server();
            // Ann stands at (100, 100), the position the state JSON must report.
            var ann = Connection.Client(200L, "Ann", new Vector3(100f, 0f, 100f));
            Loader.RunFrames(1);
            ann.Hello();
            var page = new byte[1024];
            // Exploration has to reach the server before tile 1/1 appears in the state listing.
            page[16] = 0xFF;
            ann.Send(Wire.Exploration, w => { w.Write(4); w.Write(page.Length); w.Write(page); });
            Loader.RunSeconds(1f);

            string html = await Get("");
            // The page links map.js with a 32-hex version query.
            Assert.Matches("\"map\\.js\\?v=[0-9a-f]{32}\"", html);
            Assert.Contains("fetch(\"state\"", await Get("map.js"));
            string state = await Get("state");
            // The ping of 42 comes from the Steam connection status that Connection.Client
            // registered. Health is null because no stats were sent.
            Assert.Contains("\"players\":[{\"id\":\"200\",\"name\":\"Ann\",\"x\":100,\"z\":100,\"ping\":42,\"biome\":1,\"alterations\":[],\"health\":null", state);
            Assert.Contains("\"tiles\":{\"1/1\":", state);
            var png = await Http.GetByteArrayAsync(address + "tiles/1/1");
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
            var biomes = await Http.GetByteArrayAsync(address + "biomes/1/1");
            // A biome tile is 128 by 128 cells of two bytes each; its first byte is Meadows here.
            Assert.Equal((128 * 128 * 2, (byte)Heightmap.Biome.Meadows), (biomes.Length, biomes[0]));
            Assert.Equal("{\"labels\":[],\"runs\":[]}", await Get("alterations/1/1"));
            // An unknown tile gives 404 and a POST to state gives 405, so the server routes by
            // both method and path.
            Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync(address + "tiles/9/9")).StatusCode);
            Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Http.PostAsync(address + "state", new StringContent("x"))).StatusCode);
        }

        [Fact]
        public async Task ClientStatsPingsAndPublicChatReachTheWebMap()
        {
            Server();
            var ann = Connection.Client(200L, "Ann", new Vector3(100f, 0f, 100f));
            Loader.RunFrames(1);
            ann.Hello();
            Loader.RunFrames(1);
            // Stats order: health, max health, armor, boat id, boat x, boat z, heading.
            ann.Send(Wire.PlayerStats, w => { w.Write(20f); w.Write(25f); w.Write(8f); w.Write("200:7"); w.Write(110f); w.Write(90f); w.Write(90f); });
            ann.Send(Wire.Ping, w => { w.Write(300f); w.Write(400f); });
            // The whisper is sent before the normal line but must not show up in state; only the
            // normal line is published.
            ann.Send(Wire.ChatMessage, w => { w.Write((int)Talker.Type.Whisper); w.Write("secret"); });
            ann.Send(Wire.ChatMessage, w => { w.Write((int)Talker.Type.Normal); w.Write("hello"); });
            Loader.RunSeconds(0.5f);
            string state = await Get("state");
            Assert.Contains("\"health\":20,\"maxHealth\":25,\"armor\":8,\"boat\":{\"id\":\"200:7\",\"x\":110,\"z\":90,\"heading\":90,", state);
            Assert.Contains("\"pings\":[{\"id\":", state);
            Assert.Contains("\"name\":\"Ann\",\"x\":300,\"z\":400}]", state);
            Assert.Contains("\"text\":\"hello\"}]", state);
            Assert.DoesNotContain("secret", state);
            // After eight more seconds the ping has expired from state.
            Loader.RunSeconds(8f);
            Assert.Contains("\"pings\":[]", await Get("state"));
        }

        [Fact]
        public void ClientSendsStatsPingsAndChatAndShowsNormalTextOnlyNearItsSpeaker()
        {
            var player = Client();
            var server = Connection.Server();
            Loader.RunFrames(1);
            server.Send(Wire.Welcome, w => { w.Write(ZNet.m_worldUID); w.Write(256); w.Write(64f); w.Write(150f); });
            Loader.RunFrames(2);
            var stats = server.Of(Wire.PlayerStats).Last();
            // With no ship, the client sends full health 25 of 25, armor 0 and an empty boat id.
            Assert.Equal((25f, 25f, 0f, ""), (stats.ReadSingle(), stats.ReadSingle(), stats.ReadSingle(), stats.ReadString()));
            Chat.instance.SendPing(new Vector3(5f, 0f, 6f));
            // SendText is private in Chat, so it is called through reflection.
            AccessTools.Method(typeof(Chat), "SendText").Invoke(Chat.instance, new object[] { Talker.Type.Normal, "hi" });
            var ping = server.Of(Wire.Ping).Single();
            Assert.Equal((5f, 6f), (ping.ReadSingle(), ping.ReadSingle()));
            var line = server.Of(Wire.ChatMessage).Single();
            Assert.Equal(((int)Talker.Type.Normal, "hi"), (line.ReadInt32(), line.ReadString()));

            // Setting m_initZDO before the ZNetView is added makes the new view take the ZDO owned
            // by uid, so chat from that uid resolves to this body.
            Player Speaker(long uid, float x)
            {
                ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(new ZDOID(uid, 1u), new Vector3(x, 0f, 0f));
                var body = new GameObject("Speaker", typeof(ZNetView), typeof(Talker));
                body.transform.position = new Vector3(x, 0f, 0f);
                return body.AddComponent<Player>();
            }
            var near = Speaker(500L, 5f);
            // One speaker at x = 5, the other at x = 40.
            Speaker(600L, 40f);
            Chat.instance.AddInworldText(null, 500L, Vector3.zero, Talker.Type.Normal, new UserInfo(), "near");
            Chat.instance.AddInworldText(null, 600L, Vector3.zero, Talker.Type.Normal, new UserInfo(), "far");
            Chat.instance.AddInworldText(null, 600L, Vector3.zero, Talker.Type.Shout, new UserInfo(), "shout");
            var texts = Chat.instance.m_worldTexts.Where(text => text.m_type != Talker.Type.Ping).ToList();
            // Normal text from the far speaker is dropped; the shout from the same speaker is
            // kept.
            Assert.Equal(new[] { "hi", "near", "shout" }, texts.Select(text => text.m_text));
            // The shown text is attached to the near speaker's object.
            Assert.Same(near.gameObject, texts[1].m_go);
        }

        [Fact]
        public void ServerRadiiAndRateReachClientsAndSetTheirExploration()
        {
            Server();
            var ann = Connection.Client(200L, "Ann", Vector3.zero);
            Loader.RunFrames(1);
            ann.Hello();
            Loader.RunFrames(1);
            var config = Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg");
            // The config file on disk is rewritten instead of setting the entries, so the change
            // has to come through the plug-in reloading the file.
            File.WriteAllLines(config, File.ReadAllLines(config).Select(line =>
                line.StartsWith("BoatRadius =") ? "BoatRadius = 200" : line.StartsWith("PlayerRadius =") ? "PlayerRadius = 300" : line.StartsWith("MapUpdatesPerSecond =") ? "MapUpdatesPerSecond = 10" : line));
            Loader.RunSeconds(1.1f);
            var radii = ann.Of(Wire.ExplorationSettings).Last();
            Assert.Equal((200f, 300f), (radii.ReadSingle(), radii.ReadSingle()));
            // Both the radii and the update rate are pushed to the connected client.
            Assert.Equal(10, ann.Of(Wire.Settings).Last().ReadInt32());
            // Zeroing the local player radius means any exploration the client does next comes
            // from the server's 300.
            Setting("Exploration", "PlayerRadius", 0f).Value = 0f;

            var player = Client();
            var server = Connection.Server();
            Loader.RunFrames(1);
            server.Send(Wire.Welcome, w => { w.Write(ZNet.m_worldUID); w.Write(256); w.Write(64f); w.Write(150f); });
            server.Send(Wire.ExplorationSettings, w => { w.Write(200f); w.Write(300f); });
            Loader.RunFrames(1);
            // 250 from the player lies inside the 300 radius; 400 lies outside it.
            Assert.True(Minimap.instance.IsExplored(new Vector3(250f, 0f, 0f)));
            Assert.False(Minimap.instance.IsExplored(new Vector3(0f, 0f, 400f)));
            player.transform.position = new Vector3(-3000f, 0f, 0f);
            // A local ship makes the client explore around its position, here 260 inside and 330
            // outside.
            Ship.s_localShip = new GameObject("Boat").AddComponent<Ship>();
            Loader.RunFrames(1);
            Assert.True(Minimap.instance.IsExplored(new Vector3(-3000f, 0f, 260f)));
            Assert.False(Minimap.instance.IsExplored(new Vector3(-3000f, 0f, 330f)));
        }
    }
}
