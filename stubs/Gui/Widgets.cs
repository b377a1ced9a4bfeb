/*
 * Stand-in for the UI library's Gui.Widgets: the text widget.
 */
using Gui.Rendering.Text;
using Gui.Widgets.Framework;

namespace Gui.Widgets;

/// <summary>A text in a style. As text it gives its own lines; a one-line style joins them.</summary>
public class Label : Widget
{
    public string Text { get; }
    public TextStyle Style { get; }

    public Label(string text, TextStyle style) { Text = text ?? ""; Style = style; }

    public override IReadOnlyList<string> Lines()
    {
        if (Text.Length == 0) return [];
        if (Style?.OneLine == true) return [Text.ReplaceLineEndings(" ")];
        return Text.ReplaceLineEndings("\n").Split('\n');
    }
}
