/*
 * Stand-in for the UI library's Gui.Rendering.Text: how a text is set (font, size, colour, one
 * line or wrapped, centred). Nothing is drawn; a one-line style keeps a text to one line of the
 * text view.
 */
using OpenTK.Mathematics;

namespace Gui.Rendering.Text;

public record TextStyle
{
    /// <summary>The face: body, caption, strong, label, num or title.</summary>
    public string Font { get; init; }
    public float Size { get; init; }
    /// <summary>Null for the default colour.</summary>
    public Vector4? Color { get; init; }
    /// <summary>Kept to one line, cut where it does not fit.</summary>
    public bool OneLine { get; init; }
    public bool Centered { get; init; }
}
