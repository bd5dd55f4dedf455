/*
 * Keeps short server-side ownership holds on corrected ZDOs. Claim takes ownership and records the
 * owner from before the hold together with a due time. Update, given the current time, releases
 * every hold that has expired. The SetOwnerGuard Harmony prefix refuses to hand a held ZDO to any
 * other peer while its hold exists. Update and the guard share _releasing, which lets only the
 * hand-back's own SetOwner call through. Forget drops one hold without a hand-back, and Clear
 * drops them all.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GetOffMyLawn;

/// <summary>
/// A short ownership hold on ZDOs the mod just corrected. The server takes ownership,
/// bumps the ZDO's DataRevision so the correction wins over older data, and when the
/// hold expires hands the ZDO back to its previous owner if that peer's active area still
/// covers the position, otherwise to the nearest ready peer whose area does.
/// </summary>
internal static class OwnershipHold
{
    /// <summary>How far one correction raises the ZDO's DataRevision.</summary>
    public const uint RevisionJump = 4096u;

    /// <summary>At or above this revision the jump is skipped and a warning is logged once.</summary>
    private const uint RevisionCeiling = 4293967295u;

    /// <summary>
    /// One entry per held ZDO id, so a second Claim neither extends the due time nor replaces the
    /// recorded owner.
    /// </summary>
    private static readonly Dictionary<ZDOID, Hold> _holds = new Dictionary<ZDOID, Hold>();
    // Reused across updates so an idle second allocates nothing.
    private static readonly List<ZDOID> _due = new List<ZDOID>();
    /// <summary>
    /// True only during the hand-back's SetOwner call.
    /// </summary>
    private static bool _releasing;
    /// <summary>
    /// Never reset, not even by Clear, so the ceiling warning appears at most once however many
    /// ZDOs reach the ceiling.
    /// </summary>
    private static bool _warnedCeiling;

    /// <summary>Ids currently held.</summary>
    public static int Count => _holds.Count;

    public static bool IsHeld(ZDOID id) => _holds.ContainsKey(id);

    /// <summary>
    /// Takes ownership of the ZDO for the server, bumps its revision and remembers who to
    /// hand it back to when the hold expires.
    /// </summary>
    public static void Claim(ZDO zdo, float now, float handBackDelay)
    {
        // Read before SetOwner so the hold remembers the owner from before the server took over.
        long owner = zdo.GetOwner();
        // The guard always lets this through because the uid is the server's own session id.
        zdo.SetOwner(ZDOMan.GetSessionID());

        // Below the ceiling, adding 4096 stays under uint.MaxValue, so the addition cannot wrap.
        if (zdo.DataRevision >= RevisionCeiling)
        {
            if (!_warnedCeiling)
            {
                _warnedCeiling = true;
                Log.Warn($"ZDO {zdo.m_uid} has DataRevision {zdo.DataRevision}, too close to the uint ceiling to jump safely - corrections to it may lose the race against its owner until the world is reloaded.");
            }
        }
        else
        {
            zdo.DataRevision += RevisionJump;
        }

        // A re-correction inside the window keeps the original pre-hold owner.
        if (!_holds.ContainsKey(zdo.m_uid))
        {
            // Example: Claim at now=10 with a delay of 3 gives Due=13, and the first Update with
            // now >= 13 releases the hold.
            _holds[zdo.m_uid] = new Hold { PreviousOwner = owner, Due = now + handBackDelay };
        }
    }

    public static void Update(float now)
    {
        if (_holds.Count == 0)
        {
            return;
        }

        // Due ids are gathered first because removing from _holds while enumerating it would
        // throw.
        _due.Clear();
        foreach (KeyValuePair<ZDOID, Hold> entry in _holds)
        {
            if (entry.Value.Due <= now)
            {
                _due.Add(entry.Key);
            }
        }

        if (_due.Count == 0)
        {
            return;
        }

        ZDOMan? man = ZDOMan.instance;
        foreach (ZDOID id in _due)
        {
            Hold hold = _holds[id];
            // Removed before the checks below, so a hold whose ZDO is gone or no longer owned by
            // the server is dropped, not retried.
            _holds.Remove(id);
            ZDO? zdo = man?.GetZDO(id);
            if (zdo is null || !zdo.IsValid() || !zdo.IsOwner())
            {
                continue;
            }

            long target = ResolveHandBackTarget(hold.PreviousOwner, zdo.GetPosition());
            // Set only around SetOwner so the guard passes this one call, and the finally clears
            // it even when SetOwner throws.
            _releasing = true;
            try
            {
                zdo.SetOwner(target);
            }
            finally
            {
                _releasing = false;
            }
        }
    }

    public static void Forget(ZDOID id) => _holds.Remove(id);

    public static void Clear() => _holds.Clear();

    /// <summary>
    /// The previous owner when it is ready and its active area covers the position;
    /// otherwise the nearest ready peer whose active area covers it; 0 when there is none.
    /// </summary>
    private static long ResolveHandBackTarget(long previous, Vector3 position)
    {
        ZNet? net = ZNet.instance;
        if (net == null)
        {
            return 0;
        }

        // A recorded owner of 0 skips straight to the nearest-peer search.
        if (previous != 0)
        {
            ZNetPeer? prior = net.GetPeer(previous);
            if (prior is not null && prior.IsReady() && ZNetScene.InActiveArea(position, prior.GetRefPos()))
            {
                return previous;
            }
        }

        long nearestUid = 0;
        float nearestDist = float.MaxValue;
        foreach (ZNetPeer peer in net.GetPeers())
        {
            if (peer is null || !peer.IsReady())
            {
                continue;
            }

            Vector3 peerPos = peer.GetRefPos();
            if (!ZNetScene.InActiveArea(position, peerPos))
            {
                continue;
            }

            // Squared distance gives the same ordering as true distance without a square root.
            float dist = (peerPos - position).sqrMagnitude;
            if (dist < nearestDist)
            {
                nearestDist = dist;
                nearestUid = peer.m_uid;
            }
        }

        return nearestUid;
    }

    /// <summary>
    /// Keeps a held ZDO from changing hands while its hold is active. The mod's own
    /// hand-back sets _releasing and passes; claims for the server itself always pass.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
    internal static class SetOwnerGuard
    {
        private static bool Prefix(ZDO __instance, long uid)
        {
            if (_holds.Count == 0 || _releasing || ZDOMan.instance is null)
            {
                return true;
            }

            if (uid == ZDOMan.GetSessionID())
            {
                return true; // claiming or keeping ownership for ourselves
            }

            // Guard the ZDO by identity, not by whether we own it right now.
            return !_holds.ContainsKey(__instance.m_uid);
        }
    }

    /// <summary>
    /// PreviousOwner is the owner to prefer on hand-back, and Due is the time value at which Update
    /// releases the hold.
    /// </summary>
    private struct Hold
    {
        public long PreviousOwner;
        public float Due;
    }
}
