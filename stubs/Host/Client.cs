/*
 * Stand-in for the game's Vintagestory.API.Client: the client API and the dialog base class. A
 * dialog opened here joins the client's list of opened dialogs; nothing is drawn.
 */
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

public partial interface IGuiAPI
{
    List<GuiDialog> OpenedGuis { get; }
}

public partial interface ICoreClientAPI : ICoreAPI
{
    IGuiAPI Gui { get; }
}

/// <summary>A window on the client. TryOpen() goes through the virtual TryOpen(bool).</summary>
public abstract partial class GuiDialog
{
    protected ICoreClientAPI capi;
    protected bool focused;
    bool opened;

    protected GuiDialog(ICoreClientAPI capi) { this.capi = capi; }

    public bool TryOpen() => TryOpen(true);

    public virtual bool TryOpen(bool withFocus)
    {
        if (opened) return false;
        opened = true;
        focused = withFocus;
        capi.Gui.OpenedGuis.Add(this);
        OnGuiOpened();
        return true;
    }

    public virtual bool TryClose()
    {
        if (!opened) return false;
        opened = false;
        focused = false;
        capi.Gui.OpenedGuis.Remove(this);
        OnGuiClosed();
        return true;
    }

    public virtual string DialogCode => GetType().Name;
    public virtual bool PrefersUngrabbedMouse => false;
    public virtual bool IsOpened() => opened;
    public virtual void OnGuiOpened() { }
    public virtual void OnGuiClosed() { }
    public virtual void OnRenderGUI(float deltaTime) { }
}
