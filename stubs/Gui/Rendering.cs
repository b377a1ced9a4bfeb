/*
 * Stand-in for the UI library's Gui.Rendering: the insets a padded widget keeps around its child.
 */
namespace Gui.Rendering;

/// <summary>Space on each side of a widget, in GUI units.</summary>
public readonly struct EdgeInsets
{
    public readonly float Left, Top, Right, Bottom;

    EdgeInsets(float left, float top, float right, float bottom)
    {
        Left = left; Top = top; Right = right; Bottom = bottom;
    }

    public static EdgeInsets Only(float left, float top, float right, float bottom) => new(left, top, right, bottom);
}
