/*
 * Stand-in for the UI library's LHCore.Ui dialog layer: LhDialog, the window the mod's dialogs
 * derive from, and Live/Poke, the part of a window that rebuilds itself. An open LhDialog holds its
 * widget tree in memory (a title bar over Body()); a host program reads it as text (TextLines),
 * clicks a button by its label (Click) or an item slot by its number (ClickSlot) and types into a
 * text field (TypeText). While open, the client's ticks drive the Live timers (Tick). Nothing is
 * drawn.
 */
using Gui;
using Gui.Widgets.Framework;
using Gui.Widgets.Input;
using Gui.Widgets.Layout;
using Vintagestory.API.Client;

namespace LHCore.Ui;

/// <summary>
/// A window built from widgets. Opening builds the body once from Body(); the title bar is made
/// from Title and TitleTrailing() each time the tree is read, so it always shows current data.
/// </summary>
public abstract class LhDialog : GuiBase
{
    Widget body;
    long ticker;

    protected LhDialog(ICoreClientAPI capi) : base(capi) { }

    public abstract string DialogCode { get; }
    protected abstract string Title { get; }
    protected abstract Widget Body();

    /// <summary>What sits at the right end of the title bar; nothing by default.</summary>
    protected virtual Widget TitleTrailing() => null;

    /// <summary>
    /// The on-screen rectangle, in pixels, of the widget tagged with the key. Nothing is laid out
    /// on a screen here, so no widget has one: false, with zeros.
    /// </summary>
    protected bool ScreenRect(GlobalKey key, out double x, out double y, out double w, out double h)
    {
        x = y = w = h = 0;
        return false;
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        body = Body();
        ticker = capi.Event.RegisterGameTickListener(dt => Tick((int)Math.Round(dt * 1000)), 100);
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        capi.Event.UnregisterGameTickListener(ticker);
        Live.DetachAll(body);
        body = null;
    }

    /// <summary>The window's widget tree, title bar first; null while the window is closed.</summary>
    public Widget Root => body == null ? null : new Column(0, [new TitleBar(Title, TitleTrailing()), body]);

    /// <summary>The window as text, one entry per line; empty while closed.</summary>
    public IReadOnlyList<string> TextLines() => Root?.Lines() ?? [];

    /// <summary>
    /// Clicks the index-th button (plate, tab, stepper -/+) whose label is the given one, ignoring
    /// case, and runs its callback. False when there is no such button or it is disabled. The
    /// callback may rebuild the tree; the old one is not walked any further.
    /// </summary>
    public bool Click(string label, int index = 0)
    {
        var hit = Root?.Descendants().Where(w => LabelOf(w) is string l
            && string.Equals(l, label, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(index);
        return hit switch
        {
            Plate p => p.Click(),
            LeatherTab t => t.Click(),
            _ => false,
        };
    }

    /// <summary>Clicks the window's item slot that shows slot slotId of its inventory; false when the window shows none.</summary>
    public bool ClickSlot(int slotId)
    {
        var box = Root?.Descendants().OfType<SlotBox>().FirstOrDefault(b => b.Slot.Inventory.GetSlotId(b.Slot) == slotId);
        box?.Click();
        return box != null;
    }

    static string LabelOf(Widget w) => w switch
    {
        Plate p => p.Label,
        LeatherTab t => t.Label,
        _ => null,
    };

    /// <summary>
    /// Types text into the index-th text field of the window (its controller gets the text and
    /// the field's change callback runs), then submits it when asked. False when there is no such field.
    /// </summary>
    public bool TypeText(string text, bool submit = false, int index = 0)
    {
        var field = Root?.Descendants().OfType<TextField>().ElementAtOrDefault(index);
        if (field == null) return false;
        field.Type(text);
        if (submit) field.Submit();
        return true;
    }

    /// <summary>Lets ms milliseconds pass for every Live in the window, which rebuild when their interval is up.</summary>
    public void Tick(int ms)
    {
        foreach (var live in body?.Descendants().OfType<Live>().ToList() ?? []) live.Tick(ms);
    }

    /// <summary>The title and, after it, the trailing widget.</summary>
    sealed class TitleBar : Widget
    {
        readonly string title;
        readonly Widget trailing;

        public TitleBar(string title, Widget trailing) { this.title = title; this.trailing = trailing; }

        public override IEnumerable<Widget> Children => trailing == null ? [] : [trailing];

        public override IReadOnlyList<string> Lines()
            => Beside([["== " + title + " =="], trailing?.Lines() ?? []]);
    }
}

/// <summary>A signal that something shown has changed: every Live given this poke rebuilds.</summary>
public class Poke
{
    internal event Action Fired;

    public void Fire() => Fired?.Invoke();
}

/// <summary>
/// A part of a window that builds its child from a function: at once, on every Fire of its poke,
/// and again whenever its interval has passed (Tick). Once its window closes, or an enclosing Live
/// rebuilds past it, it is detached and rebuilds no more.
/// </summary>
public class Live : Widget
{
    readonly Func<Widget> build;
    readonly int everyMs;
    readonly Poke poke;
    int sinceBuild;
    bool attached = true, building, again;

    /// <summary>The fourth argument is always null in the callers; it is ignored.</summary>
    public Live(Func<Widget> build, int everyMs, Poke poke, object arg4 = null)
    {
        this.build = build;
        this.everyMs = everyMs;
        this.poke = poke;
        if (poke != null) poke.Fired += Rebuild;
        Rebuild();
    }

    /// <summary>What the last build gave.</summary>
    public Widget Child { get; private set; }

    public override IEnumerable<Widget> Children => Child == null ? [] : [Child];

    /// <summary>Lets ms milliseconds pass; rebuilds once the interval is reached.</summary>
    public void Tick(int ms)
    {
        if (!attached) return;
        sinceBuild += ms;
        if (sinceBuild >= everyMs) Rebuild();
    }

    /// <summary>A fire during a build runs one more build after it.</summary>
    void Rebuild()
    {
        if (!attached) return;
        if (building) { again = true; return; }
        building = true;
        try
        {
            do
            {
                again = false;
                var old = Child;
                Child = build();
                sinceBuild = 0;
                if (old != Child) DetachAll(old);
            } while (again && attached);
        }
        finally { building = false; }
    }

    /// <summary>Stops every Live in the tree from rebuilding.</summary>
    internal static void DetachAll(Widget tree)
    {
        foreach (var live in tree?.Descendants().OfType<Live>().ToList() ?? []) live.Detach();
    }

    void Detach()
    {
        attached = false;
        if (poke != null) poke.Fired -= Rebuild;
    }
}
