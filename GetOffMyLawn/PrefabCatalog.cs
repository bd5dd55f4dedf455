/*
 * Sorts every prefab of a ZNetScene into wards, doors, creatures or static solids. Each result is
 * stored under the stable hash of the prefab's name, along with a name-to-hash map, counts for
 * each kind and a generation number that rises on every Build. PrefabNameFilter turns a
 * comma-separated setting into a set of hashes and rebuilds it only when that generation or the
 * setting text changes. Classify checks components in a fixed order, so a prefab that fits several
 * roles gets the first one that matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GetOffMyLawn;

/// <summary>
/// What a prefab is to the mod, classified once per ZNetScene and keyed by the prefab
/// name's stable hash, so lookups per ZDO need no component walks.
/// </summary>
internal sealed class PrefabCatalog
{
    public enum Kind : byte
    {
        Ward,
        Door,
        Creature,
        /// <summary>
        /// A static solid: a built structure (WearNTear), tree (TreeBase), log (TreeLog)
        /// or mineable rock (MineRock / MineRock5).
        /// </summary>
        Solid
    }

    /// <summary>
    /// One flat record for every kind: only the fields under the entry's own kind are set, and the
    /// rest keep their default values.
    /// </summary>
    public sealed class Entry
    {
        public Kind Kind;
        public string Name = "";

        // Ward
        public float WardRadius;

        // Door
        /// <summary>False for doors that need a key or can not be closed.</summary>
        public bool DoorClosable;

        // Creature
        public Character.Faction Faction;
        public bool Boss;
        public bool Animal;
        public bool Tameable;
        /// <summary>Tameable.m_tamingTime, or 0 when the creature is not tameable.</summary>
        public float TamingTime;
        public bool Flying;
        /// <summary>MonsterAI.m_avoidLand.</summary>
        public bool Sea;
    }

    /// <summary>
    /// Holds only classified prefabs, so TryGet also fails for prefabs that Classify rejected.
    /// </summary>
    private readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();
    /// <summary>
    /// Compares case-insensitively, so a setting need not match the case of the prefab name.
    /// </summary>
    private readonly Dictionary<string, int> _hashByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starts at 0 and becomes 1 on the first Build, while PrefabNameFilter starts at -1, so a
    /// filter's first Refresh always resolves.
    /// </summary>
    public int Generation { get; private set; }
    public int WardCount { get; private set; }
    public int DoorCount { get; private set; }
    public int CreatureCount { get; private set; }
    public int SolidCount { get; private set; }

    public bool TryGet(int prefabHash, out Entry entry) => _entries.TryGetValue(prefabHash, out entry!);

    /// <summary>The catalog's hash for a prefab name.</summary>
    public bool TryResolve(string prefabName, out int prefabHash) => _hashByName.TryGetValue(prefabName, out prefabHash);

    public void Build(ZNetScene scene)
    {
        _entries.Clear();
        _hashByName.Clear();
        // Raised before classifying so that every filter resolves again against the new contents.
        Generation++;
        WardCount = DoorCount = CreatureCount = SolidCount = 0;
        List<string> wardNames = new List<string>();
        List<string> doorNames = new List<string>();
        List<string> creatureNames = new List<string>();
        foreach (GameObject? prefab in scene.m_prefabs)
        {
            if (prefab == null)
            {
                continue;
            }

            Entry? entry = Classify(prefab);
            if (entry is null)
            {
                continue;
            }

            int hash = prefab.name.GetStableHashCode();
            _entries[hash] = entry;
            _hashByName[prefab.name] = hash;
            switch (entry.Kind)
            {
                case Kind.Ward:
                    WardCount++;
                    // Example: a radius of 32 logs as "r=32m" and a radius of 7.5 logs as
                    // "r=7.5m".
                    wardNames.Add($"{entry.Name} (r={entry.WardRadius:0.#}m)");
                    break;
                case Kind.Solid:
                    SolidCount++;
                    break;
                case Kind.Door:
                    DoorCount++;
                    doorNames.Add(entry.DoorClosable ? entry.Name : $"{entry.Name} (never closed: key/one-way)");
                    break;
                // Classify returns no other kind, so default handles only creatures.
                default:
                    CreatureCount++;
                    // Example: a tameable animal of the Players faction logs as "name [animal]
                    // [tameable] <Players>".
                    creatureNames.Add(string.Concat(entry.Name,
                        entry.Boss ? " [boss]" : "",
                        entry.Animal ? " [animal]" : "",
                        entry.Tameable ? " [tameable]" : "",
                        " <", entry.Faction.ToString(), ">"));
                    break;
            }
        }

        // The counts always log; the lists of door and creature names appear only with verbose
        // logging.
        Log.Always($"prefab catalog: {WardCount} player ward type(s) [{string.Join(", ", wardNames)}], {DoorCount} door type(s), {CreatureCount} creature type(s), {SolidCount} solid type(s) kept clear of bounced creatures.");
        Log.Info($"doors: {string.Join(", ", doorNames)}");
        Log.Info($"creatures: {string.Join(", ", creatureNames)}");
    }

    private static Entry? Classify(GameObject prefab)
    {
        // Checked first, so a prefab with a PrivateArea is never treated as a door, creature or
        // solid, even when it is not player-owned.
        PrivateArea privateArea = prefab.GetComponent<PrivateArea>();
        if (privateArea != null)
        {
            // Only player-faction PrivateAreas count as wards.
            if (privateArea.m_ownerFaction != Character.Faction.Players)
            {
                return null;
            }

            return new Entry { Kind = Kind.Ward, Name = prefab.name, WardRadius = privateArea.m_radius };
        }

        Door door = prefab.GetComponent<Door>();
        if (door != null)
        {
            // A door with a key item or with m_canNotBeClosed is still catalogued, but marked as
            // not closable.
            return new Entry { Kind = Kind.Door, Name = prefab.name, DoorClosable = door.m_keyItem == null && !door.m_canNotBeClosed };
        }

        Character character = prefab.GetComponent<Character>();
        if (character != null)
        {
            // Players are never classified.
            if (character is Player)
            {
                return null;
            }

            // A character without a BaseAI is skipped entirely, not treated as a solid.
            BaseAI ai = prefab.GetComponent<BaseAI>();
            if (ai == null)
            {
                return null;
            }

            Tameable tameable = prefab.GetComponent<Tameable>();
            Entry entry = new Entry
            {
                Kind = Kind.Creature,
                Name = prefab.name,
                Faction = character.m_faction,
                Boss = character.m_boss || character.m_faction == Character.Faction.Boss,
                Animal = ai is AnimalAI,
                Tameable = tameable != null,
                TamingTime = tameable != null ? tameable.m_tamingTime : 0f,
                Flying = character.m_flying
            };
            // Only a MonsterAI carries m_avoidLand; any other AI gives false.
            entry.Sea = ai is MonsterAI monsterAI && monsterAI.m_avoidLand;
            return entry;
        }

        // A static solid that is not a ward, a door or a character.
        if (prefab.GetComponent<WearNTear>() != null
            || prefab.GetComponent<TreeBase>() != null
            || prefab.GetComponent<TreeLog>() != null
            || prefab.GetComponent<MineRock>() != null
            || prefab.GetComponent<MineRock5>() != null)
        {
            return new Entry { Kind = Kind.Solid, Name = prefab.name };
        }

        return null;
    }
}

/// <summary>
/// A comma-separated setting resolved to prefab hashes once per catalog generation and
/// setting value. A name the catalog does not know is kept by its own stable hash.
/// </summary>
internal sealed class PrefabNameFilter
{
    /// <summary>
    /// Used only as the prefix of warnings.
    /// </summary>
    private readonly string _settingName;
    private readonly HashSet<int> _hashes = new HashSet<int>();
    /// <summary>
    /// The setting text last resolved; it is null until the first Refresh, which always runs
    /// because _generation starts at -1.
    /// </summary>
    private string _raw;
    private int _generation = -1;

    public PrefabNameFilter(string settingName) => _settingName = settingName;

    public bool Contains(int prefabHash) => _hashes.Count != 0 && _hashes.Contains(prefabHash);

    public void Refresh(string? configured, PrefabCatalog catalog)
    {
        string raw = configured ?? "";
        // Example: an unchanged setting against an unchanged catalog returns here, while an edit
        // to the setting or a catalog rebuild falls through.
        if (_generation == catalog.Generation && string.Equals(raw, _raw, StringComparison.Ordinal))
        {
            return;
        }

        _generation = catalog.Generation;
        _raw = raw;
        _hashes.Clear();

        // Example: " A, ,B " gives the trimmed names "A" and "B", and the blank entry is skipped.
        foreach (string part in raw.Split(','))
        {
            string name = part.Trim();
            if (name.Length == 0)
            {
                continue;
            }

            // The catalog lookup ignores case, but the fallback hashes the name as typed, so an
            // unknown name matches only its exact spelling.
            if (catalog.TryResolve(name, out int hash))
            {
                _hashes.Add(hash);
            }
            else
            {
                _hashes.Add(name.GetStableHashCode());
                // The warning repeats each time the filter resolves again after a setting change
                // or a catalog rebuild.
                Log.Warn($"{_settingName}: no ward, door or creature prefab named '{name}' is known to this world - kept as an exact-name match only.");
            }
        }
    }
}
