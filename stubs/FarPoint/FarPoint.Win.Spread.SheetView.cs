// Stand-in for FarPoint Spread: sheets, cells, rows and columns.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Model;

namespace FarPoint.Win.Spread
{
    /// <summary>
    /// One sheet: cells (values, formulas, styles, spans), row and column counts and settings,
    /// the active cell and the selection. It calculates its formulas.
    /// </summary>
    public partial class SheetView
    {
        private static int s_CalcPass;

        private string m_SheetName = "Sheet1";
        private int m_RowCount = 500;
        private int m_ColumnCount = 26;
        private DefaultSheetDataModel m_Data;
        private DefaultSheetStyleModel m_Style;
        private List<CellRange> m_Spans = new List<CellRange>();
        private List<CellRange> m_Selections = new List<CellRange>();
        private Dictionary<int, AxisInfo> m_RowInfo = new Dictionary<int, AxisInfo>();
        private Dictionary<int, AxisInfo> m_ColumnInfo = new Dictionary<int, AxisInfo>();
        private int m_ActiveRow, m_ActiveColumn;
        private bool m_AutoCalculation = true;
        private bool m_Dirty;
        private bool m_InCalc;
        /// <summary>
        /// m_Protect starts false in this stub, so locked cells stay editable until Protect is set;
        /// in Spread a new sheet's Protect starts true.
        /// </summary>
        private bool m_Protect;
        private bool m_RowHeaderVisible = true, m_ColumnHeaderVisible = true, m_ShowGridLines = true;
        private Color m_GrayAreaBackColor = SystemColors.ControlDark;

        internal FpSpread Owner;

        public SheetView()
        {
            m_Data = new DefaultSheetDataModel(this);
            m_Style = new DefaultSheetStyleModel();
            m_Style.Sheet = this;
            Models = new DocumentModels(this);
            Cells = new Cells(this);
            Rows = new Rows(this);
            Columns = new Columns(this);
        }

        public SheetView(string name)
            : this()
        {
            m_SheetName = name;
        }

        public class DocumentModels
        {
            private SheetView m_Sheet;

            internal DocumentModels(SheetView sheet)
            {
                m_Sheet = sheet;
            }

            public ISheetDataModel Data { get { return m_Sheet.m_Data; } }

            public ISheetStyleModel Style
            {
                get { return m_Sheet.m_Style; }
                set
                {
                    DefaultSheetStyleModel m = value as DefaultSheetStyleModel ?? new DefaultSheetStyleModel();
                    m.Sheet = m_Sheet;
                    m_Sheet.m_Style = m;
                    m_Sheet.OnStyleChanged();
                }
            }
        }

        [Serializable]
        internal class AxisInfo
        {
            public bool Visible = true;
            public int Size = -1;
        }

        public DocumentModels Models { get; private set; }
        public Cells Cells { get; private set; }
        public Rows Rows { get; private set; }
        public Columns Columns { get; private set; }

        internal DefaultSheetDataModel DataModel { get { return m_Data; } }
        internal DefaultSheetStyleModel StyleModel { get { return m_Style; } }

        public string SheetName
        {
            get { return m_SheetName; }
            set { m_SheetName = value; Layout(); }
        }

        public int RowCount
        {
            get { return m_RowCount; }
            set { m_RowCount = Math.Max(0, value); ClampActive(); Layout(); }
        }

        public int ColumnCount
        {
            get { return m_ColumnCount; }
            set { m_ColumnCount = Math.Max(0, value); ClampActive(); Layout(); }
        }

        public bool AutoCalculation
        {
            get { return m_AutoCalculation; }
            set { m_AutoCalculation = value; }
        }

        public bool AutoUpdateNotes { get; set; }

        /// <summary>While set, locked cells cannot be edited.</summary>
        public bool Protect
        {
            get { return m_Protect; }
            set { m_Protect = value; Layout(); }
        }

        public Color GrayAreaBackColor
        {
            get { return m_GrayAreaBackColor; }
            set { m_GrayAreaBackColor = value; Layout(); }
        }

        public bool RowHeaderVisible
        {
            get { return m_RowHeaderVisible; }
            set { m_RowHeaderVisible = value; Layout(); }
        }

        public bool ColumnHeaderVisible
        {
            get { return m_ColumnHeaderVisible; }
            set { m_ColumnHeaderVisible = value; Layout(); }
        }

