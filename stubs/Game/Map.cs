// Stand-in for the game's minimap and world generator, with the members the plug-ins use. The minimap keeps its
// explored bits (its own and those read from cartography tables), a fog texture and pins; it explores around the
// local player each frame and loads the saved map (m_mapData, which a run sets) when it starts. The world's biomes
// and heights come from a plain formula of the position.
using System;
using System.Collections;
using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID { public string m_userID; }
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class BiomeSector
{
    public class Alteration { public string m_name; }
    public Heightmap.Biome Biome;
    public List<Alteration> AltBiomes = new List<Alteration>();
}

public class BiomeData { public bool IsReady; }
public class GeneratedWorld { public BiomeData m_biomeData = new BiomeData(); }

public class WorldGenerator
{
    public static WorldGenerator instance;
    public GeneratedWorld m_world = new GeneratedWorld();
    /// <summary>Sectors of 512 metres a side, by their corner; a run adds their alterations.</summary>
    public readonly Dictionary<Vector2i, BiomeSector> m_sectors = new Dictionary<Vector2i, BiomeSector>();

    public WorldGenerator() { instance = this; }

    /// <summary>Rings around the centre: meadows to 1 km, black forest, swamp, mountain, plains, then ocean past 5 km;
    /// the far south is Ashlands.</summary>
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        float distance = MathF.Sqrt(point.x * point.x + point.z * point.z);
        if (distance > 5000f) return Heightmap.Biome.Ocean;
        if (point.z < -4000f) return Heightmap.Biome.AshLands;
        var rings = new[] { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain, Heightmap.Biome.Plains };
        return rings[(int)(distance / 1000f)];
    }

    /// <summary>A gentle swell around 40 metres, higher in the mountains and below the water in the ocean.</summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shareMemory = false)
    {
        mask = Color.black;
        float swell = 8f * MathF.Sin(wx / 300f) * MathF.Cos(wy / 300f);
        return biome == Heightmap.Biome.Ocean ? 10f + swell : biome == Heightmap.Biome.Mountain ? 120f + swell : 40f + swell;
    }

    public float GetHeight(float wx, float wy) { return GetBiomeHeight(GetBiome(new Vector3(wx, 0f, wy)), wx, wy, out _); }

    public static bool InForest(Vector3 pos) { return MathF.Sin(pos.x / 97f) * MathF.Cos(pos.z / 89f) > 0.3f; }

    public BiomeSector GetBiomeSector(Vector3 point, bool create)
    {
        var key = new Vector2i((int)MathF.Floor(point.x / 512f), (int)MathF.Floor(point.z / 512f));
        if (!m_sectors.TryGetValue(key, out var sector))
        {
            sector = new BiomeSector { Biome = GetBiome(new Vector3(key.x * 512f + 256f, 0f, key.y * 512f + 256f)) };
            m_sectors[key] = sector;
        }
        return sector;
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea, Hildir1, Hildir2, Hildir3 }
    public enum MapFormat { Initial = 1, FullPins = 2 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public PlatformUserID m_author;
    }

    /// <summary>The map saved with the player, which LoadMapData reads; a run sets it.</summary>
    public byte[] m_mapData;
    [SerializeField] private int m_textureSize = 256;
    [SerializeField] private float m_pixelSize = 64f;
    [SerializeField] private float m_exploreRadius = 100f;
    private BitArray m_explored, m_exploredOthers;
    private Texture2D m_fogTexture;
    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize);
        for (int i = 0; i < m_fogTexture.pixels.Length; i++) m_fogTexture.pixels[i] = Color.white;
    }

    private void Start() { LoadMapData(); }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (Player.m_localPlayer) UpdateExplore(Time.deltaTime, Player.m_localPlayer);
    }

    private void UpdateExplore(float dt, Player player) { Explore(player.transform.position, m_exploreRadius); }

    private void Explore(Vector3 p, float radius)
    {
        int cells = (int)Math.Ceiling(radius / m_pixelSize);
        WorldToPixel(p, out int cx, out int cy);
        for (int y = cy - cells; y <= cy + cells; y++)
            for (int x = cx - cells; x <= cx + cells; x++)
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= cells * cells) Explore(x, y);
        m_fogTexture.Apply();
    }

    /// <summary>Marks one pixel explored and clears its fog; false when it was explored already.</summary>
    private bool Explore(int x, int y)
    {
        int index = y * m_textureSize + x;
        if (m_explored[index]) return false;
        m_explored[index] = true;
        m_fogTexture.pixels[index] = new Color(0f, 0f, 0f, 0f);
        return true;
    }

    private void WorldToPixel(Vector3 p, out int x, out int y)
    {
        x = (int)Math.Floor(p.x / m_pixelSize + m_textureSize / 2);
        y = (int)Math.Floor(p.z / m_pixelSize + m_textureSize / 2);
    }

    public bool IsExplored(Vector3 worldPos)
    {
        WorldToPixel(worldPos, out int x, out int y);
        int index = y * m_textureSize + x;
        return m_explored[index] || m_exploredOthers[index];
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    /// <summary>The map as it is saved: format, size, explored bits, then each pin to save.</summary>
    public byte[] GetMapData()
    {
        var pkg = new ZPackage();
        pkg.Write((int)MapFormat.FullPins);
        pkg.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) pkg.Write(m_explored[i]);
        var saved = m_pins.FindAll(pin => pin.m_save);
        pkg.Write(saved.Count);
        foreach (var pin in saved)
        {
            pkg.Write(pin.m_name); pkg.Write(pin.m_pos); pkg.Write((int)pin.m_type); pkg.Write(pin.m_checked); pkg.Write(pin.m_ownerID);
        }
        return pkg.GetArray();
    }

    /// <summary>Reads the saved map (m_mapData) back: its explored bits and pins.</summary>
    private void LoadMapData()
    {
        m_pins.Clear();
        m_explored.SetAll(false);
        if (m_mapData == null) return;
        var pkg = new ZPackage(m_mapData);
        var explored = ReadExploredArray(pkg, (MapFormat)pkg.ReadInt());
        for (int i = 0; explored != null && i < explored.Count; i++) if (explored[i]) Explore(i % m_textureSize, i / m_textureSize);
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            string name = pkg.ReadString();
            var pos = pkg.ReadVector3();
            var type = (PinType)pkg.ReadInt();
            bool isChecked = pkg.ReadBool();
            AddPin(pos, type, name, true, isChecked, pkg.ReadLong());
        }
        m_fogTexture.Apply();
    }

    private List<bool> ReadExploredArray(ZPackage pkg, MapFormat version)
    {
        int size = pkg.ReadInt();
        if (size != m_textureSize) return null;
        var explored = new List<bool>(size * size);
        for (int i = 0; i < size * size; i++) explored.Add(pkg.ReadBool());
        return explored;
    }

    /// <summary>Reads a cartography table's map: what it has explored becomes explored by others here.</summary>
    public bool AddSharedMapData(byte[] dataArray)
    {
        var pkg = new ZPackage(dataArray);
        var explored = ReadExploredArray(pkg, (MapFormat)pkg.ReadInt());
        if (explored == null) return false;
        bool changed = false;
        for (int i = 0; i < explored.Count; i++)
            if (explored[i] && !m_exploredOthers[i]) { m_exploredOthers[i] = true; changed = true; }
        return changed;
    }
}
