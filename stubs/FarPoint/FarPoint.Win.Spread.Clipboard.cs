// Stand-in for FarPoint Spread: snapshots of cell ranges, clipboard cut/copy/paste.
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread.Model;

namespace FarPoint.Win.Spread
{
    /// <summary>
    /// A snapshot of a range: values, formulas, styles and spans. For whole rows (Column -1) or
    /// whole columns (Row -1) the snapshot also holds the header styles, and positions along the
    /// whole dimension are absolute.
    /// </summary>
    [Serializable]
    public class CellInfoRange
    {
        [Serializable]
        internal class Entry
        {
            public int Row, Column;
            public object Value;
            public string Formula;
            public string StyleName;
            public StyleInfo Style;
        }

        internal int RowCount, ColumnCount, SourceRow, SourceColumn;
        internal bool WholeRows, WholeColumns;
        internal List<Entry> Entries = new List<Entry>();
        internal List<CellRange> Spans = new List<CellRange>();

        public static CellInfoRange FromCellRange(SheetView sheet, CellRange range, ref RowClipInfoRange rowInfo, ref ColumnClipInfoRange columnInfo)
        {
            if (sheet == null || range == null) return null;
            CellInfoRange info = new CellInfoRange();
            info.WholeColumns = range.Row < 0;
            info.WholeRows = range.Column < 0;
            info.SourceRow = Math.Max(0, range.Row);
            info.SourceColumn = Math.Max(0, range.Column);
            int r0 = info.WholeColumns ? -1 : range.Row, r1 = info.WholeColumns ? sheet.RowCount : range.Row + range.RowCount;
            int c0 = info.WholeRows ? -1 : range.Column, c1 = info.WholeRows ? sheet.ColumnCount : range.Column + range.ColumnCount;
            info.RowCount = r1 - Math.Max(0, r0);
            info.ColumnCount = c1 - Math.Max(0, c0);
            Dictionary<long, Entry> map = new Dictionary<long, Entry>();
            Func<int, int, Entry> at = (r, c) =>
            {
                long key = ((long)r << 32) ^ (uint)c;
                Entry e;
                if (!map.TryGetValue(key, out e))
                {
                    e = new Entry { Row = info.WholeColumns ? r : r - range.Row, Column = info.WholeRows ? c : c - range.Column };
                    map[key] = e;
                    info.Entries.Add(e);
                }
                return e;
            };
            foreach (var d in sheet.DataModel.Cells.Entries())
            {
                if (d.Item1 < r0 || d.Item1 >= r1 || d.Item2 < c0 || d.Item2 >= c1) continue;
                Entry e = at(d.Item1, d.Item2);
                e.Value = d.Item3.Value;
                e.Formula = d.Item3.Formula;
            }
            foreach (var s in sheet.StyleModel.Entries.Entries())
            {
                if (s.Item1 < r0 || s.Item1 >= r1 || s.Item2 < c0 || s.Item2 >= c1) continue;
                Entry e = at(s.Item1, s.Item2);
                e.StyleName = s.Item3.Name;
                e.Style = s.Item3.Info == null ? null : new StyleInfo(s.Item3.Info);
            }
            foreach (CellRange sp in sheet.GetSpans())
            {
                if (sp.Row < Math.Max(0, r0) || sp.Row >= r1 || sp.Column < Math.Max(0, c0) || sp.Column >= c1) continue;
                info.Spans.Add(new CellRange(info.WholeColumns ? sp.Row : sp.Row - range.Row, info.WholeRows ? sp.Column : sp.Column - range.Column, sp.RowCount, sp.ColumnCount));
            }
            if (info.WholeRows) rowInfo = new RowClipInfoRange(sheet, range.Row, range.RowCount);
            if (info.WholeColumns) columnInfo = new ColumnClipInfoRange(sheet, range.Column, range.ColumnCount);
            return info;
        }
    }

    /// <summary>
    /// Heights and visibility of whole rows in a snapshot.
    /// </summary>
    [Serializable]
    public class RowClipInfoRange
    {
        internal bool[] Visible;
        internal int[] Size;

        internal RowClipInfoRange(SheetView sheet, int row, int count)
        {
            Visible = new bool[Math.Max(0, count)];
            Size = new int[Visible.Length];
            for (int i = 0; i < Visible.Length; i++)
            {
                Visible[i] = sheet.Rows[row + i].Visible;
                Size[i] = sheet.Rows[row + i].Height;
            }
        }

        internal void Apply(SheetView sheet, int row)
        {
            for (int i = 0; i < Visible.Length && row + i < sheet.RowCount; i++)
            {
                SheetView.AxisInfo a = sheet.GetAxis(true, row + i, true);
                a.Visible = Visible[i];
                a.Size = Size[i];
            }
        }
    }

    /// <summary>
    /// Widths and visibility of whole columns in a snapshot.
    /// </summary>
    [Serializable]
    public class ColumnClipInfoRange
    {
        internal bool[] Visible;
        internal int[] Size;

