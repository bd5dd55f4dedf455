// Stand-in for the game's build pieces, items, portals and effects, with the members the plug-ins use.
using System;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    private void Awake() { }
}

public class CraftingStation : MonoBehaviour { }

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
        public int m_quality = 1;
        public float m_durability = 100f;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public StatusEffect m_equipStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
            public bool m_useDurability;
            public float m_maxDurability = 100f;
        }

        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }
        public float GetMaxDurability() { return m_shared.m_maxDurability; }
        public float GetDurabilityPercentage() { return m_durability / GetMaxDurability(); }
    }

    public ItemData m_itemData = new ItemData();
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
