/*
 * Wraps a container as an inventory owner, reading its network view and inventory on each access.
 * The item-drawer flag is fixed at construction.
 */
namespace MultiUserChest;

public class ContainerInventoryOwner : InventoryOwner
{
    public Container Container { get; }
    public bool IsItemDrawer { get; }

    public ContainerInventoryOwner(Container container)
    {
        Container = container;
        IsItemDrawer = ItemDrawerCompat.IsItemDrawer(Container);
    }

    public override ZNetView ZNetView => Container.m_nview;
    public override Inventory Inventory => Container.GetInventory();
}
