/*
 * Keeps a spatial hash of static-solid positions so clearance checks are fast. Add files each
 * point under its 4 m cell on the x/z plane, and AnyNear scans only the cells a clearance circle
 * can reach instead of every solid. Clear returns the cell lists to a pool, so filling the grid
 * again reuses them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GetOffMyLawn;

/// <summary>
/// Positions of static solids bucketed into 4 m cells on the ground plane. Cell lists are
/// pooled and reused across Clear calls.
/// </summary>
internal sealed class SolidGrid
{
    private const float Cell = 4f;

    private readonly Dictionary<long, List<Vector3>> _cells = new Dictionary<long, List<Vector3>>();
    private readonly Stack<List<Vector3>> _pool = new Stack<List<Vector3>>();

    public void Clear()
    {
        foreach (List<Vector3> list in _cells.Values)
        {
            list.Clear();
            _pool.Push(list);
        }

        _cells.Clear();
    }

    public void Add(Vector3 position)
    {
        // FloorToInt keeps negative coordinates in their own cell: x=-1 maps to cell -1, not cell
        // 0.
        long key = Key(Mathf.FloorToInt(position.x / Cell), Mathf.FloorToInt(position.z / Cell));
        if (!_cells.TryGetValue(key, out List<Vector3> list))
        {
            list = _pool.Count > 0 ? _pool.Pop() : new List<Vector3>();
            _cells[key] = list;
        }

        list.Add(position);
    }

    /// <summary>
    /// True when a solid lies horizontally closer than the clearance and within 6 m
    /// vertically of the position.
    /// </summary>
    public bool AnyNear(Vector3 position, float clearance)
    {
        int cx = Mathf.FloorToInt(position.x / Cell);
        int cz = Mathf.FloorToInt(position.z / Cell);
        // Example: a clearance of 5 gives reach 2, so a 5x5 block of cells around the position's
        // cell is scanned.
        int reach = Mathf.CeilToInt(clearance / Cell);
        float clearanceSq = clearance * clearance;
        for (int x = cx - reach; x <= cx + reach; x++)
        {
            for (int z = cz - reach; z <= cz + reach; z++)
            {
                if (!_cells.TryGetValue(Key(x, z), out List<Vector3> list))
                {
                    continue;
                }

                foreach (Vector3 solid in list)
                {
                    float dx = solid.x - position.x;
                    float dz = solid.z - position.z;
                    // The test is strictly less than, so a solid exactly at the clearance distance
                    // does not count.
                    if (dx * dx + dz * dz < clearanceSq && Mathf.Abs(solid.y - position.y) < 6f)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Packs x into the high 32 bits and z into the low 32 bits; masking z keeps a negative z from
    /// sign-extending over x, so (1,-1) gives 0x00000001FFFFFFFF.
    /// </summary>
    private static long Key(int x, int z) => ((long)x << 32) | (z & 0xFFFFFFFFL);
}