        public bool ShowGridLines
        {
            get { return m_ShowGridLines; }
            set { m_ShowGridLines = value; Layout(); }
        }

        #region active cell and selection
        public int ActiveRowIndex
        {
            get { return m_ActiveRow; }
            set { SetActiveCell(value, m_ActiveColumn); }
        }

        public int ActiveColumnIndex
        {
            get { return m_ActiveColumn; }
            set { SetActiveCell(m_ActiveRow, value); }
        }

        public Cell ActiveCell
        {
            get { return m_RowCount == 0 || m_ColumnCount == 0 ? null : Cells[m_ActiveRow, m_ActiveColumn]; }
        }

        public void SetActiveCell(int row, int column)
        {
            m_ActiveRow = Math.Max(0, row);
            m_ActiveColumn = Math.Max(0, column);
            ClampActive();
            if (Owner != null) Owner.SheetSelectionChanged(this);
        }

        private void ClampActive()
        {
            m_ActiveRow = Math.Max(0, Math.Min(m_ActiveRow, m_RowCount - 1));
            m_ActiveColumn = Math.Max(0, Math.Min(m_ActiveColumn, m_ColumnCount - 1));
        }

        public int SelectionCount { get { return m_Selections.Count; } }

        /// <summary>
        /// The selected ranges; Row -1 marks whole columns, Column -1 whole rows.
        /// </summary>
        public CellRange[] GetSelections()
        {
            return m_Selections.ToArray();
        }

        public CellRange GetSelection(int index)
        {
            return index >= 0 && index < m_Selections.Count ? m_Selections[index] : null;
        }

        public CellRange AddSelection(int row, int column, int rowCount, int columnCount)
        {
            CellRange r = new CellRange(row, column, rowCount, columnCount);
            m_Selections.Add(r);
            if (Owner != null) Owner.SheetSelectionChanged(this);
            return r;
        }

        public void ClearSelection()
        {
            m_Selections.Clear();
            if (Owner != null) Owner.SheetSelectionChanged(this);
        }

        internal void SetSelectionsFromView(List<CellRange> ranges, int activeRow, int activeColumn)
        {
            m_Selections = ranges;
            m_ActiveRow = activeRow;
            m_ActiveColumn = activeColumn;
            ClampActive();
        }

        /// <summary>
        /// The first selected range, or the active cell.
        /// </summary>
        internal CellRange SelectedOrActive()
        {
            if (m_Selections.Count > 0) return m_Selections[0];
            return new CellRange(m_ActiveRow, m_ActiveColumn, 1, 1);
        }
        #endregion

        #region values and formulas
        public object GetValue(int row, int column)
        {
            EnsureCalculated();
            return m_Data.GetValue(row, column);
        }

        public void SetValue(int row, int column, object value)
        {
            m_Data.SetValue(row, column, value);
        }

        public string GetFormula(int row, int column)
        {
            return m_Data.GetFormula(row, column);
        }

        public void SetFormula(int row, int column, string value)
        {
            m_Data.SetFormula(row, column, value);
        }

        /// <summary>
        /// The value as the cell shows it (formatted by its cell type).
        /// </summary>
        public string GetText(int row, int column)
        {
            return FormatValue(GetValue(row, column), GetCompositeInfo(row, column).CellType);
        }

        /// <summary>
        /// Sets a value from text, as typed: numbers, TRUE/FALSE and dates for date formats
        /// become values, the rest stays text.
        /// </summary>
        public void SetText(int row, int column, string value)
        {
            m_Data.SetValue(row, column, ParseText(value, GetCompositeInfo(row, column).CellType));
        }

        /// <summary>
        /// What a user typed: text starting with "=" is a formula, anything else a value.
        /// </summary>
        internal void SetUserInput(int row, int column, string text, bool allowFormulas)
        {
            if (allowFormulas && text != null && text.StartsWith("=") && text.Length > 1)
            {
                m_Data.SetValue(row, column, null);
                m_Data.SetFormula(row, column, text);
                return;
            }
            m_Data.SetFormula(row, column, null);
            SetText(row, column, text);
        }

