/*
 * Part of the stand-in game's start (GameHost, namespace Vintagestory.StandIn): the player's
 * clicks on inventory slots, sent by his client and applied by the server, and the shift-click
 * that puts the held stack into a container.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.StandIn;

public partial class GameHost
{
    /// <summary>
    /// The player clicks a slot of an inventory he has open (his hotbar shows under every
    /// window): his client sends the click, and the server moves between the slot and his mouse slot.
    /// </summary>
    public void ClickSlot(IInventory inv, int slotId, EnumModifierKey modifiers = 0)
        => Client.HostNetwork.SendPacketClient(new ActivateSlotPacket { InventoryId = inv.InventoryID, SlotId = slotId, MouseButton = EnumMouseButton.Left, Modifiers = modifiers });

    /// <summary>The player opens the container at pos, shift-clicks the held stack into it and closes it; how many went in.</summary>
    public int Put(BlockPos pos)
    {
        var inv = (Server.HostWorld.BlockAccessor.GetBlockEntity(pos) as IBlockEntityContainer)?.Inventory ?? throw new ArgumentException("no container at " + pos);
        var mgr = (PlayerInventoryManager)Player.InventoryManager;
        int before = mgr.ActiveHotbarSlot.StackSize;
        mgr.OpenInventory(inv);
        ClickSlot(mgr.Hotbar, mgr.ActiveSlot, EnumModifierKey.SHIFT);
        mgr.CloseInventory(inv);
        return before - mgr.ActiveHotbarSlot.StackSize;
    }
}
