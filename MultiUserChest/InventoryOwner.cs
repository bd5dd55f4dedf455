/*
 * Resolves which object owns an inventory, a humanoid or a container, and wraps it with its
 * network view so callers can check validity and ownership. Humanoids are checked first. An item
 * is mapped through the item-to-inventory table in the inventory patch, then resolved by the same
 * lookup.
 */
namespace MultiUserChest;

public abstract class InventoryOwner
{
    public abstract ZNetView ZNetView { get; }
    public abstract Inventory Inventory { get; }

    /// <summary>
    /// Valid only while the network view exists and has an owner, and the inventory is set.
    /// GetDescription returns "-" otherwise.
    /// </summary>
    public virtual bool IsValid()
    {
        return ZNetView && ZNetView.HasOwner() && Inventory != null;
    }

    public static InventoryOwner GetOwner(Inventory inventory)
    {
        if (inventory is null)
        {
            return null;
        }

        if (HumanoidExtend.GetHumanoid(inventory, out HumanoidInventoryOwner humanoid))
        {
            return humanoid;
        }

        if (ContainerExtend.GetContainer(inventory, out ContainerInventoryOwner container))
        {
            return container;
        }

        return null;
    }

    public static InventoryOwner GetOwner(ItemDrop.ItemData item)
    {
        if (item is null)
        {
            return null;
        }

        if (Patches.InventoryPatch.InventoryOfItem.TryGetValue(item, out Inventory inventory))
        {
            return GetOwner(inventory);
        }

        return null;
    }

    public string GetDescription()
    {
        if (!IsValid())
        {
            return "-";
        }

        return $"{Inventory.GetName()} ({GetType().Name}), is owner: {ZNetView.IsOwner()}";
    }
}
