/*
 * Keeps wild creatures out of wards by scanning creature ZDOs and either moving them out or
 * removing them. Process runs once per scan and, for each creature standing in a ward, refreshes
 * the exclusion filters, tests ShouldBlock, and then chooses a despawn or a bounce. The same
 * filters guard TryPreventSpawn, which removes a creature at spawn time instead. A bounce goes
 * through TryFindExit, which calls EscapeOtherWards, Place and Acceptable to find a landing point,
 * and is then recorded in _bounces. EscalationDue reads that history to turn repeat bouncers into
 * despawns, and PruneBounceRecords periodically drops records whose window has expired.
 */
using System.Collections.Generic;
using UnityEngine;
namespace GetOffMyLawn
{
	/// <summary>Keeps wild creatures out of active player wards. Every scan, each creature ZDO standing inside an active ward that passes the configured filters is either despawned (Despawn mode, or after too many bounces within the bounce window) or bounced to a point just outside the ward edge that is also clear of every other ward. When no such point can be found, the creature is despawned instead.</summary>
	internal sealed class CreatureBlocker
	{
		/// <summary>Upper bound on the hops <see cref="EscapeOtherWards" /> makes to push a candidate exit point out of overlapping wards.</summary>
		private const int MaxExitIterations = 8;

		/// <summary>Seconds between prunes of stale per-creature bounce records.</summary>
		private const float PruneInterval = 60f;

		/// <summary>Degrees between neighbouring candidate exit directions.</summary>
		private const float ExitAngleStep = 20f;

		/// <summary>Candidate exit directions tried on each side of the direction the creature came from.</summary>
		private const int ExitAngleSteps = 9;

		/// <summary>Minimum distance from a solid piece for an exit point to be accepted.</summary>
		private const float ExitSolidClearance = 2.5f;

		/// <summary>Height kept above ground or water for a walking creature's exit point.</summary>
		private const float DryMargin = 0.3f;

		/// <summary>Water depth a sea creature's exit point needs.</summary>
		private const float SeaDepth = 1.5f;
	
		/// <summary>
		/// Holds, per creature id, the bounce count and the time its current window opened.
		/// RecordBounce writes it, EscalationDue reads it, Despawn removes a creature's entry and
		/// PruneBounceRecords drops expired windows.
		/// </summary>
		private readonly Dictionary<ZDOID, BounceRecord> _bounces = new Dictionary<ZDOID, BounceRecord>();

		/// <summary>
		/// Scratch list of expired ids that are removed in a second pass, because a Dictionary
		/// cannot be modified while it is being enumerated. It is kept as a field so its storage is
		/// reused.
		/// </summary>
		private readonly List<ZDOID> _prune = new List<ZDOID>();

		/// <summary>
		/// Built from ExcludedFactions by RefreshFilters and rebuilt only when that text changes.
		/// </summary>
		private readonly HashSet<Character.Faction> _excludedFactions = new HashSet<Character.Faction>();

		private readonly PrefabNameFilter _excludedPrefabs = new PrefabNameFilter("ExcludedPrefabs");

		/// <summary>
		/// The ExcludedFactions text the set was last built from. It starts null, so the first
		/// refresh always parses, even when the setting is empty.
		/// </summary>
		private string _excludedFactionsRaw;

		/// <summary>
		/// Accumulates the configured scan interval rather than measured time, so pruning every 60
		/// s assumes Process runs once per scan.
		/// </summary>
		private float _pruneTimer;

		public int Bounced { get; private set; }

		/// <summary>
		/// Counts every removal Process makes: Despawn mode, escalation and a failed exit search
		/// alike. Removals at spawn time go to SpawnsPrevented instead.
		/// </summary>
		public int Despawned { get; private set; }

		/// <summary>
		/// Zeroes the totals but keeps bounce history, so escalation carries across a counter
		/// reset; Reset below clears both.
		/// </summary>
		public void ResetCounters()
		{
			Bounced = 0;
			SpawnsPrevented = 0;
			Despawned = 0;
		}

		public void Reset()
		{
			_bounces.Clear();
			ResetCounters();
		}

