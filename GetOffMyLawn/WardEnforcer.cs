/*
 * The ward enforcer's centre. Tick runs every frame; on the server, every ScanInterval, it gathers the ZDOs around
 * every connected player, sorts them through the prefab catalog into active wards, creatures, doors and solids, and
 * hands them to CreatureBlocker and DoorCloser. Each tick also hands back expired ownership holds; each scan pulses
 * the visible shields, tells ward owners about trespassers and, every 5 minutes, logs a summary of what was done.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GetOffMyLawn;

internal enum BlockMode
{
    Bounce,
    Despawn
}

/// <summary>An active player ward as one scan saw it: its ZDO id, prefab name, position and blocking radius.</summary>
internal readonly struct WardZone
{
    public readonly ZDOID Id;
    public readonly string Name;
    public readonly Vector3 Center;
    public readonly float Radius;

    public WardZone(ZDOID id, string name, Vector3 center, float radius)
    {
        Id = id;
        Name = name;
        Center = center;
        Radius = radius;
    }
}

/// <summary>
/// Flashes a ward's vanilla shield dome for everybody through the ward's own FlashShield RPC: at most once per
/// MinInterval a ward for a correction, and every AlwaysVisibleInterval for every active ward when AlwaysVisible is on.
/// </summary>
internal sealed class WardShield
{
    private const string FlashRpc = "FlashShield";

    private readonly Dictionary<ZDOID, float> _lastFlash = new Dictionary<ZDOID, float>();
    private float _nextPulse;

    public void Flash(ZDOID id, float now)
    {
        if (!GomlConfig.ShieldEnabled.Value)
        {
            return;
        }

        if (_lastFlash.TryGetValue(id, out float last) && now - last < GomlConfig.ShieldMinInterval.Value)
        {
            return;
        }

        _lastFlash[id] = now;
        Send(id);
    }

    public void Pulse(List<WardZone> wards, float now)
    {
        if (!GomlConfig.ShieldEnabled.Value || !GomlConfig.AlwaysVisible.Value || now < _nextPulse)
        {
            return;
        }

        _nextPulse = now + GomlConfig.AlwaysVisibleInterval.Value;
        foreach (WardZone ward in wards)
        {
            Send(ward.Id);
        }
    }

    private static void Send(ZDOID ward) => ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, ward, FlashRpc);
}

/// <summary>Ground and water heights for exit points, from the world generator's terrain.</summary>
internal sealed class GroundProbe
{
    private readonly WorldGenerator _world = WorldGenerator.instance;

    public static bool Ready => WorldGenerator.instance != null;

    public static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

    public static bool IsLava(Vector3 position) => ZoneSystem.instance != null && ZoneSystem.instance.IsLava(position, false);

    public float HeightAt(float x, float z) => _world.GetHeight(x, z);
}

internal sealed class WardEnforcer
{
    private const float SummaryInterval = 300f;
    private const string WhisperSender = "Ward";

    public static WardEnforcer? Current { get; private set; }

    /// <summary>The active wards of the last scan.</summary>
    public List<WardZone> Wards { get; } = new List<WardZone>();
    public CreatureBlocker Creatures { get; } = new CreatureBlocker();
    public DoorCloser Doors { get; } = new DoorCloser();
    public PrefabCatalog Catalog { get; } = new PrefabCatalog();
    public WardShield Shield { get; } = new WardShield();
    public SolidGrid Solids { get; } = new SolidGrid();

    private readonly List<ZDO> _nearby = new List<ZDO>();
    private readonly List<ZDO> _creatures = new List<ZDO>();
    private readonly List<ZDO> _doors = new List<ZDO>();
    private readonly List<Vector3> _players = new List<Vector3>();
    private readonly List<Visitor> _visitors = new List<Visitor>();
    private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();
    /// <summary>Each uninvited player inside each ward at the last scan, so one visit is reported once.</summary>
    private HashSet<(ZDOID Ward, long Player)> _inside = new HashSet<(ZDOID, long)>();
    private HashSet<(ZDOID Ward, long Player)> _stillInside = new HashSet<(ZDOID, long)>();
    private readonly Dictionary<(ZDOID Ward, long Player), float> _lastNotice = new Dictionary<(ZDOID, long), float>();
    private ZNetScene? _scene;
    private float _scanTimer;
    private float _summaryAt = Time.time + SummaryInterval;
    /// <summary>True while the doors are processed: door closing measures the ward's own radius, without RadiusBonus.</summary>
    private static bool _doorScan;

    public WardEnforcer() => Current = this;

    public void Tick(float dt)
    {
        float now = Time.time;
        OwnershipHold.Update(now);
        ZNet? net = ZNet.instance;
        if (net == null || !net.IsServer() || !GomlConfig.Enabled.Value || ZDOMan.instance == null || ZNetScene.instance == null)
        {
            Wards.Clear();
            return;
        }

        _scanTimer += dt;
        if (_scanTimer < GomlConfig.ScanInterval.Value)
        {
            return;
        }

        _scanTimer = 0f;
        if (_scene != ZNetScene.instance)
        {
            // A new world: everything remembered about the old one is dropped.
            _scene = ZNetScene.instance;
            Catalog.Build(_scene);
            Creatures.Reset();
            Doors.Reset();
            _inside.Clear();
            _lastNotice.Clear();
        }

        Gather(net);
        if (GomlConfig.CreatureBlockingEnabled.Value)
        {
            Creatures.Process(Wards, _creatures, Catalog, now, Shield);
        }

        if (GomlConfig.AutoCloseEnabled.Value)
        {
            _doorScan = true;
            Doors.Process(Wards, _doors, _players, Catalog, now);
            _doorScan = false;
        }

        Shield.Pulse(Wards, now);
        Trespass(net, now);
        Summarize(now);
    }

    /// <summary>
    /// The index of the first ward whose reach (measured on the ground: radius plus RadiusBonus for creature blocking,
    /// the radius alone for door closing) holds the position, within MaxVerticalDistance of the ward stone when that
    /// is above 0; -1 when there is none.
    /// </summary>
    public static int FindContainingWard(List<WardZone> wards, Vector3 position)
    {
        for (int i = 0; i < wards.Count; i++)
        {
            if (Contains(wards[i], position, _doorScan ? 0f : GomlConfig.RadiusBonus.Value))
            {
                return i;
            }
        }

        return -1;
    }

    private static bool Contains(in WardZone ward, Vector3 position, float bonus)
    {
        float dx = position.x - ward.Center.x;
        float dz = position.z - ward.Center.z;
        float reach = ward.Radius + bonus;
        float vertical = GomlConfig.MaxVerticalDistance.Value;
        return dx * dx + dz * dz < reach * reach && (vertical <= 0f || Mathf.Abs(position.y - ward.Center.y) <= vertical);
    }

    /// <summary>
    /// Sorts the ZDOs in the zones each ready peer keeps loaded (each ZDO once): switched-on player wards, closable
    /// doors, creatures and solids. The players are the peers' characters and a hosting server's own player.
    /// </summary>
    private void Gather(ZNet net)
    {
        Wards.Clear();
        _creatures.Clear();
        _doors.Clear();
        _players.Clear();
        _visitors.Clear();
        _seen.Clear();
        Solids.Clear();
        float wardRadius = GomlConfig.WardRadius.Value;
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        foreach (ZNetPeer peer in net.GetPeers())
        {
            if (!peer.IsReady())
            {
                continue;
            }

            ZDO? character = ZDOMan.instance.GetZDO(peer.m_characterID);
            Vector3 at = character != null ? character.GetPosition() : peer.GetRefPos();
            _players.Add(at);
            _visitors.Add(new Visitor(peer.m_playerID, peer.m_playerName, at));
            _nearby.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(peer.GetRefPos()), area, 0, _nearby);
            foreach (ZDO zdo in _nearby)
            {
                if (!_seen.Add(zdo.m_uid) || !Catalog.TryGet(zdo.GetPrefab(), out PrefabCatalog.Entry entry))
                {
                    continue;
                }

                switch (entry.Kind)
                {
                    case PrefabCatalog.Kind.Ward:
                        if (zdo.GetBool(ZDOVars.s_enabled))
                        {
                            Wards.Add(new WardZone(zdo.m_uid, entry.Name, zdo.GetPosition(), wardRadius > 0f ? wardRadius : entry.WardRadius));
                        }

                        break;
                    case PrefabCatalog.Kind.Door:
                        if (entry.DoorClosable)
                        {
                            _doors.Add(zdo);
                        }

                        break;
                    case PrefabCatalog.Kind.Creature:
                        _creatures.Add(zdo);
                        break;
                    default:
                        Solids.Add(zdo.GetPosition());
                        break;
                }
            }
        }

        Player? host = Player.m_localPlayer;
        if (host != null)
        {
            _players.Add(host.transform.position);
            _visitors.Add(new Visitor(host.GetPlayerID(), host.GetPlayerName(), host.transform.position));
        }
    }

    /// <summary>
    /// A player who is neither a ward's creator nor permitted there and who walks into it is reported once per
    /// visit and at most once per CooldownSeconds: a whisper to the creator when the creator is online, and a shield
    /// flash with FlashShield.
    /// </summary>
    private void Trespass(ZNet net, float now)
    {
        _stillInside.Clear();
        if (GomlConfig.TrespassEnabled.Value)
        {
            foreach (Visitor visitor in _visitors)
            {
                foreach (WardZone ward in Wards)
                {
                    ZDO? zdo = ZDOMan.instance.GetZDO(ward.Id);
                    if (visitor.Id == 0 || zdo == null || !Contains(ward, visitor.Position, 0f) || Invited(zdo, visitor.Id))
                    {
                        continue;
                    }

                    var key = (ward.Id, visitor.Id);
                    _stillInside.Add(key);
                    if (_inside.Contains(key) || (_lastNotice.TryGetValue(key, out float last) && now - last < GomlConfig.TrespassCooldownSeconds.Value))
                    {
                        continue;
                    }

                    _lastNotice[key] = now;
                    if (GomlConfig.TrespassFlashShield.Value)
                    {
                        Shield.Flash(ward.Id, now);
                    }

                    long creator = zdo.GetLong(ZDOVars.s_creator);
                    ZNetPeer? owner = net.GetPeers().Find(peer => peer.IsReady() && peer.m_playerID == creator);
                    if (owner != null)
                    {
                        string text = $"{visitor.Name} walked into your ward at ({ward.Center.x:0}, {ward.Center.z:0}).";
                        ZRoutedRpc.instance.InvokeRoutedRPC(owner.m_uid, "ChatMessage", ward.Center, (int)Talker.Type.Whisper, new UserInfo { Name = WhisperSender }, text);
                        Log.Info($"told the owner of {ward.Name} that {visitor.Name} walked in.");
                    }
                }
            }
        }

        (_inside, _stillInside) = (_stillInside, _inside);
    }

    /// <summary>The ward's creator, or a player on its permitted list ("permitted" ids kept as "pu_id0", "pu_id1" ...).</summary>
    private static bool Invited(ZDO ward, long player)
    {
        if (ward.GetLong(ZDOVars.s_creator) == player)
        {
            return true;
        }

        int count = ward.GetInt("permitted");
        for (int i = 0; i < count; i++)
        {
            if (ward.GetLong("pu_id" + i) == player)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Every 5 minutes, without verbose logging, one line of the counts when anything happened; the counts start again.</summary>
    private void Summarize(float now)
    {
        if (now < _summaryAt)
        {
            return;
        }

        _summaryAt = now + SummaryInterval;
        int bounced = Creatures.Bounced, despawned = Creatures.Despawned, prevented = Creatures.SpawnsPrevented, closed = Doors.Closed;
        if (!GomlConfig.VerboseLogging.Value && bounced + despawned + prevented + closed > 0)
        {
            Log.Always($"last 5 minutes: {bounced} creature(s) bounced, {despawned} despawned, {prevented} spawn(s) prevented inside wards, {closed} door(s) auto-closed.");
        }

        Creatures.ResetCounters();
        Doors.ResetCounters();
    }

    private readonly struct Visitor
    {
        public readonly long Id;
        public readonly string Name;
        public readonly Vector3 Position;

        public Visitor(long id, string name, Vector3 position)
        {
            Id = id;
            Name = name;
            Position = position;
        }
    }
}
