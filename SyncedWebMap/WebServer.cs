/*
 * Serves a browser map over HTTP: static files embedded in the assembly, a JSON snapshot of map
 * state, and per-tile PNG, biome and alteration data. The constructor loads the embedded files,
 * tags the script and stylesheet references in index.html with a per-instance session value,
 * starts the listener and hands requests to one background thread. Game code calls SetTile and
 * Publish to replace the shared data under the gate lock, and the worker thread reads that data
 * under the same lock. Dispose sets the stop flag and closes the listener, which unblocks the
 * waiting worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
namespace SyncedWebMap
{
    public sealed class WebServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Thread worker;
        readonly object gate = new object();
        /// <summary>
        /// Tile data, biome data, alteration data and revisions all share the same "x/y" key, which
        /// is also the path segment requested under /tiles/, /biomes/ and /alterations/.
        /// </summary>
        readonly Dictionary<string, byte[]> tiles = new Dictionary<string, byte[]>();
        readonly Dictionary<string, byte[]> biomes = new Dictionary<string, byte[]>();
        readonly Dictionary<string, byte[]> alterations = new Dictionary<string, byte[]>();
        /// <summary>
        /// Holds the counter value from each tile's latest SetTile, so a client comparing revisions
        /// can tell which tiles changed.
        /// </summary>
        readonly Dictionary<string, long> revisions = new Dictionary<string, long>();
        readonly Dictionary<string, byte[]> assets = new Dictionary<string, byte[]>();
        long tileRevision;
        /// <summary>
        /// Starts as an empty JSON object, so a /state request before the first Publish still gets
        /// valid JSON.
        /// </summary>
        byte[] state = Encoding.UTF8.GetBytes("{}");
        /// <summary>
        /// A random value for each server instance, used as a cache-busting query on assets and
        /// sent in the state JSON.
        /// </summary>
        readonly string session = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Volatile because Dispose writes it on another thread while the worker loop reads it.
        /// </summary>
        volatile bool stopped;

        public WebServer(string prefix, string imageDirectory)
        {
            // A resource named "SyncedWebMap.web.app.js" is stored under the request path
            // "/app.js".
            Assembly a = Assembly.GetExecutingAssembly();
            foreach (string name in a.GetManifestResourceNames())
                if (name.StartsWith("SyncedWebMap.web.", StringComparison.Ordinal))
                    using (Stream s = a.GetManifestResourceStream(name))
                    using (MemoryStream b = new MemoryStream())
                    {
                        if (s == null) throw new FileNotFoundException("Missing web resource");
                        s.CopyTo(b);
                        assets["/" + name.Substring("SyncedWebMap.web.".Length)] = b.ToArray();
                    }
            // The indexer throws if no index.html was embedded, so construction needs that
            // resource.
            string html = Encoding.UTF8.GetString(assets["/index.html"]);
            foreach (string name in assets.Keys)
                if (name.EndsWith(".js", StringComparison.Ordinal) || name.EndsWith(".css", StringComparison.Ordinal))
                {
                    // For "/app.js", a quoted "app.js" in the HTML becomes "app.js?v=" plus the
                    // session, so browsers fetch fresh copies after a restart; only exact quoted
                    // matches are rewritten.
                    string asset = name.Substring(1);
                    html = html.Replace("\"" + asset + "\"", "\"" + asset + "?v=" + session + "\"");
                }
            assets["/index.html"] = Encoding.UTF8.GetBytes(html);
            string imagePath = Path.Combine(imageDirectory, "world.png");
            // The world image is optional and is read only once, at construction.
            if (File.Exists(imagePath)) assets["/world-image/world.png"] = File.ReadAllBytes(imagePath);
            listener.Prefixes.Add(prefix);
            // If Start fails, the listener is closed and the exception rethrown, so no worker
            // thread is created.
            try { listener.Start(); } catch { listener.Close(); throw; }
            // A background thread does not keep the process alive on exit.
            worker = new Thread(Serve) { IsBackground = true, Name = "SyncedWebMap HTTP" };
            worker.Start();
        }

        public void SetTile(int x, int y, byte[] png, byte[] biomeData, byte[] alterationData)
        {
            // For x = 3 and y = -2 the key is "3/-2".
            string key = x + "/" + y;
            lock (gate)
            {
                tiles[key] = png;
                biomes[key] = biomeData;
                alterations[key] = alterationData;
                // The pre-increment under the lock gives each call a unique and larger revision;
                // the first call stores 1.
                revisions[key] = ++tileRevision;
            }
        }

        /// <summary>
        /// The round-trip format with the invariant culture keeps '.' as the decimal separator
        /// whatever the locale, so the JSON stays valid.
        /// </summary>
        static string Number(float v) { return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Builds the whole state JSON with a comma flag that starts false in each array, and holds
        /// the lock only for the tile revisions and the swap of state.
        /// </summary>
        public void Publish(MapState map, ZNetPeer[] peers, List<WebPing> pings, long world, Func<ZNetPeer, WebPlayerStats> getStats, List<WebChat> chat, int updatesPerSecond)
        {
            StringBuilder b = new StringBuilder("{\"session\":").Append(Wire.Json(session))
                .Append(",\"world\":").Append(Wire.Json(world.ToString()))
                .Append(",\"size\":").Append(map.Size).Append(",\"pixelSize\":").Append(Number(map.PixelSize)).Append(",\"updatesPerSecond\":").Append(updatesPerSecond).Append(",\"tileSize\":").Append(TileRenderer.TileSize).Append(",\"alterations\":true,\"pins\":[");
            bool comma = false;
            foreach (MapPin pin in map.Pins.Values)
            {
                if (pin.Deleted) continue;
                if (comma) b.Append(',');
                comma = true;
                b.Append("{\"id\":").Append(Wire.Json(pin.Id)).Append(",\"name\":").Append(Wire.Json(Localization.instance.Localize(pin.Name))).Append(",\"type\":").Append(pin.Type)
                    .Append(",\"x\":").Append(Number(pin.X)).Append(",\"z\":").Append(Number(pin.Z)).Append(",\"checked\":").Append(pin.Checked ? "true" : "false").Append('}');
            }
            b.Append("],\"spawn\":");
            // Spawn is the StartTemple location closest to the origin. It becomes null when the
            // zone system is absent, nothing is found or the coordinates are not finite.
            if (ZoneSystem.instance != null && ZoneSystem.instance.FindClosestLocation("StartTemple", Vector3.zero, out ZoneSystem.LocationInstance spawn) && MapState.Finite(spawn.m_position.x) && MapState.Finite(spawn.m_position.z))
                b.Append("{\"x\":").Append(Number(spawn.m_position.x)).Append(",\"z\":").Append(Number(spawn.m_position.z)).Append('}');
            else
                b.Append("null");
            b.Append(",\"locations\":[");
            comma = false;
            if (ZoneSystem.instance != null)
            {
                Dictionary<Vector3, string> locations = new Dictionary<Vector3, string>();
                ZoneSystem.instance.GetLocationIcons(locations);
                foreach (KeyValuePair<Vector3, string> icon in locations)
                {
                    // Only these three location types are reported.
                    if (icon.Value == "Vendor_BlackForest" || icon.Value == "Hildir_camp" || icon.Value == "BogWitch_Camp")
                    {
                        if (!MapState.Finite(icon.Key.x) || !MapState.Finite(icon.Key.z)) continue;
                        // World to map pixel: with Size 2048 and PixelSize 12, x = 120 gives
                        // floor(120 / 12 + 1024) = 1034.
                        int tx = (int)Math.Floor(icon.Key.x / map.PixelSize + map.Size / 2), ty = (int)Math.Floor(icon.Key.z / map.PixelSize + map.Size / 2);
                        // Icons outside the map or on unexplored pixels are left out.
                        if (tx < 0 || ty < 0 || tx >= map.Size || ty >= map.Size || !map.IsExplored(tx, ty)) continue;
                        if (comma) b.Append(',');
                        comma = true;
                        b.Append("{\"id\":").Append(Wire.Json(icon.Value + ":" + Number(icon.Key.x) + ":" + Number(icon.Key.z))).Append(",\"type\":").Append(Wire.Json(icon.Value))
                            .Append(",\"x\":").Append(Number(icon.Key.x)).Append(",\"z\":").Append(Number(icon.Key.z)).Append('}');
                    }
                }
            }
            b.Append("],\"players\":[");
            comma = false;
            foreach (ZNetPeer peer in peers)
            {
                // Only peers that share their position and are ready are listed, and only when
                // their character object and finite position are found.
                if (!peer.m_publicRefPos || !peer.IsReady()) continue;
                ZDO z = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (z == null) continue;
                Vector3 p = z.GetPosition();
                if (!MapState.Finite(p.x) || !MapState.Finite(p.z)) continue;
                if (comma) b.Append(',');
                comma = true;
                // The ping text is appended as it is, without JSON quoting.
                string ping = ConnectionPing.Read(peer.m_socket);
                WebPlayerStats stats = getStats(peer);
                // Stats count only if they arrived within the last 5 seconds of real time and
                // belong to the peer's current character. Otherwise health, max health, armor and
                // boat are sent as null.
                bool fresh = stats != null && Time.realtimeSinceStartup - stats.Received <= 5f && stats.Character.Equals(peer.m_characterID);
                b.Append("{\"id\":").Append(Wire.Json(peer.m_uid.ToString())).Append(",\"name\":").Append(Wire.Json(peer.m_playerName)).Append(",\"x\":").Append(Number(p.x)).Append(",\"z\":").Append(Number(p.z))
                    .Append(",\"ping\":").Append(ping)
                    .Append(",\"biome\":").Append((int)WorldGenerator.instance.GetBiome(p))
                    .Append(",\"alterations\":").Append(BiomeAlterations.ReadExplored(map, p))
                    .Append(",\"health\":").Append(fresh ? Number(stats.Health) : "null").Append(",\"maxHealth\":").Append(fresh ? Number(stats.MaxHealth) : "null").Append(",\"armor\":").Append(fresh ? Number(stats.Armor) : "null")
                    .Append(",\"boat\":");
                // The boat object also gives the biome and explored alterations at the boat's own
                // position.
                if (fresh && !String.IsNullOrEmpty(stats.Boat))
                    b.Append("{\"id\":").Append(Wire.Json(stats.Boat))
                        .Append(",\"x\":").Append(Number(stats.BoatX)).Append(",\"z\":").Append(Number(stats.BoatZ)).Append(",\"heading\":").Append(Number(stats.BoatHeading))
                        .Append(",\"biome\":").Append((int)WorldGenerator.instance.GetBiome(new Vector3(stats.BoatX, 0, stats.BoatZ)))
                        .Append(",\"alterations\":").Append(BiomeAlterations.ReadExplored(map, new Vector3(stats.BoatX, 0, stats.BoatZ)))
                        .Append('}');
                else
                    b.Append("null");
                b.Append('}');
            }
            b.Append("],\"pings\":[");
            comma = false;
            foreach (WebPing ping in pings)
            {
                if (comma) b.Append(',');
                comma = true;
                b.Append("{\"id\":").Append(Wire.Json(ping.Id)).Append(",\"name\":").Append(Wire.Json(ping.Name))
                    .Append(",\"x\":").Append(Number(ping.X)).Append(",\"z\":").Append(Number(ping.Z)).Append('}');
            }
            b.Append("],\"chat\":[");
            comma = false;
            foreach (WebChat line in chat)
            {
                if (comma) b.Append(',');
                comma = true;
                b.Append("{\"id\":").Append(Wire.Json(line.Id)).Append(",\"name\":").Append(Wire.Json(line.Name)).Append(",\"time\":").Append(Wire.Json(line.Time)).Append(",\"text\":").Append(Wire.Json(line.Text)).Append('}');
            }
            b.Append("],\"tiles\":{");
            comma = false;
            // Revisions are read and state is replaced inside one lock, so a request sees either
            // the old or the new snapshot in full, never a partly built one.
            lock (gate)
            {
                foreach (KeyValuePair<string, long> kv in revisions)
                {
                    if (comma) b.Append(',');
                    comma = true;
                    b.Append(Wire.Json(kv.Key)).Append(':').Append(kv.Value);
                }
                // The two braces close the tiles object and the root object.
                state = Encoding.UTF8.GetBytes(b.Append("}}").ToString());
            }
        }

        void Serve()
        {
            while (!stopped)
            {
                HttpListenerContext c;
                // Closing the listener makes GetContext throw. The loop ends if stopped is set or
                // the listener is disposed, and any other listener error just retries.
                try { c = listener.GetContext(); }
                catch (HttpListenerException) { if (stopped) break; continue; }
                catch (ObjectDisposedException) { break; }
                // A failure while answering aborts only that response. Requests are handled one at
                // a time on this thread.
                try { Respond(c); }
                catch { try { c.Response.Abort(); } catch { } }
            }
        }

        void Respond(HttpListenerContext c)
        {
            HttpListenerResponse r = c.Response;
            // Headers are set before any branch, so 404 and 405 replies carry them too; no-store
            // makes the browser refetch state and tiles every time.
            r.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            r.Headers["Pragma"] = "no-cache";
            r.Headers["Expires"] = "Thu, 01 Jan 1970 00:00:00 GMT";
            r.Headers["X-Content-Type-Options"] = "nosniff";
            r.Headers["Referrer-Policy"] = "no-referrer";
            r.Headers["Content-Security-Policy"] = "default-src 'self'; script-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' blob:; connect-src 'self'; frame-ancestors 'none'";
            // Any method other than GET gets 405 with no body.
            if (c.Request.HttpMethod != "GET") { r.StatusCode = 405; r.Close(); return; }
            string path = c.Request.Url.AbsolutePath;
            if (path == "/") path = "/index.html";
            byte[] payload;
            // Embedded files are checked before the live routes, and an extension not listed here
            // is served as HTML.
            if (assets.TryGetValue(path, out payload))
                r.ContentType = path.EndsWith(".json") ? "application/json; charset=utf-8"
                    : path.EndsWith(".png") ? "image/png"
                    : path.EndsWith(".svg") ? "image/svg+xml"
                    : path.EndsWith(".ttf") ? "font/ttf"
                    : path.EndsWith(".txt") ? "text/plain; charset=utf-8"
                    : path.EndsWith(".js") ? "text/javascript; charset=utf-8"
                    : path.EndsWith(".css") ? "text/css; charset=utf-8"
                    : "text/html; charset=utf-8";
            else
            {
                // The lookups run under the lock so they do not race SetTile or Publish; the body
                // is written after the lock is released.
                lock (gate)
                {
                    if (path == "/state") { payload = state; r.ContentType = "application/json; charset=utf-8"; }
                    else if (path.StartsWith("/tiles/", StringComparison.Ordinal) && tiles.TryGetValue(path.Substring(7), out payload)) r.ContentType = "image/png";
                    else if (path.StartsWith("/biomes/", StringComparison.Ordinal) && biomes.TryGetValue(path.Substring(8), out payload)) r.ContentType = "application/octet-stream";
                    else if (path.StartsWith("/alterations/", StringComparison.Ordinal) && alterations.TryGetValue(path.Substring(13), out payload)) r.ContentType = "application/json; charset=utf-8";
                    else { r.StatusCode = 404; r.Close(); return; }
                }
            }
            // The length is set before the body is written.
            r.ContentLength64 = payload.Length;
            r.OutputStream.Write(payload, 0, payload.Length);
            r.Close();
        }

        public void Dispose()
        {
            // The flag is set before Close, so the exception Close causes in GetContext ends the
            // loop instead of retrying.
            stopped = true;
            listener.Close();
        }
    }
}
