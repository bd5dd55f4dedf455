// The game's part: a world in the stand-in game. Prefabs stay out of play, as the game loads them; the network singleton, the item database and the prefab registry wake up with them, as the game's
// scene does. Art that the game would ship is a blank placeholder.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// World builds the example's game content and starts the world from it. Prefabs creates inactive
/// prefab objects for items, building pieces, creatures, effects and a portal, each registered
/// through Engine.MakePrefab, and returns them as one list. Start hands that list to ObjectDB,
/// which takes only the items, and to ZNetScene, after the network singleton exists, then creates
/// the remaining game singletons. Creature builds on Networked, which builds on Prefab, and the UI
/// methods all build on Panel. Spawn reads ZNetScene.instance, so it works only after Start has
/// run.
/// </summary>
public static class World
{
    /// <summary>A new, empty prefab.</summary>
    public static GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        Engine.MakePrefab(prefab);
        return prefab;
    }

    /// <summary>
    /// Only the parent's transform is set; the child gets no components and keeps its world
    /// position, which is the origin for a new object.
    /// </summary>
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
        // The effects are made first because ping is referenced again near the end, as the
        // Wishbone status effect's start effect.
        var connected = Effect("fx_portal_stone_connected");
        var ping = Effect("vfx_WishbonePing");
        prefabs.Add(connected);
        prefabs.Add(ping);
        prefabs.Add(Portal("portal_stone"));
        var station = Prefab("piece_stonecutter");
        station.AddComponent<Piece>();
        station.AddComponent<CraftingStation>();
        prefabs.Add(station);
        // Each item's shared name is "$item_" plus the lower-cased prefab name, so "CopperOre"
        // becomes "$item_copperore"; every one stacks to 50.
        foreach (var name in new[] { "Stone", "GreydwarfEye", "Wishbone", "Wood", "Resin", "Coal", "CopperOre", "RawMeat", "Barley" })
        {
            var item = Prefab(name).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            item.m_itemData.m_shared.m_maxStackSize = 50;
            prefabs.Add(item.gameObject);
        }
        // Item must name one of the items added above; an unknown name makes Find return null, and
        // the GetComponent call then throws.
        ItemDrop Item(string name) { return prefabs.Find(p => p.name == name).GetComponent<ItemDrop>(); }
        prefabs.Add(Networked("piece_chest_wood", typeof(Piece), typeof(Container)));
        prefabs.Add(Networked("guard_stone", typeof(Piece), typeof(PrivateArea)));
        var wall = Networked("wood_wall", typeof(Piece), typeof(WearNTear), typeof(StaticTarget));
        // The wall's build cost is a single requirement of 10 Wood, using the Wood ItemDrop found
        // by name.
        wall.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = Item("Wood"), m_amount = 10 } };
        prefabs.Add(wall);
        // The fuel and conversion stations are made here but added to the list together, further
        // down.
        var fire = Networked("fire_pit", typeof(Fireplace)).GetComponent<Fireplace>();
        fire.m_fuelItem = Item("Wood");
        var smelter = Networked("smelter", typeof(Smelter)).GetComponent<Smelter>();
        smelter.m_fuelItem = Item("Coal");
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre") });
        var cooking = Networked("piece_cookingstation", typeof(CookingStation)).GetComponent<CookingStation>();
        cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat") });
        var fermenter = Networked("fermenter", typeof(Fermenter)).GetComponent<Fermenter>();
        fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("Barley") });
        var shield = Networked("piece_shieldgenerator", typeof(ShieldGenerator)).GetComponent<ShieldGenerator>();
        shield.m_fuelItems.Add(Item("Resin"));
        prefabs.AddRange(new[] { fire.gameObject, smelter.gameObject, cooking.gameObject, fermenter.gameObject, shield.gameObject });
        // Creature adds Character and a capsule collider before the types listed here, so the AI
        // and Tameable come after them on each creature.
        prefabs.Add(Creature("Greyling", Character.Faction.ForestMonsters, typeof(MonsterAI)));
        prefabs.Add(Creature("Boar", Character.Faction.ForestMonsters, typeof(MonsterAI), typeof(Tameable)));
        prefabs.Add(Creature("Deer", Character.Faction.AnimalsVeg, typeof(AnimalAI)));
        prefabs.Add(Creature("Skeleton", Character.Faction.Undead, typeof(MonsterAI)));
        var boss = Creature("Eikthyr", Character.Faction.Boss, typeof(MonsterAI));
        boss.GetComponent<Character>().m_boss = true;
        boss.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_eikthyr";
        prefabs.Add(boss);
        prefabs.Add(Networked("wood_door", typeof(Door)));
        // The crypt door differs from the wood door only in m_canNotBeClosed being true.
        var oneWay = Networked("dungeon_forestcrypt_door", typeof(Door));
        oneWay.GetComponent<Door>().m_canNotBeClosed = true;
        prefabs.Add(oneWay);
        var workbench = Networked("piece_workbench", typeof(Piece), typeof(CraftingStation));
        // The workbench's PlayerBase child carries a sphere collider of radius 20 and an
        // EffectArea of type PlayerBase.
        var playerBase = Child(workbench, "PlayerBase");
        playerBase.AddComponent<SphereCollider>().radius = 20f;
        playerBase.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        prefabs.Add(workbench);
        prefabs.Add(Networked("Crow", typeof(RandomFlyingBird)));
        prefabs.Add(Networked("rock4_forest", typeof(MineRock)));
        prefabs.Add(Networked("arrow_wood_projectile", typeof(Projectile)));
        // The Wishbone status effect is a ScriptableObject named like the item; its single start
        // effect is the ping prefab, and it is set as the Wishbone item's equip effect.
        var finder = ScriptableObject.CreateInstance<StatusEffect>();
        finder.name = "Wishbone";
        finder.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ping } };
        prefabs.Find(p => p.name == "Wishbone").GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = finder;
        return prefabs;
    }

    /// <summary>A prefab with a network view and the components, in that order.</summary>
    public static GameObject Networked(string name, params System.Type[] components)
    {
        var prefab = Prefab(name);
        // ZNetView is always added first, before the given components, which then follow in
        // argument order.
        prefab.AddComponent<ZNetView>();
        foreach (var type in components) prefab.AddComponent(type);
        return prefab;
    }

    /// <summary>A creature prefab of the faction with its AI and other components.</summary>
    public static GameObject Creature(string name, Character.Faction faction, params System.Type[] components)
    {
        var prefab = Networked(name, typeof(Character), typeof(CapsuleCollider));
        prefab.GetComponent<Character>().m_faction = faction;
        // The display name follows the items' pattern: "Greyling" gives "$enemy_greyling".
        prefab.GetComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
        foreach (var type in components) prefab.AddComponent(type);
        return prefab;
    }

    /// <summary>A portal piece whose model has an emissive material, with a blank emission texture.</summary>
    public static GameObject Portal(string name)
    {
        var portal = Prefab(name);
        portal.AddComponent<Piece>();
        var teleport = portal.AddComponent<TeleportWorld>();
        // The shader declares an emissive texture and an emission colour; the material fills them
        // with a 4 by 4 texture and white.
        var shader = new Shader { name = "Custom/Piece" };
        shader.properties.Add(new KeyValuePair<string, ShaderPropertyType>("_EmissiveTex", ShaderPropertyType.Texture));
        shader.properties.Add(new KeyValuePair<string, ShaderPropertyType>("_EmissionColor", ShaderPropertyType.Color));
        var material = new Material(shader) { name = "portal_stone_mat" };
        material.SetTexture("_EmissiveTex", new Texture2D(4, 4) { name = "portal_emissive" });
        material.SetColor("_EmissionColor", Color.white);
        teleport.m_model = Child(portal, "model").AddComponent<MeshRenderer>();
        teleport.m_model.sharedMaterial = material;
        // This child gets a light and a particle system but is not linked to the TeleportWorld.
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
        // With height below zero, the rect fills its parent less inset on every side, so inset 360
        // in a 1920 by 1080 parent gives 1200 by 360. With height 32, anchors and pivot move to
        // the top edge, giving a 32-unit strip across the full width less insets.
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
        // The EventSystem is a separate root object, not a child of the screen.
        new GameObject("EventSystem").AddComponent<EventSystem>();
        var screen = new GameObject("InventoryGui", typeof(RectTransform));
        // The screen stays inactive until every field is assigned, because Unity runs Awake on an
        // inactive object's components only when it is activated.
        screen.SetActive(false);
        ((RectTransform)screen.transform).sizeDelta = new Vector2(1920f, 1080f);
        var gui = screen.AddComponent<InventoryGui>();
        var list = Panel("RecipeList", screen.transform, 360f);
        var scroll = list.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = Panel("Viewport", list);
        scroll.viewport.gameObject.AddComponent<Mask>();
        // Content is a zero-height strip at the viewport's top, and the same RectTransform is both
        // the scroll content and the recipe list root.
        scroll.content = gui.m_recipeListRoot = Panel("Content", scroll.viewport, 0f, 0f);
        gui.m_recipeListScroll = Panel("Scrollbar", list).gameObject.AddComponent<Scrollbar>();
        gui.m_recipeEnsureVisible = list.gameObject.AddComponent<ScrollRectEnsureVisible>();
        gui.m_recipeName = Panel("RecipeName", screen.transform).gameObject.AddComponent<TextMeshProUGUI>();
        gui.m_recipeName.font = new TMP_FontAsset { name = "Font" };
        // With a null parent, the element is a root object, and its row height is whatever
        // m_recipeListSpace holds on the new InventoryGui.
        var element = Panel("RecipeElement", null, 0f, gui.m_recipeListSpace);
        Engine.MakePrefab(element.gameObject);
        element.gameObject.AddComponent<Image>();
        element.gameObject.AddComponent<Button>();
        Panel("icon", element).gameObject.AddComponent<Image>();
        Panel("name", element).gameObject.AddComponent<TextMeshProUGUI>();
        Panel("QualityLevel", element).gameObject.AddComponent<TextMeshProUGUI>();
        Panel("Durability", element).gameObject.AddComponent<GuiBar>();
        // The selection highlight starts hidden.
        Panel("selected", element).gameObject.SetActive(false);
        gui.m_recipeElementPrefab = element.gameObject;
        // There are four requirement slots, each with a res_amount text child.
        gui.m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < 4; i++)
        {
            gui.m_recipeRequirementList[i] = Panel("res" + i, screen.transform).gameObject;
            Panel("res_amount", gui.m_recipeRequirementList[i].transform).gameObject.AddComponent<TextMeshProUGUI>();
        }
        gui.m_playerGrid = Panel("PlayerGrid", screen.transform).gameObject.AddComponent<InventoryGrid>();
        // Panel leaves the pivot centred, so Take all spans 810 to 910 and Stack all 690 to 790
        // along the bottom, both centred 60 units up.
        gui.m_takeAllButton = Button("TakeAll", screen.transform, 860f, "Take all");
        gui.m_stackAllButton = Button("StackAll", screen.transform, 740f, "Stack all");
        screen.SetActive(true);
        return gui;
    }

    /// <summary>A 100 by 40 button at the left of the screen's bottom edge, with its label, gamepad hint and tooltip.</summary>
    public static Button Button(string name, Transform screen, float left, string label)
    {
        var rect = Panel(name, screen);
        // Anchoring both corners at the bottom-left makes the size and position below absolute,
        // measured from that corner.
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.sizeDelta = new Vector2(100f, 40f);
        rect.anchoredPosition = new Vector2(left, 60f);
        var button = rect.gameObject.AddComponent<Button>();
        Panel("Text", rect).gameObject.AddComponent<TextMeshProUGUI>().text = label;
        Panel("gamepad_hint", rect).gameObject.AddComponent<UIGamePad>();
        rect.gameObject.AddComponent<UITooltip>();
        return button;
    }

    /// <summary>The local player, in the scene at the position, with its network view.</summary>
    public static Player LocalPlayer(Vector3 position = default, long playerID = 1001L)
    {
        var body = new GameObject("Player");
        // The body stays inactive until the Player's faction, ID and name are set and the static
        // local player is assigned, so nothing on it wakes with default values.
        body.SetActive(false);
        body.transform.position = position;
        body.AddComponent<ZNetView>();
        Player.m_localPlayer = body.AddComponent<Player>();
        Player.m_localPlayer.m_faction = Character.Faction.Players;
        Player.m_localPlayer.m_playerID = playerID;
        Player.m_localPlayer.m_playerName = "Player" + playerID;
        body.SetActive(true);
        return Player.m_localPlayer;
    }

    /// <summary>A copy of the named prefab in play at the position.</summary>
    public static T Spawn<T>(string prefab, Vector3 position) where T : Component
    {
        // GetComponent returns null when the prefab has no T, and the copy is placed with no
        // rotation.
        return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity).GetComponent<T>();
    }

    /// <summary>Starts the world: a dedicated server is headless; a client has a graphics device.</summary>
    public static ZNetScene Start(List<GameObject> prefabs, bool dedicated)
    {
        // The dedicated flag and the graphics device type are set before any singleton is created.
        // A dedicated server gets the Null device.
        ZNet.m_isDedicated = dedicated;
        SystemInfo.graphicsDeviceType = dedicated ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        // ZNet is created before the item database and the prefab registry.
        new GameObject("_NetworkManager").AddComponent<ZNet>();
        var database = new GameObject("_ObjectDB");
        database.SetActive(false);
        // Only prefabs with an ItemDrop go into the database, which means the nine items from
        // Prefabs.
        database.AddComponent<ObjectDB>().m_items = prefabs.FindAll(p => p.GetComponent<ItemDrop>() != null);
        database.SetActive(true);
        var root = new GameObject("_ZNetScene");
        // The registry object is activated only after m_prefabs is assigned, so it wakes with the
        // full list.
        root.SetActive(false);
        var scene = root.AddComponent<ZNetScene>();
        scene.m_prefabs = prefabs;
        root.SetActive(true);
        new GameObject("_GameMain").AddComponent<Game>();
        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("Chat").AddComponent<Chat>();
        // The WorldGenerator is constructed but not stored here.
        new WorldGenerator();
        new GameObject("_Pathfinding").AddComponent<Pathfinding>();
        new GameObject("_Minimap").AddComponent<Minimap>();
        return scene;
    }
}
