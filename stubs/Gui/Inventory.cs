/*
 * Stand-in for the UI library's Gui.Widgets.Inventory: the controller behind a window's item
 * slots. It keeps the inventory it watches until it is disposed.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace Gui.Widgets.Inventory;

/// <summary>Ties slot widgets to the inventories they show, on one client.</summary>
public sealed class SlotController : IDisposable
{
    /// <summary>Nothing in this stand-in moves items, so the client API is not kept.</summary>
    public SlotController(ICoreClientAPI capi) { }

    /// <summary>The inventory whose slots the window shows; null when none is watched.</summary>
    public IInventory Watched { get; private set; }

    public void WatchInventory(IInventory inv) { Watched = inv; }

    /// <summary>Stops watching.</summary>
    public void Dispose() { Watched = null; }
}
