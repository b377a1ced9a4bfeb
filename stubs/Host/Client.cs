/*
 * Stand-in for the game's Vintagestory.API.Client: the client API (its world with the local
 * player, input with hotkeys and in-world actions, rendering, chat) and the dialog base class. A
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
    new IClientWorldAccessor World { get; }
    IInputAPI Input { get; }
    IRenderAPI Render { get; }
    /// <summary>Shows a line in the player's chat window.</summary>
    void ShowChatMessage(string message);
}

/// <summary>The client's world: the game world as seen by the local player.</summary>
public partial interface IClientWorldAccessor : IWorldAccessor
{
    IPlayer Player { get; }
}

/// <summary>Keys and mouse: hotkeys by code, and actions in the world the mod may mark handled.</summary>
public partial interface IInputAPI
{
    event OnEntityAction InWorldAction;
    void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
    void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
}

/// <summary>A key with its modifiers.</summary>
public class KeyCombination
{
    public int KeyCode;
    public bool Ctrl, Alt, Shift;
}

public enum GlKeys { A = 83, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }

public enum HotkeyType { CharacterControls = 2 }

/// <summary>One line of a held item's help: what a mouse button (with a hotkey) does.</summary>
public class WorldInteraction
{
    public string ActionLangCode;
    public EnumMouseButton MouseButton;
    public string HotKeyCode;
}

public enum EnumDialogType { Dialog }

/// <summary>A composed window part of the game's own dialogs, with its bounds on screen.</summary>
public class GuiComposer
{
    public ElementBounds Bounds;
}

/// <summary>A rectangle on screen, in pixels.</summary>
public class ElementBounds
{
    public double absX, absY, OuterWidth, OuterHeight;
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

    /// <summary>The game-made window parts by name; the mod's own windows have none.</summary>
    public Dictionary<string, GuiComposer> Composers = new();

    public virtual string DialogCode => GetType().Name;
    public virtual EnumDialogType DialogType => EnumDialogType.Dialog;
    public virtual bool PrefersUngrabbedMouse => false;
    public virtual bool IsOpened() => opened;
    public virtual void OnGuiOpened() { }
    public virtual void OnGuiClosed() { }
    public virtual void OnRenderGUI(float deltaTime) { }
}
