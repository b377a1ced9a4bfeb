/*
 * Stand-in for the UI library's Gui.Widgets.Events: pointer events and the widgets that take
 * them. There is no pointer here, so no event is ever delivered.
 */
using Gui.Widgets.Framework;
using Gui.Widgets.Input;

namespace Gui.Widgets.Events;

/// <summary>Where the pointer is, in screen pixels.</summary>
public class PointerEvent
{
    public float X { get; }
    public float Y { get; }

    public PointerEvent(float x, float y) { X = x; Y = y; }
}

/// <summary>Would pass pointer events over its child to the given callbacks (enter, exit, down, up,
/// move); with no pointer here they are not kept.</summary>
public class GestureDetector : SingleChildWidget
{
    /// <summary>The unnamed arguments (2, 8, 9 and 10) are always null in the callers; they are ignored.</summary>
    public GestureDetector(Widget child, object arg2, Action<PointerEvent> onEnter, Action<PointerEvent> onExit,
        Action<PointerEvent> onDown, Action<PointerEvent> onUp, Action<PointerEvent> onMove,
        object arg8, object arg9, object arg10) : base(child) { }
}

/// <summary>A region that shows a cursor while the pointer is over it. There is no pointer here, so
/// the cursor is not kept. The unnamed arguments (2, 3, 4 and 6) are always null in the callers;
/// they are ignored.</summary>
public class MouseRegion : SingleChildWidget
{
    public MouseRegion(Widget child, object arg2, object arg3, object arg4, MouseCursor cursor, object arg6) : base(child) { }
}