		public void Process(List<WardZone> wards, List<ZDO> creatures, PrefabCatalog catalog, float now, WardShield shield)
		{
			RefreshFilters(catalog);
			float handBack = GomlConfig.HandBackDelay.Value;
			BlockMode mode = GomlConfig.Mode.Value;
			foreach (ZDO zdo in creatures)
			{
				// A creature under an ownership hold is skipped, so one the server has just
				// bounced and claimed is not moved again before ownership is handed back.
				if (OwnershipHold.IsHeld(zdo.m_uid))
				{
					continue;
				}
				Vector3 position = zdo.GetPosition();
				if (Character.InInterior(position))
				{
					continue;
				}
				// The position test runs before the catalog lookup and the filters, so a creature
				// outside every ward costs only this call.
				int wardIndex = WardEnforcer.FindContainingWard(wards, position);
				if (wardIndex < 0)
				{
					continue;
				}
				PrefabCatalog.Entry info;
				// Unknown prefabs, non-creatures and creatures spared by an exclusion are all left
				// untouched.
				if (!catalog.TryGet(zdo.GetPrefab(), out info) || info.Kind != PrefabCatalog.Kind.Creature || !ShouldBlock(zdo, info))
				{
					continue;
				}
				WardZone ward = wards[wardIndex];
				// Despawn mode ignores bounce history and never searches for an exit.
				if (mode == BlockMode.Despawn)
				{
					Despawn(zdo, info, in ward, position, "Mode is Despawn", now, shield);
					continue;
				}
				int bounces;
				// Escalation counts only bounces recorded before this one. With
				// DespawnAfterBounces 3 and a 60 s window, bounces at 0, 10 and 20 s turn the
				// fourth time it is found inside, say at 25 s, into a despawn.
				if (EscalationDue(zdo.m_uid, now, out bounces))
				{
					Despawn(zdo, info, in ward, position, string.Format("bounced {0} times within {1:0}s", bounces, GomlConfig.BounceWindowSeconds.Value), now, shield);
					continue;
				}
				// False only when no candidate escapes every ward. If a point escapes but no
				// terrain there is acceptable, the first escaped point is still returned and the
				// creature is bounced to it.
				if (!TryFindExit(wards, wardIndex, position, info, out Vector3 exit))
				{
					Despawn(zdo, info, in ward, position, "no point outside the overlapping wards within reach", now, shield);
					continue;
				}
				Bounce(zdo, info, in ward, position, exit, now, handBack, shield);
			}
			// Example: at 0.3 s per scan, 200 scans add up to 60 and trigger a prune.
			_pruneTimer += GomlConfig.ScanInterval.Value;
			if (_pruneTimer >= PruneInterval)
			{
				_pruneTimer = 0f;
				PruneBounceRecords(now);
			}
		}

		/// <summary>How many creatures were removed the moment they spawned inside an active ward (<see cref="GomlConfig.NoSpawnInsideWards" />).</summary>
		public int SpawnsPrevented { get; private set; }

		/// <summary>Removes a freshly spawned creature that stands inside an active ward and passes <see cref="ShouldBlock" />, flashing that ward's shield. Returns whether it was removed.</summary>
		public bool TryPreventSpawn(ZDO zdo, List<WardZone> wards, PrefabCatalog catalog, float now, WardShield shield)
		{
			PrefabCatalog.Entry info;
			// With no wards there is nothing to test. The catalog check comes before any position
			// work.
			if (wards.Count == 0 || !catalog.TryGet(zdo.GetPrefab(), out info) || info.Kind != PrefabCatalog.Kind.Creature)
			{
				return false;
			}
			Vector3 position = zdo.GetPosition();
			if (Character.InInterior(position))
			{
				return false;
			}
			int wardIndex = WardEnforcer.FindContainingWard(wards, position);
			if (wardIndex < 0)
			{
				return false;
			}
			// Filters are refreshed only after a ward is found to contain the creature, so a spawn
			// outside every ward stays cheap.
			RefreshFilters(catalog);
			if (!ShouldBlock(zdo, info))
			{
				return false;
			}
			// Removed with no bounce record, so it counts toward SpawnsPrevented and not
			// Despawned.
			ServerZdo.Despawn(zdo);
			SpawnsPrevented++;
			shield.Flash(wards[wardIndex].Id, now);
			Log.Info(
				"stopped " + info.Name + " spawning inside " + wards[wardIndex].Name + " at " + Fmt(wards[wardIndex].Center) + " (" + Fmt(position) + ")."
			);
			return true;
		}

