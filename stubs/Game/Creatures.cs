// Stand-in for the game's creature AI, areas, projectiles and paths, with the members the plug-ins use. The AI runs
// natively each frame for the creatures this peer owns: MonsterAI.UpdateAI finds a target through UpdateTarget (one
// call) and BaseAI.FindEnemy (one IsEnemy call), chases it with MoveTo, FindPath and MoveTowards and strikes it with
// DoAttack, or goes for the nearest static target. Paths are straight lines (there is no navmesh); the ground is
// the world generator's. An EffectArea holds a point when its collider does.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Creatures sense by distance alone (m_viewRange, with no sight lines or hearing), attacks deal
/// fixed damage at once, and each registry is a plain static list filled in Awake and emptied in
/// OnDestroy. The game's AI instead animates its attacks and fights with the humanoid's weapons.
/// </summary>
public interface IMonoUpdater { }

public class HitData
{
    public float m_damage = 10f;
    public ZDOID m_attacker;

    public Character GetAttacker()
    {
        var attacker = ZNetScene.instance ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return attacker ? attacker.GetComponent<Character>() : null;
    }
}

/// <summary>A structure creatures may go for; it counts the damage it takes.</summary>
public class StaticTarget : MonoBehaviour
{
    public static readonly List<StaticTarget> s_targets = new List<StaticTarget>();
    public float m_damageTaken;

    private void Awake() { s_targets.Add(this); }
    private void OnDestroy() { s_targets.Remove(this); }
}

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1, TrollSize, HugeSize, HorseSize, HumanoidNoSwim, HumanoidAvoidWater, Fish, Wolf, BigFish, GoblinBruteSize, HumanoidBigNoSwim }
    public static Pathfinding instance;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>A straight path: the destination alone.</summary>
    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        path.Add(to);
        return true;
    }
}

public partial class Heightmap
{
    /// <summary>The ground height at the position, from the world generator.</summary>
    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        // The game's Heightmap.GetHeight samples the loaded terrain and returns false where no
        // heightmap is loaded. This stub asks the world generator instead, so a height exists
        // everywhere once a generator exists, and is 0 with false before that.
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(worldPos.x, worldPos.z) : 0f;
        return WorldGenerator.instance != null;
    }
}

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    public Type m_type;
    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    private void OnDestroy() { s_allAreas.Remove(this); }

    public static List<EffectArea> GetAllAreas() { return s_allAreas; }

    /// <summary>The first area of the type whose enabled collider lies within radius of the point.</summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius = 0f)
    {
        foreach (var area in s_allAreas)
            if ((area.m_type & type) != 0 && area.m_collider && area.m_collider.enabled && area.gameObject.activeInHierarchy &&
                Vector3.Distance(area.m_collider.ClosestPoint(point), point) <= radius) return area;
        return null;
    }
}

public class RandomFlyingBird : MonoBehaviour, IMonoUpdater
{
    public static readonly List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    private void Awake() { Instances.Add(this); }
    private void OnDestroy() { Instances.Remove(this); }
}

/// <summary>Flies at its velocity and hits the first character other than its shooter that it comes near.</summary>
public class Projectile : MonoBehaviour
{
    public float m_hitRadius = 0.5f;
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_hitData;
    private bool m_didHit;

    /// <summary>
    /// hitNoise, item and ammo are ignored here, so a hit makes no noise and carries no weapon or
    /// ammo effects, as the game's projectiles do.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_hitData = hitData ?? new HitData();
    }

    private void Update()
    {
        if (m_didHit) return;
        transform.position = transform.position + m_vel * Time.deltaTime;
        // Hits are found by distance to each character's position and radius, not by a physics
        // cast as in the game, so terrain and buildings never stop a projectile.
        foreach (var character in Character.GetAllCharacters().ToArray())
            if (character != m_owner && Vector3.Distance(character.transform.position, transform.position) <= m_hitRadius + character.GetRadius())
            {
                OnHit(character.GetComponent<Collider>(), transform.position, false, -m_vel.normalized);
                return;
            }
    }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        var character = collider ? collider.GetComponentInParent<Character>() : null;
        if (character)
        {
            m_hitData.m_attacker = m_owner ? m_owner.GetZDOID() : ZDOID.None;
            character.Damage(m_hitData);
        }
        Destroy(gameObject);
    }
}

