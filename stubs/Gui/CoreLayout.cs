/*
 * Stand-in for the UI library's Gui.Core.Layout: the alignment choices a row takes. Nothing is
 * measured in this stand-in, so they are only carried.
 */
namespace Gui.Core.Layout;

public enum MainAxisAlignment { Start, Center }

public enum CrossAxisAlignment { Start, Center }

public enum MainAxisSize { Max }
