/*
 * Hooks ZDOMan.RPC_ZDOData with a prefix and a finalizer, and ZDOMan.CreateNewZDO with a postfix.
 * ZDOs created during one batch are gathered, and when the batch ends each valid one is passed to
 * the enforcer's Creatures.TryPreventSpawn with its wards, catalog and shield. Active is checked
 * once, at the start of the batch; when it is false, nothing is collected and End returns at once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GetOffMyLawn;

/// <summary>
/// Collects the ZDOs created while the server handles one RPC_ZDOData batch and, once the
/// batch is done, lets the creature enforcer prevent spawns inside player wards.
/// </summary>
[HarmonyPatch]
internal static class SpawnGuard
{
    private static bool _inBatch;
    /// <summary>
    /// Shared by the three patches and filled only while _inBatch is true.
    /// </summary>
    private static readonly List<ZDO> _new = new List<ZDO>();

    /// <summary>
    /// The guard only has work to do on the server with the mod, creature blocking and
    /// the no-spawn-inside-wards setting enabled, and at least one ward known.
    /// </summary>
    private static bool Active()
    {
        return ZNet.instance != null && ZNet.instance.IsServer()
            && GomlConfig.Enabled.Value
            && GomlConfig.CreatureBlockingEnabled.Value
            && GomlConfig.NoSpawnInsideWards.Value
            && WardEnforcer.Current is not null
            && WardEnforcer.Current.Wards.Count > 0;
    }

    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    [HarmonyPrefix]
    private static void Begin()
    {
        _new.Clear();
        // Decided once per batch, so a setting change during a batch takes effect from the next
        // one.
        _inBatch = Active();
    }

    [HarmonyPatch(typeof(ZDOMan), "CreateNewZDO", typeof(ZDOID), typeof(Vector3), typeof(int))]
    [HarmonyPostfix]
    private static void Created(ZDO __result)
    {
        if (_inBatch && __result is not null)
        {
            _new.Add(__result);
        }
    }

    /// <summary>
    /// Runs on every exit of RPC_ZDOData. The batch's exception, if any, is passed on
    /// unchanged.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "RPC_ZDOData")]
    [HarmonyFinalizer]
    private static Exception End(Exception __exception)
    {
        if (!_inBatch)
        {
            return __exception;
        }

        // Cleared before enforcement, so any ZDO created during TryPreventSpawn is not added to
        // _new while the loop is enumerating it.
        _inBatch = false;
        try
        {
            WardEnforcer? enforcer = WardEnforcer.Current;
            if (enforcer is not null)
            {
                // One timestamp is shared by every ZDO in the batch.
                float now = Time.time;
                foreach (ZDO zdo in _new)
                {
                    if (zdo is not null && zdo.IsValid())
                    {
                        enforcer.Creatures.TryPreventSpawn(zdo, enforcer.Wards, enforcer.Catalog, now, enforcer.Shield);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Logged and swallowed, so a failure here never replaces the batch's own exception or
            // outcome.
            Log.Warn($"spawn guard: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            _new.Clear();
        }

        return __exception;
    }
}
