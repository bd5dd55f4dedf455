/*
 * Harmony patches on the game's monster AI keep monsters from targeting, attacking or walking
 * toward positions the plugin reports as protected, and give the plugin reflection access to
 * private AI fields and methods. During each UpdateAI call, the prefix resets the creature's mind
 * state, and the transpiler hands control to the plugin right after the native UpdateTarget call.
 * The UpdateTarget postfix drops targets that Filter rejects. FindEnemy, SetTarget and DoAttack
 * apply the same rejection at acquisition, assignment and attack time, while FindPath, MoveTo and
 * MoveTowards veto paths and steps into the protected buffer. Validate throws if any reflected
 * member lookup came back null.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace GetOffMyLawn;

/// <summary>
/// Fields and methods here are looked up by name, so each one is null if the game's member is
/// renamed; Validate checks all thirteen at once.
/// </summary>
internal static class Hooks
{
    internal static readonly FieldInfo CreatureTarget = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");
    internal static readonly FieldInfo StaticTargetField = AccessTools.Field(typeof(MonsterAI), "m_targetStatic");
    private static readonly FieldInfo Sensed = AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature");
    private static readonly FieldInfo BeenAtLast = AccessTools.Field(typeof(MonsterAI), "m_beenAtLastPos");
    private static readonly FieldInfo Path = AccessTools.Field(typeof(BaseAI), "m_path");
    private static readonly FieldInfo PathResult = AccessTools.Field(typeof(BaseAI), "m_lastFindPathResult");
    private static readonly FieldInfo PathTime = AccessTools.Field(typeof(BaseAI), "m_lastFindPathTime");
    private static readonly MethodInfo MoveMethod = AccessTools.Method(typeof(BaseAI), "MoveTo");
    private static readonly MethodInfo TargetInfo = AccessTools.Method(typeof(BaseAI), "SetTargetInfo");
    private static readonly MethodInfo Alerted = AccessTools.Method(typeof(BaseAI), "SetAlerted");
    private static readonly MethodInfo Look = AccessTools.Method(typeof(BaseAI), "LookAt", new[] { typeof(Vector3) });
    private static readonly FieldInfo AttackAge = AccessTools.Field(typeof(MonsterAI), "m_timeSinceAttacking");
    private static readonly FieldInfo UnableAge = AccessTools.Field(typeof(MonsterAI), "m_unableToAttackTargetTimer");

    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private static class UpdateAI
    {
        /// <summary>
        /// Resets the per-creature mind state to 0 at the start of every AI tick, but only for
        /// creatures that already have an entry in the plugin's Minds table.
        /// </summary>
        private static void Prefix(MonsterAI __instance)
        {
            var plugin = Plugin.Instance;
            if (plugin == null)
            {
                return;
            }

            if (plugin.Minds.TryGetValue(__instance, out var mind))
            {
                mind.State = 0;
            }
        }

        private static void Postfix(MonsterAI __instance)
        {
            if (Plugin.Instance != null)
            {
                Plugin.Instance.Publish(__instance);
            }
        }

        /// <summary>
        /// Inserts, right after the call to UpdateTarget, a call to Override(this, dt); if Override
        /// returns true, UpdateAI returns true at once and the rest of the native tick is skipped.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source, ILGenerator generator)
        {
            var target = AccessTools.Method(typeof(MonsterAI), "UpdateTarget");
            var code = new List<CodeInstruction>();
            var count = 0;
            foreach (var instruction in source)
            {
                // Copying the instruction keeps its labels, so existing jumps into this spot still
                // land on it.
                code.Add(new CodeInstruction(instruction));
                if (!instruction.Calls(target))
                {
                    continue;
                }

                count++;
                var normal = generator.DefineLabel();
                code.Add(new CodeInstruction(OpCodes.Ldarg_0));
                // The second argument of UpdateAI is passed on as Override's float dt.
                code.Add(new CodeInstruction(OpCodes.Ldarg_1));
                code.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(Hooks), nameof(Override))));
                code.Add(new CodeInstruction(OpCodes.Brfalse, normal));
                code.Add(new CodeInstruction(OpCodes.Ldc_I4_1));
                code.Add(new CodeInstruction(OpCodes.Ret));
                // A no-op carries the label so that, when Override returns false, execution falls
                // through into the untouched native code.
                var label = new CodeInstruction(OpCodes.Nop);
                label.labels.Add(normal);
                code.Add(label);
            }

            // Patching fails loudly unless exactly one UpdateTarget call was found, so a changed
            // game method cannot end up with zero or duplicated hooks.
            if (count != 1)
            {
                throw new InvalidOperationException("Expected one native AI target update.");
            }

            return code;
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    private static class UpdateTarget
    {
        private static void Prefix(MonsterAI __instance)
        {
            if (Plugin.Instance != null)
            {
                Plugin.Instance.BeforeTargets(__instance);
            }
        }

        /// <summary>
        /// Runs after the native target choice. Any creature target that Filter rejects is cleared,
        /// and a static target whose position is protected is also dropped and marked with code 1.
        /// </summary>
        private static void Postfix(MonsterAI __instance)
        {
            var plugin = Plugin.Instance;
            if (plugin == null || !plugin.Eligible(Plugin.Body(__instance), true))
            {
                return;
            }

            var target = __instance.GetTargetCreature();
            if (target != null && Filter(__instance, target))
            {
                ClearTargets(__instance);
            }

            // If ClearTargets just ran, the static target is already null, so this check is
            // skipped.
            var direct = __instance.GetStaticTarget();
            if (direct != null && plugin.Protected(direct.transform.position, 0))
            {
                StaticTargetField.SetValue(__instance, null);
                plugin.Mark(__instance, 1);
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    private static class FindEnemy
    {
        /// <summary>
        /// Replaces the single IsEnemy(Character, Character) call with AcquisitionEnemy. Because
        /// both are static with the same parameters and return type, the stack stays the same, and
        /// a count other than one aborts the patch.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
        {
            var code = new List<CodeInstruction>();
            var count = 0;
            var enemy = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) });
            foreach (var raw in source)
            {
                var instruction = new CodeInstruction(raw);
                if (instruction.Calls(enemy))
                {
                    instruction.operand = AccessTools.Method(typeof(Hooks), nameof(AcquisitionEnemy));
                    count++;
                }

                code.Add(instruction);
            }

            if (count != 1)
            {
                throw new InvalidOperationException("Native enemy acquisition changed.");
            }

            return code;
        }

        /// <summary>
        /// Even after the acquisition test, the returned enemy is passed through Filter again and
        /// nulled if rejected.
        /// </summary>
        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (__instance is MonsterAI ai && __result != null && Filter(ai, __result))
            {
                __result = null;
            }
        }
    }

    internal static void Face(BaseAI ai, Vector3 target)
    {
        Look.Invoke(ai, new object[] { target });
    }

    /// <summary>
    /// Zeroes both attack timers so the AI does not see itself as having gone long without
    /// attacking.
    /// </summary>
    internal static void KeepCombat(MonsterAI ai)
    {
        AttackAge.SetValue(ai, 0f);
        UnableAge.SetValue(ai, 0f);
    }

    [HarmonyPatch(typeof(MonsterAI), "SetTarget")]
    private static class SetTarget
    {
        /// <summary>
        /// Returning false skips the native SetTarget. A null target always passes through, so
        /// clearing a target is never blocked.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, Character __0)
        {
            return __0 == null || !Filter(__instance, __0);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "FindPath")]
    private static class FindPath
    {
        /// <summary>
        /// Checks only paths that were found successfully. The route is tested from the creature's
        /// position with a margin of Buffer plus the creature's radius. The last argument is true
        /// only when the mind is Moving and the creature already stands inside that margin.
        /// </summary>
        private static void Postfix(BaseAI __instance, ref bool __result)
        {
            var plugin = Plugin.Instance;
            var ai = __instance as MonsterAI;
            var creature = Plugin.Body(ai);
            if (!__result || plugin == null || !plugin.Eligible(creature, true))
            {
                return;
            }

            var buffer = plugin.Buffer + creature.GetRadius();
            var points = (List<Vector3>)Path.GetValue(ai);
            if (plugin.RouteClear(creature.transform.position, points, buffer, plugin.GetMind(ai).Moving && plugin.Protected(creature.transform.position, buffer)))
            {
                return;
            }

            // A rejected path is emptied in place, because the AI reads this same list. The result
            // is stored as failed and the search time is set ten seconds back, and then the plugin
            // chooses an avoidance step.
            __result = false;
            points.Clear();
            PathResult.SetValue(ai, false);
            PathTime.SetValue(ai, Time.time - 10f);
            plugin.AvoidStep(ai);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "MoveTo")]
    private static class MoveTo
    {
        /// <summary>
        /// The second argument is the destination. Moves made while the mind is Moving are never
        /// checked; other moves into the buffered zone stop the creature and report failure without
        /// running MoveTo.
        /// </summary>
        private static bool Prefix(BaseAI __instance, Vector3 __1, ref bool __result)
        {
            var plugin = Plugin.Instance;
            var ai = __instance as MonsterAI;
            var creature = Plugin.Body(ai);
            if (plugin == null || !plugin.Eligible(creature, true) || plugin.GetMind(ai).Moving)
            {
                return true;
            }

            if (!plugin.Protected(__1, plugin.Buffer + creature.GetRadius()))
            {
                return true;
            }

            creature.StopMovement();
            plugin.AvoidStep(ai);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "MoveTowards")]
    private static class MoveTowards
    {
        private static bool Prefix(BaseAI __instance, Vector3 __0)
        {
            var plugin = Plugin.Instance;
            var ai = __instance as MonsterAI;
            var creature = Plugin.Body(ai);
            if (plugin == null || !plugin.Eligible(creature, true))
            {
                return true;
            }

            var buffer = plugin.Buffer + creature.GetRadius();
            var mind = plugin.GetMind(ai);
            var live = mind.Moving && plugin.Protected(creature.transform.position, buffer);
            // Tests one point ahead in the given direction, max(2, radius) metres away. For
            // example, radius 0.5 gives a 2 m probe and radius 3 gives 3 m. A zero direction
            // normalizes to zero, so the probe is the creature's own position.
            var step = creature.transform.position + __0.normalized * Mathf.Max(2f, creature.GetRadius());
            if (plugin.RouteClear(creature.transform.position, new[] { step }, buffer, live))
            {
                return true;
            }

            creature.StopMovement();
            plugin.AvoidStep(ai);
            return false;
        }
    }

    /// <summary>
    /// Invokes the patched MoveTo by reflection, so the MoveTo prefix above still applies unless
    /// the mind is Moving.
    /// </summary>
    internal static void Move(BaseAI ai, float dt, Vector3 destination, float distance, bool run)
    {
        MoveMethod.Invoke(ai, new object[] { dt, destination, distance, run });
    }

    internal static void Calm(BaseAI ai)
    {
        Alerted.Invoke(ai, new object[] { false });
    }

    internal static void Validate()
    {
        if (CreatureTarget == null || StaticTargetField == null || Sensed == null || BeenAtLast == null ||
            Path == null || PathResult == null || PathTime == null || Alerted == null || MoveMethod == null ||
            TargetInfo == null || Look == null || AttackAge == null || UnableAge == null)
        {
            throw new MissingMemberException("Required AI members changed.");
        }
    }

    /// <summary>
    /// Returns true when the target must be dropped. Ineligible creatures keep every target. While
    /// a retreat is running, every target is dropped without marking. Otherwise only a Player
    /// standing on protected ground, with zero margin, is dropped and marked with code 1.
    /// </summary>
    private static bool Filter(MonsterAI ai, Character target)
    {
        var plugin = Plugin.Instance;
        if (plugin == null || !plugin.Eligible(Plugin.Body(ai), true))
        {
            return false;
        }

        var mind = plugin.GetMind(ai);
        if (mind.RetreatUntil > Plugin.Now)
        {
            return true;
        }

        if (target is Player && plugin.Protected(target.transform.position, 0))
        {
            plugin.Mark(ai, 1);
            return true;
        }

        return false;
    }

    [HarmonyPatch(typeof(MonsterAI), "OnDamaged")]
    private static class OnDamaged
    {
        /// <summary>
        /// The second argument is the attacker. A player hitting from protected ground starts a
        /// retreat away from the attacker's position, and no eligibility check is made here.
        /// </summary>
        private static void Prefix(MonsterAI __instance, Character __1)
        {
            var plugin = Plugin.Instance;
            if (plugin != null && __1 is Player && plugin.Protected(__1.transform.position, 0))
            {
                plugin.BeginRetreat(__instance, __1.transform.position);
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "DoAttack")]
    private static class DoAttack
    {
        /// <summary>
        /// Lets the native attack run unless a retreat is active, the creature target is a player
        /// on protected ground, or the static target is protected. In those cases targets are
        /// cleared, code 1 is marked, and the attack reports false.
        /// </summary>
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            var plugin = Plugin.Instance;
            if (plugin == null || !plugin.Eligible(Plugin.Body(__instance), true))
            {
                return true;
            }

            var target = __instance.GetTargetCreature();
            var direct = __instance.GetStaticTarget();
            if (plugin.GetMind(__instance).RetreatUntil <= Plugin.Now && !(target is Player && plugin.Protected(target.transform.position, 0)) &&
                !(direct != null && plugin.Protected(direct.transform.position, 0)))
            {
                return true;
            }

            ClearTargets(__instance);
            plugin.Mark(__instance, 1);
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Keeps the native IsEnemy answer for non-enemies, for non-monster AIs and for ineligible
    /// creatures. During a retreat, nothing counts as an enemy.
    /// </summary>
    internal static bool AcquisitionEnemy(Character self, Character target)
    {
        if (!BaseAI.IsEnemy(self, target))
        {
            return false;
        }

        var ai = self == null ? null : self.GetBaseAI() as MonsterAI;
        var plugin = Plugin.Instance;
        if (ai == null || plugin == null || !plugin.Eligible(self, true))
        {
            return true;
        }

        if (plugin.GetMind(ai).RetreatUntil > Plugin.Now)
        {
            return false;
        }

        if (!(target is Player) || !plugin.Protected(target.transform.position, 0))
        {
            return true;
        }

        // A protected player is never an enemy, but the mark is set only when that player is
        // alive, not flagged to be skipped, and sensed by this AI.
        if (!target.IsDead() && !target.m_aiSkipTarget && ai.CanSenseTarget(target))
        {
            plugin.Mark(ai, 1);
        }

        return false;
    }

    /// <summary>
    /// Its result decides, through the UpdateAI transpiler, whether the native tick ends early with
    /// true.
    /// </summary>
    internal static bool Override(MonsterAI ai, float dt)
    {
        return Plugin.Instance != null && Plugin.Instance.RunOverride(ai, dt);
    }

    /// <summary>
    /// Resets all target state together: both targets become null, the sensed age is set to 100,
    /// the been-at-last-position flag is set to true, and the synced target info becomes
    /// ZDOID.None.
    /// </summary>
    internal static void ClearTargets(MonsterAI ai)
    {
        CreatureTarget.SetValue(ai, null);
        StaticTargetField.SetValue(ai, null);
        Sensed.SetValue(ai, 100f);
        BeenAtLast.SetValue(ai, true);
        TargetInfo.Invoke(ai, new object[] { ZDOID.None });
    }
}
