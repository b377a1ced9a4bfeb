/*
 * Stand-in for the UI library's root namespace Gui: the base of the library's windows on the
 * game's dialog class.
 */
using Vintagestory.API.Client;

namespace Gui;

/// <summary>A window of this library: a game dialog.</summary>
public abstract class GuiBase : GuiDialog
{
    protected GuiBase(ICoreClientAPI capi) : base(capi) { }
}