		/// <summary>
		/// Returns false as soon as any exclusion covers the creature. It relies on RefreshFilters
		/// having run first.
		/// </summary>
		private bool ShouldBlock(ZDO zdo, PrefabCatalog.Entry info)
		{
			if (_excludedFactions.Contains(info.Faction))
			{
				return false;
			}
			if (info.Boss && !GomlConfig.IncludeBosses.Value)
			{
				return false;
			}
			if (info.Animal && !GomlConfig.IncludeAnimals.Value)
			{
				return false;
			}
			if (_excludedPrefabs.Contains(zdo.GetPrefab()))
			{
				return false;
			}
			if (zdo.GetBool(ZDOVars.s_tamed, false))
			{
				return false;
			}
			// A missing TameTimeLeft reads as the full taming time, which means taming has not
			// started. Taming counts as started once the value drops more than 0.01 below that
			// time; for example, TamingTime 1800 with 1750 left spares the creature.
			if (info.Tameable && GomlConfig.SkipTamingInProgress.Value && zdo.GetFloat(ZDOVars.s_tameTimeLeft, info.TamingTime) < info.TamingTime - 0.01f)
			{
				return false;
			}
			if (!GomlConfig.IncludeEventCreatures.Value && zdo.GetBool(ZDOVars.s_eventCreature, false))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Tries points on a circle at ward.Radius + RadiusBonus + BounceMargin from the ward
		/// centre. The first point lies in the direction from the centre to the creature, and the
		/// rest alternate 20 degree steps to each side.
		/// </summary>
		private bool TryFindExit(List<WardZone> wards, int wardIndex, Vector3 from, PrefabCatalog.Entry info, out Vector3 exit)
		{
			WardZone ward = wards[wardIndex];
			float dx = from.x - ward.Center.x;
			float dz = from.z - ward.Center.z;
			// Within 0.05 m of the centre (0.0025 is 0.05 squared) there is no usable direction,
			// so a random angle is taken. Otherwise Atan2, converted to degrees, gives the outward
			// angle.
			float angle = dx * dx + dz * dz < 0.0025f ? Random.Range(0f, 360f) : Mathf.Atan2(dz, dx) * Mathf.Rad2Deg;
			// Example: RadiusBonus 0 and BounceMargin 2 put candidates 2 m beyond the radius,
			// which is 34 m out for a 32 m ward.
			float reach = GomlConfig.RadiusBonus.Value + GomlConfig.BounceMargin.Value;
			// Without a ready GroundProbe, groundAtFrom falls back to from.y and the first point
			// that escapes every ward is taken.
			GroundProbe probe = GroundProbe.Ready ? new GroundProbe() : null;
			float groundAtFrom = probe != null ? probe.HeightAt(from.x, from.z) : from.y;
			float water = GroundProbe.WaterLevel;
			bool fallback = false;
			Vector3 best = from;
			// i = 0 tries the straight-out angle, odd i add step × 20 and even i subtract it,
			// giving the order 0, +20, -20, +40, -40 … +180 degrees.
			for (int i = 0; i < ExitAngleSteps * 2; i++)
			{
				int step = (i + 1) / 2;
				float candidateAngle = angle + (i % 2 == 1 ? step : -step) * ExitAngleStep;
				if (i > 0 && step > ExitAngleSteps)
				{
					break; // beyond a half-turn either way nothing will score better
				}
				float radians = candidateAngle * Mathf.Deg2Rad;
				float distance = ward.Radius + reach;
				Vector3 point = new Vector3(ward.Center.x + Mathf.Cos(radians) * distance, from.y, ward.Center.z + Mathf.Sin(radians) * distance);
				// The candidate may lie inside a neighbouring ward. EscapeOtherWards moves it, so
				// the final point can end up off this circle.
				if (!EscapeOtherWards(wards, ref point, reach))
				{
					continue;
				}
				if (probe == null)
				{
					// no terrain to reject anything with, so the first escaped point wins
					exit = ClampToBaseGround(point);
					return true;
				}
				float ground = probe.HeightAt(point.x, point.z);
				Vector3 placed = Place(point, ground, from.y, groundAtFrom, water, info);
				if (!fallback)
				{
					fallback = true;
					best = placed; // the first escaped point is in the best direction we can see: prefer it to giving up and despawning
				}
				if (Acceptable(placed, ground, water, info))
				{
					exit = placed;
					return true;
				}
			}
			// best still equals from only when fallback is false, and in that case false is
			// returned, so the caller never gets the creature's own position back as an exit.
			exit = best;
			return fallback;
		}

		/// <summary>Pushes the point outward until no ward vetoes it, keeping its height. One hop cannot be trusted to get clear once several wards overlap — a hop out of the first ward may land inside the second — so the escape loops, bounded at <see cref="MaxExitIterations" />, and reports failure when it is still inside something.</summary>
		private static bool EscapeOtherWards(List<WardZone> wards, ref Vector3 point, float reachBonus)
		{
			int veto = WardEnforcer.FindContainingWard(wards, point);
			for (int hop = 0; hop < MaxExitIterations && veto >= 0; hop++, veto = WardEnforcer.FindContainingWard(wards, point))
			{
				WardZone ward = wards[veto];
				float dx = point.x - ward.Center.x;
				float dz = point.z - ward.Center.z;
				float distance = Mathf.Sqrt(dx * dx + dz * dz);
				// A point within 0.05 m of a ward centre has no direction, so it is pushed along
				// +x.
				if (distance < 0.05f)
				{
					dx = 1f;
					dz = 0f;
					distance = 1f;
				}
				float reach = ward.Radius + reachBonus;
				// Radial push to exactly that ward's radius plus the bonus. Example: a point 10 m
				// east of a 32 m ward's centre with bonus 2 lands 34 m east.
				point = new Vector3(ward.Center.x + dx / distance * reach, point.y, ward.Center.z + dz / distance * reach);
			}
			return veto < 0;
		}

		/// <summary>
		/// Sets only the height of an escaped point, according to the creature kind. Flyers keep
		/// their height above ground, with a 2 m minimum. Sea creatures sit between 0.5 m above the
		/// floor and the lower of their old height and the water surface. Walkers go DryMargin
		/// above the higher of the ground and one metre under the water.
		/// </summary>
		private static Vector3 Place(Vector3 point, float ground, float fromY, float groundAtFrom, float water, PrefabCatalog.Entry info)
		{
			if (info.Flying)
			{
				// Example: from.y 50 over ground 40 is 10 m up, so over ground 35 the flyer is
				// placed at 45.
				point.y = ground + Mathf.Max(2f, fromY - groundAtFrom);
			}
			else if (info.Sea)
			{
				// If the floor is above that upper limit, ground + 0.5 wins, and Acceptable
				// rejects the point unless the water is deep enough.
				point.y = Mathf.Max(ground + 0.5f, Mathf.Min(fromY, water));
			}
			else
			{
				// On dry land the ground wins, giving ground + 0.3. Over submerged ground
				// Acceptable always rejects a walker, so such a point is used only as the first
				// escaped point.
				point.y = Mathf.Max(ground, water - 1f) + DryMargin;
			}
			return point;
		}

		/// <summary>
		/// Sea creatures need more than 1.5 m of water and flyers accept anything. A walker needs
		/// ground at least 0.3 above the water, no lava, and no solid within 2.5 m.
		/// </summary>
		private bool Acceptable(Vector3 placed, float ground, float water, PrefabCatalog.Entry info)
		{
			if (info.Sea)
			{
				return ground < water - SeaDepth;
			}
			if (info.Flying)
			{
				// airborne monsters end up over whatever is below them
				return true;
			}
			if (ground < water + DryMargin || GroundProbe.IsLava(placed))
			{
				return false;
			}
			WardEnforcer enforcer = WardEnforcer.Current;
			// With no current WardEnforcer, the solid check is skipped.
			return enforcer == null || !enforcer.Solids.AnyNear(placed, ExitSolidClearance);
		}

		/// <summary>Lifts the point to at least <see cref="DryMargin" /> above the world generator's terrain height when a world generator is available.</summary>
		private static Vector3 ClampToBaseGround(Vector3 point)
		{
			WorldGenerator world = WorldGenerator.instance;
			if (world != null)
			{
				float ground = world.GetHeight(point.x, point.z);
				if (point.y < ground + DryMargin)
				{
					point.y = ground + DryMargin;
				}
			}
			return point;
		}

		/// <summary>
		/// Moves the ZDO to the exit and records the bounce. When a client owns the creature, the
		/// server first claims ownership for handBack seconds through OwnershipHold, which also
		/// makes Process skip it while the hold lasts.
		/// </summary>
		private void Bounce(ZDO zdo, PrefabCatalog.Entry info, in WardZone ward, Vector3 from, Vector3 to, float now, float handBack, WardShield shield)
		{
			bool mine = zdo.IsOwner();
			if (mine)
			{
				ServerZdo.MoveLocalInstance(zdo, to);
			}
			else
			{
				OwnershipHold.Claim(zdo, now, handBack);
			}
			// local instance first, then the ZDO, so LateUpdate’s snap the same frame cannot drag the creature back
			zdo.SetPosition(to);
			zdo.Set(ZDOVars.s_velHash, Vector3.zero);
			// Recorded after the move, so the next EscalationDue check includes this bounce.
			RecordBounce(zdo.m_uid, now);
			Bounced++;
			shield.Flash(ward.Id, now);
			Log.Info(
				string.Format(
					"bounced {0} lv{1} out of {2} at {3}: {4} -> {5}{6}",
					info.Name,
					zdo.GetInt(ZDOVars.s_level, 1),
					ward.Name,
					Fmt(ward.Center),
					Fmt(from),
					Fmt(to),
					mine ? " (local instance)" : string.Format(" (held {0:0.##}s)", handBack)
				)
			);
		}

		/// <summary>
		/// Also drops the creature's bounce record, so no entry outlives the removed ZDO.
		/// </summary>
		private void Despawn(ZDO zdo, PrefabCatalog.Entry info, in WardZone ward, Vector3 at, string reason, float now, WardShield shield)
		{
			ServerZdo.Despawn(zdo);
			_bounces.Remove(zdo.m_uid);
			Despawned++;
			shield.Flash(ward.Id, now);
			Log.Info(string.Format("despawned {0} lv{1} inside {2} at {3}: {4}.", info.Name, zdo.GetInt(ZDOVars.s_level, 1), ward.Name, Fmt(at), reason));
		}

		/// <summary>
		/// True when the creature's window is still open and already holds the limit. count is the
		/// recorded number, used for the log; it stays 0 when the limit is off, no record exists or
		/// the window has expired.
		/// </summary>
		private bool EscalationDue(ZDOID id, float now, out int count)
		{
			count = 0;
			int limit = GomlConfig.DespawnAfterBounces.Value;
			if (limit <= 0)
			{
				return false;
			}
			BounceRecord record;
			if (!_bounces.TryGetValue(id, out record))
			{
				return false;
			}
			// The window runs from its first bounce and does not slide. An expired record reads as
			// no history even before pruning removes it.
			if (now - record.WindowStart > GomlConfig.BounceWindowSeconds.Value)
			{
				return false;
			}
			count = record.Count;
			return record.Count >= limit;
		}

		private void RecordBounce(ZDOID id, float now)
		{
			BounceRecord record;
			// Within the window the count grows; after it, a new window starts at 1. Example: with
			// a 60 s window and a first bounce at 0 s, a bounce at 59 s makes the count 2, and one
			// at 61 s restarts it at 1.
			if (_bounces.TryGetValue(id, out record) && now - record.WindowStart <= GomlConfig.BounceWindowSeconds.Value)
			{
				record.Count++;
			}
			else
			{
				record = new BounceRecord
				{
					Count = 1,
					WindowStart = now
				};
			}
			// BounceRecord is a struct, so the changed copy must be stored back.
			_bounces[id] = record;
		}

		/// <summary>
		/// Pruning only bounds the dictionary's size, since expired records already read as no
		/// history.
		/// </summary>
		private void PruneBounceRecords(float now)
		{
			float window = GomlConfig.BounceWindowSeconds.Value;
			_prune.Clear();
			foreach (KeyValuePair<ZDOID, BounceRecord> pair in _bounces)
			{
				if (now - pair.Value.WindowStart > window)
				{
					_prune.Add(pair.Key);
				}
			}
			foreach (ZDOID id in _prune)
			{
				_bounces.Remove(id);
			}
		}

		/// <summary>
		/// Must run before ShouldBlock reads the exclusions. The prefab filter receives the current
		/// text on every call, but the faction set is rebuilt only when its text changes, so a bad
		/// name is warned about once per change rather than once per scan.
		/// </summary>
		private void RefreshFilters(PrefabCatalog catalog)
		{
			_excludedPrefabs.Refresh(GomlConfig.ExcludedPrefabs.Value, catalog);
			// A null setting is read as empty, which clears the set.
			string raw = GomlConfig.ExcludedFactions.Value ?? "";
			if (string.Equals(raw, _excludedFactionsRaw, System.StringComparison.Ordinal))
			{
				return;
			}
			_excludedFactionsRaw = raw;
			_excludedFactions.Clear();
			string[] parts = raw.Split(',');
			for (int i = 0; i < parts.Length; i++)
			{
				string part = parts[i].Trim();
				if (part.Length == 0)
				{
					continue;
				}
				Character.Faction faction;
				// Case is ignored, so 'undead' matches Undead. Spaces were trimmed above, and
				// empty entries from ',,' or a trailing comma were skipped.
				if (System.Enum.TryParse(part, ignoreCase: true, out faction))
				{
					_excludedFactions.Add(faction);
				}
				else
				{
					Log.Warn("ExcludedFactions: '" + part + "' is not a Character.Faction name and was ignored.");
				}
			}
		}

		private static string Fmt(Vector3 v)
		{
			return string.Format("({0:0.#}, {1:0.#}, {2:0.#})", v.x, v.y, v.z);
		}

		/// <summary>
		/// Count is the number of bounces since WindowStart, the scan time of the first bounce in
		/// the current window.
		/// </summary>
		private struct BounceRecord
		{
			public int Count;

			public float WindowStart;
		}
	}
}
