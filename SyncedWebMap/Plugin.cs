/*
 * Shares one explored-fog map and one set of map pins between a dedicated server and its clients,
 * and feeds both to a web map along with player stats, pings and chat. On the dedicated server,
 * Tick starts a MapState once the world and minimap exist. It registers a private RPC on each
 * ready peer and, after a Hello/Welcome handshake, streams every exploration page and pin to that
 * peer in small batches, followed by a Ready message. Clients merge received pages into the
 * minimap fog, scan their own explored bits and saved pins, and upload what changed. Harmony
 * patches adjust the exploration radius, chat, pings, map saving and cartography-table reads.
 * Network handlers and Unity callbacks run through Guard, which logs exceptions and does nothing
 * once the instance is gone.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;
namespace SyncedWebMap
{
    /// <summary>
    /// One component plays both roles. Tick picks server or client from ZNet each frame, and a
    /// listen-server host runs neither.
    /// </summary>
    [BepInPlugin(Id, "Synced Web Map", "0.1.0")] public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both sides register and invoke this same RPC name on the peer's ZRpc, so every message
        /// below travels through one handler per side.
        /// </summary>
        public const string Id = "local.syncedwebmap"; const string RpcName = "local.syncedwebmap.v1";
        static readonly FieldInfo ExploredField = AccessTools.Field(typeof(Minimap), "m_explored");
        static readonly FieldInfo OthersField = AccessTools.Field(typeof(Minimap), "m_exploredOthers");
        static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");
        static readonly FieldInfo SizeField = AccessTools.Field(typeof(Minimap), "m_textureSize");
        static readonly FieldInfo PixelField = AccessTools.Field(typeof(Minimap), "m_pixelSize");
        static readonly FieldInfo FogField = AccessTools.Field(typeof(Minimap), "m_fogTexture");
        /// <summary>
        /// Open-instance delegate over Minimap's private Explore(int, int), which reports whether
        /// the pixel was newly explored. The per-pixel loops can then call it without a reflection
        /// Invoke for each bit.
        /// </summary>
        static readonly Func<Minimap,int,int,bool> ExplorePixel = (Func<Minimap,int,int,bool>)Delegate.CreateDelegate(typeof(Func<Minimap,int,int,bool>), AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) }));
        static Plugin instance;
        /// <summary>
        /// The server-prefixed values are the settings in force. On the server they are copied from
        /// the config entries; on a client they come from the server's Welcome, Settings and
        /// ExplorationSettings messages.
        /// </summary>
        Harmony harmony; ConfigEntry<float> boatRadius, playerRadius; float serverPlayerRadius; ConfigEntry<int> mapUpdatesPerSecond; float nextConfigCheck; DateTime configWriteTime;
        ConfigEntry<bool> webEnabled; ConfigEntry<string> webPrefix, steamApiKey;
        /// <summary>
        /// serverState exists only on a dedicated server after StartServer succeeds. clientState
        /// exists only on a client after a valid Welcome.
        /// </summary>
        MapState serverState, clientState; long serverWorld; string statePath;
        int serverUpdatesPerSecond = 4;
        /// <summary>
        /// serverFailed stops StartServer from retrying after it threw. savingDirty marks map
        /// changes not yet on disk, and pinSaveDirty asks for a save on the next server tick.
        /// welcomed, readyReceived and initialPins are the client's handshake stages, in that
        /// order.
        /// </summary>
        bool serverFailed, savingDirty, pinSaveDirty, welcomed, initialPins, readyReceived;
        float serverBoatRadius, nextPins, nextSave, nextWeb, nextHello, nextUpload, nextStats;
        int scanPage;
        ZRpc connection;
        Minimap loadedMap;
        WebServer web;
        SteamProfiles steamProfiles;
        TileRenderer renderer;
        ClientPinIds pinIds;
        readonly Dictionary<ZRpc, Peer> peers = new Dictionary<ZRpc, Peer>();
        /// <summary>
        /// incomingPages holds received pages not yet applied to the fog, keyed by page index.
        /// outgoingPages holds page indexes waiting to be uploaded.
        /// </summary>
        readonly Dictionary<int, byte[]> incomingPages = new Dictionary<int, byte[]>(); readonly HashSet<int> outgoingPages = new HashSet<int>();
        /// <summary>
        /// bindings maps a shared pin id to its local minimap pin and the versions last seen and
        /// last sent.
        /// </summary>
        readonly Dictionary<string, MapPin> incomingPins = new Dictionary<string, MapPin>(); readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>();
        /// <summary>
        /// Kept only for the web map, each capped at 100 entries by the code that adds to it.
        /// </summary>
        readonly List<WebPing> pings = new List<WebPing>(); readonly List<WebChat> chat = new List<WebChat>();
        sealed class Peer
        {
            /// <summary>
            /// Window and Messages form a one-second message counter. Pages and Pins are this
            /// peer's send queues, NextChat throttles captured chat, and Stats is the last valid
            /// PlayerStats report.
            /// </summary>
            public ZNetPeer Net; public bool Welcomed, ReadySent; public float Window, NextChat; public int Messages; public readonly HashSet<int> Pages = new HashSet<int>(); public readonly Dictionary<string, MapPin> Pins = new Dictionary<string, MapPin>(); public WebPlayerStats Stats;
        }
        /// <summary>
        /// Local is the pin on the minimap, Last the last version applied or read, and Sent the
        /// version uploaded and still waiting for the server's echo, which ApplyPin clears.
        /// </summary>
        sealed class Binding { public Minimap.PinData Local; public MapPin Last, Sent; }
        /// <summary>
        /// Binds the settings and applies the patches. If PatchAll throws, every patch is removed,
        /// instance is nulled so Guard turns every callback into a no-op, and the component is
        /// disabled.
        /// </summary>
        void Awake()
        {
            instance = this;
            boatRadius = Config.Bind("Exploration", "BoatRadius", 150f, new ConfigDescription("Server-controlled exploration radius in meters while aboard a boat (driver or passenger).", new AcceptableValueRange<float>(100f, 1000f)));
            playerRadius = Config.Bind("Exploration", "PlayerRadius", 0f, new ConfigDescription("Server-controlled exploration radius in meters when not aboard a boat. Zero preserves the game radius. Save config to apply live within one second.", new AcceptableValueRange<float>(0f, 1000f)));
            webEnabled = Config.Bind("Web", "Enabled", true, "Start the map HTTP listener when a dedicated world loads.");
            steamApiKey = Config.Bind("Steam", "ApiKey", "", "Server-only Steam Web API key. Falls back to STEAM_KEY when empty. Restart to apply. Never sent to clients or the web map.");
            webPrefix = Config.Bind("Web", "ListenPrefix", "http://localhost:8787/", "HTTP listener prefix. Restart to apply. Use a reverse proxy for remote HTTPS access.");
            mapUpdatesPerSecond = Config.Bind("Web", "MapUpdatesPerSecond", 0, new ConfigDescription("Updates per second: 0 uses 4 on the server or follows the server on clients. Values 1-30 override the rate; client overrides affect their own boat/stats uploads. Server rate controls web snapshots and browser polling. Save config to apply live within one second.", new AcceptableValueRange<int>(0, 30)));
            // Baseline for ReloadConfigIfChanged, so the first check does not reload a file that
            // has not changed.
            configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            harmony = new Harmony(Id);
            try { harmony.PatchAll(typeof(Plugin).Assembly); }
            catch (Exception ex) { harmony.UnpatchSelf(); instance = null; enabled = false; Logger.LogError("Map hooks incompatible: " + ex.GetType().Name); }
        }
        /// <summary>
        /// The minimap's own live pin list, not a copy, so RemovePin and AddPin changes show up in
        /// it.
        /// </summary>
        List<Minimap.PinData> LocalPins { get { return (List<Minimap.PinData>)PinsField.GetValue(loadedMap); } }
        void Update() { Guard(Tick); }
        void Tick()
        {
            ZNet net = ZNet.instance; ReloadConfigIfChanged(); if (net == null) return;
            if (net.IsServer() && net.IsDedicated())
            {
                // Waits until the minimap's explored array exists, because StartServer reads the
                // texture and pixel sizes from it.
                if (serverState == null && !serverFailed && WorldGenerator.instance != null && Minimap.instance != null && ExploredField.GetValue(Minimap.instance) != null) StartServer();
                if (serverState != null) ServerTick(net);
            }
            else if (!net.IsServer()) ClientTick(net);
        }
        void StartServer()
        {
            // serverFailed is set first and cleared only at the end. If loading or the size check
            // throws, Guard logs the error and Tick never calls StartServer again.
            serverFailed = true; serverWorld = ZNet.instance.GetWorldUID(); int size = (int)SizeField.GetValue(Minimap.instance); float pixel = (float)PixelField.GetValue(Minimap.instance);
            // One state file per world UID under the config folder, so different worlds never
            // share exploration.
            statePath = Path.Combine(Paths.ConfigPath, "SyncedWebMap", serverWorld.ToString(), "map.bin");
            MapState state = File.Exists(statePath) ? MapState.Load(statePath, serverWorld) : new MapState(size, pixel);
            // A saved map whose dimensions differ is refused rather than resized, which leaves the
            // server without a shared map for this world.
            if (state.Size != size || state.PixelSize != pixel) throw new InvalidDataException("Saved map dimensions differ from this game; preserve the save and migrate it before starting");
            // A configured rate of 0 means the default of 4 updates per second.
            serverState = state; serverUpdatesPerSecond = mapUpdatesPerSecond.Value == 0 ? 4 : mapUpdatesPerSecond.Value; serverBoatRadius = boatRadius.Value; serverPlayerRadius = playerRadius.Value; serverFailed = false;
            // A failure to start the web listener is logged and the web parts are dropped, while
            // map synchronization keeps running.
            if (webEnabled.Value) try { web = new WebServer(webPrefix.Value, Path.GetDirectoryName(typeof(Plugin).Assembly.Location)); steamProfiles = new SteamProfiles(steamApiKey.Value); renderer = new TileRenderer(state, web); StartCoroutine(renderer.Run()); Logger.LogInfo("Map web listener initialized."); }
                catch (Exception ex) { if (web != null) web.Dispose(); web = null; Logger.LogError("Web listener unavailable: " + ex.GetType().Name + ". Map synchronization remains enabled."); }
            nextSave = Time.realtimeSinceStartup + 30f; Logger.LogInfo("Shared map loaded for world " + serverWorld);
        }
        /// <summary>
        /// Checks the config file's write time at most once per second and reloads when it changed.
        /// nextStats is reset so a client sends stats at once at its new rate.
        /// </summary>
        void ReloadConfigIfChanged()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextConfigCheck) return; nextConfigCheck = now + 1f; DateTime time = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            if (time != configWriteTime && File.Exists(Config.ConfigFilePath)) { Config.Reload(); configWriteTime = time; nextStats = 0f; }
        }
        void SendExplorationSettings(ZRpc rpc)
        {
            Send(rpc, Wire.Message(Wire.ExplorationSettings, w => { w.Write(serverBoatRadius); w.Write(serverPlayerRadius); }));
        }
        /// <summary>
        /// Pushes changed rate or radius settings to welcomed peers. nextWeb is reset so the next
        /// web snapshot goes out at the new rate right away.
        /// </summary>
        void ServerTick(ZNet net)
        {
            if (serverUpdatesPerSecond != (mapUpdatesPerSecond.Value == 0 ? 4 : mapUpdatesPerSecond.Value)) { serverUpdatesPerSecond = mapUpdatesPerSecond.Value == 0 ? 4 : mapUpdatesPerSecond.Value; nextWeb = 0f; foreach (Peer p in peers.Values) if (p.Welcomed) Send(p.Net.m_rpc, Wire.Message(Wire.Settings, w => w.Write(serverUpdatesPerSecond))); }
            if (serverBoatRadius != boatRadius.Value || serverPlayerRadius != playerRadius.Value) { serverBoatRadius = boatRadius.Value; serverPlayerRadius = playerRadius.Value; foreach (Peer p in peers.Values) if (p.Welcomed) SendExplorationSettings(p.Net.m_rpc); }
            // Pin changes are saved on the next tick, while exploration changes wait for the
            // 30-second save below.
            if (pinSaveDirty) { Save(); pinSaveDirty = false; }
            foreach (ZNetPeer netPeer in net.GetPeers())
            {
                // Registers the RPC once per ready, non-server peer. Entries for peers that left
                // are removed in the next loop.
                if (netPeer.IsReady() && !netPeer.m_server && !peers.ContainsKey(netPeer.m_rpc))
                {
                    Peer peer = new Peer { Net = netPeer }; peers.Add(netPeer.m_rpc, peer);
                    netPeer.m_rpc.Register<ZPackage>(RpcName, (rpc, pkg) => Guard(() => ReceiveServer(rpc, pkg)));
                }
            }
            // Iterates over a copy of the keys, because peers that left are removed inside the
            // loop.
            foreach (ZRpc rpc in peers.Keys.ToArray())
            {
                Peer peer = peers[rpc];
                if (!net.GetPeers().Contains(peer.Net)) { rpc.Unregister(RpcName); peers.Remove(rpc); continue; }
                if (!peer.Welcomed) continue;
                // Sends at most 4 pages and 8 pins per peer per frame. Ready goes out once, the
                // first time both queues are empty, which tells the client its initial copy is
                // complete.
                for (int i = 0; i < 4 && peer.Pages.Count > 0; i++) { int page = peer.Pages.First(); peer.Pages.Remove(page); Send(rpc, Wire.PageMessage(serverState, page)); }
                for (int i = 0; i < 8 && peer.Pins.Count > 0; i++) { string id = peer.Pins.Keys.First(); MapPin pin = peer.Pins[id]; peer.Pins.Remove(id); Send(rpc, Wire.PinMessage(pin)); }
                if (!peer.ReadySent && peer.Pages.Count == 0 && peer.Pins.Count == 0) { Send(rpc, Wire.Message(Wire.Ready, w => { })); peer.ReadySent = true; }
            }
            float now = Time.realtimeSinceStartup; if (now >= nextSave) { nextSave = now + 30f; Save(); }
            if (web != null && now >= nextWeb)
            {
                // The web interval follows the server rate; at 4 updates per second a snapshot
                // goes out every 0.25 seconds. Expired pings are dropped first.
                nextWeb = now + 1f / serverUpdatesPerSecond; pings.RemoveAll(p => p.Expires <= now);
                foreach (Peer p in peers.Values) steamProfiles.Get(p.Net.m_socket.GetHostName());
                // Stats are looked up by each published peer's ZRpc, so only peers in the peers
                // table can be published.
                web.Publish(serverState, peers.Values.Select(p => p.Net).ToArray(), pings, serverWorld, nw => peers[nw.m_rpc].Stats, chat, serverUpdatesPerSecond);
            }
        }
        /// <summary>
        /// Wraps raw Wire bytes in a ZPackage and sends them over the shared RPC name.
        /// </summary>
        static void Send(ZRpc rpc, byte[] bytes) { rpc.Invoke(RpcName, new ZPackage(bytes)); }
        void ReceiveServer(ZRpc rpc, ZPackage pkg)
        {
            Peer peer;
            // Ignores packages from unregistered peers and any package over 4096 bytes.
            if (serverState == null || !peers.TryGetValue(rpc, out peer) || pkg.Size() > 4096) return;
            // Counts messages per one-second window that restarts once a second has passed since
            // it began. The 301st message inside a window and all later ones are dropped.
            float now = Time.realtimeSinceStartup; if (now - peer.Window >= 1f) { peer.Window = now; peer.Messages = 0; } if (++peer.Messages > 300) return;
            using (BinaryReader r = new BinaryReader(new MemoryStream(pkg.GetArray())))
            {
                byte type = r.ReadByte();
                // Hello must carry protocol 1 and the server's map dimensions. A repeated Hello
                // from a welcomed peer is ignored, and the first one queues every page and every
                // pin for that peer.
                if (type == Wire.Hello)
                {
                    int protocol = r.ReadInt32(), size = r.ReadInt32(); float pixel = r.ReadSingle();
                    if (protocol != 1 || size != serverState.Size || pixel != serverState.PixelSize) { Logger.LogWarning("Map protocol/dimensions mismatch for a client."); return; }
                    if (peer.Welcomed) return;
                    peer.Welcomed = true;
                    Send(rpc, Wire.Message(Wire.Welcome, w => { w.Write(serverWorld); w.Write(serverState.Size); w.Write(serverState.PixelSize); w.Write(serverBoatRadius); }));
                    Send(rpc, Wire.Message(Wire.Settings, w => w.Write(serverUpdatesPerSecond)));
                    SendExplorationSettings(rpc);
                    for (int i = 0; i < serverState.PageCount; i++) peer.Pages.Add(i);
                    foreach (MapPin pin in serverState.Pins.Values) peer.Pins[pin.Id] = pin;
                    return;
                }
                // Every other message type is ignored until the peer has been welcomed.
                if (!peer.Welcomed) return;
                if (type == Wire.ChatMessage)
                { int chatType = r.ReadInt32(); string text = r.ReadString(); if (text.Length > 512 || r.BaseStream.Position != r.BaseStream.Length) return; CaptureChat(peer.Net.m_uid, chatType, text); }
                else if (type == Wire.PlayerStats)
                {
                    // A minimal stats message is 13 bytes: one type byte plus three 4-byte floats.
                    // Anything larger carries the optional boat section.
                    if (pkg.Size() < 13 || pkg.Size() > 100) return;
                    float health = r.ReadSingle(), maxHealth = r.ReadSingle(), armor = r.ReadSingle();
                    if (!MapState.Finite(health) || !MapState.Finite(maxHealth) || !MapState.Finite(armor) || health < 0f || maxHealth <= 0f || health > maxHealth || armor < 0f) return;
                    var stats = new WebPlayerStats { Health = health, MaxHealth = maxHealth, Armor = armor, Received = now, Character = peer.Net.m_characterID };
                    // Boat section: a UID text of at most 40 characters and finite coordinates
                    // within 30000. The heading must fall in the range 0 up to, but not including,
                    // 360.
                    if (r.BaseStream.Position < r.BaseStream.Length)
                    {
                        stats.Boat = Wire.ReadText(r, 40); stats.BoatX = r.ReadSingle(); stats.BoatZ = r.ReadSingle(); stats.BoatHeading = r.ReadSingle();
                        if (!MapState.Finite(stats.BoatX) || !MapState.Finite(stats.BoatZ) || !MapState.Finite(stats.BoatHeading) || Math.Abs(stats.BoatX) > 30000f || Math.Abs(stats.BoatZ) > 30000f || stats.BoatHeading < 0f || stats.BoatHeading >= 360f) return;
                    }
                    if (r.BaseStream.Position != r.BaseStream.Length) return;
                    peer.Stats = stats;
                }
                else if (type == Wire.Exploration)
                {
                    // A page counts as changed only when Merge reports new bits. The page is then
                    // queued for every welcomed peer, the sender included, and marked for
                    // re-rendering.
                    int page = r.ReadInt32(), length = r.ReadInt32(); if (length < 0 || length > MapState.PageBytes) return;
                    if (serverState.Merge(page, r.ReadBytes(length)))
                    {
                        savingDirty = true;
                        foreach (Peer other in peers.Values) if (other.Welcomed) other.Pages.Add(page);
                        if (renderer != null) renderer.DirtyPage(page);
                    }
                }
                else if (type == Wire.Pin)
                {
                    MapPin incoming = Wire.ReadPin(r), resolved;
                    // An accepted pin is broadcast to all welcomed peers. A refused one gets the
                    // server's copy sent back to the sender only. If the server has no copy, the
                    // sender receives a deletion with revision 0.
                    if (serverState.Put(incoming, out resolved))
                    {
                        savingDirty = pinSaveDirty = true;
                        foreach (Peer other in peers.Values) if (other.Welcomed) other.Pins[resolved.Id] = resolved;
                    }
                    else if (resolved != null) peer.Pins[resolved.Id] = resolved;
                    else { incoming.Deleted = true; incoming.Revision = 0L; peer.Pins[incoming.Id] = incoming; }
                }
                else if (type == Wire.Ping)
                {
                    float x = r.ReadSingle(), z = r.ReadSingle();
                    if (!MapState.Finite(x) || !MapState.Finite(z) || Math.Abs(x) > 30000f || Math.Abs(z) > 30000f) return;
                    // Each peer keeps at most one ping, the list holds at most 100, and each ping
                    // lasts 8 seconds.
                    pings.RemoveAll(p => p.Owner == peer.Net.m_uid);
                    if (pings.Count >= 100) pings.RemoveAt(0);
                    pings.Add(new WebPing { Owner = peer.Net.m_uid, Id = Guid.NewGuid().ToString("N"), Name = peer.Net.m_playerName, X = x, Z = z, Expires = now + 8f });
                }
            }
        }
        void ClientTick(ZNet net)
        {
            // Runs only when the minimap that loaded map data is the current one and a local
            // player exists.
            if (loadedMap == null || loadedMap != Minimap.instance || Player.m_localPlayer == null) return;
            ZNetPeer server = net.GetServerPeer(); if (server == null || !server.IsReady()) return;
            // A new server connection discards all client state from the old one before
            // registering the RPC.
            if (connection != server.m_rpc) { ClearClient(); connection = server.m_rpc; connection.Register<ZPackage>(RpcName, (rpc, pkg) => Guard(() => ReceiveClient(rpc, pkg))); }
            float now = Time.realtimeSinceStartup;
            // Resends Hello every 2 seconds until a Welcome arrives.
            if (!welcomed) { if (now >= nextHello) { nextHello = now + 2f; Send(connection, Wire.Message(Wire.Hello, w => { w.Write(1); w.Write((int)SizeField.GetValue(loadedMap)); w.Write((float)PixelField.GetValue(loadedMap)); })); } return; }
            // The client's own rate overrides the server's when non-zero. Without a boat, the boat
            // fields are an empty UID and zero coordinates.
            if (now >= nextStats) { nextStats = now + 1f / (mapUpdatesPerSecond.Value == 0 ? serverUpdatesPerSecond : mapUpdatesPerSecond.Value); var player = Player.m_localPlayer; Send(connection, Wire.Message(Wire.PlayerStats, w => { w.Write(player.GetHealth()); w.Write(player.GetMaxHealth()); w.Write(player.GetBodyArmor()); var boat = Ship.GetLocalShip(); var boatView = boat != null ? boat.GetComponent<ZNetView>() : null; bool hasBoat = boatView != null && boatView.IsValid(); w.Write(hasBoat ? boatView.GetZDO().m_uid.ToString() : ""); w.Write(hasBoat ? boat.transform.position.x : 0f); w.Write(hasBoat ? boat.transform.position.z : 0f); w.Write(hasBoat ? boat.transform.eulerAngles.y : 0f); })); }
            bool changed = false;
            // Applies at most 2 received pages per frame. Bit n of page p is pixel index
            // p*PageBytes*8+n; with a Size of 256, index 300 lands on x 44, y 1.
            for (int i = 0; i < 2 && incomingPages.Count > 0; i++)
            {
                int page = incomingPages.Keys.First(); byte[] bits = incomingPages[page]; incomingPages.Remove(page);
                clientState.Merge(page, bits); int first = page * MapState.PageBytes * 8;
                for (int bit = 0; bit < bits.Length * 8; bit++) if ((bits[bit / 8] & (1 << (bit % 8))) != 0) { int n = first + bit; changed |= ExplorePixel(loadedMap, n % clientState.Size, n / clientState.Size); }
            }
            // The fog texture is uploaded once per frame, and only when Explore reported a new
            // pixel.
            if (changed) ((Texture2D)FogField.GetValue(loadedMap)).Apply();
            for (int i = 0; i < 16 && incomingPins.Count > 0; i++) { string id = incomingPins.Keys.First(); MapPin pin = incomingPins[id]; incomingPins.Remove(id); ApplyPin(pin); }
            pinIds.Save();
            // Local scanning waits for Ready. Before the first pin scan, it also waits until the
            // received pages and pins are applied, so the client does not upload state the server
            // already has.
            if (!readyReceived || ((!initialPins) && (incomingPages.Count > 0 || incomingPins.Count > 0))) return;
            var explored = (BitArray)ExploredField.GetValue(loadedMap); var others = (BitArray)OthersField.GetValue(loadedMap);
            // Scans 2 pages per frame in turn and sets bits explored by the player or received
            // from others. A page is queued for upload only when one of those bits was new.
            for (int i = 0; i < 2; i++)
            {
                int page = scanPage++ % clientState.PageCount; byte[] data = clientState.Page(page); bool pageChanged = false; int first = page * MapState.PageBytes * 8;
                for (int bit = 0; bit < data.Length * 8; bit++) if (explored[first + bit] || others[first + bit]) { byte old = data[bit / 8]; data[bit / 8] |= (byte)(1 << (bit % 8)); pageChanged |= old != data[bit / 8]; }
                if (pageChanged) { clientState.Merge(page, data); outgoingPages.Add(page); }
            }
            // Uploads at most 4 pages every 0.05 seconds.
            if (now >= nextUpload) { nextUpload = now + 0.05f; for (int i = 0; i < 4 && outgoingPages.Count > 0; i++) { int page = outgoingPages.First(); Send(connection, Wire.PageMessage(clientState, page)); outgoingPages.Remove(page); } }
            if (now >= nextPins) { nextPins = now + 0.5f; ScanPins(); }
        }
        void ReceiveClient(ZRpc rpc, ZPackage pkg)
        {
            // Accepts messages only from the current server connection and no larger than 4096
            // bytes.
            if (rpc != connection || pkg.Size() > 4096) return;
            using (BinaryReader r = new BinaryReader(new MemoryStream(pkg.GetArray())))
            {
                byte type = r.ReadByte();
                if (type == Wire.Welcome)
                {
                    long world = r.ReadInt64(); int size = r.ReadInt32(); float pixel = r.ReadSingle(); float radius = r.ReadSingle();
                    // A Welcome must match this world's UID and the loaded map's dimensions, and
                    // its boat radius must fall within 100 to 1000.
                    if (world != ZNet.instance.GetWorldUID() || size != (int)SizeField.GetValue(loadedMap) || pixel != (float)PixelField.GetValue(loadedMap) || !MapState.Finite(radius) || radius < 100f || radius > 1000f) return;
                    // Pin id memory is kept per world and per local player ID.
                    pinIds = new ClientPinIds(Path.Combine(Paths.ConfigPath, "SyncedWebMap", "client", world.ToString(), Player.m_localPlayer.GetPlayerID().ToString(), "pins.bin"));
                    // The player radius stays 0, meaning the game's own radius, until
                    // ExplorationSettings arrives.
                    clientState = new MapState(size, pixel); serverBoatRadius = radius; serverPlayerRadius = 0f; welcomed = true;
                }
                else if (!welcomed) return;
                else if (type == Wire.Settings)
                {
                    int rate = r.ReadInt32();
                    if (rate < 1 || rate > 30 || r.BaseStream.Position != r.BaseStream.Length) return;
                    serverUpdatesPerSecond = rate; nextStats = 0f;
                }
                else if (type == Wire.ExplorationSettings)
                {
                    float boat = r.ReadSingle(), player = r.ReadSingle();
                    if (!MapState.Finite(boat) || boat < 100f || boat > 1000f || !MapState.Finite(player) || player < 0f || player > 1000f || r.BaseStream.Position != r.BaseStream.Length) return;
                    serverBoatRadius = boat; serverPlayerRadius = player;
                }
                else if (type == Wire.Ready) readyReceived = true;
                else if (type == Wire.Exploration) { int page = r.ReadInt32(); int length = r.ReadInt32(); if (page < 0 || page >= clientState.PageCount || length != clientState.Page(page).Length) return; byte[] bits = r.ReadBytes(length); if (bits.Length != length) return; byte[] existing; if (incomingPages.TryGetValue(page, out existing)) for (int i = 0; i < length; i++) bits[i] |= existing[i]; incomingPages[page] = bits; }
                else if (type == Wire.Pin) { MapPin pin = Wire.ReadPin(r); if (incomingPins.Count >= MapState.MaxPins && !incomingPins.ContainsKey(pin.Id)) return; incomingPins[pin.Id] = pin; }
            }
        }
        static MapPin ReadLocal(string id, Minimap.PinData p, long revision)
        {
            // Names longer than 100 characters are cut to the first 100.
            return new MapPin { Id = id, Name = (p.m_name ?? "").Length <= 100 ? (p.m_name ?? "") : p.m_name.Substring(0, 100), Type = (int)p.m_type,
                X = p.m_pos.x, Y = p.m_pos.y, Z = p.m_pos.z, Checked = p.m_checked, Revision = revision };
        }
        string ImportId(Minimap.PinData p)
        {
            // The identity covers world UID, pin type, x, z and name, but not y or the checked
            // flag. The same pin content always yields the same id.
            byte[] identity = Wire.Message(0, w =>
                {
                    w.Write(ZNet.instance.GetWorldUID()); w.Write((int)p.m_type);
                    w.Write(p.m_pos.x); w.Write(p.m_pos.z); w.Write(p.m_name ?? "");
                });
            byte[] id = new byte[16];
            // The first 16 bytes of the SHA-256 hash become a GUID written as 32 hex digits.
            using (SHA256 sha = SHA256.Create()) Buffer.BlockCopy(sha.ComputeHash(identity), 0, id, 0, 16);
            return new Guid(id).ToString("N");
        }
        void ScanPins()
        {
            List<Minimap.PinData> local = LocalPins;
            HashSet<Minimap.PinData> scanned = new HashSet<Minimap.PinData>(local);
            HashSet<Minimap.PinData> synced = new HashSet<Minimap.PinData>(bindings.Values.Select(b => b.Local));
            foreach (Minimap.PinData p in local.ToArray())
            {
                // Adopts only saved pins of shared types that are not bound yet.
                if (!p.m_save || !MapState.SharedType((int)p.m_type) || synced.Contains(p)) continue;
                string generated = ImportId(p);
                // On the first scan, ids come from pinIds.Find, so pins carried over from an
                // earlier session get their known shared id back. Later scans give new pins a
                // random id.
                string id = initialPins ? Guid.NewGuid().ToString("N") : pinIds.Find(generated);
                // A local pin whose id is already bound is a duplicate of a synced pin and is
                // removed from the minimap.
                if (bindings.ContainsKey(id)) { loadedMap.RemovePin(p); continue; }
                if (bindings.Count >= MapState.MaxPins) break;
                p.m_ownerID = 0L; MapPin pin = ReadLocal(id, p, 0L); pinIds.Remember(generated, id); bindings[id] = new Binding { Local = p, Last = pin };
            }
            initialPins = true;
            // The second pass uploads at most 16 changed pins per scan and skips any with an
            // upload still waiting for its echo.
            const int maximumPinUploadsPerScan = 16;
            int uploads = maximumPinUploadsPerScan;
            foreach (var entry in bindings.ToArray())
            {
                Binding binding = entry.Value;
                if (binding.Sent != null || binding.Last.Deleted) continue;
                MapPin pin = ReadLocal(entry.Key, binding.Local, binding.Last.Revision);
                pin.Deleted = !scanned.Contains(binding.Local);
                // A pin deleted before the server ever confirmed it (revision 0) is forgotten
                // without being uploaded.
                if (binding.Last.Revision == 0L && pin.Deleted) { bindings.Remove(entry.Key); continue; }
                if (binding.Last.Revision != 0L && pin.Same(binding.Last)) continue;
                // The id mapping is saved before the upload, so a restart can still match this pin
                // to its shared id.
                MapState.Validate(pin); pinIds.Remember(ImportId(binding.Local), entry.Key); pinIds.Save(); Send(connection, Wire.PinMessage(pin)); binding.Sent = pin;
                if (--uploads == 0) break;
            }
        }
        void ApplyPin(MapPin pin)
        {
            Binding binding;
            // An unknown id creates a local pin unless the update is a deletion.
            if (!bindings.TryGetValue(pin.Id, out binding)) { binding = new Binding(); bindings.Add(pin.Id, binding); if (!pin.Deleted) binding.Local = loadedMap.AddPin(new Vector3(pin.X, pin.Y, pin.Z), (Minimap.PinType)pin.Type, pin.Name, true, pin.Checked, 0L, default(Splatform.PlatformUserID)); }
            else
            {
                // Updates older than the last known revision are ignored.
                if (binding.Last != null && pin.Revision < binding.Last.Revision) return;
                if (pin.Deleted) { if (binding.Local != null) loadedMap.RemovePin(binding.Local); }
                else if (binding.Sent == null || !pin.Same(binding.Sent)) { if (binding.Local != null) loadedMap.RemovePin(binding.Local); binding.Local = loadedMap.AddPin(new Vector3(pin.X, pin.Y, pin.Z), (Minimap.PinType)pin.Type, pin.Name, true, pin.Checked, 0L, default(Splatform.PlatformUserID)); }
            }
            // Last becomes the server's version, and Sent is cleared so ScanPins may upload this
            // pin again after the next local change.
            binding.Last = pin; binding.Sent = null;
            if (binding.Local != null) pinIds.Remember(ImportId(binding.Local), pin.Id);
        }
        /// <summary>
        /// Writes to disk only when something changed since the last save.
        /// </summary>
        void Save() { if (serverState != null && savingDirty) { serverState.Save(statePath, serverWorld); savingDirty = false; } }
        void ClearClient()
        {
            // Removes the server-confirmed pins from the minimap, so they do not stay behind after
            // leaving, then resets every client field, including the rate back to 4.
            if (loadedMap != null) foreach (Binding b in bindings.Values) if (b.Local != null && b.Last != null && b.Last.Revision > 0L) loadedMap.RemovePin(b.Local);
            if (connection != null) connection.Unregister(RpcName); connection = null; clientState = null; pinIds = null; welcomed = initialPins = readyReceived = false; scanPage = 0; nextHello = nextStats = 0f; serverUpdatesPerSecond = 4; incomingPages.Clear(); outgoingPages.Clear(); incomingPins.Clear(); bindings.Clear();
        }
        void Stop()
        {
            // Save runs inside try so the teardown in finally still happens if saving throws.
            try { Save(); } finally
            {
                StopAllCoroutines(); if (renderer != null) renderer.Dispose(); renderer = null; if (web != null) web.Dispose(); web = null;
                if (steamProfiles != null) steamProfiles.Dispose(); steamProfiles = null;
                foreach (ZRpc rpc in peers.Keys) rpc.Unregister(RpcName); peers.Clear(); serverState = null; serverFailed = savingDirty = pinSaveDirty = false; pings.Clear(); chat.Clear(); ClearClient(); loadedMap = null;
            }
        }
        /// <summary>
        /// Stop runs through Guard while instance is still set, and instance is nulled only
        /// afterward.
        /// </summary>
        void OnDestroy() { Guard(Stop); if (harmony != null) harmony.UnpatchSelf(); instance = null; }
        /// <summary>
        /// Logs the exception type and message and swallows the exception, so one failing frame or
        /// message does not stop the others.
        /// </summary>
        static void Guard(System.Action action) { if (instance == null) return; try { action(); } catch (Exception ex) { instance.Logger.LogError("Map operation failed: " + ex.GetType().Name + " " + ex.Message); } }
        void CaptureChat(long sender, int type, string text)
        {
            // Captures only non-blank normal and shout chat, and only while the web map runs.
            if (serverState == null || web == null || ((type != (int)Talker.Type.Shout && type != (int)Talker.Type.Normal) || string.IsNullOrWhiteSpace(text))) return;
            Peer peer = peers.Values.FirstOrDefault(p => p.Net.IsReady() && p.Net.m_uid == sender); if (peer == null) return;
            // At most one captured message per peer every half second. Text is cut to 512
            // characters, and the list keeps the newest 100.
            float now = Time.realtimeSinceStartup; if (now < peer.NextChat) return; peer.NextChat = now + 0.5f;
            if (chat.Count >= 100) chat.RemoveAt(0);
            chat.Add(new WebChat { Id = Guid.NewGuid().ToString("N"), Name = peer.Net.m_playerName, Text = text.Length > 512 ? text.Substring(0, 512) : text, Time = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) });
        }
        [HarmonyPatch(typeof(Chat), "SendText")] static class PublicChat
        {
            /// <summary>
            /// For normal and shout chat on a welcomed client, this replaces the game's send. The
            /// message goes through the game's permission callback to each target, and a copy is
            /// reported to the server once for the web chat.
            /// </summary>
            static bool Prefix(Talker.Type __0, string __1)
            {
                if ((__0 != Talker.Type.Normal && __0 != Talker.Type.Shout) || instance == null || !instance.welcomed || instance.connection == null || Player.m_localPlayer == null) return true;
                string text = __1; Talker.Type type = __0; Plugin owner = instance; ZRpc rpc = owner.connection; bool reported = false;
                Chat.CheckPermissionsAndSendChatMessageRPCsAsync(new Chat.SendChatMessageRPCHandler((long target, bool privilege) =>
                {
                    // The callback can run later, so it gives up if the plugin instance, the
                    // handshake or the connection changed in the meantime.
                    if (instance != owner || !owner.welcomed || owner.connection != rpc || Player.m_localPlayer == null || ZRoutedRpc.instance == null) return;
                    UserInfo user; string message;
                    Chat.GetChatMessageData(text, privilege, out user, out message);
                    ZRoutedRpc.instance.InvokeRoutedRPC(target, "ChatMessage", Player.m_localPlayer.GetHeadPoint(), (int)type, user, message);
                    if (reported) return; reported = true;
                    Guard(() => Send(rpc, Wire.Message(Wire.ChatMessage, w => { w.Write((int)type); w.Write(message.Length > 512 ? message.Substring(0, 512) : message); })));
                }));
                return false;
            }
        }
        [HarmonyPatch(typeof(Chat), "AddInworldText")] static class NormalWorldText
        {
            /// <summary>
            /// For normal chat on a welcomed client, the text is attached to the speaker found by
            /// user ID. It is suppressed when the local player is at or beyond the talker's normal
            /// speaking distance.
            /// </summary>
            static bool Prefix(ref GameObject __0, long __1, Vector3 __2, Talker.Type __3)
            {
                if (__3 != Talker.Type.Normal || instance == null || !instance.welcomed || Player.m_localPlayer == null) return true;
                long sender = __1;
                Player speaker = Player.GetAllPlayers().FirstOrDefault(p => p.GetZDOID().UserID == sender);
                Talker talker = (speaker != null ? speaker : Player.m_localPlayer).GetComponent<Talker>();
                Vector3 position = speaker != null ? speaker.transform.position : __2;
                if (talker == null || Vector3.Distance(Player.m_localPlayer.transform.position, position) >= talker.m_normalDistance) return false;
                if (speaker != null) __0 = speaker.gameObject;
                return true;
            }
        }
        [HarmonyPatch(typeof(Minimap), "LoadMapData")] static class MapLoaded
        {
            /// <summary>
            /// New map data means a new character or world, so client state is cleared and this
            /// minimap becomes the one ClientTick requires.
            /// </summary>
            static void Postfix(Minimap __instance) { if (instance != null) { instance.ClearClient(); instance.loadedMap = __instance; } }
        }
        [HarmonyPatch(typeof(Minimap), "UpdateExplore")] static class BoatExplore
        {
            /// <summary>
            /// Raises the explore radius for this one call: to at least the server boat radius when
            /// aboard a ship, otherwise to the server player radius when that is above 0.
            /// </summary>
            static void Prefix(ref float ___m_exploreRadius, out float __state)
            {
                __state = ___m_exploreRadius;
                if (instance == null || !instance.welcomed) return;
                if (Ship.GetLocalShip() != null) { ___m_exploreRadius = Mathf.Max(___m_exploreRadius, instance.serverBoatRadius); return; }
                if (instance.serverPlayerRadius > 0f) ___m_exploreRadius = instance.serverPlayerRadius;
            }
            /// <summary>
            /// Restores the original radius even if UpdateExplore throws, so the override never
            /// stays in the minimap's field.
            /// </summary>
            static Exception Finalizer(ref float ___m_exploreRadius, float __state, Exception __exception) { ___m_exploreRadius = __state; return __exception; }
        }
        [HarmonyPatch(typeof(Minimap), "GetMapData")] static class MapSaved
        {
            /// <summary>
            /// Server-confirmed synced pins are hidden from the local map save by clearing m_save,
            /// because the server supplies them on each join.
            /// </summary>
            static void Prefix(out List<Minimap.PinData> __state)
            {
                __state = new List<Minimap.PinData>();
                if (instance == null) return;
                foreach (Binding b in instance.bindings.Values) if (b.Local != null && b.Last != null && b.Last.Revision > 0L && b.Local.m_save) { __state.Add(b.Local); b.Local.m_save = false; }
            }
            static Exception Finalizer(List<Minimap.PinData> __state, Exception __exception)
            {
                // Puts m_save back whether or not GetMapData threw.
                if (__state != null) foreach (Minimap.PinData p in __state) p.m_save = true;
                return __exception;
            }
        }
        [HarmonyPatch(typeof(Chat), "SendPing")] static class PingSent
        {
            static void Postfix(Vector3 __0)
            {
                Vector3 position = __0;
                // Forwards each placed ping's x and z to the server for the web map.
                Guard(() => { if (instance.welcomed && instance.connection != null) Send(instance.connection, Wire.Message(Wire.Ping, w => { w.Write(position.x); w.Write(position.z); })); });
            }
        }
        [HarmonyPatch(typeof(Minimap), "AddSharedMapData")] static class TableRead
        {
            /// <summary>
            /// On a welcomed client this replaces the cartography-table read. The game's private
            /// ReadExploredArray decodes the table, the version is converted to that method's enum
            /// parameter, and each explored pixel is explored as the player's own.
            /// </summary>
            static bool Prefix(Minimap __instance, byte[] __0, ref bool __result)
            {
                if (instance == null || !instance.welcomed) return true;
                try
                {
                    ZPackage pkg = new ZPackage(__0); int version = pkg.ReadInt();
                    MethodInfo read = AccessTools.Method(typeof(Minimap), "ReadExploredArray");
                    List<bool> explored = (List<bool>)read.Invoke(__instance, new object[] { pkg, Enum.ToObject(read.GetParameters()[1].ParameterType, version) });
                    int size = instance.clientState.Size;
                    // A table whose size is not Size*Size is rejected. The original method is
                    // skipped in every case, including after an exception.
                    if (explored == null || explored.Count != size * size) return false;
                    bool changed = false;
                    for (int i = 0; i < explored.Count; i++) if (explored[i]) changed |= ExplorePixel(__instance, i % size, i / size);
                    if (changed) ((Texture2D)FogField.GetValue(__instance)).Apply();
                    __result = changed;
                }
                catch (Exception ex) { instance.Logger.LogWarning("Could not read table exploration: " + ex.GetType().Name); }
                return false;
            }
        }
        [HarmonyPatch(typeof(ZNet), "Shutdown")] static class Shutdown
        {
            /// <summary>
            /// Saves before the network shuts down and tears everything down after.
            /// </summary>
            static void Prefix() { Guard(() => instance.Save()); }
            static void Postfix() { Guard(() => instance.Stop()); }
        }
    }
}
