// Stand-in for the game's build pieces, items, portals and effects, with the members the plug-ins use.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A build piece keeps its builder's id in the ZDO of its ZNetView and reads 0 without a valid
/// view. An ItemDrop looks up its drop prefab in ObjectDB by its own name when it wakes. DropItem
/// instantiates that prefab with a clone of the item data whose stack is the amount. EffectList
/// creates its enabled effects.
/// </summary>
public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>The amount for an item of the quality: m_amount to make it, m_amountPerLevel a level to upgrade it.</summary>
        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }

    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    private void Awake() { }

    /// <summary>The player who built it, kept in its ZDO.</summary>
    public long GetCreator() { var view = GetComponent<ZNetView>(); return view && view.IsValid() ? view.GetZDO().GetLong(ZDOVars.s_creator) : 0L; }
    public void SetCreator(long uid) { GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, uid); }
}

public class CraftingStation : MonoBehaviour
{
    public bool m_upgrader;
}

public class StatusEffect : ScriptableObject
{
    public EffectList m_startEffects = new EffectList();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability = 100f;
        public Vector2i m_gridPos;
        public bool m_equipped, m_pickedUp, m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        [NonSerialized] public GameObject m_dropPrefab;

        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Ammo = 9, Trophy = 13, Tool = 19 }

        /// <summary>A copy with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public StatusEffect m_equipStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public int m_maxStackSize = 1;
            public ItemType m_itemType = ItemType.Material;
        }

        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }
        public float GetMaxDurability() { return m_shared.m_maxDurability; }
        public float GetDurabilityPercentage() { return m_durability / GetMaxDurability(); }
    }

    public ItemData m_itemData = new ItemData();

    private void Awake() { m_itemData.m_dropPrefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null; }

    /// <summary>Drops amount of the item into the world at the position, as a new copy of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object other) { return other is Vector2i v && Equals(v); }
    public override int GetHashCode() { return x * 7919 + y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
}

public class TeleportWorld : MonoBehaviour
{
    public MeshRenderer m_model;
    public Color m_colorUnconnected = Color.black;
    public Color m_colorTargetfound = Color.white;

    private void Awake() { }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Creates each enabled effect at the position, under baseParent when given.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new System.Collections.Generic.List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            var instance = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) instance.transform.SetParent(baseParent);
            created.Add(instance);
        }
        return created.ToArray();
    }
}
