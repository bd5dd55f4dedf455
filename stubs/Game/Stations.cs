// Stand-in for the game's fuel and input stations, with the members the plug-ins use. Each takes one accepted item
// from the interacting character's inventory per press (the given item, or the first accepted one it carries) and
// counts it in its ZDO: fuel, queued ore, cooking slots, fermenter content.
using System.Collections.Generic;
using UnityEngine;

public class Switch : MonoBehaviour { }

/// <summary>Common part of the stations: their view, and taking one of the accepted items from the user.</summary>
public abstract class Station : MonoBehaviour
{
    public ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }

    protected ZDO Zdo { get { return m_nview.GetZDO(); } }

    /// <summary>Takes one of the item, or of the first accepted item the user carries; false when there is none.</summary>
    protected static bool TakeOne(Humanoid user, ItemDrop.ItemData item, IEnumerable<ItemDrop> accepted, out string taken)
    {
        taken = null;
        var inventory = user.GetInventory();
        if (item == null)
            foreach (var candidate in accepted)
                if (candidate && (item = inventory.GetItem(candidate.m_itemData.m_shared.m_name)) != null) break;
        if (item == null) return false;
        bool known = false;
        foreach (var candidate in accepted) known |= candidate && candidate.m_itemData.m_shared.m_name == item.m_shared.m_name;
        if (!known || !inventory.RemoveOneItem(item)) return false;
        taken = item.m_shared.m_name;
        return true;
    }
}

public class Fireplace : Station
{
    public bool m_canRefill = true, m_infiniteFuel, m_canTurnOff;
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || Zdo.GetFloat(ZDOVars.s_fuel) > m_maxFuel - 1f) return false;
        var name = m_fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(name)) return false;
        user.GetInventory().RemoveItem(name, 1);
        Zdo.Set(ZDOVars.s_fuel, Zdo.GetFloat(ZDOVars.s_fuel) + 1f);
        return true;
    }
}

public class Smelter : Station
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10, m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    public float GetFuel() { return Zdo.GetFloat(ZDOVars.s_fuel); }
    public int GetQueueSize() { return Zdo.GetInt("queued"); }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFuel() > m_maxFuel - 1 || !TakeOne(user, item, new[] { m_fuelItem }, out _)) return false;
        Zdo.Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }

    public bool OnAddOre(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        var inputs = m_conversion.ConvertAll(conversion => conversion.m_from);
        if (GetQueueSize() >= m_maxOre || !TakeOne(user, item, inputs, out string ore)) return false;
        Zdo.Set("item" + GetQueueSize(), ore);
        Zdo.Set("queued", GetQueueSize() + 1);
        return true;
    }
}

public class CookingStation : Station
{
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform[] m_slots = new Transform[4];

    public float GetFuel() { return Zdo.GetFloat(ZDOVars.s_fuel); }
    /// <summary>
    /// Always false in this stub, whereas the game's cooking station reports whether any of its
    /// slots holds a finished item.
    /// </summary>
    public bool HaveDoneItem() { return false; }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++) if (Zdo.GetString("slot" + i) == "") return i;
        return -1;
    }

    public bool OnAddFuelSwitch(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFuel() > m_maxFuel - 1 || !TakeOne(user, item, new[] { m_fuelItem }, out _)) return false;
        Zdo.Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }

    public bool OnInteract(Humanoid user)
    {
        int slot = GetFreeSlot();
        if (slot < 0 || !TakeOne(user, null, m_conversion.ConvertAll(conversion => conversion.m_from), out string food)) return false;
        Zdo.Set("slot" + slot, food);
        return true;
    }
}

public class Fermenter : Station
{
    public enum Status { Empty, Fermenting, Exposed, Ready }
    public class ItemConversion { public ItemDrop m_from, m_to; }
    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    /// <summary>
    /// This stub only ever gives Empty or Fermenting, depending on whether Content is set. The
    /// game's fermenter also reports Exposed and Ready, based on its cover and how long the content
    /// has been fermenting.
    /// </summary>
    public Status GetStatus() { return Zdo.GetString("Content") == "" ? Status.Empty : Status.Fermenting; }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || GetStatus() != Status.Empty || !TakeOne(user, null, m_conversion.ConvertAll(conversion => conversion.m_from), out string content)) return false;
        Zdo.Set("Content", content);
        return true;
    }
}

public class ShieldGenerator : Station
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;

    public float GetFuel() { return Zdo.GetFloat(ZDOVars.s_fuel); }

    public bool OnAddFuel(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        if (GetFuel() > m_maxFuel - 1 || !TakeOne(user, item, m_fuelItems, out _)) return false;
        Zdo.Set(ZDOVars.s_fuel, GetFuel() + 1f);
        return true;
    }
}
