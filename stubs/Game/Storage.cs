// Stand-in for the game's inventories, containers and wards, with the members the plug-ins use. An inventory is a
// grid of item stacks; a container keeps its inventory in its ZDO on Save and reads it back when the ZDO changed; a
// ward (PrivateArea) keeps its creator, enabled state and permitted players in its ZDO.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    private readonly string m_name;
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() { return m_name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y); }
    public bool HaveEmptySlot() { return m_inventory.Count < m_width * m_height; }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public void Changed(bool save = true, bool notify = true) { m_onChanged?.Invoke(); }

    /// <summary>The first free slot, row by row from the top.</summary>
    public Vector2i FindEmptySlot(bool topFirst = true)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality, bool worldLevel)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality) && (!worldLevel || item.m_worldLevel >= Game.m_worldLevel);
    }

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (var item in m_inventory) if (Matches(item, name, quality, matchWorldLevel)) count += item.m_stack;
        return count;
    }

    public bool HaveItem(string name, bool matchWorldLevel = true) { return m_inventory.Exists(item => Matches(item, name, -1, matchWorldLevel)); }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return m_inventory.Find(item => (isPrefabName ? item.m_dropPrefab && item.m_dropPrefab.name == name : item.m_shared.m_name == name) && (quality < 0 || item.m_quality == quality));
    }

    /// <summary>True when a carried item that the resources name is a cheated one.</summary>
    public bool ItemCheated(Piece.Requirement[] resources, int quality, bool worldLevelBased)
    {
        foreach (var resource in resources)
            if (resource.m_resItem && m_inventory.Exists(item => item.m_cheated && Matches(item, resource.m_resItem.m_itemData.m_shared.m_name, -1, worldLevelBased))) return true;
        return false;
    }

    /// <summary>Tops up stacks of the same item and quality, then puts the rest in the first free slot; false when
    /// some is left over (the item keeps what is left).</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var stack in m_inventory)
        {
            if (item.m_stack == 0) break;
            if (stack == item || stack.m_shared.m_name != item.m_shared.m_name || stack.m_quality != item.m_quality || stack.m_shared.m_maxStackSize <= 1) continue;
            int move = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (move > 0) { stack.m_stack += move; item.m_stack -= move; }
        }
        bool placed = item.m_stack == 0;
        if (!placed && HaveEmptySlot())
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
            placed = true;
        }
        Changed();
        return placed;
    }

    /// <summary>Adds a new stack of the named item prefab from ObjectDB.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return null;
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab; item.m_stack = stack; item.m_quality = quality; item.m_variant = variant;
        item.m_crafterID = crafterID; item.m_crafterName = crafterName; item.m_pickedUp = pickedUp; item.m_worldLevel = worldLevel;
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount > item.m_stack) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item) { return RemoveItem(item, 1); }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (!Matches(item, name, itemQuality, worldLevelBased)) continue;
            int take = Math.Min(item.m_stack, amount);
            item.m_stack -= take; amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
        Changed();
    }

    /// <summary>Moves the item here from the other inventory when all of it fits.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }

    /// <summary>Each item: prefab name, stack, slot, quality, variant, world level and custom data.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : ""); pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y); pkg.Write(item.m_quality); pkg.Write(item.m_variant); pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_stack = pkg.ReadInt(); item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            item.m_quality = pkg.ReadInt(); item.m_variant = pkg.ReadInt(); item.m_worldLevel = pkg.ReadInt();
            item.m_customData = new Dictionary<string, string>();
            for (int data = pkg.ReadInt(); data > 0; data--) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Chest";
    public int m_width = 5, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true, m_autoDestroyEmpty;
    public ZNetView m_nview;
    public Piece m_piece;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() { return m_inventory; }

    /// <summary>A private chest is for its builder only.</summary>
    public bool CheckAccess(long playerID) { return m_privacy != PrivacySetting.Private || !m_piece || m_piece.GetCreator() == playerID; }

    /// <summary>Writes the inventory to the ZDO.</summary>
    public void Save()
    {
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reads the inventory from the ZDO again when the ZDO changed since.</summary>
    public void CheckForChanges()
    {
        if (!m_nview || !m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_lastRevision) return;
        m_lastRevision = m_nview.GetZDO().DataRevision;
        string items = m_nview.GetZDO().GetString(ZDOVars.s_items);
        if (items.Length > 0) m_inventory.Load(new ZPackage(items));
    }
}

/// <summary>A door: its ZDO's state is 0 when closed, 1 or -1 when open.</summary>
public class Door : MonoBehaviour
{
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
}

/// <summary>Static solids: built pieces, trees, logs and rocks.</summary>
public class WearNTear : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }

public class TombStone : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }

/// <summary>A ward: players other than its creator and the permitted ones may not use what lies within m_radius
/// (measured on the ground) while it is enabled.</summary>
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    /// <summary>How many times its shield flashed here.</summary>
    public int m_flashes;
    public Piece m_piece;
    public ZNetView m_nview;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
        if (m_nview.IsValid()) m_nview.Register("FlashShield", RPC_FlashShield);
    }

    private void RPC_FlashShield(long uid) { m_flashes++; }

    private void OnDestroy() { m_allAreas.Remove(this); }

    public bool IsEnabled() { return m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_enabled); }
    public void SetEnabled(bool enabled) { m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled); }

    public bool IsInside(Vector3 point, float radius)
    {
        Vector3 offset = transform.position - point;
        return offset.x * offset.x + offset.z * offset.z < (m_radius + radius) * (m_radius + radius);
    }

    /// <summary>The permitted players are kept as "permitted" (their count) and "pu_id{n}", "pu_name{n}".</summary>
    public bool IsPermitted(long playerID)
    {
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < zdo.GetInt("permitted"); i++) if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }

    public void AddPermitted(long playerID, string playerName)
    {
        var zdo = m_nview.GetZDO();
        int count = zdo.GetInt("permitted");
        zdo.Set("pu_id" + count, playerID);
        zdo.Set("pu_name" + count, playerName);
        zdo.Set("permitted", count + 1);
    }

    /// <summary>Whether the local player may act at the point: no enabled ward there, or one that lets them.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        bool covered = false;
        foreach (var area in m_allAreas)
        {
            if (!area.IsEnabled() || !area.IsInside(point, radius)) continue;
            if (area.m_piece.GetCreator() == player || area.IsPermitted(player)) return true;
            covered = true;
        }
        return !covered;
    }
}
