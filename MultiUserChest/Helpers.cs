/*
 * The small helpers the nearby-chest code calls: its log, the marker on every container, item
 * serialization and stacking rules, the ignore and slot-block lookups, a type-name check and the
 * settings tag that configuration managers read.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MultiUserChest
{
    internal static class Log
    {
        internal static ManualLogSource Source;
        internal static void LogWarning(object message) { Source?.LogWarning(message); }
    }

    /// <summary>Added to every container when it wakes; NearbyStorage forgets the chest when it is destroyed.</summary>
    [HarmonyPatch]
    public class ContainerExtend : MonoBehaviour
    {
        [HarmonyPatch(typeof(Container), "Awake"), HarmonyPostfix]
        private static void Attach(Container __instance)
        {
            if (!__instance.GetComponent<ContainerExtend>()) __instance.gameObject.AddComponent<ContainerExtend>();
        }

        private void OnDestroy() { }
    }

    /// <summary>Inventories that nearby storage leaves alone. Nothing in this plug-in marks one, so none is ignored.</summary>
    internal static class InventoryIgnore
    {
        internal static bool IgnoreInventory(Container container) { return false; }
    }

    /// <summary>Slots of an inventory that a transfer holds. Nothing in this plug-in blocks one, so none is blocked.</summary>
    internal sealed class InventoryBlock
    {
        private static readonly ConditionalWeakTable<Inventory, InventoryBlock> Blocks = new ConditionalWeakTable<Inventory, InventoryBlock>();
        private readonly HashSet<Vector2i> blocked = new HashSet<Vector2i>();

        internal static InventoryBlock Get(Inventory inventory) { return Blocks.GetValue(inventory, _ => new InventoryBlock()); }
        internal bool IsSlotBlocked(Vector2i position) { return blocked.Contains(position); }
        internal bool IsAnySlotBlocked() { return blocked.Count > 0; }
    }

    internal static class InventoryHelper
    {
        /// <summary>Writes a flag, then for an item its prefab name, stack, durability, slot, equipped flag, quality,
        /// variant, crafter, world level, pick-up flag and custom data in their order.</summary>
        internal static void WriteItemToPackage(ItemDrop.ItemData item, ZPackage package)
        {
            package.Write(item != null);
            if (item == null) return;
            package.Write(PrefabName(item) ?? ""); package.Write(item.m_stack); package.Write(item.m_durability);
            package.Write(item.m_gridPos.x); package.Write(item.m_gridPos.y); package.Write(item.m_equipped);
            package.Write(item.m_quality); package.Write(item.m_variant); package.Write(item.m_crafterID); package.Write(item.m_crafterName ?? "");
            package.Write(item.m_worldLevel); package.Write(item.m_pickedUp);
            package.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { package.Write(pair.Key); package.Write(pair.Value); }
        }

        /// <summary>Reads what WriteItemToPackage wrote: a copy of the prefab's item with the written values, or null
        /// when no item was written or its prefab is unknown.</summary>
        internal static ItemDrop.ItemData LoadItemFromPackage(ZPackage package)
        {
            if (!package.ReadBool()) return null;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(package.ReadString()) : null;
            ItemDrop.ItemData item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = package.ReadInt(); item.m_durability = package.ReadSingle();
            item.m_gridPos = new Vector2i(package.ReadInt(), package.ReadInt()); item.m_equipped = package.ReadBool();
            item.m_quality = package.ReadInt(); item.m_variant = package.ReadInt(); item.m_crafterID = package.ReadLong(); item.m_crafterName = package.ReadString();
            item.m_worldLevel = package.ReadInt(); item.m_pickedUp = package.ReadBool();
            item.m_customData = new Dictionary<string, string>();
            for (int count = package.ReadInt(); count > 0; count--) item.m_customData[package.ReadString()] = package.ReadString();
            return prefab ? item : null;
        }

        /// <summary>True when the existing stack is of the same item and has room for more.</summary>
        internal static bool CanStack(ItemDrop.ItemData existing, ItemDrop.ItemData item)
        {
            return existing != null && item != null && existing.m_shared.m_name == item.m_shared.m_name
                && existing.m_shared.m_maxStackSize > 1 && existing.m_stack < existing.m_shared.m_maxStackSize;
        }

        internal static string PrefabName(ItemDrop.ItemData item) { return item.m_dropPrefab ? item.m_dropPrefab.name : null; }
    }

    internal static class ReflectionHelper
    {
        /// <summary>True when the object's type or one of its base types has the name.</summary>
        internal static bool IsType(object value, string typeName)
        {
            for (var type = value?.GetType(); type != null; type = type.BaseType)
                if (type.Name == typeName) return true;
            return false;
        }
    }

    /// <summary>The tag that configuration managers read from a setting's description.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }

    /// <summary>What PackageHandler keeps.</summary>
    public interface IPackage { }
}
