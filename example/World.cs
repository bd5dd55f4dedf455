// The game's part: a world in the stand-in game. Prefabs stay out of play, as the game loads them; the network singleton, the item database and the prefab registry wake up with them, as the game's
// scene does. Art that the game would ship is a blank placeholder.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static class World
{
    /// <summary>A new, empty prefab.</summary>
    public static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        Engine.MakePrefab(prefab);
        return prefab;
    }

    public static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform);
        return child;
    }

    /// <summary>The prefabs the parts look up.</summary>
    public static List<GameObject> Prefabs()
    {
        var prefabs = new List<GameObject>();
        var connected = Effect("fx_portal_stone_connected");
        var ping = Effect("vfx_WishbonePing");
        prefabs.Add(connected);
        prefabs.Add(ping);
        prefabs.Add(Portal("portal_stone"));
        var station = Prefab("piece_stonecutter");
        station.AddComponent<Piece>();
        station.AddComponent<CraftingStation>();
        prefabs.Add(station);
        foreach (var name in new[] { "Stone", "GreydwarfEye", "Wishbone" })
        {
            var item = Prefab(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            prefabs.Add(item.gameObject);
        }
        var finder = ScriptableObject.CreateInstance<StatusEffect>();
        finder.name = "Wishbone";
        finder.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ping } };
        prefabs.Find(p => p.name == "Wishbone").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = finder;
        return prefabs;
    }

    /// <summary>A portal piece whose model has an emissive material, with a blank emission texture.</summary>
    public static GameObject Portal(string name)
    {
        var portal = Prefab(name);
        portal.AddComponent<Piece>();
        var teleport = portal.AddComponent<TeleportWorld>();
        var shader = new Shader { name = "Custom/Piece" };
        shader.properties.Add(new KeyValuePair<string, ShaderPropertyType>("_EmissiveTex", ShaderPropertyType.Texture));
        shader.properties.Add(new KeyValuePair<string, ShaderPropertyType>("_EmissionColor", ShaderPropertyType.Color));
        var material = new Material(shader) { name = "portal_stone_mat" };
        material.SetTexture("_EmissiveTex", new Texture2D(4, 4) { name = "portal_emissive" });
        material.SetColor("_EmissionColor", Color.white);
        teleport.m_model = Child(portal, "model").AddComponent<MeshRenderer>();
        teleport.m_model.sharedMaterial = material;
        var red = Child(portal, "_target_found_red");
        red.AddComponent<Light>();
        red.AddComponent<ParticleSystem>();
        return portal;
    }

    /// <summary>An effect prefab with a light and a particle system.</summary>
    public static GameObject Effect(string name)
    {
        var effect = Prefab(name);
        effect.AddComponent<Light>();
        effect.AddComponent<ParticleSystem>();
        return effect;
    }

    /// <summary>Starts the world: a dedicated server is headless; a client has a graphics device.</summary>
    public static ZNetScene Start(List<GameObject> prefabs, bool dedicated)
    {
        ZNet.m_isDedicated = dedicated;
        SystemInfo.graphicsDeviceType = dedicated ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        new GameObject("_NetworkManager").AddComponent<ZNet>();
        var database = new GameObject("_ObjectDB");
        database.SetActive(false);
        database.AddComponent<ObjectDB>().m_items = prefabs.FindAll(p => p.GetComponent<ItemDrop>() != null);
        database.SetActive(true);
        var root = new GameObject("_ZNetScene");
        root.SetActive(false);
        var scene = root.AddComponent<ZNetScene>();
        scene.m_prefabs = prefabs;
        root.SetActive(true);
        return scene;
    }
}
