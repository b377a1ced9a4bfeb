/*
 * Part of the stand-in game's start (GameHost, namespace Vintagestory.StandIn): the player's
 * clicks on inventory slots, sent by its client and applied by the server, and the held stack
 * put into a container.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn;

public partial class GameHost
{
    /// <summary>
    /// The player clicks a slot of an inventory it has open (its hotbar shows under every
    /// window): its client sends the click, and the server moves between the slot and its mouse slot.
    /// </summary>
    public void ClickSlot(IInventory inv, int slotId)
        => Client.HostNetwork.SendPacketClient(new ActivateSlotPacket { InventoryId = inv.InventoryID, SlotId = slotId });

    /// <summary>The held stack put into the container at pos (see Put(InventoryBase)).</summary>
    public int Put(BlockPos pos)
        => Put((Server.HostWorld.BlockAccessor.GetBlockEntity(pos) as IBlockEntityContainer)?.Inventory as InventoryBase ?? throw new ArgumentException("no container at " + pos));

    /// <summary>
    /// The player opens the inventory (unless it has it open), puts the held stack into its best
    /// suited slots, as far as they take it, and closes what it opened; how many reached it.
    /// </summary>
    public int Put(InventoryBase inv)
    {
        var mgr = (PlayerInventoryManager)Player.InventoryManager;
        var held = mgr.ActiveHotbarSlot;
        int before = inv.Sum(s => s.StackSize);
        bool opened = mgr.GetInventory(inv.InventoryID) == null;
        if (opened) mgr.OpenInventory(inv);
        var tried = new List<ItemSlot>();
        while (!held.Empty && inv.CanPlayerModify(Player, Player.Entity.Pos) && inv.GetBestSuitedSlot(held, null, tried).slot is { } slot)
        {
            held.TryPutInto(Server.HostWorld, slot, held.StackSize);
            tried.Add(slot);
        }
        if (opened) mgr.CloseInventory(inv);
        return inv.Sum(s => s.StackSize) - before;
    }
}
