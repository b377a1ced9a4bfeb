/*
 * Stand-in for the UI library's Gui.Widgets.Inventory: the controller behind a window's item
 * slots. It keeps the inventory it watches until it is disposed, and carries a click on a slot to
 * the inventory as the game's slot grid does.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Gui.Widgets.Inventory;

/// <summary>Ties slot widgets to the inventories they show, on one client.</summary>
public sealed class SlotController : IDisposable
{
    readonly ICoreClientAPI capi;

    public SlotController(ICoreClientAPI capi) { this.capi = capi; }

    /// <summary>The inventory whose slots the window shows; null when none is watched.</summary>
    public IInventory Watched { get; private set; }

    public void WatchInventory(IInventory inv) { Watched = inv; }

    /// <summary>
    /// A left click on the slot: its inventory takes the click with the player's mouse slot, and
    /// the packet it gives is sent to the server, which makes the move under the inventory's rules.
    /// </summary>
    public void Click(ItemSlot slot)
    {
        var player = capi.World.Player;
        var op = new ItemStackMoveOperation(capi.World, EnumMouseButton.Left, 0, EnumMergePriority.AutoMerge) { ActingPlayer = player };
        var packet = slot.Inventory.ActivateSlot(slot.Inventory.GetSlotId(slot), player.InventoryManager.MouseItemSlot, ref op);
        if (packet != null) capi.Network.SendPacketClient(packet);
    }

    /// <summary>Stops watching.</summary>
    public void Dispose() { Watched = null; }
}
