/*
 * Stand-in for the UI library's Gui.Widgets.Inventory: the controller behind a window's item
 * slots. The game's inventory types are not in the host stand-in yet, so watching an inventory
 * (WatchInventory) is still to come; until then the controller watches nothing.
 */
using Vintagestory.API.Client;

namespace Gui.Widgets.Inventory;

/// <summary>Ties slot widgets to the inventories they show, on one client.</summary>
public sealed class SlotController : IDisposable
{
    /// <summary>Nothing in this stand-in moves items, so the client API is not kept.</summary>
    public SlotController(ICoreClientAPI capi) { }

    /// <summary>Stops watching. Nothing is watched yet, so there is nothing to let go.</summary>
    public void Dispose() { }
}