public class BaseAI : MonoBehaviour
{
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;
    public float m_viewRange = 30f;
    public bool m_avoidWater = true, m_avoidLavaFlee = true;
    protected ZNetView m_nview;
    protected Character m_character;
    protected List<Vector3> m_path = new List<Vector3>();
    protected bool m_lastFindPathResult, m_alerted;
    protected float m_lastFindPathTime = -1000f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    private void Update()
    {
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner() && m_character && !m_character.IsDead()) UpdateAI(Time.deltaTime);
    }

    protected virtual bool UpdateAI(float dt) { return true; }

    /// <summary>Players and wild creatures of other factions are enemies.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (!a || !b || a == b || a.GetFaction() == b.GetFaction() || a.IsTamed() || b.IsTamed()) return false;
        return a.IsPlayer() || b.IsPlayer();
    }

    /// <summary>The nearest living enemy it can sense.</summary>
    protected Character FindEnemy()
    {
        Character best = null;
        float bestDistance = float.MaxValue;
        foreach (var other in Character.GetAllCharacters())
        {
            if (other.IsDead() || other.m_aiSkipTarget || !CanSenseTarget(other)) continue;
            float distance = Vector3.Distance(transform.position, other.transform.position);
            if (distance < bestDistance && IsEnemy(m_character, other)) { best = other; bestDistance = distance; }
        }
        return best;
    }

    public bool CanSenseTarget(Character target) { return target && Vector3.Distance(transform.position, target.transform.position) <= m_viewRange; }
    public bool IsAlerted() { return m_alerted; }
    protected void SetAlerted(bool alert) { m_alerted = alert; }

    protected void SetTargetInfo(ZDOID targetID) { if (m_nview.IsValid()) m_nview.GetZDO().Set("haveTarget", !targetID.IsNone()); }

    protected void LookAt(Vector3 point)
    {
        Vector3 direction = point - transform.position;
        if (direction.x * direction.x + direction.z * direction.z > 1e-6f) transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(direction.x, direction.z) * 57.29578f, 0f);
    }

    /// <summary>Steers along a path to within dist of the point; true once there.</summary>
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        if (offset.magnitude <= dist || !FindPath(point))
        {
            m_character.StopMovement();
            return offset.magnitude <= dist;
        }
        while (m_path.Count > 1 && Vector3.Distance(m_path[0], transform.position) < 0.5f) m_path.RemoveAt(0);
        MoveTowards(m_path[0] - transform.position, run);
        return false;
    }

    protected bool FindPath(Vector3 target)
    {
        m_lastFindPathTime = Time.time;
        m_lastFindPathResult = Pathfinding.instance && Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType);
        return m_lastFindPathResult;
    }

    protected void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character.SetMoveDir(dir.normalized);
        m_character.SetRun(run);
    }

    public virtual void OnDamaged(float damage, Character attacker) { }
}

public class MonsterAI : BaseAI
{
    public bool m_avoidLand;
    public float m_attackRange = 2f, m_attackInterval = 1f, m_attackDamage = 5f;
    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private float m_timeSinceSensedTargetCreature, m_timeSinceAttacking = 1000f, m_unableToAttackTargetTimer;
    private bool m_beenAtLastPos;

    protected override void Awake() { base.Awake(); }

    protected override bool UpdateAI(float dt)
    {
        UpdateTarget(m_character as Humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        m_timeSinceAttacking += dt;
        Component target = m_targetCreature ? m_targetCreature : m_targetStatic;
        if (!target)
        {
            m_character.StopMovement();
            return true;
        }
        Vector3 offset = target.transform.position - transform.position;
        offset.y = 0f;
        if (offset.magnitude > m_attackRange)
        {
            MoveTo(dt, target.transform.position, m_attackRange, true);
            return true;
        }
        m_character.StopMovement();
        LookAt(target.transform.position);
        if (m_timeSinceAttacking >= m_attackInterval)
        {
            m_timeSinceAttacking = 0f;
            DoAttack(m_targetCreature, false);
        }
        return true;
    }

    /// <summary>Keeps a target it still senses (for up to 10 s after it lost it), else looks for an enemy, else for
    /// the nearest static target in view.</summary>
    private void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        canHearTarget = canSeeTarget = false;
        if (m_targetCreature)
        {
            canSeeTarget = CanSenseTarget(m_targetCreature) && !m_targetCreature.IsDead();
            m_timeSinceSensedTargetCreature = canSeeTarget ? 0f : m_timeSinceSensedTargetCreature + dt;
            if (m_timeSinceSensedTargetCreature > 10f) SetTarget(null);
        }
        if (!m_targetCreature)
        {
            var enemy = FindEnemy();
            if (enemy) SetTarget(enemy);
        }
        if (!m_targetCreature && !m_targetStatic)
            foreach (var structure in StaticTarget.s_targets)
                if (Vector3.Distance(structure.transform.position, transform.position) <= m_viewRange) { m_targetStatic = structure; break; }
    }

    public void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
        if (attacker) { m_targetStatic = null; SetAlerted(true); }
        SetTargetInfo(attacker ? attacker.GetZDOID() : ZDOID.None);
    }

    public Character GetTargetCreature() { return m_targetCreature; }
    public StaticTarget GetStaticTarget() { return m_targetStatic; }

    public override void OnDamaged(float damage, Character attacker) { if (attacker) SetTarget(attacker); }

    /// <summary>Strikes its creature target, or its static target.</summary>
    private bool DoAttack(Character target, bool isFriend)
    {
        if (target) target.Damage(new HitData { m_damage = m_attackDamage, m_attacker = m_character.GetZDOID() });
        else if (m_targetStatic) m_targetStatic.m_damageTaken += m_attackDamage;
        return true;
    }
}

public class AnimalAI : BaseAI { }

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
}
