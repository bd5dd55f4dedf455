/*
 * Makes eligible monsters back away from player-base protection areas and path around them instead
 * of walking in. The server is the source of the settings and pushes them to every client over a
 * versioned RPC; clients that never get valid settings are disconnected. Harmony patches catch
 * attacks: the attacking player's peer reports each hit to the struck creature, and that
 * creature's owner checks it and starts a retreat. Per-creature Mind state drives retreat,
 * avoidance and combat detours through RunOverride, BeforeTargets and AvoidStep, and Publish
 * writes it to the ZDO. Update runs a maintenance pass every half second, which also resizes
 * protection areas and feeds an optional debug overlay.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace GetOffMyLawn
{
    /// <summary>
    /// The same Id string is also the Harmony instance id, so UnpatchSelf removes only this
    /// plugin's patches.
    /// </summary>
    [BepInPlugin(Id, "Get Off My Lawn", "0.1.2")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "local.getoffmylawn";
        /// <summary>
        /// Both RPC names must match exactly on every peer for messages to reach their handlers;
        /// the attack RPC is registered per creature view, the config RPC per connection.
        /// </summary>
        private const string AttackRpc = "GOML_Attack_v1";
        private const string ConfigRpc = "GOML_Config_v2";
        /// <summary>
        /// GetStableHashCode gives the same integer on every peer, so these ZDO keys can be read
        /// across the network. ThreatKey and UntilKey keep a retreat alive when the creature
        /// changes owner; StateKey and StampKey carry the published state for the debug view.
        /// </summary>
        internal static readonly int StateKey = "goml.state".GetStableHashCode();
        internal static readonly int StampKey = "goml.stamp".GetStableHashCode();
        internal static readonly int ThreatKey = "goml.threat".GetStableHashCode();
        internal static readonly int UntilKey = "goml.until".GetStableHashCode();
        /// <summary>
        /// Written on the projectile's ZDO at launch and read when it hits.
        /// </summary>
        private static readonly int ShotProtectedKey = "goml.shotProtected".GetStableHashCode();
        private static readonly int ShotOriginKey = "goml.shotOrigin".GetStableHashCode();
        /// <summary>
        /// Set in Awake and cleared in OnDestroy or when patching fails; every patch returns early
        /// while it is null.
        /// </summary>
        internal static Plugin Instance;
        private Harmony harmony;
        /// <summary>
        /// Only the server's entries take effect. Clients use the values they receive in
        /// ReceiveConfig.
        /// </summary>
        private ConfigEntry<bool> enabledConfig, debugConfig, groupConfig;
        private ConfigEntry<string> exclusionsConfig;
        private ConfigEntry<float> distanceConfig, bufferConfig, debugRangeConfig, radiusConfig, groupRadiusConfig;
        /// <summary>
        /// Live settings: written from config on the server and from the server's package on
        /// clients. Active stays false until NetworkTick sets it.
        /// </summary>
        internal float GroupRetreatRadius = 25;
        internal bool Active, GroupRetreat;
        internal float RetreatDistance = 45, Buffer = 1.5f, RadiusMultiplier = 1;
        internal HashSet<string> Exclusions = Rules.Names("Deer,Seagal,Crow");
        /// <summary>
        /// Owner-local state for one creature. State is a small code shown through Rules.StateName:
        /// RunOverride, CombatRoute and AvoidStep set 2 through 7, and 0 means no override.
        /// </summary>
        internal sealed class Mind
        {
            /// <summary>
            /// Published is the last state written to the ZDO. PublishAt is when a nonzero state is
            /// written again to refresh its stamp.
            /// </summary>
            internal int State, Published;
            internal double PublishAt;
            internal Vector3 Threat, Destination, CombatGoal;
            /// <summary>
            /// Replan times in Time.time; RetreatUntil is network seconds, and 0 means not
            /// retreating.
            /// </summary>
            internal float NextPlan, NextCombatPlan;
            internal double RetreatUntil;
            /// <summary>
            /// Moving is true only during a Hooks.Move call, so AvoidStep can tell a blocked step
            /// inside our own move from a call made at any other time.
            /// </summary>
            internal bool HasDestination, Moving, PendingAvoid, Blocked, CombatDetour;
            /// <summary>
            /// CombatRoute holds the waypoints still ahead; only waypoints already reached are
            /// removed.
            /// </summary>
            internal Character CombatTarget;
            internal List<Vector3> CombatRoute = new List<Vector3>();
        }
        /// <summary>
        /// Entries whose MonsterAI has been destroyed are pruned on each maintenance pass.
        /// </summary>
        internal readonly Dictionary<MonsterAI, Mind> Minds = new Dictionary<MonsterAI, Mind>();
        /// <summary>
        /// Tier number to boss global key, rebuilt by DiscoverBossKeys whenever the scene instance
        /// changes.
        /// </summary>
        private readonly Dictionary<int, string> tierKeys = new Dictionary<int, string>();
        /// <summary>
        /// Live player-base colliders, rebuilt every maintenance pass. Every geometry query below
        /// iterates this list.
        /// </summary>
        internal readonly List<Collider> Areas = new List<Collider>();
        /// <summary>
        /// Links a game EffectArea to the proxy child that stands in for it while the radius
        /// multiplier is not 1.
        /// </summary>
        private sealed class ScaledArea
        {
            internal EffectArea Source, Proxy;
            internal Collider Original, Scaled;
        }
        /// <summary>
        /// scaledAreas is keyed by the source area; proxies lets the scan in ScaleProtection skip
        /// the areas it created itself.
        /// </summary>
        private readonly Dictionary<EffectArea, ScaledArea> scaledAreas = new Dictionary<EffectArea, ScaledArea>();
        private readonly HashSet<EffectArea> proxies = new HashSet<EffectArea>();
        /// <summary>
        /// Server side only: ready client connections and the time by which each must ask for
        /// settings again.
        /// </summary>
        private readonly Dictionary<ZRpc, ZNetPeer> clients = new Dictionary<ZRpc, ZNetPeer>();
        private readonly Dictionary<ZRpc, float> deadlines = new Dictionary<ZRpc, float>();
        private FileSystemWatcher watcher;
        private bool reload;
        private float reloadAt, nextMaintenance;
        private int reloadRetries;
        private string hiddenKey;
        private ZNetScene mappedScene;
        private bool unsupportedWarning;
        private ZNet session;
        private ZRpc server;
        private float nextRequest, connectedAt;
        private bool received;

        /// <summary>
        /// __0 is the projectile's owner. Recording at launch whether the shooter stood inside
        /// protection, and where, lets a later hit blame that point even after the player has
        /// walked out.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Setup")] private static class ProjectileSetup
        { private static void Postfix(Projectile __instance, Character __0)
            { Plugin p = Instance; if (!p || !(__0 is Player)) return;
              ZNetView z = __instance.GetComponent<ZNetView>();
              // Only the authoritative owner evaluates the launch origin. Later peers read its mark.
              if (!z || !z.IsOwner() || z.GetZDO() == null) return;
              // A margin of 0 makes Protected use the game's own point-in-area test.
              z.GetZDO().Set(ShotProtectedKey, p.Protected(__0.transform.position, 0)) ;
              z.GetZDO().Set(ShotOriginKey, __0.transform.position); } }
        /// <summary>
        /// The projectile whose OnHit is running on this thread, so the Damage prefix can tell a
        /// shot from melee.
        /// </summary>
        [ThreadStatic] private static Projectile hitProjectile;
        /// <summary>
        /// The prefix saves the outer value and the finalizer puts it back, so nested hits unwind
        /// correctly and the field is restored even when OnHit throws. Returning __exception passes
        /// any exception on unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "OnHit")] private static class ProjectileHit
        { private static void Prefix(Projectile __instance, out Projectile __state)
            { __state = hitProjectile; hitProjectile = __instance; }
          private static Exception Finalizer(Exception __exception, Projectile __state)
            { hitProjectile = __state; return __exception; } }
        /// <summary>
        /// Every monster registers the attack handler as it wakes. The handler acts only on the
        /// current owner, and only while the creature is eligible.
        /// </summary>
        [HarmonyPatch(typeof(MonsterAI), "Awake")] private static class RegisterAttack
        { private static void Postfix(MonsterAI __instance)
            { if (!Instance) return;
              ZNetView view = __instance.GetComponent<ZNetView>();
              if (!view || !view.IsValid()) return;
              MonsterAI ai = __instance;
              // RPC data is only a sender suggestion.
              view.Register<ZDOID, Vector3, bool>(AttackRpc, (sender, attacker, origin, launchedProtected) =>
                { if (!Instance || !view.IsOwner() || !Instance.Eligible(Body(ai), true)) return;
                  // The attacker id has to resolve to a live Player, and the sender must own that
                  // player's ZDO, so a peer can report only hits made by its own player.
                  GameObject go = !ZNetScene.instance ? null : ZNetScene.instance.FindInstance(attacker);
                  Player player = !go ? null : go.GetComponent<Player>();
                  if (!player) return;
                  ZNetView playerView = player.GetComponent<ZNetView>();
                  if (!playerView || playerView.GetZDO() == null || playerView.GetZDO().GetOwner() != sender) return;
                  // Each axis must pass Rules.Valid for these bounds before the origin is used as
                  // a threat point.
                  if (!Rules.Valid(origin.x, -20000, 20000) || !Rules.Valid(origin.y, -10000, 10000) || !Rules.Valid(origin.z, -20000, 20000)) return;
                  // Unless the shot was marked as launched from protection, this owner checks for
                  // itself that the player is inside protection right now.
                  if (!launchedProtected && !Instance.Protected(player.transform.position, 0)) return;
                  Instance.BeginRetreat(ai, origin); }); } }
        /// <summary>
        /// The patch runs on every peer, but attacker.IsOwner limits reporting to the peer that
        /// controls the attacking player, so each hit is sent once.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")] private static class AttackNotification
        { private static void Prefix(Character __instance, HitData __0)
            { Plugin p = Instance;
              if (!p || !p.Active || __0 == null) return;
              Player attacker = __0.GetAttacker() as Player;
              if (!attacker || !attacker.IsOwner() || !p.Eligible(__instance, false)) return;
              Vector3 threat = attacker.transform.position;
              bool shot = false;
              // A projectile marked at launch replaces the threat with its recorded origin. Every
              // other hit uses the attacker's current position.
              if (hitProjectile) { ZNetView z = hitProjectile.GetComponent<ZNetView>(); ZDO d = z ? z.GetZDO() : null;
                  if (d != null && d.GetBool(ShotProtectedKey, false)) { shot = true; threat = d.GetVec3(ShotOriginKey, threat); } }
              // Melee hits and shots from outside protection count only while the attacker is
              // standing inside protection.
              if (!shot && !p.Protected(attacker.transform.position, 0)) return;
              SendRetreat(__instance, attacker, threat, shot);
              // Group retreat compares squared distances. With radius 25, peers within 625 square
              // metres of squared distance qualify, and a radius of 0 matches only peers at the
              // exact same spot.
              if (p.GroupRetreat)
                foreach (Character peer in Character.GetAllCharacters())
                  if (peer && peer != __instance && peer.GetFaction() == __instance.GetFaction() &&
                      (peer.transform.position - __instance.transform.position).sqrMagnitude <= p.GroupRetreatRadius * p.GroupRetreatRadius && p.Eligible(peer, false)) SendRetreat(peer, attacker, threat, shot); }
            /// <summary>
            /// Sends the attacker's ZDO id, the threat point and the shot flag to the handler
            /// registered in RegisterAttack.
            /// </summary>
            private static void SendRetreat(Character enemy, Player attacker, Vector3 origin, bool shot)
              { ZNetView ev = enemy.GetComponent<ZNetView>(); ZNetView pv = attacker.GetComponent<ZNetView>();
                if (!ev || !pv || pv.GetZDO() == null) return;
                ev.InvokeRPC(AttackRpc, pv.GetZDO().m_uid, origin, shot); } }
        /// <summary>
        /// Order matters here. Config is bound and saved first so defaults reach disk, then hooks
        /// are checked and patched. If either step throws, all patches are removed and Instance is
        /// cleared before the exception is rethrown, so no half-patched state remains.
        /// </summary>
        private void Awake()
        { Instance = this;
          enabledConfig = Config.Bind("Behavior","Enabled",true,"Enable boss-gated avoidance. Server authoritative; live reload.");
          exclusionsConfig = Config.Bind("Behavior","ExcludedPrefabs","Deer,Seagal,Crow","Comma-separated prefab exclusions. Bosses, tames, summons and bird AI are always excluded.");
          groupConfig = Config.Bind("Behavior","GroupRetreat",true,"Attacks from protection also repel nearby eligible same-faction creatures.");
          groupRadiusConfig = Config.Bind("Behavior","GroupRetreatRadius",25f,new ConfigDescription("Radius around the struck enemy for group retreat, in metres. Server enforced; live reload.", new AcceptableValueRange<float>(0,200)));
          distanceConfig = Config.Bind("Behavior","RetreatDistance",45f,new ConfigDescription("Required separation from the attack/refuge point, in metres.",new AcceptableValueRange<float>(15,150)));
          bufferConfig = Config.Bind("Behavior","BoundaryBuffer",1.5f,new ConfigDescription("Extra movement clearance beyond protection, in metres.",new AcceptableValueRange<float>(0.25f,8)));
          radiusConfig = Config.Bind("Protection","RadiusMultiplier",1f,new ConfigDescription("Server-enforced spawn protection size multiplier. Affects native spawn protection even when Behavior.Enabled is false. Live reload.",new AcceptableValueRange<float>(0.5f,2)));
          debugConfig = Config.Bind("Debug","Enabled",false,"Local live toggle: diagnostic window and world protection wireframes.");
          debugRangeConfig = Config.Bind("Debug","Range",50f,new ConfigDescription("Local nearby-mob and protection visualization range.",new AcceptableValueRange<float>(20,200)));
          // Save writes any entries that were just bound with their defaults.
          Config.Save(); harmony = new Harmony(Id);
          try { Hooks.Validate(); harmony.PatchAll(typeof(Plugin).Assembly); }
          catch { harmony.UnpatchSelf(); Instance = null; throw; }
          // Any write, create or rename of the config file only schedules a reload. The
          // synchronizing object delivers these events on the main thread, where Update can read
          // the flags.
          watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath)); watcher.NotifyFilter = NotifyFilters.LastWrite|NotifyFilters.FileName|NotifyFilters.Size; watcher.SynchronizingObject=BepInEx.ThreadingHelper.SynchronizingObject; watcher.Changed += ConfigChanged; watcher.Created += ConfigChanged; watcher.Renamed += ConfigChanged; watcher.EnableRaisingEvents=true;
          Logger.LogInfo("Get Off My Lawn 0.1.2 loaded. Test build; all peers require the mod."); }

        /// <summary>
        /// Debounce: every event pushes the reload 0.3 s later and resets the retry count, so a
        /// burst of writes causes one reload.
        /// </summary>
        private void ConfigChanged(object sender, FileSystemEventArgs args)
        { reload = true; reloadAt = Time.realtimeSinceStartup + 0.3f; reloadRetries = 0; }
        private void Update()
        { if (reload && Time.realtimeSinceStartup >= reloadAt)
            { reload = false; try { Config.Reload(); } catch (IOException) { if (++reloadRetries<=5) { reload=true; reloadAt=Time.realtimeSinceStartup+0.5f; } } }
          // NetworkTick runs first because it can reset the session and sets RadiusMultiplier.
          // ScaleProtection runs before RefreshAreas so Areas picks up the proxies and not the
          // sources whose PlayerBase bit was cleared. Minds is copied so dead keys can be removed
          // while iterating.
          if (Time.realtimeSinceStartup >= nextMaintenance) { nextMaintenance = Time.realtimeSinceStartup+0.5f; NetworkTick(); DiscoverBossKeys(); ScaleProtection(); RefreshAreas(); foreach (var item in new List<KeyValuePair<MonsterAI,Mind>>(Minds)) if (!item.Key) Minds.Remove(item.Key); RefreshDebug(); }
          // Lines are cleared every frame while debug is off or there is no local player.
          // RefreshDebug does not draw in that state.
          if (!debugConfig.Value || Player.m_localPlayer==null) ClearLines(); }

        /// <summary>
        /// Tier i, for i from 1, maps to a boss prefab whose defeat key equals Rules.Keys[i]. Tier
        /// 8 is then the boss with the smallest BossOrder above tier 7's among bosses whose key is
        /// not in Rules.Keys. For example, with tier 7 at order 7 and unlisted bosses at orders 9
        /// and 8, the one at 8 is chosen. Without a tier 7 match, tier 8 stays unmapped.
        /// </summary>
        private void DiscoverBossKeys()
        { if (mappedScene == ZNetScene.instance) return;
          mappedScene = ZNetScene.instance; hiddenKey = null; tierKeys.Clear();
          if (!mappedScene) return;
          int tier7Order = -1;
          foreach (GameObject go in mappedScene.m_prefabs)
          { Character c = go.GetComponent<Character>(); if (!c || !c.IsBoss()) continue;
            for (int i=1;i<Rules.Keys.Length;i++) if (c.m_defeatSetGlobalKey==Rules.Keys[i]) { tierKeys[i]=c.m_defeatSetGlobalKey; if (i==7) tier7Order=c.BossOrder(); } }
          if (tier7Order < 0) return;
          int next = int.MaxValue;
          foreach (GameObject go in mappedScene.m_prefabs)
          { Character c=go.GetComponent<Character>(); if (!c || !c.IsBoss() || string.IsNullOrEmpty(c.m_defeatSetGlobalKey) || Array.IndexOf(Rules.Keys, c.m_defeatSetGlobalKey)>=0) continue;
            if (c.BossOrder()>tier7Order && c.BossOrder()<next) { next=c.BossOrder(); hiddenKey=c.m_defeatSetGlobalKey; } }
          if (hiddenKey != null) tierKeys[8] = hiddenKey; }
        internal static string Prefab(GameObject go) { return Utils.GetPrefabName(go); }
        internal int Tier(Character c) { return Rules.Map((int)c.GetFaction(), Prefab(c.gameObject)); }
        /// <summary>
        /// Anything that is not a MonsterAI-driven, untamed, non-boss, non-player creature is
        /// excluded, as are configured prefab names and creatures with bird AI.
        /// </summary>
        internal bool Excluded(Character c) { return !c || c.IsPlayer() || c.IsTamed() || c.IsBoss() || c.GetFaction()==Character.Faction.Boss || !c.GetBaseAI() || !(c.GetBaseAI() is MonsterAI) || Exclusions.Contains(Prefab(c.gameObject)) || c.GetComponent<RandomFlyingBird>() != null; }
        /// <summary>
        /// The last argument tells Rules.CanOverride whether the global key mapped to this
        /// creature's tier is set. It is false when the tier has no mapping or there is no
        /// ZoneSystem. Passing requireOwner false lets the attacker's peer test creatures it does
        /// not own.
        /// </summary>
        internal bool Eligible(Character c, bool requireOwner)
        { if (!c) return false; int tier=Tier(c); string key; return Rules.CanOverride(Active, Excluded(c), c.IsTamed(), c.IsBoss(), c.GetBaseAI() is MonsterAI, !requireOwner || c.IsOwner(), tier, ZoneSystem.instance && tierKeys.TryGetValue(tier, out key) && ZoneSystem.instance.GetGlobalKey(key)); }
        internal static Character Body(BaseAI ai) { return ai ? ai.GetComponent<Character>() : null; }
        /// <summary>
        /// Network time in seconds, or 0 before a ZNet exists.
        /// </summary>
        internal static double Now { get { return ZNet.instance ? ZNet.instance.GetTimeSeconds() : 0; } }
        /// <summary>
        /// A new Mind is seeded from the ZDO so a creature whose ownership moved keeps retreating
        /// from the same threat. UntilKey holds milliseconds, so 123456 becomes 123.456 s.
        /// </summary>
        internal Mind GetMind(MonsterAI ai)
        { Mind m; if (Minds.TryGetValue(ai,out m)) return m; m=new Mind(); Minds.Add(ai,m); ZNetView view=ai.GetComponent<ZNetView>(); ZDO z=view==null?null:view.GetZDO(); if (z!=null) { m.RetreatUntil=z.GetLong(UntilKey,0)/1000.0; m.Threat=z.GetVec3(ThreatKey,ai.transform.position); } return m; }
        internal void Mark(MonsterAI ai, int state) { GetMind(ai).State = state; }
        /// <summary>
        /// A peer that no longer owns the creature drops its Mind. An ineligible creature has its
        /// override reset. The state is written when it changes, and a nonzero state is rewritten
        /// every 0.5 s, which keeps its stamp inside the 2 s window RefreshDebug accepts. UntilKey
        /// is cleared once the retreat ends so a later owner does not resume it.
        /// </summary>
        internal void Publish(MonsterAI ai)
        { Character c=Body(ai); if (!c || !c.IsOwner()) { Minds.Remove(ai); return; }
          Mind m; if (!Minds.TryGetValue(ai,out m)) return;
          if (!Eligible(c,true)) { m.State=0; m.RetreatUntil=0; m.HasDestination=false; }
          ZNetView view=ai.GetComponent<ZNetView>(); ZDO z=view==null?null:view.GetZDO(); if (z==null) return;
          if (m.Published != m.State || (m.State!=0 && Now>=m.PublishAt)) { z.Set(StateKey,m.State,false); z.Set(StampKey,(long)(Now*1000)); m.Published=m.State; m.PublishAt=Now+0.5; }
          if (m.RetreatUntil==0 && z.GetLong(UntilKey,0)!=0) z.Set(UntilKey,0L); }
        /// <summary>
        /// Active is cleared before the final Publish of every live Mind, so the creatures are
        /// re-evaluated under disabled behaviour before the patches go away. Protection areas are
        /// restored and all debug objects destroyed.
        /// </summary>
        private void OnDestroy()
        { Active=false; foreach (var item in new List<KeyValuePair<MonsterAI,Mind>>(Minds)) if (item.Key) Publish(item.Key); if (watcher!=null) watcher.Dispose(); ClearNetwork(); RestoreProtection(); ClearLines(); if (lineMaterial) Destroy(lineMaterial); if (windowTexture) Destroy(windowTexture); if (harmony!=null) harmony.UnpatchSelf(); Instance=null; }
        /// <summary>
        /// Proxies carry PlayerBase and scaled sources do not, so while scaling is active this list
        /// holds the proxies in place of the originals.
        /// </summary>
        private void RefreshAreas()
        { Areas.Clear(); foreach (EffectArea area in EffectArea.GetAllAreas())
          { if (!area || (area.m_type & EffectArea.Type.PlayerBase) == 0) continue;
            Collider collider=area.GetComponent<Collider>(); if (Live(collider)) Areas.Add(collider); } }
        internal static bool Live(Collider c) { return c && c.enabled && c.gameObject.activeInHierarchy; }
        /// <summary>
        /// With margin 0 the game's own query is used over every PlayerBase area. With a positive
        /// margin, a point counts if it lies within margin of any collider in Areas; ClosestPoint
        /// gives a distance of 0 for points inside.
        /// </summary>
        internal bool Protected(Vector3 position,float margin) { if (margin<=0) return EffectArea.IsPointInsideArea(position,EffectArea.Type.PlayerBase,0f)!=null; foreach (Collider c in Areas) if (Live(c) && (c.ClosestPoint(position)-position).sqrMagnitude<=margin*margin) return true; return false; }
        /// <summary>
        /// Distance to the nearest live area: 0 inside one, float.MaxValue when there are none.
        /// </summary>
        internal float Clearance(Vector3 point) { float best=float.MaxValue; foreach (Collider c in Areas) if(Live(c)) best=Mathf.Min(best,Vector3.Distance(c.ClosestPoint(point),point)); return best; }
        /// <summary>
        /// Returns the bounds centre of the nearest area. With no areas it returns a point 1 m
        /// along -Z, which makes "away" point along +Z.
        /// </summary>
        internal Vector3 ThreatAt(Vector3 position) { Collider nearest=null; float best=float.MaxValue; foreach (Collider c in Areas) { if (!Live(c)) continue; float d=(c.ClosestPoint(position)-position).sqrMagnitude; if (d<best) { best=d; nearest=c; } } return nearest ? nearest.bounds.center : position-Vector3.forward; }
        /// <summary>
        /// Spheres are tested exactly with the world radius, using the largest axis scale. A radius
        /// of 10 at scale 1.5 with margin 2 gives 17. Other colliders use their world bounds:
        /// Expand adds margin on each side, and the segment fails if either end is inside or the
        /// ray hits within the segment's length.
        /// </summary>
        internal bool SegmentClear(Vector3 from,Vector3 to,float margin)
        { foreach (Collider area in Areas)
          { if (!Live(area)) continue;
            SphereCollider sphere=area as SphereCollider;
            if (sphere!=null)
            { Vector3 c=sphere.transform.TransformPoint(sphere.center); Vector3 s=sphere.transform.lossyScale;
              float r=sphere.radius*Mathf.Max(Mathf.Abs(s.x),Mathf.Max(Mathf.Abs(s.y),Mathf.Abs(s.z)))+margin;
              Vector3 d=to-from,o=from-c; if (Rules.SegmentHitsSphere(o.x,o.y,o.z,d.x,d.y,d.z,r)) return false; continue; }
            // Conservative for rotated/mixed colliders; better to choose a different path than to move inside.
            Bounds b=area.bounds; b.Expand(margin*2f); Vector3 delta=to-from; float hit; if (b.Contains(from)||b.Contains(to)||(delta.sqrMagnitude>0&&b.IntersectRay(new Ray(from,delta.normalized),out hit)&&hit<=delta.magnitude)) return false; }
          return true; }
        /// <summary>
        /// Starting clear of the margin, every leg must pass SegmentClear. Starting inside is
        /// allowed only when exiting is true. Each leg is then sampled every 0.5 m, so a 3 m leg
        /// gives 6 samples. Clearance may not drop by more than 0.2 m between samples, and once a
        /// sample is outside the margin, going back in fails the route.
        /// </summary>
        internal bool RouteClear(Vector3 from,IList<Vector3> path,float margin,bool exiting)
        { bool safe=!Protected(from,margin); float clearance=Clearance(from);
          foreach (Vector3 next in path)
          { if (safe) { if (!SegmentClear(from,next,margin)) return false; }
            else if (!exiting) return false;
            else { int steps=Mathf.Max(1,Mathf.CeilToInt(Vector3.Distance(from,next)/0.5f));
              for (int s=1;s<=steps;s++) { Vector3 p=Vector3.Lerp(from,next,s/(float)steps); float c=Clearance(p);
                if (safe && Protected(p,margin)) return false; if (c+0.2f<clearance) return false; if (!Protected(p,margin)) safe=true; clearance=c; } }
            from=next; }
          return true; }
        /// <summary>
        /// A retreat lasts 60 s of network time. All planning and combat-detour state is reset, and
        /// the threat and end time, in milliseconds, are stored on the ZDO so another owner can
        /// pick them up.
        /// </summary>
        internal void BeginRetreat(MonsterAI ai,Vector3 threat) { Character c=Body(ai); if (!Eligible(c,true)) return; Mind m=GetMind(ai); m.Threat=threat; m.RetreatUntil=Now+60; m.HasDestination=false; m.NextPlan=0; m.CombatDetour=false; m.CombatRoute.Clear(); m.NextCombatPlan=0; ZDO z=ai.GetComponent<ZNetView>().GetZDO(); if (z!=null){z.Set(ThreatKey,threat);z.Set(UntilKey,(long)(m.RetreatUntil*1000));}}
        /// <summary>
        /// A target player standing in protection becomes the threat. During a combat detour with a
        /// sensed target, Hooks.KeepCombat holds the target. While a retreat is running, targets
        /// are cleared every call.
        /// </summary>
        internal void BeforeTargets(MonsterAI ai)
        { Character c=Body(ai); if (!Eligible(c,true)) return; Mind m=GetMind(ai);
          Character target=ai.GetTargetCreature(); if (target is Player && Protected(target.transform.position,0)) BeginRetreat(ai,target.transform.position); else if(m.CombatDetour&&target&&ai.CanSenseTarget(target)) Hooks.KeepCombat(ai);
          if (m.RetreatUntil>Now) Hooks.ClearTargets(ai); }
        /// <summary>
        /// Returns true when it moved or stopped the creature itself this tick, and false to let
        /// the native AI act.
        /// </summary>
        internal bool RunOverride(MonsterAI ai,float dt)
        { Character c=Body(ai); if (!Eligible(c,true)) return false; Mind m=GetMind(ai); Vector3 position=c.transform.position; float margin=Buffer+c.GetRadius(); bool retreating=m.RetreatUntil>Now;
          // A retreat ends early once the creature is at least RetreatDistance from the threat (45
          // m by default) and at least 12 m from every area.
          if (retreating && Vector3.Distance(position,m.Threat)>=RetreatDistance && Clearance(position)>=12) { m.RetreatUntil=0; m.HasDestination=false; retreating=false; Hooks.Calm(ai); }
          if (!retreating && m.RetreatUntil!=0) { m.RetreatUntil=0; m.HasDestination=false; }
          // The margin is the buffer plus the body radius. For example, 1.5 plus 0.8 gives 2.3 m
          // of clearance.
          bool inside=Protected(position,margin);
          // A creature standing strictly inside protection retreats from the centre of the nearest
          // area.
          if (!retreating && Protected(position,0)) { BeginRetreat(ai,ThreatAt(position)); retreating=true; }
          Character target=ai.GetTargetCreature();
          // While alerted on a target outside protection, combat routing decides everything, and
          // its result is returned directly.
          if (!retreating && target && ai.IsAlerted() && !Protected(target.transform.position,0)) { if (CombatRoute(ai,c,target,m,dt,margin)) return true; return false; }
          // Leaving combat mode discards the whole detour, so the avoidance steps below start
          // fresh.
          if (m.CombatDetour) { m.CombatDetour=false; m.CombatRoute.Clear(); m.NextCombatPlan=0; m.HasDestination=false; m.PendingAvoid=false; }
          // Outside protection with nothing pending, control goes back to the native AI. Within 2
          // m of the destination also counts as arrived.
          if (!retreating && !inside && !m.HasDestination && !m.PendingAvoid) return false;
          if (!retreating && m.HasDestination && Vector3.Distance(position,m.Destination)<2) { m.HasDestination=false; m.PendingAvoid=false; return false; }
          if (retreating || inside) Hooks.ClearTargets(ai);
          // Replanning happens at most every 1.25 s, and only when there is no destination, the
          // destination is now protected, or the path to it is no longer clear.
          if (Time.time>=m.NextPlan)
          { m.NextPlan=Time.time+1.25f; if(!m.HasDestination||Protected(m.Destination,margin)||!RouteClear(position,new[]{m.Destination},margin,inside)) m.HasDestination=Plan(ai,c,m,retreating,inside,margin); }
          // Moving brackets Hooks.Move so an AvoidStep raised inside it only sets Blocked. The
          // state becomes 4 while retreating, 5 when retreating but blocked or without a
          // destination, 3 inside the margin, and 2 otherwise.
          m.Moving=true; m.Blocked=false; try { if (m.HasDestination) { Hooks.Move(ai,dt,m.Destination,1,retreating||inside); Mark(ai,retreating?(m.Blocked?5:4):(inside?3:2)); } else
            { c.StopMovement(); Mark(ai,retreating?5:(inside?3:2)); } }
          finally { m.Moving=false; } return true; }
        /// <summary>
        /// A new target discards the old detour.
        /// </summary>
        private bool CombatRoute(MonsterAI ai,Character c,Character target,Mind m,float dt,float margin) { Vector3 from=c.transform.position,goal=target.transform.position; if (m.CombatTarget!=target) { m.CombatTarget=target; m.CombatDetour=false; m.CombatRoute.Clear(); m.NextCombatPlan=0; }
            // Every 1.25 s: if native pathfinding to the target stays clear of protection, control
            // goes back to the native AI. Outside a detour, a clear straight line also does.
            // Otherwise the creature enters or stays in the detour.
            if (Time.time>=m.NextCombatPlan) { m.NextCombatPlan=Time.time+1.25f; var path=new List<Vector3>(); if (NativeLeg(ai,c,from,goal,margin,path)) { m.CombatDetour=false; m.CombatRoute.Clear(); m.HasDestination=false; m.PendingAvoid=false; return false; } if (!m.CombatDetour&&!m.PendingAvoid&&SegmentClear(from,goal,margin)) return false; m.CombatDetour=true;
              // Goal/path replanning is separated from the footstep. A still-clear remainder is not recalculated.
              if (m.CombatRoute.Count==0||m.Blocked||Vector3.Distance(goal,m.CombatGoal)>4||!RouteClear(from,m.CombatRoute,margin,false)) { m.CombatRoute=PlanCombat(ai,c,goal,margin); m.CombatGoal=goal; } }
            // Between replans the stored route is followed even if the native AI could now manage.
            if (!m.CombatDetour) return false;
            // Drop already-reached corners only; never discard future waypoints before reaching them.
            while(m.CombatRoute.Count>0&&Vector3.Distance(from,m.CombatRoute[0])<1.5f) m.CombatRoute.RemoveAt(0);
            // A blocked step clears the route, which forces PlanCombat at the next replan. With no
            // waypoints left, the creature stops and faces the target in state 7.
            m.Moving=true; m.Blocked=false; try {
            if (m.CombatRoute.Count>0) { Hooks.Move(ai,dt,m.CombatRoute[0],.5f,true); if(m.Blocked)m.CombatRoute.Clear(); Mark(ai,m.Blocked?7:6); }
            else { c.StopMovement(); Hooks.Face(ai,goal); Mark(ai,7); } } finally { m.Moving=false; } return true; }
        /// <summary>
        /// Fills path and returns true only when the goal is outside the margin and the route
        /// passes RouteClear, with exiting allowed when starting inside the margin. Fliers and
        /// swimmers get a straight single-leg path.
        /// </summary>
        private bool NativeLeg(MonsterAI ai,Character c,Vector3 from,Vector3 to,float margin,List<Vector3> path) { if(Protected(to,margin)) return false; path.Clear(); if (c.IsFlying()||c.IsSwimming()) path.Add(to); else if (!Pathfinding.instance||!Pathfinding.instance.GetPath(from,to,path,ai.m_pathAgentType,false,true,false)||path.Count==0) return false; return RouteClear(from,path,margin,Protected(from,margin)); }
        // The shortest-path query is generic over any n-node graph; this supplies protected-clear combat edges.
        private List<Vector3> PlanCombat(MonsterAI ai,Character c,Vector3 goal,float margin) { Vector3 start=c.transform.position; var points=new List<Vector3>{start,goal}; List<Collider> candidates=new List<Collider>(); foreach(Collider a in Areas) if(Live(a)&&Vector3.Distance(a.ClosestPoint(start),start)<150) candidates.Add(a); candidates.Sort((a,b)=>(a.ClosestPoint(start)-start).sqrMagnitude.CompareTo((b.ClosestPoint(start)-start).sqrMagnitude)); for(int k=0;k<Mathf.Min(8,candidates.Count);k++) { var area=candidates[k]; Bounds b=area.bounds; // Conservative circular bound for rotated/mixed colliders; rejected samples are simply not nodes.
                // Up to 8 areas within 150 m are ringed with 16 samples each. Dividing by
                // cos(π/16) pushes the samples out so the edge midpoints of the 16-sided ring sit
                // at the bound plus margin plus 3 m. For example, extents of 10 and a margin of 2
                // give 15 / 0.981, about 15.29 m. Non-sphere areas use the diagonal of their x/z
                // extents.
                float boundsRadius=area is SphereCollider?Mathf.Max(b.extents.x,b.extents.z):new Vector2(b.extents.x,b.extents.z).magnitude; float radius=(boundsRadius+margin+3)/Mathf.Cos(Mathf.PI/16); for(int i=0;i<16;i++) { float angle=i*Mathf.PI*2/16; Vector3 candidate=new Vector3(b.center.x+Mathf.Cos(angle)*radius,start.y,b.center.z+Mathf.Sin(angle)*radius);
                // Ground walkers are snapped to the terrain. Samples are rejected with the same
                // water and lava tests as Plan.
                if(!c.IsFlying()&&!c.IsSwimming()) { float h; if(!Heightmap.GetHeight(candidate,out h)) continue; candidate.y=h; if((ai.m_avoidWater&&h<30)||(ai.m_avoidLavaFlee&&ZoneSystem.instance&&ZoneSystem.instance.IsLava(candidate,false))) continue; }
                // Node 0 is the start, node 1 the goal, and every unprotected sample becomes one
                // more node.
                if(!Protected(candidate,margin)) points.Add(candidate); } }
            // The edge matrix is symmetric, with infinity meaning no edge. Edges from a start
            // inside the margin use RouteClear with exiting allowed, so the creature may step out.
            int n=points.Count; float[,] edges=new float[n,n]; for(int a=0;a<n;a++) for(int b=a+1;b<n;b++) { bool clear=(a==0&&Protected(start,margin))?RouteClear(start,new[]{points[b]},margin,true):SegmentClear(points[a],points[b],margin); edges[b,a]=edges[a,b]=clear?Vector3.Distance(points[a],points[b]):float.PositiveInfinity; }
            // The first waypoint must also be reachable by native pathfinding. If it is not, the
            // start edge to that node is cut and the search runs again, up to four times. An empty
            // list means no usable route.
            for(int tries=0;tries<4;tries++)
            { var route=RouteSearch.Shortest(n,(a,b)=>edges[a,b]); if(route.Count==0) break;
              var verified=new List<Vector3>(); if(!NativeLeg(ai,c,start,points[route[0]],margin,verified)) { edges[route[0],0]=edges[0,route[0]]=float.PositiveInfinity; continue; }
              var realized=new List<Vector3>(); foreach(int node in route) realized.Add(points[node]); return realized; }
            return new List<Vector3>();
          }
        /// <summary>
        /// The away direction is horizontal, pointing from the threat while retreating or from the
        /// nearest area's centre otherwise. A near-zero vector falls back to +Z. Ten headings fan
        /// out from straight away to straight back.
        /// </summary>
        private bool Plan(MonsterAI ai,Character c,Mind mind,bool retreat,bool inside,float margin)
        { Vector3 from=c.transform.position,away=(from-(retreat?mind.Threat:ThreatAt(from)));away.y=0;if(away.sqrMagnitude<.01f)away=Vector3.forward;away.Normalize();
          List<Vector3> scratch=new List<Vector3>();float[] angles={0,35,-35,70,-70,110,-110,150,-150,180};float best=float.MinValue;bool found=false;
          // The step length is max(20, RetreatDistance) while retreating, 25 m inside the margin,
          // and 10 m otherwise. With the default settings a retreat probes 45 m out.
          foreach(float angle in angles){float distance=retreat?Mathf.Max(20,RetreatDistance):(inside?25:10);Vector3 candidate=from+Quaternion.Euler(0,angle,0)*away*distance;float h;
            // Fliers keep their current height. Everything else is snapped to the terrain and
            // skips water or lava, depending on the AI's avoid flags.
            if(!c.IsFlying()){if(!Heightmap.GetHeight(candidate,out h))continue;candidate.y=h;if(ai.m_avoidWater&&h<30)continue;if(ai.m_avoidLavaFlee&&ZoneSystem.instance&&ZoneSystem.instance.IsLava(candidate,false))continue;}else candidate.y=from.y;
            if(Protected(candidate,margin))continue;scratch.Clear();
            if(c.IsFlying()||c.IsSwimming())scratch.Add(candidate);else if(!Pathfinding.instance||!Pathfinding.instance.GetPath(from,candidate,scratch,ai.m_pathAgentType,false,true,false)||scratch.Count==0)continue;
            if(!RouteClear(from,scratch,margin,inside))continue;
            // The score is clearance plus distance from the threat while retreating. Otherwise it
            // is clearance plus 10 times how closely the heading matches away: 35 degrees adds
            // about 8.2 and 180 degrees subtracts 10.
            float score=Clearance(candidate)+(retreat?Vector3.Distance(candidate,mind.Threat):Vector3.Dot((candidate-from).normalized,away)*10);
            if(score>best){best=score;mind.Destination=candidate;found=true;} }
          return found; }
        /// <summary>
        /// Outside our own Move call, the destination is dropped and PendingAvoid set so
        /// RunOverride keeps control and replans on its next tick. The state becomes 5 during a
        /// retreat and 2 otherwise.
        /// </summary>
        internal void AvoidStep(MonsterAI ai)
        { Mind m=GetMind(ai); m.Blocked=true; if(!m.Moving){m.HasDestination=false;m.PendingAvoid=true;m.NextPlan=0;} Mark(ai,m.RetreatUntil>Now?5:2); }
        /// <summary>
        /// Scaling applies only on the server or on a client that has received settings; otherwise,
        /// and at a multiplier of 1, everything is restored.
        /// </summary>
        private void ScaleProtection()
        { if (!session || (!session.IsServer() && !received)) { RestoreProtection(); return; }
          if (Mathf.Approximately(RadiusMultiplier,1f)) { RestoreProtection(); return; }
          foreach (EffectArea source in new List<EffectArea>(EffectArea.GetAllAreas()))
          { if (!source || proxies.Contains(source) || scaledAreas.ContainsKey(source) || (source.m_type & EffectArea.Type.PlayerBase)==0) continue;
            Collider original=source.GetComponent<Collider>();
            if (!(original is SphereCollider) && !(original is BoxCollider) && !(original is CapsuleCollider))
            { if (!unsupportedWarning) Logger.LogWarning("Unsupported spawn-protection collider left unchanged."); unsupportedWarning=true; continue; }
            // The object stays inactive until its collider, EffectArea and shape are all set up.
            GameObject go=new GameObject("GOML spawn protection"); go.SetActive(false); go.layer=source.gameObject.layer;
            go.transform.SetParent(source.transform,false); go.hideFlags=HideFlags.DontSave;
            Collider scaled= original is SphereCollider ? (Collider)go.AddComponent<SphereCollider>() : original is BoxCollider ? (Collider)go.AddComponent<BoxCollider>() : go.AddComponent<CapsuleCollider>();
            scaled.isTrigger=true; EffectArea proxy=go.AddComponent<EffectArea>(); proxy.m_type=EffectArea.Type.PlayerBase;
            var area=new ScaledArea{Source=source,Proxy=proxy,Original=original,Scaled=scaled}; CopyShape(area); scaledAreas.Add(source,area); proxies.Add(proxy);
            source.m_type&=~EffectArea.Type.PlayerBase; go.SetActive(true); }
          foreach (var item in new List<KeyValuePair<EffectArea,ScaledArea>>(scaledAreas))
          { ScaledArea area=item.Value;
            // If the source, original collider or proxy has been destroyed, the source gets its
            // bit back where it still exists, the proxy is removed, and the entry is dropped.
            if (!area.Source || !area.Original || !area.Proxy) { if(area.Source) area.Source.m_type|=EffectArea.Type.PlayerBase; if(area.Proxy){area.Scaled.enabled=false;Destroy(area.Proxy.gameObject);} proxies.Remove(area.Proxy); scaledAreas.Remove(item.Key); continue; }
            // Refreshed every pass, so a new multiplier or a toggled original collider takes
            // effect live.
            CopyShape(area);
          }
        }
        /// <summary>
        /// The proxy is parented with its local transform untouched, so it shares the source's
        /// transform. Only the primitive size is scaled: a radius of 20 at 1.5 becomes 30. The
        /// proxy is enabled exactly when the original is.
        /// </summary>
        private void CopyShape(ScaledArea area)
        { float m=RadiusMultiplier;
          // Keep the vanilla object's own center/primitive size. Do this on creation and every refresh.
          if (area.Original is SphereCollider source) { SphereCollider scaled=(SphereCollider)area.Scaled; scaled.center=source.center; scaled.radius=source.radius*m; }
          else if (area.Original is BoxCollider boxSource) { BoxCollider scaled=(BoxCollider)area.Scaled; scaled.center=boxSource.center; scaled.size=boxSource.size*m; }
          else if (area.Original is CapsuleCollider capsuleSource) { CapsuleCollider scaled=(CapsuleCollider)area.Scaled; scaled.center=capsuleSource.center; scaled.radius=capsuleSource.radius*m; scaled.height=capsuleSource.height*m; scaled.direction=capsuleSource.direction; }
          area.Scaled.enabled=area.Original.enabled;
        }
        /// <summary>
        /// Puts the PlayerBase bit back on every source and destroys every proxy, turning its
        /// collider off first.
        /// </summary>
        private void RestoreProtection() { foreach (ScaledArea area in scaledAreas.Values) { if (area.Source) area.Source.m_type|=EffectArea.Type.PlayerBase; if (area.Proxy) { if (area.Scaled) area.Scaled.enabled=false; Destroy(area.Proxy.gameObject); } } scaledAreas.Clear(); proxies.Clear(); }
        /// <summary>
        /// A new or vanished ZNet resets everything tied to the old session, including the
        /// multiplier and the boss mapping.
        /// </summary>
        private void NetworkTick()
        { ZNet zn=ZNet.instance; if (session!=zn) { ClearNetwork(); RestoreProtection(); session=zn; Active=false; RadiusMultiplier=1; mappedScene=null; Minds.Clear(); Areas.Clear(); }
          if (!zn) return;
          if (zn.IsServer())
          { Active=enabledConfig.Value; GroupRetreat=groupConfig.Value; GroupRetreatRadius=Rules.Valid(groupRadiusConfig.Value,0,200)?groupRadiusConfig.Value:25f;
            RetreatDistance=Rules.Valid(distanceConfig.Value,15,150)?distanceConfig.Value:45; Buffer=Rules.Valid(bufferConfig.Value,.25f,8)?bufferConfig.Value:1.5f;
            RadiusMultiplier=Rules.Valid(radiusConfig.Value,.5f,2)?radiusConfig.Value:1; Exclusions=Rules.Names(exclusionsConfig.Value);
            // Each ready client gets 30 s to ask for settings. Every valid request from it moves
            // that deadline on.
            foreach (ZNetPeer peer in zn.GetPeers()) if (peer.IsReady() && !peer.m_server && !clients.ContainsKey(peer.m_rpc))
            { clients.Add(peer.m_rpc,peer); deadlines[peer.m_rpc]=Time.realtimeSinceStartup+30; peer.m_rpc.Register<ZPackage>(ConfigRpc,ReceiveRequest); }
            // Connections that left are dropped quietly. Ones that miss their deadline are
            // disconnected.
            foreach (var item in new List<KeyValuePair<ZRpc,ZNetPeer>>(clients)) { if(!zn.GetPeers().Contains(item.Value)) { item.Key.Unregister(ConfigRpc); clients.Remove(item.Key); deadlines.Remove(item.Key);} else if(Time.realtimeSinceStartup>deadlines[item.Key]){ zn.Disconnect(item.Value); item.Key.Unregister(ConfigRpc); clients.Remove(item.Key); deadlines.Remove(item.Key);} }
          } else
          { ZNetPeer server=zn.GetServerPeer(); if (server==null || !server.IsReady()) { Active=false; received=false; RadiusMultiplier=1; return; }
            // A new server connection restarts the handshake and the 30 s timer.
            if (this.server!=server.m_rpc) { if (this.server!=null) this.server.Unregister(ConfigRpc); this.server=server.m_rpc; this.server.Register<ZPackage>(ConfigRpc,ReceiveConfig); received=false; Active=false; connectedAt=Time.realtimeSinceStartup; nextRequest=0; }
            // The client asks for settings every 2 s; the request is a single int, 1.
            if (Time.realtimeSinceStartup>=nextRequest) { nextRequest=Time.realtimeSinceStartup+2; ZPackage request=new ZPackage(); request.Write(1); this.server.Invoke(ConfigRpc,request); }
            // connectedAt is moved on by every valid config, so disconnection follows 30 s without
            // one.
            if (Time.realtimeSinceStartup>connectedAt+30) { Active=false; Logger.LogWarning("Compatible server settings missing; disconnecting test client."); zn.Disconnect(server); }
          }
        }
        /// <summary>
        /// A valid request is exactly 4 bytes holding the int 1. The response's write order has to
        /// match the read order in ReceiveConfig.
        /// </summary>
        private void ReceiveRequest(ZRpc rpc,ZPackage package)
        { if (!session || !session.IsServer() || !clients.ContainsKey(rpc) || package.Size()!=4) return;
          if (package.ReadInt()!=1) return; deadlines[rpc]=Time.realtimeSinceStartup+30;
          ZPackage response=new ZPackage(); response.Write(1); response.Write(Active);response.Write(GroupRetreat);response.Write(RetreatDistance);response.Write(Buffer);response.Write(RadiusMultiplier);response.Write(GroupRetreatRadius);response.Write(exclusionsConfig.Value); rpc.Invoke(ConfigRpc,response); }
        /// <summary>
        /// Packages from any connection other than the current server, or larger than 8192 bytes,
        /// are ignored. A value out of range discards the whole package, keeping the previous
        /// settings and leaving the 30 s timer running. A read that fails on a malformed package is
        /// caught.
        /// </summary>
        private void ReceiveConfig(ZRpc rpc,ZPackage package)
        { if (!session || session.IsServer() || rpc!=server || package.Size()>8192) return;
          try { if (package.ReadInt()!=1) return; bool active=package.ReadBool(),group=package.ReadBool(); float distance=package.ReadSingle(),buffer=package.ReadSingle(),radius=package.ReadSingle(),groupRadius=package.ReadSingle(); string names=package.ReadString();
            if (!Rules.Valid(distance,15,150)||!Rules.Valid(buffer,.25f,8)||!Rules.Valid(radius,.5f,2)||!Rules.Valid(groupRadius,0,200)||names.Length>4096) return;
            GroupRetreatRadius=groupRadius;
            Active=active;GroupRetreat=group; RetreatDistance=distance;Buffer=buffer;RadiusMultiplier=radius;Exclusions=Rules.Names(names);received=true;connectedAt=Time.realtimeSinceStartup;
          } catch (Exception) { Logger.LogWarning("Invalid server configuration ignored."); }
        }
        /// <summary>
        /// Unregisters the config RPC from every connection and forgets the handshake state.
        /// </summary>
        private void ClearNetwork() { foreach (ZRpc rpc in clients.Keys) rpc.Unregister(ConfigRpc); clients.Clear(); deadlines.Clear(); if (server!=null) server.Unregister(ConfigRpc); server=null; received=false; }

        private sealed class DebugRow { internal string Name, Faction, Boss, State; internal float Distance; }
        private Rect window = new Rect(20,100,760,440); private Vector2 scroll;
        private readonly List<string> playerRows=new List<string>(); private readonly List<DebugRow> mobRows=new List<DebugRow>();
        private Material lineMaterial; private Texture2D windowTexture; private GUIStyle windowStyle; private bool shaderWarning;
        private readonly List<GameObject> lines=new List<GameObject>();
        /// <summary>
        /// In the debug view, factions after PlayerSpawned and bosses whose key is not in
        /// Rules.Keys are listed as hidden.
        /// </summary>
        private bool Hidden(Character c) { return c.GetFaction()>Character.Faction.PlayerSpawned || (c.IsBoss() && !string.IsNullOrEmpty(c.m_defeatSetGlobalKey) && Array.IndexOf(Rules.Keys,c.m_defeatSetGlobalKey)<0); }
        /// <summary>
        /// An owned creature shows its local Mind state. Others show the ZDO state only when its
        /// stamp is within 2 s of now, and show 0 otherwise.
        /// </summary>
        private void RefreshDebug()
        { if (!debugConfig.Value || Player.m_localPlayer==null) return; Vector3 origin=Player.m_localPlayer.transform.position; playerRows.Clear(); mobRows.Clear(); float range=debugRangeConfig.Value; foreach (Player p in Player.GetAllPlayers()) { Vector3 pp=p.transform.position; playerRows.Add(p.GetPlayerName()+"  "+pp.ToString("F1")+"  "+(Protected(pp,0)?"protected":"unprotected")); } foreach (Character c in Character.GetAllCharacters()) { if (c==null || c.IsPlayer()) continue; float d=Vector3.Distance(origin,c.transform.position); if (d>range) continue; bool hidden=Hidden(c); int state=0; if (Eligible(c,false)) { MonsterAI ai=c.GetBaseAI() as MonsterAI; Mind m; ZNetView view=c.GetComponent<ZNetView>(); ZDO z=view==null?null:view.GetZDO(); if (c.IsOwner() && Minds.TryGetValue(ai,out m)) state=m.State; else { if(z!=null && Math.Abs(Now-z.GetLong(StampKey,0)/1000.0)<2) state=z.GetInt(StateKey,0); } } mobRows.Add(new DebugRow{Name=hidden?"Hidden creature":Localization.instance.Localize(c.m_name),Distance=d,Faction=hidden?"Hidden":c.GetFaction().ToString(),Boss=Rules.BossNames[Tier(c)],State=Rules.StateName(state)}); }
          // Birds that have no Character are listed separately. Rows are sorted nearest first
          // before the boundaries are redrawn.
          foreach (IMonoUpdater raw in RandomFlyingBird.Instances) { RandomFlyingBird bird=raw as RandomFlyingBird; if (!bird || bird.GetComponent<Character>()) continue; float d=Vector3.Distance(origin,bird.transform.position); if (d>range) continue; string name=Prefab(bird.gameObject); mobRows.Add(new DebugRow{Name=(name=="Seagal"||name=="Crow")?name:"Hidden bird",Distance=d,Faction="None (bird AI)",Boss="None",State="default"}); } mobRows.Sort((a,b)=>a.Distance.CompareTo(b.Distance)); DrawBoundaries(origin,range); }
        private void OnGUI()
        { if (!debugConfig.Value || Player.m_localPlayer==null) return;
          // The one-pixel background texture and the style are built once and reused for every
          // frame.
          if (windowStyle==null) { // High-contrast dark panel.
            windowTexture=new Texture2D(1,1); windowTexture.SetPixel(0,0,new Color(.09f,.09f,.09f,1)); windowTexture.Apply(); windowStyle=new GUIStyle(GUI.skin.window);
            windowStyle.normal.background=windowTexture; windowStyle.onNormal.background=windowTexture; windowStyle.hover.background=windowTexture; windowStyle.onHover.background=windowTexture; windowStyle.active.background=windowTexture; windowStyle.onActive.background=windowTexture; windowStyle.focused.background=windowTexture; windowStyle.onFocused.background=windowTexture; }
          // The window is clamped to fit the screen and kept on screen.
          window.width=Mathf.Min(900,Screen.width-30);
          window.height=Mathf.Min(520,Screen.height-40); window.x=Mathf.Clamp(window.x,0,Mathf.Max(0,Screen.width-window.width)); window.y=Mathf.Clamp(window.y,0,Mathf.Max(0,Screen.height-window.height));
          window=GUI.Window(187541,window,DebugWindow,"Get Off My Lawn",windowStyle); }
        /// <summary>
        /// The config source reads host on the server, server once settings have arrived, and
        /// waiting before that.
        /// </summary>
        private void DebugWindow(int id)
        { GUILayout.Label("Behavior: "+(Active?"enabled":"disabled")+"   Config: "+(session!=null&&session.IsServer()?"host":(received?"server":"waiting"))+"   Radius: "+RadiusMultiplier.ToString("F2")+"x   Boss mappings: "+tierKeys.Count+"/8");
          scroll=GUILayout.BeginScrollView(scroll); foreach (string row in playerRows) GUILayout.Label(row);
          GUILayout.BeginHorizontal(); Cell("Name",190); Cell("Metres",55); Cell("Faction",145); Cell("Mapped boss",95); Cell("State",220); GUILayout.EndHorizontal();
          // Only the top 22 pixels of the window act as the drag handle.
          foreach (DebugRow row in mobRows) { GUILayout.BeginHorizontal(); Cell(row.Name,190); Cell(row.Distance.ToString("F1"),55); Cell(row.Faction,145); Cell(row.Boss,95); Cell(row.State,220); GUILayout.EndHorizontal(); } GUILayout.EndScrollView(); GUI.DragWindow(new Rect(0,0,window.width,22)); }
        private static void Cell(string text,float width) { GUILayout.Label(text,GUILayout.Width(width)); }
        /// <summary>
        /// Every call rebuilds all lines. The material is created once, trying a second shader if
        /// the first is unavailable, and drawing is skipped if neither exists.
        /// </summary>
        private void DrawBoundaries(Vector3 center,float range)
        { ClearLines(); if (!lineMaterial) { Shader shader=Shader.Find("Sprites/Default")?? Shader.Find("Unlit/Color"); if(!shader) { if(!shaderWarning) Logger.LogWarning("Debug boundary shader unavailable."); shaderWarning=true; return; } lineMaterial=new Material(shader); lineMaterial.color=Color.cyan; }
          foreach (Collider area in Areas) { if (!Live(area) || Vector3.Distance(area.ClosestPoint(center),center)>range) continue;
          SphereCollider sphere=area as SphereCollider;
          // Three great circles, plus the slice at the player's height, lifted 0.08 m, when that
          // height cuts the sphere. For r = 10 and dy = 6, the slice radius is 8.
          if (sphere!=null) { Vector3 c=sphere.transform.TransformPoint(sphere.center);Vector3 s=sphere.transform.lossyScale;float r=sphere.radius*Mathf.Max(Mathf.Abs(s.x),Mathf.Max(Mathf.Abs(s.y),Mathf.Abs(s.z)));Circle(c,r,Vector3.right,Vector3.forward);Circle(c,r,Vector3.up,Vector3.right);Circle(c,r,Vector3.up,Vector3.forward);
            // Horizontal slice of the sphere at the player's height.
            float dy=center.y-c.y; if(Mathf.Abs(dy)<r){Circle(new Vector3(c.x,center.y+.08f,c.z),Mathf.Sqrt(r*r-dy*dy),Vector3.right,Vector3.forward);} }
          else { BoxCollider box=area as BoxCollider;CapsuleCollider capsule=area as CapsuleCollider;
            // Bit k of a corner's index picks the minus or plus side on axis k. Joining corners
            // that differ in exactly one bit gives the box's 12 edges.
            if (box!=null) { Vector3[] p=new Vector3[8];for(int i=0;i<8;i++)p[i]=box.transform.TransformPoint(box.center+Vector3.Scale(box.size*.5f,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1)));for(int a=0;a<8;a++)for(int bit=1;bit<=4;bit<<=1)if((a&bit)==0)Line(new[]{p[a],p[a|bit]},false); continue; }
            // The capsule's direction index 0, 1 or 2 selects its local X, Y or Z axis.
            if (capsule==null) continue; Vector3 s=capsule.transform.lossyScale;Vector3 axis=capsule.direction==0?Vector3.right:capsule.direction==1?Vector3.up:Vector3.forward,other=capsule.direction==0?Vector3.up:Vector3.right;
            Vector3 worldAxis=capsule.transform.TransformDirection(axis);Vector3 ua=worldAxis.normalized,ub=capsule.transform.TransformDirection(other).normalized,uc=Vector3.Cross(ua,ub);
            // Mirror CapsuleCollider's object-space axis mapping without using a transform-local direction enum.
            float axisScale=capsule.direction==0?Mathf.Abs(s.x):capsule.direction==1?Mathf.Abs(s.y):Mathf.Abs(s.z),radialScale=capsule.direction==0?Mathf.Max(Mathf.Abs(s.y),Mathf.Abs(s.z)):capsule.direction==1?Mathf.Max(Mathf.Abs(s.x),Mathf.Abs(s.z)):Mathf.Max(Mathf.Abs(s.x),Mathf.Abs(s.y));
            // offset is the distance from the centre to each cap centre. A height of 10 with
            // radius 3 at scale 1 gives 2, and it is never negative.
            float r=capsule.radius*radialScale;float offset=Mathf.Max(0,capsule.height*axisScale*.5f-r);Vector3 ac=capsule.transform.TransformPoint(capsule.center),top=ac+ua*offset,bottom=ac-ua*offset;
            Circle(top,r,ub,uc);Circle(bottom,r,ub,uc);CapsuleOutline(top,bottom,r,ua,ub);CapsuleOutline(top,bottom,r,ua,uc); } } }
        /// <summary>
        /// An 80-point closed loop in the plane spanned by a and b.
        /// </summary>
        private void Circle(Vector3 center,float radius,Vector3 a,Vector3 b)
        { Vector3[] p=new Vector3[80]; for(int i=0;i<p.Length;i++){float t=i*Mathf.PI*2/p.Length;p[i]=center+radius*(a*Mathf.Cos(t)+b*Mathf.Sin(t));} Line(p,true); }
        /// <summary>
        /// Points with a positive sine go around the top centre and the rest around the bottom, so
        /// the loop traces the capsule's side outline.
        /// </summary>
        private void CapsuleOutline(Vector3 top,Vector3 bottom,float radius,Vector3 axis,Vector3 side)
        { Vector3[] p=new Vector3[80]; for(int i=0;i<p.Length;i++){float t=i*Mathf.PI*2/p.Length;float s=Mathf.Sin(t);p[i]=(s>=0?top:bottom)+radius*(axis*s+side*Mathf.Cos(t));} Line(p,true); }
        /// <summary>
        /// One GameObject per polyline, kept in lines so ClearLines can destroy it.
        /// </summary>
        private void Line(Vector3[] points,bool loop)
        { GameObject go=new GameObject("GOML debug boundary"); go.hideFlags=HideFlags.DontSave; LineRenderer line=go.AddComponent<LineRenderer>(); line.sharedMaterial=lineMaterial; line.useWorldSpace=true; line.loop=loop; line.startWidth=.08f; line.endWidth=.08f; line.startColor=Color.cyan; line.endColor=Color.cyan; line.shadowCastingMode=ShadowCastingMode.Off; line.receiveShadows=false; line.positionCount=points.Length; line.SetPositions(points); lines.Add(go); }
        private void ClearLines() { foreach (GameObject go in lines) if (go) Destroy(go); lines.Clear(); }
    }
}
