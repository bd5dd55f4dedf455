/*
 * Helpers that take every input as plain arguments and hold no state. They map a faction number
 * and prefab name to a tier index, parse comma-separated name lists, and combine flags into one
 * override decision. They also label states, range-check numbers, test a segment against a sphere,
 * and find a cheapest route through a small dense graph.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
namespace GetOffMyLawn;
internal static class Rules
{
    public static readonly string[] Keys = { "", "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader" };
    public static readonly string[] BossNames = { "None", "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader", "Hidden" };
    /// <summary>
    /// For faction 2, the four listed prefabs give 1 and any other prefab gives 2. Unlisted
    /// factions give 0, which CanOverride rejects through its tier &gt; 0 check.
    /// </summary>
    public static int Map(int faction, string prefab)
    {
        if (faction == 2 && (prefab == "Greyling" || prefab == "Neck" || prefab == "Boar" || prefab == "Boar_piggy"))
        {
            return 1;
        }
        switch (faction)
        {
            case 2: return 2;
            case 3: return 3;
            case 5: return 4;
            case 7: return 5;
            case 9: return 6;
            case 4: return 7;
            case 13: return 8;
            default: return 0;
        }
    }
    public static HashSet<string> Names(string text)
    {
        // The set ignores case, so "Boar, boar,," yields one entry, and pieces that are blank
        // after trimming are dropped.
        HashSet<string> values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in text.Split(','))
            if (part.Trim().Length > 0) values.Add(part.Trim());
        return values;
    }
    public static bool CanOverride(bool enabled, bool excluded, bool tamed, bool boss, bool monster, bool owner, int tier, bool defeated)
    {
        return enabled && !excluded && !tamed && !boss && monster && owner && tier > 0 && defeated;
    }
    public static string StateName(int state)
    {
        switch (state)
        {
            case 1: return "ignoring protected target";
            case 2: return "avoiding protection";
            case 3: return "leaving protection";
            case 4: return "retreating";
            case 5: return "retreat blocked";
            case 6: return "pathing around protection";
            case 7: return "combat route blocked";
            default: return "default";
        }
    }
    public static bool Valid(float value, float min, float max)
    {
        // Bounds are inclusive, and infinite values are rejected even when min or max is infinite.
        return !float.IsNaN(value) && !float.IsInfinity(value) && value >= min && value <= max;
    }
    public static bool SegmentHitsSphere(float x, float y, float z, float dx, float dy, float dz, float radius)
    {
        float denom = dx * dx + dy * dy + dz * dz;
        // The coordinates are the segment start relative to the sphere centre, and t clamps the
        // closest-point projection to the segment. For example, start (-2,0,0), delta (4,0,0) and
        // radius 1 give t = 0.5 and closest point (0,0,0), so it hits.
        float t = denom < 0.00001f ? 0f : Math.Max(0f, Math.Min(1f, -(x * dx + y * dy + z * dz) / denom));
        x += dx * t; y += dy * t; z += dz * t;
        return x * x + y * y + z * z <= radius * radius;
    }
}
internal static class RouteSearch
{
    /// <summary>
    /// Dijkstra from node 0 to node 1 over every pair, with count² cost calls, where a cost of
    /// positive infinity means no edge. The route omits 0, ends at 1, and is empty when 1 is
    /// unreachable.
    /// </summary>
    public static List<int> Shortest(int count, Func<int, int, float> cost)
    {
        float[] distance = new float[count]; int[] previous = new int[count]; bool[] done = new bool[count];
        for (int i = 0; i < count; i++) { distance[i] = float.PositiveInfinity; previous[i] = -1; }
        distance[0] = 0;
        for (int i = 0; i < count; i++)
        {
            int node = -1;
            for (int j = 0; j < count; j++) if (!done[j] && (node < 0 || distance[j] < distance[node])) node = j;
            if (node < 0 || float.IsPositiveInfinity(distance[node])) break;
            // Node 1 is final once settled; walking previous back to 0 collects nodes in reverse.
            if (node == 1) { List<int> route = new List<int>(); for (int n = 1; n != 0; n = previous[n]) route.Add(n); route.Reverse(); return route; }
            done[node] = true;
            for (int candidate = 0; candidate < count; candidate++) if (!done[candidate] && candidate != node)
            {
                float next = distance[node] + cost(node, candidate);
                if (next < distance[candidate]) { distance[candidate] = next; previous[candidate] = node; }
            }
        }
        return new List<int>();
    }
}
