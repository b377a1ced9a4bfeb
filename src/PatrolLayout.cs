/*
 * Works out patrol row widths from a well width as plain arithmetic, with no widgets involved.
 */
namespace PelsaBex
{
    /// <summary>
    /// The patrol-list panel's width arithmetic, kept apart so it can be
    /// checked on its own.
    /// </summary>
    public static class PatrolLayout
    {
        /// <summary>The width of one row: the well less its padding, and less
        /// the scrollbar when the list scrolls.</summary>
        public static float RowW(float wd, bool scroll)
        {
            return scroll ? wd - 20f : wd - 8f;
        }

        /// <summary>
        /// The width left for a row's text in a well of width wd, after the
        /// add button, the gap beside it and the space the row gives up to
        /// the well.
        /// </summary>
        public static float StepW(float wd, float addW, float gap, bool scroll)
        {
            // The last term is what the row gives up to the well, plus 4 more. Example: wd 300
            // without scrolling gives RowW 292, so the result is 300 - addW - gap - 12.
            return wd - addW - gap - (wd - RowW(wd, scroll) + 4f);
        }
    }
}
