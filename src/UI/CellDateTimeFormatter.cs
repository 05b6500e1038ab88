using System;
using System.Collections.Generic;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Builds and reads back date/time display format strings; a format is either a slot in the
    /// built-in table (Mode plus Index) or a user-defined string.
    /// </summary>
    [Serializable]
    public class CellDateTimeFormatter : ICellFormatter
    {
        /// <summary>
        /// Rows are picked by (int)Mode - 1: row 0 time only, row 1 date only, row 2 date and time.
        /// Parse and GetFormatString both rely on this order, so rows must not be reordered.
        /// </summary>
        private static string[][] DateTimeFmt = new string[][] {
            new string[]{"H:mm:ss", "H:mm", "h:mm\\ tt", "h:mm:ss\\ tt", "mm:ss"},
            new string[] {"d/MM/yyyy", "d/M/yy", "d.M.yy", "d.M.yyyy"} ,
            new string[] {"G", "F", "d/M/yyyy\\ h:mm\\ tt", "d/M/yyyy\\ H:mm", "d/M/yyyy\\ h:mm:ss\\ tt"} };
        private DateTimeMode m_Mode;
        private string m_UserFormat;
        private GenericCellType cellType;
        public CellDateTimeFormatter()
        {
            // -1 means no table slot; GetFormatString clamps it to 0 before use.
            Index = -1;
        }

        /// <summary>
        /// Takes over df's mode, table slot and user-defined format; a null df leaves the defaults.
        /// </summary>
        public CellDateTimeFormatter(CellDateTimeFormatter df) : this()
        {
            if (df == null)
                return;
            Mode = df.Mode;
            Index = df.Index;
            UserFormat = df.UserFormat;
        }
        
        internal CellDateTimeFormatter(FarPoint.Win.Spread.CellType.DateTimeCellType ct)
            : this()
        {
            // Date/time formats not listed here leave Mode at its default and Index at -1, so
            // GetFormatString will throw if Mode stays Unknown.
            switch (ct.DateTimeFormat)
            {
                case FarPoint.Win.Spread.CellType.DateTimeFormat.TimeOnly:
                    Mode = DateTimeMode.OnlyTime;
                    Index = 0;
                    break;
                case FarPoint.Win.Spread.CellType.DateTimeFormat.ShortDate:
                    Mode = DateTimeMode.OnlyDate;
                    Index = 0;
                    break;
                case FarPoint.Win.Spread.CellType.DateTimeFormat.ShortDateWithTime:
                    Mode = DateTimeMode.Both;
                    Index = 0;
                    break;
                case FarPoint.Win.Spread.CellType.DateTimeFormat.LongDate:
                    Mode = DateTimeMode.OnlyDate;
                    Index = 1;
                    break;
                case FarPoint.Win.Spread.CellType.DateTimeFormat.LongDateWithTime:
                    Mode = DateTimeMode.Both;
                    Index = 1;
                    break;
                case FarPoint.Win.Spread.CellType.DateTimeFormat.UserDefined:
                    Mode = DateTimeMode.UserDefine;
                    UserFormat = ct.UserDefinedFormat;
                    Index = -1;
                    break;
            }
        }

        public DateTimeMode Mode
        {
            get { return m_Mode; }
            set { m_Mode = value; }
        }

        public string UserFormat
        {
            get { return m_UserFormat; }
            internal set { m_UserFormat = value; }
        }

        private int Index { get; set; }

        /// <summary>
        /// Throws ArgumentException when Mode is Unknown. Out-of-range rows or indexes are clamped
        /// rather than rejected, and the clamped Index is written back, so a later call returns the
        /// same string.
        /// </summary>
        public string GetFormatString()
        {
            if (m_Mode == DateTimeMode.Unknown)
                throw new System.ArgumentException();
            if (m_Mode == DateTimeMode.UserDefine)
                return UserFormat;
            // Modes past the last row fall back to the date-and-time row.
            int i =(int)m_Mode - 1;
            if (i >= DateTimeFmt.Length)
                i = DateTimeFmt.Length - 1;
            string[] fmts = DateTimeFmt[i];
            if (Index >= fmts.Length)
                Index = fmts.Length - 1;
            if (Index < 0)
                Index = 0;
            return fmts[Index];
        }

        /// <summary>
        /// Returns null for null or empty input. Whitespace, escaped or not, is ignored when
        /// matching, so "h:mm tt" matches the table entry "h:mm\\ tt"; the first match wins. Anything
        /// unmatched is kept verbatim as a user-defined format.
        /// </summary>
        internal static CellDateTimeFormatter Parse(string format)
        {
            if (string.IsNullOrEmpty(format))
                return null;
            CellDateTimeFormatter df = new CellDateTimeFormatter();
            string f2 = System.Text.RegularExpressions.Regex.Replace(format, @"\\?\s+", "");
            for (int i = 0; i < DateTimeFmt.Length; i++)
            {
                DateTimeMode mode = (DateTimeMode)(i + 1);
                for (int j = 0; j < DateTimeFmt[i].Length; j++)
                {
                    if (!(System.Text.RegularExpressions.Regex.Replace(DateTimeFmt[i][j], @"\\?\s+", "").Equals(f2)))
                        continue;
                    df.Mode = mode;
                    df.Index = j;
                    return df;
                }
            }
            df.Mode = DateTimeMode.UserDefine;
            df.UserFormat = format;
            return df;
        }

        /// <summary>
        /// Only the exact Hebrew word for "date" selects the date row; every other value, including
        /// null, gives the time row. The date-and-time row is always appended after it.
        /// </summary>
        public static string[] GetAvailableFormatString(string kind)
        {            
            int i = 0;
            if (kind == "תאריך")
            {
                i = 1;
            }
            string[] fmts = new string[DateTimeFmt[i].Length + DateTimeFmt[2].Length];
            DateTimeFmt[i].CopyTo(fmts, 0);
            DateTimeFmt[2].CopyTo(fmts, DateTimeFmt[i].Length);
            return fmts;
        }
    }
}
