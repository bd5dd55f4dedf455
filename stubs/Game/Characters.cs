// Stand-in for the game's characters and the local player, with the members the plug-ins use: the inventory, custom
// data, controls, crafting and build requirements, and placing a piece where the placement ghost stands. A character
// other than a player moves where its AI steers it, on the ground.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters,
        Dverger, PlayerSpawned, TrainingDummy, DeepNorth
    }

    private static readonly List<Character> s_characters = new List<Character>();
    public ZNetView m_nview;
    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_flying, m_aiSkipTarget;
    public string m_defeatSetGlobalKey = "";
    public int m_bossOrder;
    public bool m_dead;
    public float m_health = 25f, m_maxHealth = 25f;
    public float m_radius = 0.5f, m_walkSpeed = 2f, m_runSpeed = 6f;
    /// <summary>Where its AI or its player steers it, and whether it runs.</summary>
    public Vector3 m_moveDir;
    public bool m_run;
    protected BaseAI m_baseAI;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    /// <summary>The owner moves the character along its steering, on the ground unless it flies.</summary>
    private void Update()
    {
        if (m_moveDir == Vector3.zero || !IsOwner()) return;
        Vector3 position = transform.position + m_moveDir * ((m_run ? m_runSpeed : m_walkSpeed) * Time.deltaTime);
        if (!m_flying && Heightmap.GetHeight(position, out float height)) position.y = height;
        transform.position = position;
    }

    public static List<Character> GetAllCharacters() { return s_characters; }
    public Faction GetFaction() { return m_faction; }
    public bool IsBoss() { return m_boss; }
    public bool IsPlayer() { return this is Player; }
    public bool IsTamed() { return m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed); }
    public int BossOrder() { return m_bossOrder; }
    public BaseAI GetBaseAI() { return m_baseAI; }
    public bool IsOwner() { return m_nview.IsValid() && m_nview.IsOwner(); }
    public float GetRadius() { return m_radius; }
    public bool IsFlying() { return m_flying; }
    public bool IsSwimming() { return transform.position.y < (ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f) - 1f; }
    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }
    public void SetRun(bool run) { m_run = run; }
    public void StopMovement() { m_moveDir = Vector3.zero; }

    /// <summary>Takes the hit's damage; its AI learns who hit it.</summary>
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage;
        if (m_baseAI) m_baseAI.OnDamaged(hit.m_damage, hit.GetAttacker());
    }

    public bool IsDead() { return m_dead; }

    /// <summary>Dungeons and other interiors lie far above the world.</summary>
    public static bool InInterior(Vector3 position) { return position.y > 3000f; }
    public float GetHealth() { return m_health; }
    public float GetMaxHealth() { return m_maxHealth; }
    public ZDOID GetZDOID() { return m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }
    public Vector3 GetHeadPoint() { return transform.position + Vector3.up * 1.8f; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() { return m_inventory; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public float m_bodyArmor;
    public string m_playerName = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_maxInteractDistance = 5f;
    public bool m_teleporting, m_noPlacementCost, m_noCostCheat;
    public CraftingStation m_currentStation;
    /// <summary>The piece chosen for building (none outside build mode) and its ghost where it would stand.</summary>
    public Piece m_selectedPiece;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public float m_placePressedTime = -1000f;
    /// <summary>The controls last set, as the player's movement and attacks read them.</summary>
    public bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold, m_block, m_blockHold, m_jump, m_crouch, m_dodge;
    private bool m_autoRun;

    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }
    public enum PlacementStatus { Valid, Invalid, PrivateZone }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public static List<Player> GetAllPlayers() { return s_players; }
    public float GetBodyArmor() { return m_bodyArmor; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool NoCostCheat() { return m_noCostCheat; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public Piece GetSelectedPiece() { return m_selectedPiece; }
    public bool InPlaceMode() { return m_selectedPiece != null; }

    private void Update()
    {
        if (this == m_localPlayer) UpdatePlacement(TakeInput(), Time.deltaTime);
    }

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

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    private bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (piece.m_requireOnlyOneIngredient) return GetFirstRequiredItem(m_inventory, piece, qualityLevel, out _, out _, amount) != null;
        foreach (var resource in piece.m_resources)
            if (resource.m_resItem && m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) < resource.GetAmount(qualityLevel) * amount) return false;
        return true;
    }

    /// <summary>The first carried ingredient of which there is enough, and how much of it the recipe takes.</summary>
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier = 1)
    {
        foreach (var resource in recipe.m_resources)
        {
            amount = resource.GetAmount(qualityLevel) * craftMultiplier;
            extraAmount = 0;
            if (resource.m_resItem && inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) >= amount)
                return inventory.GetItem(resource.m_resItem.m_itemData.m_shared.m_name);
        }
        amount = extraAmount = 0;
        return null;
    }

    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (var resource in piece.m_resources)
            if (resource.m_resItem && m_inventory.CountItems(resource.m_resItem.m_itemData.m_shared.m_name) < resource.GetAmount(0)) return false;
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (var resource in requirements)
            if (resource.m_resItem) m_inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.GetAmount(qualityLevel) * multiplier, itemQuality);
    }

    /// <summary>A ghost inside a ward the player may not build in is in a private zone; elsewhere it is valid.</summary>
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) return;
        m_placementStatus = PrivateArea.CheckAccess(m_placementGhost.transform.position, 0f, flashGuardStone) ? PlacementStatus.Valid : PlacementStatus.PrivateZone;
    }

    /// <summary>The attack button places the selected piece, through TryPlacePiece, in the frame it is pressed.</summary>
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode()) return;
        if (takeInput && ZInput.GetButtonDown("Attack")) m_placePressedTime = Time.time;
        if (Time.time - m_placePressedTime > 0.01f) return;
        m_placePressedTime = -1000f;
        UpdatePlacementGhost(false);
        TryPlacePiece(m_selectedPiece);
    }

    private bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementStatus != PlacementStatus.Valid) return false;
        if (!m_noPlacementCost && !HaveRequirements(piece, RequirementMode.CanBuild)) return false;
        var placed = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation).GetComponent<Piece>();
        if (placed.GetComponent<ZNetView>()) placed.SetCreator(m_playerID);
        if (!m_noPlacementCost) ConsumeResources(piece.m_resources, 0);
        return true;
    }
}
