// Stand-in for the game's world objects: the network singleton, the prefab registry, the item database and the
// local player, with the members the plug-ins use.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>True for a dedicated server; the world sets it.</summary>
    public static bool m_isDedicated;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool IsDedicated() { return m_isDedicated; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) { return m_namedPrefabs.TryGetValue(name, out var prefab) ? prefab : null; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public GameObject GetItemPrefab(string name) { return m_items.Find(item => item.name == name); }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    /// <summary>The controls last set, as the player's movement and attacks read them.</summary>
    public Vector3 m_moveDir;
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_block, m_blockHold, m_jump, m_crouch, m_run, m_dodge;
    private bool m_autoRun;

    /// <summary>Whether the player reads input now; the game says no while a menu or the chat has it.</summary>
    private bool TakeInput() { return true; }

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block,
        bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_moveDir = movedir; m_attack = attack; m_attackHold = attackHold; m_secondaryAttack = secondaryAttack;
        m_secondaryAttackHold = secondaryAttackHold; m_block = block; m_blockHold = blockHold; m_jump = jump; m_crouch = crouch;
        m_run = run; m_dodge = dodge;
        if (autoRun) m_autoRun = !m_autoRun;
    }
}
