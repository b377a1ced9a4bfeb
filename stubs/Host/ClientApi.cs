/*
 * The stand-in game's client side (namespace Vintagestory.StandIn): the API a mod's client part
 * is handed. Its world is a client World holding the local player; hotkeys and in-world actions
 * are fired by the host (PressKey, FireInWorldAction); chat lines are kept in Chat; opened dialogs
 * in OpenedGuis. No shader is ever active, so nothing is drawn.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.StandIn;

public partial class ClientApi : ICoreClientAPI, IGuiAPI, IInputAPI, IModLoader
{
    public readonly string DataPath;
    public readonly HostLogger HostLogger = new();
    public readonly World HostWorld;
    public readonly HostTimers HostEvents;
    /// <summary>Set by the host once the player has joined: carries packets to and from the server.</summary>
    public ClientNetwork HostNetwork;
    public readonly Dictionary<string, Type> EntityRendererClasses = new();
    /// <summary>The renderer made for each loaded entity whose type names a registered renderer class, by entity id.</summary>
    public readonly Dictionary<long, object> EntityRenderers = new();
    public readonly List<ModSystem> Systems = new();
    /// <summary>Every line shown in the chat window.</summary>
    public readonly List<string> Chat = new();
    readonly Dictionary<string, (GlKeys key, ActionConsumable<KeyCombination> handler)> hotkeys = new();

    public ClientApi(string dataPath)
    {
        DataPath = dataPath;
        HostWorld = new World(this, EnumAppSide.Client);
        HostEvents = new HostTimers(HostWorld);
    }

    public EnumAppSide Side => EnumAppSide.Client;
    public ILogger Logger => HostLogger;
    IWorldAccessor ICoreAPI.World => HostWorld;
    public IClientWorldAccessor World => HostWorld;
    public IModLoader ModLoader => this;
    public IEventAPI Event => HostEvents;
    public IGuiAPI Gui => this;
    public IInputAPI Input => this;
    public IRenderAPI Render { get; } = new NoRender();
    public List<GuiDialog> OpenedGuis { get; } = new();

    public IClientNetworkAPI Network => HostNetwork;
    INetworkAPI ICoreAPI.Network => HostNetwork;

    public T GetModSystem<T>() where T : ModSystem => Systems.OfType<T>().FirstOrDefault();
    public T GetModSystem<T>(bool withInheritance) where T : ModSystem
        => (T)Systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));
    public ModSystem GetModSystem(string fullName) => Systems.FirstOrDefault(s => s.GetType().FullName == fullName);

    public void RegisterBlockClass(string blockClassName, Type blockType) => HostWorld.HostClassRegistry.BlockClasses[blockClassName] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockentityType) => HostWorld.HostClassRegistry.BlockEntityClasses[className] = blockentityType;
    public void RegisterItemClass(string itemClassName, Type itemType) => HostWorld.HostClassRegistry.ItemClasses[itemClassName] = itemType;
    public void RegisterEntity(string className, Type entity) => HostWorld.HostClassRegistry.EntityClasses[className] = entity;
    public void RegisterEntityBehaviorClass(string className, Type entityBehavior) => HostWorld.HostClassRegistry.EntityBehaviorClasses[className] = entityBehavior;
    public void RegisterEntityRendererClass(string className, Type rendererType) => EntityRendererClasses[className] = rendererType;

    public T LoadModConfig<T>(string filename) => ModConfigFiles.Load<T>(DataPath, filename);
    public void StoreModConfig<T>(T config, string filename) => ModConfigFiles.Store(DataPath, config, filename);

    public void ShowChatMessage(string message) => Chat.Add(message);

    public event OnEntityAction InWorldAction;

    public void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false)
        => hotkeys[hotkeyCode] = (key, hotkeys.GetValueOrDefault(hotkeyCode).handler);

    public void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler)
        => hotkeys[hotkeyCode] = (hotkeys.GetValueOrDefault(hotkeyCode).key, handler);

    /// <summary>Runs the handlers of the hotkeys bound to the key; true when one handled it.</summary>
    public bool PressKey(GlKeys key)
    {
        bool done = false;
        foreach (var h in hotkeys.Values.Where(h => h.key == key && h.handler != null).ToList())
            done |= h.handler(new KeyCombination { KeyCode = (int)key });
        return done;
    }

    /// <summary>Passes an in-world action (a click, a key) to the listeners; what they made of it.</summary>
    public EnumHandling FireInWorldAction(EnumEntityAction action, bool on)
    {
        var handled = EnumHandling.PassThrough;
        InWorldAction?.Invoke(action, on, ref handled);
        return handled;
    }

    /// <summary>Nothing is drawn: there is never an active shader, so callers stop before drawing.</summary>
    class NoRender : IRenderAPI
    {
        public IShaderProgram CurrentActiveShader => null;
        public int FrameHeight => 0;
        public void GlScissorFlag(bool enable) { }
        public void GlScissor(int x, int y, int width, int height) { }
        public void GlPushMatrix() { }
        public void GlPopMatrix() { }
        public void GlTranslate(float x, float y, float z) { }
        public void GlRotate(float angle, float x, float y, float z) { }
        public void RenderEntityToGui(float dt, Entity entity, double posX, double posY, double posZ, float yawDelta, float size, int color) { }
    }
}
