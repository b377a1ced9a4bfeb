/*
 * Stand-in for the UI library's Gui.Widgets.Framework: the widget base class and the key that tags
 * a widget. Widgets form an in-memory tree; nothing is drawn. Each widget can give itself as text
 * lines, which is how a host program reads an open window.
 */
namespace Gui.Widgets.Framework;

/// <summary>A node of the widget tree.</summary>
public abstract class Widget
{
    /// <summary>The widgets this one holds, in order. Null children are left out.</summary>
    public virtual IEnumerable<Widget> Children => [];

    /// <summary>This widget as text: by default its children's lines, one under another.</summary>
    public virtual IReadOnlyList<string> Lines() => Children.SelectMany(c => c.Lines()).ToList();

    /// <summary>This widget and everything under it, in tree order.</summary>
    public IEnumerable<Widget> Descendants()
    {
        yield return this;
        foreach (var c in Children)
            foreach (var d in c.Descendants()) yield return d;
    }

    /// <summary>Blocks of lines set side by side, each padded to its widest line, two spaces apart.</summary>
    protected static IReadOnlyList<string> Beside(IEnumerable<IReadOnlyList<string>> blocks)
    {
        var parts = blocks.Where(b => b.Count > 0).ToList();
        if (parts.Count == 1) return parts[0];
        var widths = parts.Select(b => b.Max(l => l.Length)).ToList();
        int height = parts.Count == 0 ? 0 : parts.Max(b => b.Count);
        var lines = new List<string>();
        for (int r = 0; r < height; r++)
        {
            var line = string.Join("  ", parts.Select((b, i) => (r < b.Count ? b[r] : "").PadRight(widths[i])));
            lines.Add(line.TrimEnd());
        }
        return lines;
    }

    /// <summary>The lines with a prefix in front of each.</summary>
    protected static IReadOnlyList<string> Indent(IReadOnlyList<string> lines, string prefix)
        => lines.Select(l => (prefix + l).TrimEnd()).ToList();
}

/// <summary>A widget that wraps at most one child.</summary>
public abstract class SingleChildWidget : Widget
{
    public Widget Child { get; }

    protected SingleChildWidget(Widget child) { Child = child; }

    public override IEnumerable<Widget> Children => Child == null ? [] : [Child];
}

/// <summary>Names one widget so its dialog can be asked where it is on screen.</summary>
public class GlobalKey
{
}
