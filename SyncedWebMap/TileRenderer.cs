using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace SyncedWebMap
{
  /// <summary>
  /// Rasterises the explored world into PNG tiles and keeps them fresh.
  /// A tile is only sampled once part of it has actually been explored, so the renderer cost scales with
  /// how much of the world has been seen rather than the size of the map. Changed tiles are re-rendered
  /// under a time budget per frame and handed to the web server together with their biome ids and
  /// terrain alteration data.
  /// </summary>
  public sealed class TileRenderer : IDisposable
  {
    public const int TileSize = 128;

    private readonly MapState map;
    private readonly WebServer web;
    private readonly Texture2D texture;
    private readonly int across;
    private readonly HashSet<int> dirty = new HashSet<int>();
    private readonly Dictionary<int, Color32[]> colors = new Dictionary<int, Color32[]>();
    private readonly Dictionary<int, ushort[]> biomes = new Dictionary<int, ushort[]>();
    private bool alterationsReady;

    public TileRenderer(MapState state, WebServer server)
    {
      map = state;
      web = server;
      across = map.Size / TileSize;
      texture = new Texture2D(TileSize, TileSize, TextureFormat.RGBA32, false);
      for (int i = 0; i < across * across; i++) dirty.Add(i);
    }

    /// <summary>Marks every tile in the map rows covered by a changed exploration page as dirty.</summary>
    public void DirtyPage(int page)
    {
      int first = page * MapState.PageBytes * 8 / map.Size;
      int last  = Math.Min(map.Size - 1, ((page + 1) * MapState.PageBytes * 8 - 1) / map.Size);
      for (int b = first / TileSize; b <= last / TileSize; b++)
      for (int a = 0; a < across; a++) dirty.Add(b * across + a);
    }

    /// <summary>True if any pixel of this tile has been explored.</summary>
    private bool HasExploration(int tx, int ty)
    {
      for (int y = 0; y < TileSize; y++)
        for (int x = 0; x < TileSize; x++)
          if (map.IsExplored(tx * TileSize + x, ty * TileSize + y)) return true;
      return false;
    }

    public IEnumerator Run()
    {
      var budget = Stopwatch.StartNew();
      while (true)
      {
        bool ready = BiomeAlterations.Ready;
        if (ready != alterationsReady)
        {
          alterationsReady = ready;
          foreach (int key in colors.Keys) dirty.Add(key); // (Re)apply discovered terrain actions once they are known.
        }
        if (dirty.Count == 0) { yield return new WaitForSeconds(0.1f); continue; }

        int index = -1;
        foreach (int i in dirty) { index = i; break; }
        dirty.Remove(index);
        int tileX = index % across, tileY = index / across;

        // Cheap reject: skip the full per-pixel sample if nothing in this tile has been explored.
        if (!HasExploration(tileX, tileY))
        {
          if (budget.ElapsedMilliseconds < 4) continue;
          yield return null; budget.Restart();
          continue;
        }

        var pixels = new Color32[TileSize * TileSize];
        if (!colors.TryGetValue(index, out Color32[] cache)) { cache = new Color32[pixels.Length]; colors.Add(index, cache); biomes.Add(index, new ushort[pixels.Length]); }
        var tileBiomes = biomes[index];
        var tileAlterations = new byte[pixels.Length * 2];
        var actions = new string[pixels.Length];
        var sectors = new Dictionary<BiomeSector, string>();
        budget.Restart();
        for (int y = 0; y < TileSize; y++)
        {
          for (int x = 0; x < TileSize; x++)
          {
            if (!map.IsExplored(tileX * TileSize + x, tileY * TileSize + y)) continue;
            int i = y * TileSize + x;
            float worldX = (tileX * TileSize + x - map.Size / 2) * map.PixelSize;
            float worldZ = (tileY * TileSize + y - map.Size / 2) * map.PixelSize;
            if (cache[i].a == 0) cache[i] = Sample(worldX, worldZ, out tileBiomes[i]);
            actions[i] = BiomeAlterations.Read(new Vector3(worldX, 0f, worldZ), sectors);
            pixels[i] = cache[i];
            tileAlterations[i * 2] = (byte)tileBiomes[i];
            tileAlterations[i * 2 + 1] = (byte)(tileBiomes[i] >> 8);
          }
          if (budget.ElapsedMilliseconds >= 4) { yield return null; budget.Restart(); }
        }
        texture.SetPixels32(pixels);
        texture.Apply();
        web.SetTile(tileX, tileY, texture.EncodeToPNG(), tileAlterations, BiomeAlterations.Encode(actions));

        yield return null;
      }
    }

    /// <summary>Map-overlay colour for a world position, from the biome and ground level.</summary>
    private static Color32 Sample(float x, float z, out ushort biomeId)
    {
      WorldGenerator gen = WorldGenerator.instance;
      Heightmap.Biome biome = gen.GetBiome(new Vector3(x, 0f, z));
      biomeId = (ushort)biome;
      float height = gen.GetBiomeHeight(biome, x, z, out _, false, true);
      float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

      Color color;
      if (height < water)
      {
        color = Color.Lerp(new Color(0.24f, 0.37f, 0.43f), new Color(0.10f, 0.20f, 0.29f), Mathf.Clamp01((water - height) / 80f));
      }
      else
      {
        switch (biome)
        {
          case Heightmap.Biome.Meadows:    color = new Color(0.48f, 0.55f, 0.28f); break;
          case Heightmap.Biome.BlackForest:color = new Color(0.22f, 0.34f, 0.25f); break;
          case Heightmap.Biome.Swamp:      color = new Color(0.32f, 0.34f, 0.20f); break;
          case Heightmap.Biome.Mountain:   color = new Color(0.75f, 0.78f, 0.79f); break;
          case Heightmap.Biome.Plains:     color = new Color(0.70f, 0.65f, 0.37f); break;
          case Heightmap.Biome.Mistlands:  color = new Color(0.40f, 0.38f, 0.46f); break;
          case Heightmap.Biome.AshLands:   color = new Color(0.34f, 0.22f, 0.20f); break;
          case Heightmap.Biome.DeepNorth:  color = new Color(0.80f, 0.85f, 0.87f); break;
          default:                         color = new Color(0.40f, 0.43f, 0.34f); break;
        }
        // Higher ground is drawn lighter; forested meadows are slightly darker.
        float shade = Mathf.Lerp(0.85f, 1.15f, Mathf.Clamp01((height - water) / 200f));
        if (biome == Heightmap.Biome.Meadows && WorldGenerator.InForest(new Vector3(x, 0f, z))) shade *= 0.80f;
        color *= shade;
      }

      color.a = 1f;
      return color;
    }

    public void Dispose()
    {
      UnityEngine.Object.Destroy(texture);
    }
  }
}
