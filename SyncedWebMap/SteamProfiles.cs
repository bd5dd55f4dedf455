using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace SyncedWebMap
{
  /// <summary>
  /// Resolves SteamIDs to public Steam profile data through ISteamUser/GetPlayerSummaries.
  /// Lookups run on the thread pool and are always non-blocking for the caller, so a slow or unreachable
  /// Steam API never blocks the caller. No key, or a failed lookup, simply yields no profile and callers
  /// keep their fallback behaviour. Profiles are cached with a bounded size, and misses are retried after a
  /// shorter interval than hits.
  /// </summary>
  public sealed class SteamProfiles : IDisposable
  {
    const string DefaultAvatar = "https://avatars.steamstatic.com/fef49e7fa7e1997310d705b2a6158ff8dc1cdfeb_full.jpg"; // Steam's generic silhouette
    private readonly string key;
    private readonly object gate = new object();
    private readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>();
    private bool stopped;

    /// <summary>A SteamID resolved to its public account name and (possibly default) avatar.</summary>
    public sealed class Profile
    {
      public string PersonaName;
      public string AvatarUrl;
      public DateTime CachedAt;
    }

    private sealed class Entry
    {
      public Profile Profile;
      public DateTime RetryAt;
      public bool Pending;
    }

    public SteamProfiles(string apiKey)
    {
      string configured = !string.IsNullOrWhiteSpace(apiKey) ? apiKey : Environment.GetEnvironmentVariable("STEAM_KEY") ?? "";
      key = configured.Trim();
    }

    /// <summary>The SteamID for a world host, or null when the host is not a valid 64-bit SteamID.</summary>
    public static string SteamId(string host)
    {
      string value = (host ?? "").Trim();
      if (value.StartsWith("Steam_", StringComparison.Ordinal)) value = value.Substring(6);
      if (value.Length == 17 && value.All(c => c >= '0' && c <= '9') && ulong.TryParse(value, out ulong steam64) &&
          steam64 >> 56 == 0x01 && (steam64 >> 52 & 0x0F) == 1) return value;
      return null;
    }

    /// <summary>The cached profile, or null. The first call for a SteamID starts the background lookup.</summary>
    public Profile Get(string host)
    {
      string id = SteamId(host);
      if (id == null || key.Length == 0) return null;
      lock (gate)
      {
        if (stopped) return null;
        if (!cache.TryGetValue(id, out Entry entry))
        {
          if (cache.Count >= 1024)
          {
            // Evict the entry with the earliest retry time. Pending lookups must survive their
            // own response to store the result.
            string candidate = cache.Where(p => !p.Value.Pending).OrderBy(p => p.Value.RetryAt).Select(p => p.Key).FirstOrDefault();
            if (candidate == null) return null;
            cache.Remove(candidate);
          }
          entry = new Entry();
          cache.Add(id, entry);
        }
        if (!entry.Pending && DateTime.UtcNow >= entry.RetryAt)
        {
          entry.Pending = true;
          ThreadPool.QueueUserWorkItem(_ => Fetch(id, entry));
        }
        return entry.Profile;
      }
    }

    private void Fetch(string id, Entry entry)
    {
      Profile resolved = null;
      try
      {
        var request = (HttpWebRequest)WebRequest.Create("https://api.steampowered.com/ISteamUser/GetPlayerSummaries/v2/?key=" + Uri.EscapeDataString(key) + "&steamids=" + id);
        request.Timeout = request.ReadWriteTimeout = 10000;
        request.AllowAutoRedirect = false; // The key must not be forwarded to another host by a redirect
        using (WebResponse response = request.GetResponse())
        using (Stream stream = response.GetResponseStream())
        {
          var envelope = (Envelope) new DataContractJsonSerializer(typeof(Envelope)).ReadObject(stream);
          Player player = envelope.Response?.Players?.FirstOrDefault(p => p.Id == id);
          if (player != null) resolved = new Profile { PersonaName = player.Name, AvatarUrl = string.IsNullOrEmpty(player.Avatar) ? DefaultAvatar : player.Avatar, CachedAt = DateTime.UtcNow };
        }
      }
      catch (Exception) { /* A failed lookup leaves the profile unresolved; callers keep their fallback. */ }
      lock (gate)
      {
        if (stopped) return;
        if (resolved != null) entry.Profile = resolved;
        // Misses are retried sooner than hits, but not on every call.
        entry.RetryAt = DateTime.UtcNow.AddMinutes(resolved == null ? 1 : 60);
        entry.Pending = false;
      }
    }

    public void Dispose()
    {
      lock (gate) { stopped = true; cache.Clear(); }
    }

    [DataContract]
    private sealed class Envelope
    {
      [DataMember(Name = "response")]
      public Response Response { get; set; }
    }

    [DataContract]
    private sealed class Response
    {
      [DataMember(Name = "players")]
      public Player[] Players { get; set; }
    }

    [DataContract]
    private sealed class Player
    {
      [DataMember(Name = "steamid")]
      public string Id { get; set; }
      [DataMember(Name = "personaname")]
      public string Name { get; set; }
      [DataMember(Name = "avatarfull")]
      public string Avatar { get; set; }
    }
  }
}
