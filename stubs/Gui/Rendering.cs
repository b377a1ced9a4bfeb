/*
 * Stand-in for the UI library's Gui.Rendering: the insets a padded widget keeps around its child.
 */
namespace Gui.Rendering;

/// <summary>Space on each side of a widget, in GUI units; only the left side shows in the text view.</summary>
public readonly struct EdgeInsets
{
    public readonly float Left;

    EdgeInsets(float left) { Left = left; }

    public static EdgeInsets Only(float left, float top, float right, float bottom) => new(left);
}