        internal ColumnClipInfoRange(SheetView sheet, int column, int count)
        {
            Visible = new bool[Math.Max(0, count)];
            Size = new int[Visible.Length];
            for (int i = 0; i < Visible.Length; i++)
            {
                Visible[i] = sheet.Columns[column + i].Visible;
                Size[i] = sheet.Columns[column + i].Width;
            }
        }

        internal void Apply(SheetView sheet, int column)
        {
            for (int i = 0; i < Visible.Length && column + i < sheet.ColumnCount; i++)
            {
                SheetView.AxisInfo a = sheet.GetAxis(false, column + i, true);
                a.Visible = Visible[i];
                a.Size = Size[i];
            }
        }
    }

    public partial class SheetView
    {
        // The last copy of this process: the system clipboard holds its text, this its cells.
        private static CellInfoRange s_ClipInfo;
        private static string s_ClipText;

        /// <summary>
        /// Copies the selected range (or the active cell): its text goes to the system clipboard,
        /// its cells (formulas, styles, spans) are kept for a paste in this program.
        /// </summary>
        public void ClipboardCopy()
        {
            CellRange range = SelectedOrActive();
            RowClipInfoRange ri = null;
            ColumnClipInfoRange ci = null;
            // The cell snapshot is kept only in this static field, and the system clipboard gets
            // plain text. A paste in another process therefore receives just the tab-separated
            // text. FarPoint Spread, by contrast, puts its cell data (a CellInfoRange) on the
            // clipboard itself.
            s_ClipInfo = CellInfoRange.FromCellRange(this, range, ref ri, ref ci);
            StringBuilder sb = new StringBuilder();
            int r0 = Math.Max(0, range.Row), c0 = Math.Max(0, range.Column);
            int r1 = range.Row < 0 ? NonEmptyRowCount : range.Row + range.RowCount;
            int c1 = range.Column < 0 ? NonEmptyColumnCount : range.Column + range.ColumnCount;
            for (int r = r0; r < r1; r++)
            {
                for (int c = c0; c < c1; c++)
                {
                    if (c > c0) sb.Append('\t');
                    sb.Append(GetText(r, c));
                }
                sb.Append("\r\n");
            }
            s_ClipText = sb.Length == 0 ? "\r\n" : sb.ToString();
            try
            {
                Clipboard.SetText(s_ClipText);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Copies, then clears the range.</summary>
        public void ClipboardCut()
        {
            ClipboardCopy();
            CellRange range = SelectedOrActive();
            ClearRange(range.Row, range.Column, range.RowCount, range.ColumnCount, false);
        }

        public void ClipboardPaste()
        {
            PasteClipboard(ClipboardPasteOptions.All);
        }

        public void ClipboardPaste(ClipboardPasteOptions options)
        {
            PasteClipboard(options);
        }

        /// <summary>
        /// Pastes data at the active cell: a CellInfoRange snapshot (with its row and column
        /// infos) or tab-separated text.
        /// </summary>
        public void ClipboardPaste(ClipboardPasteOptions options, IDataObject data)
        {
            if (data == null) return;
            CellInfoRange info = data.GetData(typeof(CellInfoRange)) as CellInfoRange;
            if (info != null)
            {
                PasteInfo(info, ActiveRowIndex, ActiveColumnIndex, options);
                RowClipInfoRange ri = data.GetData(typeof(RowClipInfoRange)) as RowClipInfoRange;
                if (ri != null) ri.Apply(this, ActiveRowIndex);
                ColumnClipInfoRange ci = data.GetData(typeof(ColumnClipInfoRange)) as ColumnClipInfoRange;
                if (ci != null) ci.Apply(this, ActiveColumnIndex);
                Layout();
                return;
            }
            string text = data.GetData(DataFormats.Text) as string;
            if (text != null) PasteText(text, ActiveRowIndex, ActiveColumnIndex);
        }

        public void CopyRange(int fromRow, int fromColumn, int toRow, int toColumn, int rowCount, int columnCount, bool dataOnly)
        {
            RowClipInfoRange ri = null;
            ColumnClipInfoRange ci = null;
            CellInfoRange info = CellInfoRange.FromCellRange(this, new CellRange(fromRow, fromColumn, rowCount, columnCount), ref ri, ref ci);
            PasteInfo(info, toRow, toColumn, dataOnly ? ClipboardPasteOptions.Formulas : ClipboardPasteOptions.All);
        }

        public void MoveRange(int fromRow, int fromColumn, int toRow, int toColumn, int rowCount, int columnCount, bool dataOnly)
        {
            RowClipInfoRange ri = null;
            ColumnClipInfoRange ci = null;
            CellInfoRange info = CellInfoRange.FromCellRange(this, new CellRange(fromRow, fromColumn, rowCount, columnCount), ref ri, ref ci);
            ClearRange(fromRow, fromColumn, rowCount, columnCount, dataOnly);
            PasteInfo(info, toRow, toColumn, dataOnly ? ClipboardPasteOptions.Formulas : ClipboardPasteOptions.All);
        }

        private static string ClipboardText()
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Norm(string s)
        {
            return s == null ? null : s.Replace("\r\n", "\n").TrimEnd('\n', '\r');
        }

        // The snapshot of the last copy when the clipboard still holds its text.
        private static CellInfoRange OwnClip(string text)
        {
            if (s_ClipInfo == null) return null;
            // The stub matches on clipboard text instead of reading cell data from the clipboard,
            // as FarPoint Spread does. So if another copy leaves identical text on the clipboard,
            // the old snapshot is pasted. If that text changes, even a paste in this process falls
            // back to plain text and loses formulas, styles and spans.
            if (text == null || Norm(text) == Norm(s_ClipText)) return s_ClipInfo;
            return null;
        }

        /// <summary>
        /// The size of what a paste would put down, or null when the clipboard is empty.
        /// </summary>
        internal static CellRange ClipboardRangeSize()
        {
            string text = ClipboardText();
            CellInfoRange info = OwnClip(text);
            if (info != null) return new CellRange(0, 0, Math.Max(1, info.RowCount), Math.Max(1, info.ColumnCount));
            if (string.IsNullOrEmpty(text)) return null;
            string[][] rows = SplitText(text);
            int cols = 1;
            foreach (string[] r in rows) cols = Math.Max(cols, r.Length);
            return new CellRange(0, 0, Math.Max(1, rows.Length), cols);
        }

        internal CellRange PasteClipboard(ClipboardPasteOptions options)
        {
            string text = ClipboardText();
            CellInfoRange info = OwnClip(text);
            if (info != null) return PasteInfo(info, ActiveRowIndex, ActiveColumnIndex, options);
            if (string.IsNullOrEmpty(text)) return null;
            return PasteText(text, ActiveRowIndex, ActiveColumnIndex);
        }

        private static string[][] SplitText(string text)
        {
            string[] lines = Norm(text).Split('\n');
            string[][] rows = new string[lines.Length][];
            for (int i = 0; i < lines.Length; i++) rows[i] = lines[i].TrimEnd('\r').Split('\t');
            return rows;
        }

        private CellRange PasteText(string text, int row, int column)
        {
            string[][] rows = SplitText(text);
            int cols = 1;
            for (int i = 0; i < rows.Length && row + i < RowCount; i++)
            {
                cols = Math.Max(cols, rows[i].Length);
                for (int j = 0; j < rows[i].Length && column + j < ColumnCount; j++)
                    SetUserInput(row + i, column + j, rows[i][j], true);
            }
            return new CellRange(row, column, rows.Length, cols);
        }

        /// <summary>
        /// Puts a snapshot down with its top-left at (row, column): the covered cells are cleared
        /// first (data, formatting or both, as the options say). Copied formulas move their
        /// relative references.
        /// </summary>
        internal CellRange PasteInfo(CellInfoRange info, int row, int column, ClipboardPasteOptions options)
        {
            bool data = options != ClipboardPasteOptions.Formatting;
            bool style = options == ClipboardPasteOptions.All || options == ClipboardPasteOptions.Formatting;
            int tr = info.WholeColumns ? -1 : row, tc = info.WholeRows ? -1 : column;
            CellRange target = new CellRange(tr, tc, info.WholeColumns ? -1 : info.RowCount, info.WholeRows ? -1 : info.ColumnCount);
            int r0 = info.WholeColumns ? -1 : row, r1 = info.WholeColumns ? RowCount : row + info.RowCount;
            int c0 = info.WholeRows ? -1 : column, c1 = info.WholeRows ? ColumnCount : column + info.ColumnCount;
            for (int r = r0; r < r1; r++)
            {
                for (int c = c0; c < c1; c++)
                {
                    if (data) m_Data.Cells.Remove(r, c);
                    if (style) m_Style.Entries.Remove(r, c);
                }
            }
            int dr = (info.WholeColumns ? 0 : row) - (info.WholeColumns ? 0 : info.SourceRow);
            int dc = (info.WholeRows ? 0 : column) - (info.WholeRows ? 0 : info.SourceColumn);
            foreach (CellInfoRange.Entry e in info.Entries)
            {
                int r = info.WholeColumns ? e.Row : row + e.Row;
                int c = info.WholeRows ? e.Column : column + e.Column;
                if (r >= RowCount || c >= ColumnCount) continue;
                if (data && (e.Value != null || e.Formula != null))
                {
                    CellData d = new CellData();
                    d.Value = e.Value;
                    if (options != ClipboardPasteOptions.Values) d.Formula = Formula.Offset(e.Formula, dr, dc);
                    if (d.Value != null || d.Formula != null) m_Data.Cells.Set(r, c, d);
                }
                if (style && (e.StyleName != null || e.Style != null))
                {
                    m_Style.Entries.Set(r, c, new StyleEntry { Name = e.StyleName, Info = e.Style == null ? null : new StyleInfo(e.Style) });
                }
            }
            if (style)
            {
                m_Spans.RemoveAll(s => target.Contains(s.Row, s.Column));
                foreach (CellRange s in info.Spans)
                {
                    m_Spans.Add(new CellRange(info.WholeColumns ? s.Row : row + s.Row, info.WholeRows ? s.Column : column + s.Column, s.RowCount, s.ColumnCount));
                }
            }
            OnDataChanged(row, column);
            OnStyleChanged();
            return target;
        }
    }
}