        /// <summary>
        /// A value chosen in a cell's editor (checkbox, combo): the formula stays and the change
        /// does not start an automatic recalculation that would overwrite it.
        /// </summary>
        internal void SetEditorValue(int row, int column, object value)
        {
            bool dirty = m_Dirty;
            m_Data.SetValue(row, column, value);
            m_Dirty = dirty;
        }

        internal static object ParseText(string s, BaseCellType cellType)
        {
            if (string.IsNullOrEmpty(s)) return null;
            GeneralCellType g = cellType as GeneralCellType;
            if (g != null && g.IsTextType) return s;
            string t = s.Trim();
            double d;
            if (double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out d))
                return d;
            if (t.EndsWith("%") && double.TryParse(t.TrimEnd('%'), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out d))
                return d / 100;
            if (string.Equals(t, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(t, "FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            DateTime dt;
            if ((cellType == null || g != null || cellType is DateTimeCellType) && DateTime.TryParse(t, out dt))
                return dt;
            return s;
        }

        internal static string FormatValue(object value, BaseCellType cellType)
        {
            if (cellType != null) return cellType.FormatValue(value);
            return GeneralCellType.FormatGeneral(value);
        }

        /// <summary>
        /// Clears values and formulas (and styles and spans unless dataOnly) of a range.
        /// </summary>
        public void ClearRange(int row, int column, int rowCount, int columnCount, bool dataOnly)
        {
            Span(row, rowCount, m_RowCount, column, columnCount, m_ColumnCount, (r, c) =>
            {
                m_Data.Cells.Remove(r, c);
                if (!dataOnly) m_Style.Entries.Remove(r, c);
            });
            if (!dataOnly)
            {
                CellRange cr = new CellRange(row, column, rowCount, columnCount);
                m_Spans.RemoveAll(s => cr.Contains(s.Row, s.Column));
            }
            OnDataChanged(row, column);
            OnStyleChanged();
        }

        // Visits each cell of a range; negative starts cover whole rows or columns.
        internal static void Span(int row, int rowCount, int rows, int column, int columnCount, int columns, Action<int, int> visit)
        {
            int r0 = row < 0 ? 0 : row, r1 = row < 0 ? rows : row + rowCount;
            int c0 = column < 0 ? 0 : column, c1 = column < 0 ? columns : column + columnCount;
            for (int r = r0; r < r1; r++)
                for (int c = c0; c < c1; c++)
                    visit(r, c);
        }
        #endregion

        #region non-empty extent
        public int NonEmptyRowCount
        {
            get { return Math.Max(m_Data.NonEmptyRowCount, Math.Max(m_Style.Entries.Extent(true, (r, c, e) => r >= 0 && c >= 0), SpanExtent(true))); }
        }

        public int NonEmptyColumnCount
        {
            get { return Math.Max(m_Data.NonEmptyColumnCount, Math.Max(m_Style.Entries.Extent(false, (r, c, e) => r >= 0 && c >= 0), SpanExtent(false))); }
        }

        private int SpanExtent(bool rows)
        {
            int n = 0;
            foreach (CellRange s in m_Spans) n = Math.Max(n, rows ? s.Row + s.RowCount : s.Column + s.ColumnCount);
            return n;
        }

        public int GetLastNonEmptyRow(NonEmptyItemFlag flags)
        {
            return (flags == NonEmptyItemFlag.Style ? m_Style.Entries.Extent(true, (r, c, e) => r >= 0 && c >= 0) : m_Data.NonEmptyRowCount) - 1;
        }

        public int GetLastNonEmptyColumn(NonEmptyItemFlag flags)
        {
            return (flags == NonEmptyItemFlag.Style ? m_Style.Entries.Extent(false, (r, c, e) => r >= 0 && c >= 0) : m_Data.NonEmptyColumnCount) - 1;
        }
        #endregion

        #region spans
        public void AddSpanCell(int row, int column, int rowCount, int columnCount)
        {
            CellRange nr = new CellRange(row, column, rowCount, columnCount);
            m_Spans.RemoveAll(s => Overlap(s, nr));
            if (rowCount > 1 || columnCount > 1) m_Spans.Add(nr);
            OnStyleChanged();
        }

        public void RemoveSpanCell(int row, int column)
        {
            m_Spans.RemoveAll(s => s.Row == row && s.Column == column);
            OnStyleChanged();
        }

        /// <summary>
        /// The span that covers the cell, or null.
        /// </summary>
        public CellRange GetSpanCell(int row, int column)
        {
            foreach (CellRange s in m_Spans)
                if (s.Contains(row, column)) return s;
            return null;
        }

        public CellRange[] GetSpans()
        {
            return m_Spans.ToArray();
        }

        public void ClearSpans()
        {
            m_Spans.Clear();
            OnStyleChanged();
        }

        private static bool Overlap(CellRange a, CellRange b)
        {
            return a.Row < b.Row + b.RowCount && b.Row < a.Row + a.RowCount
                && a.Column < b.Column + b.ColumnCount && b.Column < a.Column + a.ColumnCount;
        }
        #endregion

        #region rows and columns
        internal AxisInfo GetAxis(bool row, int index, bool create)
        {
            Dictionary<int, AxisInfo> d = row ? m_RowInfo : m_ColumnInfo;
            AxisInfo a;
            if (!d.TryGetValue(index, out a) && create)
            {
                a = new AxisInfo();
                d[index] = a;
            }
            return a;
        }

        public void AddRows(int row, int count)
        {
            Shift(true, row, count);
        }

        public void RemoveRows(int row, int count)
        {
            Shift(true, row, -count);
        }

        public void AddColumns(int column, int count)
        {
            Shift(false, column, count);
        }

        public void RemoveColumns(int column, int count)
        {
            Shift(false, column, -count);
        }

        /// <summary>
        /// Inserts (count > 0) or removes rows or columns: cells, styles, spans, sizes and the
        /// references of this sheet's formulas move with them.
        /// </summary>
        private void Shift(bool rows, int at, int count)
        {
            if (count == 0 || at < 0) return;
            m_Data.Cells.Shift(rows, at, count);
            m_Style.Entries.Shift(rows, at, count);
            Dictionary<int, AxisInfo> info = rows ? m_RowInfo : m_ColumnInfo;
            Dictionary<int, AxisInfo> moved = new Dictionary<int, AxisInfo>();
            foreach (var kv in info)
            {
                if (kv.Key < at) moved[kv.Key] = kv.Value;
                else if (count > 0 || kv.Key >= at - count) moved[kv.Key + count] = kv.Value;
            }
            info.Clear();
            foreach (var kv in moved) info[kv.Key] = kv.Value;
            List<CellRange> spans = new List<CellRange>();
            foreach (CellRange s in m_Spans)
            {
                int k = rows ? s.Row : s.Column;
                if (k >= at && count < 0 && k < at - count) continue;
                if (k >= at) k += count;
                spans.Add(rows ? new CellRange(k, s.Column, s.RowCount, s.ColumnCount) : new CellRange(s.Row, k, s.RowCount, s.ColumnCount));
            }
            m_Spans = spans;
            foreach (var e in m_Data.Cells.Entries())
            {
                if (e.Item3.Formula == null) continue;
                e.Item3.Formula = Formula.RewriteRefs(e.Item3.Formula, r =>
                {
                    if (r.Sheet != null && r.Sheet != m_SheetName) return true;
                    int k = rows ? r.Row : r.Column;
                    if (k < at) return true;
                    if (count < 0 && k < at - count) return false;
                    if (rows) r.Row += count;
                    else r.Column += count;
                    return true;
                });
                e.Item3.Parsed = null;
            }
            if (rows) m_RowCount = Math.Max(0, m_RowCount + count);
            else m_ColumnCount = Math.Max(0, m_ColumnCount + count);
            ClampActive();
            m_Dirty = m_AutoCalculation;
            Layout();
        }
        #endregion

        #region styles
        /// <summary>
        /// The style a cell shows: its own, then its column's, its row's, the sheet's and the
        /// spread skin's default.
        /// </summary>
        internal StyleInfo GetCompositeInfo(int row, int column)
        {
            StyleInfo si = m_Style.GetDirectInfo(row, column, null);
            si.FillUnsetFrom(m_Style.GetDirectInfo(-1, column, null));
            si.FillUnsetFrom(m_Style.GetDirectInfo(row, -1, null));
            si.FillUnsetFrom(m_Style.GetDirectInfo(-1, -1, null));
            si.FillUnsetFrom(Owner != null ? Owner.Skin.DefaultStyle : DefaultSkin.DefaultStyle);
            return si;
        }

        private static readonly SpreadSkin DefaultSkin = new SpreadSkin();

        internal void ChangeDirect(int row, int column, Action<StyleInfo> change)
        {
            StyleInfo si = m_Style.GetDirectInfo(row, column, null);
            change(si);
            m_Style.SetDirectInfo(row, column, si);
        }
        #endregion

        #region calculation
        public void Recalculate()
        {
            RecalculateAll();
        }

        /// <summary>
        /// Evaluates every formula; a cell referring to a formula cell not yet evaluated in this
        /// pass evaluates that one first, so dependants follow in one pass.
        /// </summary>
        public void RecalculateAll()
        {
            if (m_InCalc) return;
            m_InCalc = true;
            try
            {
                s_CalcPass++;
                m_Dirty = false;
                foreach (var e in m_Data.Cells.Entries())
                {
                    if (e.Item3.Formula != null) Evaluate(e.Item1, e.Item2, e.Item3);
                }
            }
            finally
            {
                m_InCalc = false;
            }
            if (Owner != null) Owner.SheetContentChanged(this);
        }

        private void EnsureCalculated()
        {
            if (m_Dirty && m_AutoCalculation && !m_InCalc) RecalculateAll();
        }

        private void Evaluate(int row, int column, CellData d)
        {
            if (d.Pass == s_CalcPass || d.Busy) return;
            d.Busy = true;
            try
            {
                if (d.Parsed == null)
                {
                    try
                    {
                        d.Parsed = Parser.Parse(d.Formula);
                    }
                    catch (FormatException)
                    {
                        d.Parsed = new ConstExpr { Value = CalcError.Name };
                    }
                }
                d.Value = Evaluator.EvaluateCell(d.Parsed, this, row, column);
                d.Pass = s_CalcPass;
            }
            finally
            {
                d.Busy = false;
            }
        }

        /// <summary>
        /// A cell's value for a formula, evaluating its formula first when needed.
        /// </summary>
        internal object GetCalcValue(int row, int column)
        {
            CellData d = m_Data.Cells.Get(row, column);
            if (d == null) return null;
            if (d.Formula != null) Evaluate(row, column, d);
            return Calc.Normalize(d.Value);
        }

        internal SheetView FindSheet(string name)
        {
            if (string.Equals(name, m_SheetName, StringComparison.OrdinalIgnoreCase)) return this;
            return Owner == null ? null : Owner.Sheets.Find(name);
        }

        internal Func<string, object[], object> FindFunction(string name)
        {
            return m_Data.FindFunction(name);
        }
        #endregion

        #region change notification
        internal void OnDataChanged(int row, int column)
        {
            if (!m_InCalc && m_AutoCalculation) m_Dirty = true;
            if (Owner != null) Owner.SheetContentChanged(this);
        }

        internal void OnStyleChanged()
        {
            if (Owner != null) Owner.SheetContentChanged(this);
        }

        internal void Layout()
        {
            if (Owner != null) Owner.SheetLayoutChanged(this);
        }
        #endregion

        public override string ToString()
        {
            return m_SheetName;
        }
    }

    /// <summary>
    /// A cell, or a block of cells (setters apply to each).
    /// </summary>
    public class Cell
    {
        private SheetView m_Sheet;
        private int m_Row, m_Column, m_Row2, m_Column2;

        internal Cell(SheetView sheet, int row, int column, int row2, int column2)
        {
            m_Sheet = sheet;
            m_Row = row;
            m_Column = column;
            m_Row2 = row2;
            m_Column2 = column2;
        }

        public Row Row { get { return m_Sheet.Rows[m_Row]; } }
        public Column Column { get { return m_Sheet.Columns[m_Column]; } }
        public SheetView Sheet { get { return m_Sheet; } }

        private void Each(Action<int, int> a)
        {
            for (int r = m_Row; r <= m_Row2; r++)
                for (int c = m_Column; c <= m_Column2; c++)
                    a(r, c);
        }

        /// <summary>Setting a value keeps the cell's formula.</summary>
        public object Value
        {
            get { return m_Sheet.GetValue(m_Row, m_Column); }
            set { Each((r, c) => m_Sheet.SetValue(r, c, value)); }
        }

        /// <summary>The formula without "="; empty when there is none.</summary>
        public string Formula
        {
            get { return m_Sheet.GetFormula(m_Row, m_Column); }
            set { Each((r, c) => m_Sheet.SetFormula(r, c, value)); }
        }

        public string Text
        {
            get { return m_Sheet.GetText(m_Row, m_Column); }
            set { Each((r, c) => m_Sheet.SetText(r, c, value)); }
        }

        private StyleInfo Composite { get { return m_Sheet.GetCompositeInfo(m_Row, m_Column); } }

        public BaseCellType CellType
        {
            get { return Composite.CellType; }
            set { Each((r, c) => m_Sheet.ChangeDirect(r, c, s => s.CellType = value)); }
        }

        public Color BackColor
        {
            get { return Composite.BackColor; }
            set { Each((r, c) => m_Sheet.ChangeDirect(r, c, s => s.BackColor = value)); }
        }

        public Color ForeColor
        {
            get { return Composite.ForeColor; }
            set { Each((r, c) => m_Sheet.ChangeDirect(r, c, s => s.ForeColor = value)); }
        }

        public Font Font
        {
            get { return Composite.Font; }
            set { Each((r, c) => m_Sheet.ChangeDirect(r, c, s => s.Font = value)); }
        }

        public CellHorizontalAlignment HorizontalAlignment
        {
            get { return Composite.HorizontalAlignment; }
            set { Each((r, c) => m_Sheet.ChangeDirect(r, c, s => s.HorizontalAlignment = value)); }
        }

        public CellVerticalAlignment VerticalAlignment
        {
            get { return Composite.VerticalAlignment; }
            set { Each((r, c) => m_Sheet.ChangeDirect(r, c, s => s.VerticalAlignment = value)); }
        }

        public bool Locked
        {
            get { return Composite.Locked; }
            set { Each((r, c) => m_Sheet.ChangeDirect(r, c, s => s.Locked = value)); }
        }

        public object Border
        {
            get { return Composite.Border; }
            set { Each((r, c) => m_Sheet.ChangeDirect(r, c, s => s.Border = value)); }
        }

        public string StyleName
        {
            get { return m_Sheet.StyleModel.GetDirectName(m_Row, m_Column); }
            set { Each((r, c) => m_Sheet.StyleModel.SetDirectName(r, c, value)); }
        }

        public int RowSpan
        {
            get
            {
                CellRange s = m_Sheet.GetSpanCell(m_Row, m_Column);
                return s != null && s.Row == m_Row && s.Column == m_Column ? s.RowCount : 1;
            }
            set { m_Sheet.AddSpanCell(m_Row, m_Column, Math.Max(1, value), ColumnSpan); }
        }

        public int ColumnSpan
        {
            get
            {
                CellRange s = m_Sheet.GetSpanCell(m_Row, m_Column);
                return s != null && s.Row == m_Row && s.Column == m_Column ? s.ColumnCount : 1;
            }
            set { m_Sheet.AddSpanCell(m_Row, m_Column, RowSpan, Math.Max(1, value)); }
        }
    }

    public class Cells
    {
        private SheetView m_Sheet;

        internal Cells(SheetView sheet)
        {
            m_Sheet = sheet;
        }

        public Cell this[int row, int column]
        {
            get { return new Cell(m_Sheet, row, column, row, column); }
        }

        public Cell this[int row, int column, int row2, int column2]
        {
            get { return new Cell(m_Sheet, Math.Min(row, row2), Math.Min(column, column2), Math.Max(row, row2), Math.Max(column, column2)); }
        }

        /// <summary>A cell by label ("B3"), or a block ("A1:C2"); null when the label is no cell.</summary>
        public Cell this[string label]
        {
            get
            {
                CellRange r;
                if (!CellRange.TryParse(label, out r) || r.Row < 0 || r.Column < 0) return null;
                return this[r.Row, r.Column, r.Row + r.RowCount - 1, r.Column + r.ColumnCount - 1];
            }
        }
    }

    public class Row
    {
        private SheetView m_Sheet;

        internal Row(SheetView sheet, int index)
        {
            m_Sheet = sheet;
            Index = index;
        }

        public int Index { get; private set; }
        public string Label { get { return (Index + 1).ToString(); } }

        public bool Visible
        {
            get { SheetView.AxisInfo a = m_Sheet.GetAxis(true, Index, false); return a == null || a.Visible; }
            set { m_Sheet.GetAxis(true, Index, true).Visible = value; m_Sheet.Layout(); }
        }

        /// <summary>Height in pixels; -1 for the default.</summary>
        public int Height
        {
            // A row whose height was never set gives -1 in this stub, where Spread gives the
            // sheet's default row height in pixels.
            get { SheetView.AxisInfo a = m_Sheet.GetAxis(true, Index, false); return a == null ? -1 : a.Size; }
            set { m_Sheet.GetAxis(true, Index, true).Size = value; m_Sheet.Layout(); }
        }
    }

    public class Column
    {
        private SheetView m_Sheet;

        internal Column(SheetView sheet, int index)
        {
            m_Sheet = sheet;
            Index = index;
        }

        public int Index { get; private set; }
        public string Label { get { return Index < 0 ? "" : Formula.ColumnLabel(Index); } }

        public bool Visible
        {
            get { SheetView.AxisInfo a = m_Sheet.GetAxis(false, Index, false); return a == null || a.Visible; }
            set { m_Sheet.GetAxis(false, Index, true).Visible = value; m_Sheet.Layout(); }
        }

        /// <summary>Width in pixels; -1 for the default.</summary>
        public int Width
        {
            // A column whose width was never set gives -1 in this stub, where Spread gives the
            // sheet's default column width in pixels.
            get { SheetView.AxisInfo a = m_Sheet.GetAxis(false, Index, false); return a == null ? -1 : a.Size; }
            set { m_Sheet.GetAxis(false, Index, true).Size = value; m_Sheet.Layout(); }
        }
    }

    public class Rows
    {
        private SheetView m_Sheet;

        internal Rows(SheetView sheet)
        {
            m_Sheet = sheet;
        }

        public int Count
        {
            get { return m_Sheet.RowCount; }
            set { m_Sheet.RowCount = value; }
        }

        public Row this[int index] { get { return new Row(m_Sheet, index); } }
    }

    public class Columns
    {
        private SheetView m_Sheet;

        internal Columns(SheetView sheet)
        {
            m_Sheet = sheet;
        }

        public int Count
        {
            get { return m_Sheet.ColumnCount; }
            set { m_Sheet.ColumnCount = value; }
        }

        public Column this[int index] { get { return new Column(m_Sheet, index); } }
    }

    public class SheetViewCollection : IEnumerable
    {
        private FpSpread m_Spread;
        private List<SheetView> m_List = new List<SheetView>();

        internal SheetViewCollection(FpSpread spread)
        {
            m_Spread = spread;
        }

        /// <summary>Setting the count adds sheets named "Sheet{n}" or drops the last ones.</summary>
        public int Count
        {
            get { return m_List.Count; }
            set
            {
                while (m_List.Count > value && m_List.Count > 0) RemoveAt(m_List.Count - 1);
                while (m_List.Count < value) Add(new SheetView("Sheet" + (m_List.Count + 1)));
            }
        }

        public SheetView this[int index] { get { return m_List[index]; } }

        public SheetView this[string name] { get { return Find(name); } }

        internal SheetView Find(string name)
        {
            return m_List.Find(s => string.Equals(s.SheetName, name, StringComparison.OrdinalIgnoreCase));
        }

        public int IndexOf(SheetView sheet)
        {
            return m_List.IndexOf(sheet);
        }

        public void Add(SheetView sheet)
        {
            Insert(m_List.Count, sheet);
        }

        /// <summary>
        /// A sheet added to a spread shares the spread's named styles.
        /// </summary>
        public void Insert(int index, SheetView sheet)
        {
            sheet.Owner = m_Spread;
            sheet.StyleModel.NamedStyles = m_Spread.NamedStyles;
            m_List.Insert(index, sheet);
            m_Spread.SheetsChanged();
        }

        public void Remove(SheetView sheet)
        {
            int i = m_List.IndexOf(sheet);
            if (i >= 0) RemoveAt(i);
        }

        public void RemoveAt(int index)
        {
            m_List[index].Owner = null;
            m_List.RemoveAt(index);
            m_Spread.SheetsChanged();
        }

        public void Clear()
        {
            foreach (SheetView s in m_List) s.Owner = null;
            m_List.Clear();
            m_Spread.SheetsChanged();
        }

        public IEnumerator GetEnumerator()
        {
            return m_List.GetEnumerator();
        }
    }
}
