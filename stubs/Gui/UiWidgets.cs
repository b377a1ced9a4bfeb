/*
 * Stand-in for the UI library's LHCore.Ui widget set: the factories W (widgets) and T (text
 * styles), the palette Pal, and the house widgets (plates, tabs, steppers, wells, tags, rules,
 * seals, planks, tips). They form an in-memory tree; as text a plate reads [label], an accented
 * one [*label*], a disabled one [~label~] (reason); a tab |label| or |*label*|; a tag <text>,
 * <!text> when critical, <?text> when unknown; a seal (colour); a plank -- title --; a rule
 * dashes; a well its content behind "| ".
 */
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Rendering.Text;
using Gui.Widgets;
using Gui.Widgets.Framework;
using Gui.Widgets.Layout;
using Gui.Widgets.Inventory;
using OpenTK.Mathematics;
using Vintagestory.API.Common;

namespace LHCore.Ui;

/// <summary>Widget factories.</summary>
public static class W
{
    /// <summary>Children one under another.</summary>
    public static Widget Col(float gap, params Widget[] children) => new Column(gap, children);

    /// <summary>Children side by side, centred on the row's height.</summary>
    public static Widget Row(float gap, params Widget[] children)
        => new Row(gap, MainAxisAlignment.Start, CrossAxisAlignment.Center, MainAxisSize.Max, children);

    /// <summary>Children side by side, aligned to the row's top.</summary>
    public static Widget RowTop(float gap, params Widget[] children)
        => new Row(gap, MainAxisAlignment.Start, CrossAxisAlignment.Start, MainAxisSize.Max, children);

    public static Widget Pad(EdgeInsets insets, Widget child) => new Padding(insets, child);

    /// <summary>A heading plate.</summary>
    public static Widget Plank(string title) => new Plank(title);

    /// <summary>A horizontal divider.</summary>
    public static Widget Rule(float width) => new Rule(width);

    /// <summary>A coloured status dot.</summary>
    public static Widget Seal(Vector4 color, float size) => new Seal(color);

    /// <summary>A small label; critical marks a problem, unknown a missing finding.</summary>
    public static Widget Tag(string text, bool critical = false, bool unknown = false) => new Tag(text, critical, unknown);

    /// <summary>A child with a tooltip.</summary>
    public static Widget Tip(Widget child, string tooltip) => new Tip(child, tooltip);

    public static Widget Txt(string text, TextStyle style) => new Label(text, style);

    /// <summary>A sunk panel around a child. The fourth argument is always null in the callers; it is ignored.</summary>
    public static Widget Well(Widget child, float pad, float? width = null, object arg4 = null) => new Well(child);

    /// <summary>An item slot of a watched inventory. The third argument is always null in the callers; it is ignored.</summary>
    public static Widget Slot(ItemSlot slot, SlotController ctl, object arg3, float size) => new SlotBox(slot, ctl);
}

/// <summary>Text styles. Nothing is drawn here, so a face, its size and colour, and centring are not kept.</summary>
public static class T
{
    public static TextStyle Body(float size = 14f, Vector4? color = null) => new();
    public static TextStyle Caption(float size = 13f, Vector4? color = null) => new();
    public static TextStyle Strong(float size = 15f, Vector4? color = null) => new();
    public static TextStyle Label(float size, Vector4? color) => new();
    public static TextStyle Num(float size, Vector4? color) => new();
    public static TextStyle Title(float size, Vector4? color) => new();

    /// <summary>The style kept to one line, cut where it does not fit.</summary>
    public static TextStyle OneLine(TextStyle s) => s with { OneLine = true };

    public static TextStyle Centered(TextStyle s) => s;
}

/// <summary>The palette.</summary>
public static class Pal
{
    public static readonly Vector4 Brass = new(0.80f, 0.64f, 0.34f, 1f);
    public static readonly Vector4 Danger = new(0.85f, 0.30f, 0.25f, 1f);
    public static readonly Vector4 Good = new(0.45f, 0.72f, 0.36f, 1f);
    public static readonly Vector4 Money = new(0.92f, 0.80f, 0.40f, 1f);
    public static readonly Vector4 Muted = new(0.56f, 0.52f, 0.46f, 1f);
    public static readonly Vector4 Parchment = new(0.93f, 0.88f, 0.76f, 1f);
    public static readonly Vector4 ParchmentDim = new(0.76f, 0.71f, 0.60f, 1f);

    /// <summary>The palette name of a colour, lower case; null for a colour not in it.</summary>
    internal static string NameOf(Vector4 c)
        => c.Equals(Brass) ? "brass" : c.Equals(Danger) ? "danger" : c.Equals(Good) ? "good"
         : c.Equals(Money) ? "money" : c.Equals(Muted) ? "muted" : c.Equals(Parchment) ? "parchment"
         : c.Equals(ParchmentDim) ? "parchmentdim" : null;
}

