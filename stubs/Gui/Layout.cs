/*
 * Stand-in for the UI library's Gui.Widgets.Layout: boxes, rows, columns and padding. They hold
 * their children in order and skip null ones. Nothing is measured; as text a row sets its
 * children side by side and a column sets them one under another.
 */
using Gui.Core.Layout;
using Gui.Rendering;
using Gui.Widgets.Framework;

namespace Gui.Widgets.Layout;

/// <summary>A box of a given size, with an optional child. The key would let a dialog find where it
/// is drawn; nothing is drawn here, so it is not kept.</summary>
public class SizedBox : SingleChildWidget
{
    public SizedBox(float? width, float? height, Widget child, GlobalKey key = null) : base(child) { }
}

/// <summary>Children side by side, a gap apart.</summary>
public class Row : Widget
{
    readonly Widget[] children;

    public Row(float gap, MainAxisAlignment main, CrossAxisAlignment cross, MainAxisSize size, Widget[] children)
    {
        this.children = children.Where(c => c != null).ToArray();
    }

    public override IEnumerable<Widget> Children => children;

    public override IReadOnlyList<string> Lines() => Beside(children.Select(c => c.Lines()));
}

/// <summary>Children one under another, a gap apart.</summary>
public class Column : Widget
{
    readonly Widget[] children;

    public Column(float gap, Widget[] children) { this.children = children.Where(c => c != null).ToArray(); }

    public override IEnumerable<Widget> Children => children;
}

/// <summary>Takes the width a row has left over.</summary>
public class Expanded : SingleChildWidget
{
    public Expanded(Widget child) : base(child) { }
}

/// <summary>Centres its child in the space it is given.</summary>
public class Center : SingleChildWidget
{
    public Center(Widget child) : base(child) { }
}

/// <summary>Keeps space around its child. As text, every 6 units of left inset indent one space.</summary>
public class Padding : SingleChildWidget
{
    public EdgeInsets Insets { get; }

    public Padding(EdgeInsets insets, Widget child) : base(child) { Insets = insets; }

    public override IReadOnlyList<string> Lines() => Indent(base.Lines(), new string(' ', (int)(Insets.Left / 6)));
}
