// Stand-in for FarPoint Spread: the sheet models (cell ranges, data model, style model).
using System;
using System.Collections.Generic;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread;

namespace FarPoint.Win.Spread.Model
{
    [Serializable]
    public class CellRange
    {
        public CellRange(int row, int column, int rowCount, int columnCount)
        {
            Row = row;
            Column = column;
            RowCount = rowCount;
            ColumnCount = columnCount;
        }

        public int Row { get; private set; }
        public int Column { get; private set; }
        public int RowCount { get; private set; }
        public int ColumnCount { get; private set; }

        public bool Contains(int row, int column)
        {
            return (Row < 0 || (row >= Row && row < Row + RowCount))
                && (Column < 0 || (column >= Column && column < Column + ColumnCount));
        }

        public bool Contains(CellRange range)
        {
            if (range == null) return false;
            bool rows = Row < 0 || (range.Row >= Row && range.Row + range.RowCount <= Row + RowCount);
            bool cols = Column < 0 || (range.Column >= Column && range.Column + range.ColumnCount <= Column + ColumnCount);
            return rows && cols;
        }

        /// <summary>
        /// A range lies on the sheet; a negative Row or Column stands for whole columns or rows.
        /// </summary>
        public bool IsValidRange(SheetView sheetView, bool isSpan)
        {
            if (sheetView == null || Row < -1 || Column < -1) return false;
            if (Row >= 0 && (RowCount < 1 || Row + RowCount > sheetView.RowCount)) return false;
            if (Column >= 0 && (ColumnCount < 1 || Column + ColumnCount > sheetView.ColumnCount)) return false;
            if (isSpan && (Row < 0 || Column < 0)) return false;
            return true;
        }

        public override bool Equals(object obj)
        {
            CellRange r = obj as CellRange;
            return r != null && r.Row == Row && r.Column == Column && r.RowCount == RowCount && r.ColumnCount == ColumnCount;
        }

        public override int GetHashCode()
        {
            return Row * 7919 + Column * 104729 + RowCount * 31 + ColumnCount;
        }

        public override string ToString()
        {
            if (Row < 0 && Column < 0) return "";
            if (Row < 0) return Formula.ColumnLabel(Column) + ":" + Formula.ColumnLabel(Column + ColumnCount - 1);
            if (Column < 0) return (Row + 1) + ":" + (Row + RowCount);
            string a = Formula.ColumnLabel(Column) + (Row + 1);
            if (RowCount == 1 && ColumnCount == 1) return a;
            return a + ":" + Formula.ColumnLabel(Column + ColumnCount - 1) + (Row + RowCount);
        }

        /// <summary>
        /// Reads "A1", "$A$1", "A1:B3", "A:B" (columns), "2:5" (rows) and "R2C3[:R4C5]".
        /// </summary>
        public static bool TryParse(string s, out CellRange range)
        {
            range = null;
            if (string.IsNullOrEmpty(s)) return false;
            string[] parts = s.Trim().Split(':');
            if (parts.Length > 2) return false;
            int[] rows = new int[parts.Length];
            int[] cols = new int[parts.Length];
            bool wholeCols = false, wholeRows = false;
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim().Replace("$", "");
                CellRef r = Formula.ParseRef(p);
                int n;
                if (r != null)
                {
                    rows[i] = r.Row;
                    cols[i] = r.Column;
                }
                else if (TryParseR1C1(p, out rows[i], out cols[i]))
                {
                }
                else if (parts.Length == 2 && int.TryParse(p, out n) && n > 0)
                {
                    wholeRows = true;
                    rows[i] = n - 1;
                }
                else if (parts.Length == 2 && (r = Formula.ParseRef(p + "1")) != null)
                {
                    wholeCols = true;
                    cols[i] = r.Column;
                }
                else
                {
                    return false;
                }
            }
            int last = parts.Length - 1;
            int r1 = Math.Min(rows[0], rows[last]), r2 = Math.Max(rows[0], rows[last]);
            int c1 = Math.Min(cols[0], cols[last]), c2 = Math.Max(cols[0], cols[last]);
            if (wholeCols && wholeRows) return false;
            if (wholeCols) range = new CellRange(-1, c1, -1, c2 - c1 + 1);
            else if (wholeRows) range = new CellRange(r1, -1, r2 - r1 + 1, -1);
            else range = new CellRange(r1, c1, r2 - r1 + 1, c2 - c1 + 1);
            return true;
        }

