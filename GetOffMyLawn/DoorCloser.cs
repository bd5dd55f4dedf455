/*
 * Times open doors across scans and closes the ones left open too long. Each Process call walks
 * the door ZDOs and starts a timer the first time a door is seen open. Once the delay has passed
 * and no player is within clearance, it writes the closed state, first claiming ownership when a
 * client owns the door. Any door not seen open and eligible during a scan loses its timer at the
 * end of that scan, so a timer survives only across scans that each see the door open.
 */
using System.Collections.Generic;

using UnityEngine;

namespace GetOffMyLawn
{
	/// <summary>Closes doors and gates that have been left open: a door whose ZDO reports open is timed from the moment it is first seen open, and once it has stayed open for GomlConfig.AutoCloseDelay seconds (optionally only inside an active ward) with no player within PlayerClearance of it, state 0 is written to its ZDO.</summary>
	internal sealed class DoorCloser
	{
		/// <summary>When each door was first seen open.</summary>
		private readonly Dictionary<ZDOID, float> _openSince = new Dictionary<ZDOID, float>();

		/// <summary>
		/// Ids of doors still open and eligible this scan. Doors skipped as held or excluded are
		/// not added, so their timers are dropped as well.
		/// </summary>
		private readonly HashSet<ZDOID> _seen = new HashSet<ZDOID>();

		private readonly List<ZDOID> _prune = new List<ZDOID>();

		private readonly PrefabNameFilter _excluded = new PrefabNameFilter("ExcludedDoorPrefabs");

		public int Closed { get; private set; }

		public void ResetCounters()
		{
			Closed = 0;
		}

		public void Reset()
		{
			_openSince.Clear();
			ResetCounters();
		}

		public void Process(List<WardZone> wards, List<ZDO> doors, List<Vector3> players, PrefabCatalog catalog, float now)
		{
			_seen.Clear();
			_excluded.Refresh(GomlConfig.ExcludedDoorPrefabs.Value, catalog);
			float delay = GomlConfig.AutoCloseDelay.Value;
			float clearance = GomlConfig.PlayerClearance.Value;
			float clearanceSqr = clearance * clearance;
			bool wardsOnly = GomlConfig.AutoCloseOnlyInsideWards.Value;
			float handBack = GomlConfig.HandBackDelay.Value;
			foreach (ZDO zdo in doors)
			{
				ZDOID id = zdo.m_uid;
				if (OwnershipHold.IsHeld(id) || _excluded.Contains(zdo.GetPrefab()))
				{
					continue;
				}
				if (zdo.GetInt(ZDOVars.s_state, 0) == 0)
				{
					// closed: make sure no stale timer survives the door being reopened later
					_openSince.Remove(id);
					continue;
				}
				Vector3 position = zdo.GetPosition();
				if (wardsOnly && WardEnforcer.FindContainingWard(wards, position) < 0)
				{
					_openSince.Remove(id);
					continue;
				}
				_seen.Add(id);
				float openedAt;
				if (!_openSince.TryGetValue(id, out openedAt))
				{
					// Timing starts at the first scan that sees the door open. With Delay 10 and
					// scans every 0.3 s, a door first seen at 5.0 s closes on the first scan at or
					// after 15.0 s.
					_openSince[id] = now;
				}
				else if (now - openedAt >= delay)
				{
					// A clearance of 0 turns the check off. Squared distances avoid a square root:
					// a 3 m clearance compares against 9.
					if (clearance > 0f && PlayerWithin(players, position, clearanceSqr))
					{
						continue; // re-checked every scan, so the door closes as soon as the player leaves
					}
					Close(zdo, now, handBack);
					_openSince.Remove(id);
					Closed++;
					// When the catalog has no entry, the prefab's hash number is logged instead.
					string name = catalog.TryGet(zdo.GetPrefab(), out PrefabCatalog.Entry info) ? info.Name : zdo.GetPrefab().ToString();
					Log.Info(string.Format("auto-closed {0} at ({1:0.#}, {2:0.#}, {3:0.#}) after {4:0}s open.", name, position.x, position.y, position.z, now - openedAt));
				}
			}
			_prune.Clear();
			foreach (KeyValuePair<ZDOID, float> pair in _openSince)
			{
				if (!_seen.Contains(pair.Key))
				{
					_prune.Add(pair.Key);
				}
			}
			foreach (ZDOID id in _prune)
			{
				_openSince.Remove(id);
			}
		}

		private static bool PlayerWithin(List<Vector3> players, Vector3 position, float radiusSqr)
		{
			for (int i = 0; i < players.Count; i++)
			{
				if ((players[i] - position).sqrMagnitude <= radiusSqr)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A client-owned door is claimed for handBack seconds before its state is written, and
		/// DoorCloser skips it while the hold lasts.
		/// </summary>
		private static void Close(ZDO zdo, float now, float handBack)
		{
			if (!zdo.IsOwner())
			{
				OwnershipHold.Claim(zdo, now, handBack);
			}
			zdo.Set(ZDOVars.s_state, 0);
		}
	}
}
