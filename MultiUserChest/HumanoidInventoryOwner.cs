/*
 * Wraps a humanoid as an inventory owner. The network view comes from the humanoid, and the
 * inventory is the one passed in and kept.
 */
namespace MultiUserChest;

public class HumanoidInventoryOwner : InventoryOwner
{
    public Humanoid Humanoid { get; }
    private readonly Inventory inventory;

    public HumanoidInventoryOwner(Humanoid humanoid, Inventory inventory)
    {
        Humanoid = humanoid;
        this.inventory = inventory;
    }

    public override ZNetView ZNetView => Humanoid.m_nview;
    public override Inventory Inventory => inventory;
}