        private static bool TryParseR1C1(string s, out int row, out int column)
        {
            row = column = 0;
            s = s.ToUpperInvariant();
            int c = s.IndexOf('C');
            if (s.Length < 4 || s[0] != 'R' || c < 2) return false;
            if (!int.TryParse(s.Substring(1, c - 1), out row) || !int.TryParse(s.Substring(c + 1), out column)) return false;
            row--;
            column--;
            return row >= 0 && column >= 0;
        }
    }

    /// <summary>
    /// What the host reads of a sheet's data (the terminal's Worksheet wraps it).
    /// </summary>
    public interface ISheetDataModel
    {
        /// <summary>
        /// RowCount and ColumnCount can only be read through this stub's interface, unlike Spread's
        /// ISheetDataModel, where both can also be set.
        /// </summary>
        int RowCount { get; }
        int ColumnCount { get; }
        object GetValue(int row, int column);
        void SetValue(int row, int column, object value);
        string GetFormula(int row, int column);
        void SetFormula(int row, int column, string formula);
    }

    /// <summary>
    /// Declares no members in this stub, unlike Spread's ISheetStyleModel, which declares the
    /// members for reading and setting the styles of cells, rows, columns and the sheet.
    /// </summary>
    public interface ISheetStyleModel
    {
    }

    [Serializable]
    internal class CellData
    {
        public object Value;
        public string Formula;
        [NonSerialized] public Expr Parsed;
        [NonSerialized] public int Pass;
        [NonSerialized] public bool Busy;
    }

    /// <summary>
    /// A sparse table of entries by row and column (-1 stands for a header or the whole sheet).
    /// </summary>
    [Serializable]
    internal class SparseGrid<T> where T : class
    {
        private SortedDictionary<int, SortedDictionary<int, T>> m_Rows = new SortedDictionary<int, SortedDictionary<int, T>>();

        public T Get(int row, int column)
        {
            SortedDictionary<int, T> r;
            T v;
            return m_Rows.TryGetValue(row, out r) && r.TryGetValue(column, out v) ? v : null;
        }

        public void Set(int row, int column, T value)
        {
            if (value == null)
            {
                Remove(row, column);
                return;
            }
            SortedDictionary<int, T> r;
            if (!m_Rows.TryGetValue(row, out r))
            {
                r = new SortedDictionary<int, T>();
                m_Rows[row] = r;
            }
            r[column] = value;
        }

        public void Remove(int row, int column)
        {
            SortedDictionary<int, T> r;
            if (m_Rows.TryGetValue(row, out r) && r.Remove(column) && r.Count == 0)
            {
                m_Rows.Remove(row);
            }
        }

        public bool IsEmpty { get { return m_Rows.Count == 0; } }

        public void Clear()
        {
            m_Rows.Clear();
        }

        public IEnumerable<KeyValuePair<int, SortedDictionary<int, T>>> Rows { get { return m_Rows; } }

        public List<Tuple<int, int, T>> Entries()
        {
            List<Tuple<int, int, T>> l = new List<Tuple<int, int, T>>();
            foreach (var r in m_Rows)
                foreach (var c in r.Value)
                    l.Add(Tuple.Create(r.Key, c.Key, c.Value));
            return l;
        }

        // 1 + the largest row (or column) index >= 0 holding an entry accepted by the filter.
        public int Extent(bool rows, Func<int, int, T, bool> accept)
        {
            int max = -1;
            foreach (var r in m_Rows)
                foreach (var c in r.Value)
                    if (accept(r.Key, c.Key, c.Value))
                        max = Math.Max(max, rows ? r.Key : c.Key);
            return max + 1;
        }

        public int NextRow(int row, Func<T, bool> accept)
        {
            foreach (var r in m_Rows)
            {
                if (r.Key <= row || r.Key < 0) continue;
                foreach (var c in r.Value)
                    if (c.Key >= 0 && accept(c.Value)) return r.Key;
            }
            return -1;
        }

        public int NextColumn(int row, int column, Func<T, bool> accept)
        {
            SortedDictionary<int, T> r;
            if (!m_Rows.TryGetValue(row, out r)) return -1;
            foreach (var c in r)
                if (c.Key > column && c.Key >= 0 && accept(c.Value)) return c.Key;
            return -1;
        }

        /// <summary>
        /// Inserts (count > 0) or removes (count < 0) rows or columns at an index.
        /// </summary>
        public void Shift(bool rows, int at, int count)
        {
            var old = Entries();
            m_Rows.Clear();
            foreach (var e in old)
            {
                int k = rows ? e.Item1 : e.Item2;
                if (k >= at)
                {
                    if (count < 0 && k < at - count) continue;
                    k += count;
                }
                Set(rows ? k : e.Item1, rows ? e.Item2 : k, e.Item3);
            }
        }
    }

    /// <summary>
    /// The cells of a sheet (values and formulas) and the functions its formulas may call.
    /// </summary>
    public class DefaultSheetDataModel : ISheetDataModel
    {
        internal SparseGrid<CellData> Cells = new SparseGrid<CellData>();
        private Dictionary<string, Func<string, object[], object>> m_Functions =
            new Dictionary<string, Func<string, object[], object>>(StringComparer.OrdinalIgnoreCase);
        internal SheetView Sheet;

        public DefaultSheetDataModel()
        {
        }

        internal DefaultSheetDataModel(SheetView sheet)
        {
            Sheet = sheet;
        }

        public int RowCount { get { return Sheet != null ? Sheet.RowCount : NonEmptyRowCount; } }
        public int ColumnCount { get { return Sheet != null ? Sheet.ColumnCount : NonEmptyColumnCount; } }

        // Registers a function for the calc engine: called with the cell's R1C1 context ("r{row+1}c{col+1}") and the argument values.
        public void AddCustomFunction(string name, Func<string, object[], object> function)
        {
            m_Functions[name] = function;
        }

        public void RemoveCustomFunction(string name)
        {
            m_Functions.Remove(name);
        }

        public IEnumerable<string> GetCustomFunctionNames()
        {
            return new List<string>(m_Functions.Keys);
        }

        internal Func<string, object[], object> FindFunction(string name)
        {
            Func<string, object[], object> f;
            return m_Functions.TryGetValue(name, out f) ? f : null;
        }

        public int NonEmptyRowCount { get { return Cells.Extent(true, (r, c, d) => r >= 0 && c >= 0 && !IsEmpty(d)); } }
        public int NonEmptyColumnCount { get { return Cells.Extent(false, (r, c, d) => r >= 0 && c >= 0 && !IsEmpty(d)); } }

        private static bool IsEmpty(CellData d)
        {
            return d.Value == null && string.IsNullOrEmpty(d.Formula);
        }

        public object GetValue(int row, int column)
        {
            CellData d = Cells.Get(row, column);
            return d == null ? null : d.Value;
        }

        public void SetValue(int row, int column, object value)
        {
            CellData d = Cells.Get(row, column);
            if (d == null)
            {
                if (value == null) return;
                d = new CellData();
                Cells.Set(row, column, d);
            }
            d.Value = value;
            Drop(row, column, d);
            Changed(row, column);
        }

        public string GetFormula(int row, int column)
        {
            CellData d = Cells.Get(row, column);
            return d == null || d.Formula == null ? string.Empty : d.Formula;
        }

        /// <summary>
        /// Sets a formula (a leading "=" is dropped); an empty text removes it and keeps the value.
        /// </summary>
        public void SetFormula(int row, int column, string formula)
        {
            if (formula != null)
            {
                formula = formula.Trim();
                if (formula.StartsWith("=")) formula = formula.Substring(1).Trim();
            }
            CellData d = Cells.Get(row, column);
            if (d == null)
            {
                if (string.IsNullOrEmpty(formula)) return;
                d = new CellData();
                Cells.Set(row, column, d);
            }
            d.Formula = string.IsNullOrEmpty(formula) ? null : formula;
            d.Parsed = null;
            Drop(row, column, d);
            Changed(row, column);
        }

        public void Clear()
        {
            Cells.Clear();
            Changed(-1, -1);
        }

        private void Drop(int row, int column, CellData d)
        {
            if (IsEmpty(d)) Cells.Remove(row, column);
        }

        private void Changed(int row, int column)
        {
            if (Sheet != null) Sheet.OnDataChanged(row, column);
        }
    }

    [Serializable]
    internal class StyleEntry
    {
        public string Name;
        public StyleInfo Info;
    }

    /// <summary>
    /// The styles set on cells, row headers (column -1), column headers (row -1) and the sheet
    /// (-1,-1): either the name of a named style or a direct StyleInfo.
    /// </summary>
    [Serializable]
    public class DefaultSheetStyleModel : FarPoint.Win.Spread.Model.ISheetStyleModel
    {
        internal SparseGrid<StyleEntry> Entries = new SparseGrid<StyleEntry>();
        private NamedStyleCollection m_NamedStyles = new NamedStyleCollection();
        [NonSerialized] internal SheetView Sheet;

        public NamedStyleCollection NamedStyles
        {
            get { return m_NamedStyles; }
            set { m_NamedStyles = value ?? new NamedStyleCollection(); Changed(); }
        }

        public int NonEmptyRowCount { get { return Entries.Extent(true, (r, c, e) => r >= 0); } }
        public int NonEmptyColumnCount { get { return Entries.Extent(false, (r, c, e) => c >= 0); } }

        public int NextNonEmptyRow(int row)
        {
            return Entries.NextRow(row, e => true);
        }

        public int NextNonEmptyColumnInRow(int row, int column)
        {
            return Entries.NextColumn(row, column, e => true);
        }

        public string GetDirectName(int row, int column)
        {
            StyleEntry e = Entries.Get(row, column);
            return e == null ? null : e.Name;
        }

        /// <summary>
        /// A name replaces the direct style; null or empty clears only the name.
        /// </summary>
        public void SetDirectName(int row, int column, string name)
        {
            StyleEntry e = Entries.Get(row, column);
            if (string.IsNullOrEmpty(name))
            {
                if (e == null) return;
                e.Name = null;
                if (e.Info == null) Entries.Remove(row, column);
            }
            else
            {
                Entries.Set(row, column, new StyleEntry { Name = name });
            }
            Changed();
        }

        /// <summary>
        /// The style set on the place itself: its named style's settings (with the named style's
        /// parents) and the direct settings. Fills and returns info, or a new StyleInfo when null.
        /// </summary>
        public StyleInfo GetDirectInfo(int row, int column, StyleInfo info)
        {
            if (info == null) info = new StyleInfo();
            else info.Reset();
            StyleEntry e = Entries.Get(row, column);
            if (e == null) return info;
            if (e.Name != null) AddNamed(e.Name, info, 0);
            if (e.Info != null) info.CopySetFrom(e.Info, false);
            return info;
        }

        private void AddNamed(string name, StyleInfo info, int depth)
        {
            NamedStyle ns = m_NamedStyles.Find(name);
            if (ns == null || depth > 10) return;
            if (!string.IsNullOrEmpty(ns.Parent)) AddNamed(ns.Parent, info, depth + 1);
            info.CopySetFrom(ns, false);
        }

        /// <summary>
        /// Stores a copy of the style as the place's own (dropping a style name); null clears it.
        /// </summary>
        public void SetDirectInfo(int row, int column, StyleInfo info)
        {
            if (info == null || info.IsEmpty) Entries.Remove(row, column);
            else Entries.Set(row, column, new StyleEntry { Info = new StyleInfo(info) });
            Changed();
        }

        public bool IsEmpty()
        {
            return Entries.IsEmpty;
        }

        public void Clear()
        {
            Entries.Clear();
            Changed();
        }

        private void Changed()
        {
            if (Sheet != null) Sheet.OnStyleChanged();
        }
    }

    public enum IncludeHeaders
    {
        None, ColumnHeadersCustomOnly, RowHeadersCustomOnly, BothCustomOnly
    }
}