/// <summary>The button: runs its action on a click while enabled; a disabled one shows its reason.</summary>
public class Plate : Widget
{
    readonly Action onClick;

    public string Label { get; }
    public bool Enabled { get; }
    /// <summary>Why the plate is disabled.</summary>
    public string Reason { get; }
    /// <summary>Stamped: the selected or leading choice.</summary>
    public bool Accent { get; }

    /// <summary>The tenth and eleventh arguments' meaning is unknown (null and false in all but the help plate); they are ignored.</summary>
    public Plate(string label, Action onClick, bool enabled, string reason, string hint, float width, float height,
        float fontSize, bool accent, object arg10 = null, bool arg11 = false)
    {
        Label = label;
        this.onClick = onClick;
        Enabled = enabled;
        Reason = reason;
        Accent = accent;
    }

    /// <summary>Runs the action if the plate is enabled; says whether it ran.</summary>
    public bool Click()
    {
        if (!Enabled) return false;
        onClick?.Invoke();
        return true;
    }

    public override IReadOnlyList<string> Lines()
        => [!Enabled ? "[~" + Label + "~]" + (string.IsNullOrEmpty(Reason) ? "" : " (" + Reason + ")")
            : Accent ? "[*" + Label + "*]" : "[" + Label + "]"];
}

/// <summary>A tab of a tabbed window; the active one is marked.</summary>
public class LeatherTab : Widget
{
    readonly Action onClick;

    public string Label { get; }
    public bool Active { get; }

    /// <summary>The fourth argument is always null in the callers; it is ignored.</summary>
    public LeatherTab(string label, bool active, Action onClick, object arg4)
    {
        Label = label;
        Active = active;
        this.onClick = onClick;
    }

    public bool Click()
    {
        onClick?.Invoke();
        return true;
    }

    public override IReadOnlyList<string> Lines() => [Active ? "|*" + Label + "*|" : "|" + Label + "|"];
}

/// <summary>A value between a "-" plate (previous) and a "+" plate (next).</summary>
public class Stepper : SingleChildWidget
{
    public Stepper(string text, Action onPrev, Action onNext, float width)
        : base(W.Row(4f,
            new Plate("-", onPrev, true, null, null, 22f, 22f, 14f, false),
            new Label(text, T.Body(14f)),
            new Plate("+", onNext, true, null, null, 22f, 22f, 14f, false)))
    {
    }
}

/// <summary>A sunk panel; its content reads behind "| ".</summary>
public class Well : SingleChildWidget
{
    public Well(Widget child) : base(child) { }

    public override IReadOnlyList<string> Lines() => Indent(base.Lines(), "| ");
}

/// <summary>A well of a fixed size whose content scrolls. The fourth and fifth arguments are always null in the callers; they are ignored.</summary>
public class ScrollWell : Well
{
    public ScrollWell(Widget child, float width, float height, object arg4 = null, object arg5 = null) : base(child) { }
}

public class Tag : Widget
{
    public string Text { get; }
    public bool Critical { get; }
    public bool Unknown { get; }

    public Tag(string text, bool critical, bool unknown) { Text = text; Critical = critical; Unknown = unknown; }

    public override IReadOnlyList<string> Lines() => ["<" + (Critical ? "!" : "") + (Unknown ? "?" : "") + Text + ">"];
}

/// <summary>A divider; as text, one dash per 12 units of width (3 to 60).</summary>
public class Rule : Widget
{
    readonly float width;

    public Rule(float width) { this.width = width; }

    public override IReadOnlyList<string> Lines() => [new string('-', Math.Clamp((int)(width / 12), 3, 60))];
}

/// <summary>A status dot; as text, the palette name of its colour.</summary>
public class Seal : Widget
{
    public Vector4 Color { get; }

    public Seal(Vector4 color) { Color = color; }

    public override IReadOnlyList<string> Lines() => ["(" + (Pal.NameOf(Color) ?? "o") + ")"];
}

public class Plank : Widget
{
    public string Title { get; }

    public Plank(string title) { Title = title; }

    public override IReadOnlyList<string> Lines() => ["-- " + Title + " --"];
}

/// <summary>An item slot; as text [ ] when empty, else [code xN]. A click goes to its controller.</summary>
public class SlotBox : Widget
{
    public ItemSlot Slot { get; }
    public SlotController Controller { get; }

    public SlotBox(ItemSlot slot, SlotController controller) { Slot = slot; Controller = controller; }

    public void Click() => Controller.Click(Slot);

    public override IReadOnlyList<string> Lines()
        => [Slot?.Itemstack is { } st ? "[" + st.Collectible.Code + " x" + st.StackSize + "]" : "[ ]"];
}

/// <summary>A child with the tooltip shown on hover; there is no pointer here, so the tooltip is not kept.</summary>
public class Tip : SingleChildWidget
{
    public Tip(Widget child, string tooltip) : base(child) { }
}
