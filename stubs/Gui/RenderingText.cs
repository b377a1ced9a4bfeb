/*
 * Stand-in for the UI library's Gui.Rendering.Text: how a text is set. Nothing is drawn, so only
 * whether it is one line or wrapped is kept: a one-line style keeps a text to one line of the
 * text view.
 */
namespace Gui.Rendering.Text;

public record TextStyle
{
    /// <summary>Kept to one line, cut where it does not fit.</summary>
    public bool OneLine { get; init; }
}
