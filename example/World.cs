// The game's part: a world in the stand-in game. Prefabs stay out of play, as the game loads them; the network singleton, the item database and the prefab registry wake up with them, as the game's
// scene does. Art that the game would ship is a blank placeholder.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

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

    /// <summary>A UI object under parent, stretched over it less the insets, or anchored at its top when height is given.</summary>
    public static RectTransform Panel(string name, Transform parent, float inset = 0f, float height = -1f)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(0f, height < 0f ? 0f : 1f);
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, height < 0f ? 0.5f : 1f);
        rect.offsetMin = new Vector2(inset, height < 0f ? inset : -height);
        rect.offsetMax = new Vector2(-inset, height < 0f ? -inset : 0f);
        return rect;
    }

    /// <summary>The player's inventory screen with its crafting list: a ScrollRect of 360 units whose content holds
    /// one recipe element a row, 32 units apart, and the event system that selects its fields.</summary>
    public static InventoryGui Inventory()
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var screen = new GameObject("InventoryGui", typeof(RectTransform));
        screen.SetActive(false);
        ((RectTransform)screen.transform).sizeDelta = new Vector2(1920f, 1080f);
        var gui = screen.AddComponent<InventoryGui>();
        var list = Panel("RecipeList", screen.transform, 360f);
        var scroll = list.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = Panel("Viewport", list);
        scroll.viewport.gameObject.AddComponent<Mask>();
        scroll.content = gui.m_recipeListRoot = Panel("Content", scroll.viewport, 0f, 0f);
        gui.m_recipeListScroll = Panel("Scrollbar", list).gameObject.AddComponent<Scrollbar>();
        gui.m_recipeEnsureVisible = list.gameObject.AddComponent<ScrollRectEnsureVisible>();
        gui.m_recipeName = Panel("RecipeName", screen.transform).gameObject.AddComponent<TextMeshProUGUI>();
        gui.m_recipeName.font = new TMP_FontAsset { name = "Font" };
        var element = Panel("RecipeElement", null, 0f, gui.m_recipeListSpace);
        Engine.MakePrefab(element.gameObject);
        element.gameObject.AddComponent<Image>();
        element.gameObject.AddComponent<Button>();
        Panel("icon", element).gameObject.AddComponent<Image>();
        Panel("name", element).gameObject.AddComponent<TextMeshProUGUI>();
        Panel("QualityLevel", element).gameObject.AddComponent<TextMeshProUGUI>();
        Panel("Durability", element).gameObject.AddComponent<GuiBar>();
        Panel("selected", element).gameObject.SetActive(false);
        gui.m_recipeElementPrefab = element.gameObject;
        screen.SetActive(true);
        return gui;
    }

    /// <summary>The local player, in the scene.</summary>
    public static Player LocalPlayer()
    {
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        return Player.m_localPlayer;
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
