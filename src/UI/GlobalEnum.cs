/*
 * Enums shared across the UI: drag options as flags, cell data kinds, date-time display modes, and
 * the areas an action applies to as flags.
 */
using System;

namespace Solvelin.Ace.UI
{
    [Flags]
    public enum SpreadDragFlags
    {
        None = 0,
        WithItem = 1,
        NoCaptions = 2,
        OnlySymbol = 4
    }

    [Serializable]
    public enum CellDataType
    {
        Unknown = 0,
        Number = 1,
        Percent,
        DateTime,
        String
    }

    [Serializable]
    public enum DateTimeMode
    {
        Unknown = 0,
        OnlyTime,
        OnlyDate,
        Both,
        UserDefine
    }

    [Flags]
    public enum ActionArea
    {
        None = 0,

        Cells = 1,
        Row = 2,
        Column = 4,
        Sheet = 8,

        /// <summary>
        /// Combines the four single-area flags into the value 15, so a test against any one of them
        /// is true.
        /// </summary>
        All = Cells | Row | Column | Sheet
    }
}
