using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Model;

using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The spreadsheet view that FRSpread hosts: a formula bar above the FpSpread grid. It keeps the
    /// view options (right to left, headers, minimalistic view, protection) on every sheet, runs
    /// the editing commands of the context menu, and raises UserUpdatedCell after each change a
    /// user makes to the cells.
    /// </summary>
    public class SpreadControl : System.Windows.Forms.UserControl
    {
        #region private data
        private const int DefaultRowCount = 100;
        private const int DefaultColumnCount = 100;
        private const string SheetLockedError = "הגיליון נעול";
        private const string SelectRowsOrColumnsError = "יש לבחור שורות או עמודות";
        private const string WholeSheetError = "לא ניתן לבצע על כל הגיליון";

        private FpSpread m_FpSpread;
        private StyleHelper m_StyleHelper;

        private Panel m_FormulaPanel;
        private Label m_CellNameLabel;
        private Button m_CancelButton;
        private Button m_AcceptButton;
        private TextBox m_FormulaEditor;
        private Image m_FormulaImages;

        private bool m_Hebrew;
        private bool m_HideHeaders;
        private bool m_MinimalisticView;
        private bool m_ActiveSheetProtect;

        // Format painter: the styles of the copied range, by their place in it; null when off.
        private SharedStyleInfo[,] m_CopiedStyles;
        #endregion

        #region events
        public event EventHandler ActiveSheetChanged;
        /// <summary>
        /// The format painter has painted its target (or was given nothing to copy) and is off.
        /// </summary>
        public event EventHandler CopyStyleOff;
        /// <summary>
        /// A user changed cells: typed, pasted, cleared, painted a style, or inserted or removed
        /// rows or columns. The range is that of the change.
        /// </summary>
        public event CellsChangeEventHandler UserUpdatedCell;
        #endregion

        #region ctors
        public SpreadControl()
        {
            InitializeComponent();

            m_StyleHelper = new StyleHelper(this);

            m_FpSpread.Change += new ChangeEventHandler(FpSpread_Change);
            m_FpSpread.SelectionChanged += new EventHandler(FpSpread_SelectionChanged);
            m_FpSpread.ActiveSheetChanged += new EventHandler(FpSpread_ActiveSheetChanged);
            m_FpSpread.EditModeOff += new EventHandler(FpSpread_EditModeOff);
            m_FpSpread.ContentChanged += new EventHandler(FpSpread_ContentChanged);
            m_FpSpread.MouseUp += new MouseEventHandler(FpSpread_MouseUp);

            m_FormulaEditor.KeyDown += new KeyEventHandler(FormulaEditor_KeyDown);
            m_AcceptButton.Click += new EventHandler(AcceptButton_Click);
            m_CancelButton.Click += new EventHandler(CancelButton_Click);

            ApplyViewSettings();
        }
        #endregion

        #region properties
        public FpSpread FpSpread
        {
            get { return m_FpSpread; }
        }

        public SheetView ActiveSheet
        {
            get { return m_FpSpread.ActiveSheet; }
        }

        public StyleHelper StyleHelper
        {
            get { return m_StyleHelper; }
        }

        public Control FormulaEditor
        {
            get { return m_FormulaEditor; }
        }

        /// <summary>
        /// A strip of square images, as high as it is: the formula bar's cancel and accept buttons.
        /// </summary>
        public Image FormulaImages
        {
            get { return m_FormulaImages; }
            set
            {
                m_FormulaImages = value;
                SetButtonImage(m_CancelButton, 0, "X");
                SetButtonImage(m_AcceptButton, 1, "V");
            }
        }

        /// <summary>
        /// While set, every sheet is protected: its locked cells cannot be edited, from the grid or
        /// from the formula bar.
        /// </summary>
        public bool ActiveSheetProtect
        {
            get { return m_ActiveSheetProtect; }
            set
            {
                m_ActiveSheetProtect = value;
                ApplyViewSettings();
            }
        }

        /// <summary>
        /// Right to left.
        /// </summary>
        public bool Hebrew
        {
            get { return m_Hebrew; }
            set
            {
                m_Hebrew = value;
                ApplyViewSettings();
            }
        }

        public bool HideHeaders
        {
            get { return m_HideHeaders; }
            set
            {
                m_HideHeaders = value;
                ApplyViewSettings();
            }
        }

        /// <summary>
        /// Only the cells: no formula bar, headers or grid lines.
        /// </summary>
        public bool MinimalisticView
        {
            get { return m_MinimalisticView; }
            set
            {
                m_MinimalisticView = value;
                m_FormulaPanel.Visible = !value;
                ApplyViewSettings();
            }
        }
        #endregion

        #region load
        /// <summary>
        /// After a file (the grid's own XML or an Excel workbook) was opened into the grid: its
        /// sheets take this control's view settings, and its styles are made the control's own.
        /// </summary>
        public void InitAfterLoad(bool isExcelFile)
        {
            m_FpSpread.UndoManager.Clear();
            ApplyViewSettings();
            m_StyleHelper.AfterReload();
        }

        /// <summary>
        /// Reloads the grid from a saved spread (a layout or a revert snapshot), read from its
        /// start. The caller does the styles.
        /// </summary>
        public void Reopen(Stream stream)
        {
            m_FpSpread.StopCellEditing();
            stream.Seek(0, SeekOrigin.Begin);
            if (!m_FpSpread.Open(stream))
            {
                throw new AceException("The spread could not be read");
            }
            m_FpSpread.UndoManager.Clear();
            ApplyViewSettings();
        }

        /// <summary>
        /// A new, empty spread of one sheet. The first sheet is kept, and with it the functions
        /// registered on its data model.
        /// </summary>
        public void ClearSpread()
        {
            m_FpSpread.StopCellEditing();
            m_CopiedStyles = null;
            SheetViewCollection sheets = m_FpSpread.Sheets;
            while (sheets.Count > 1)
            {
                sheets.RemoveAt(sheets.Count - 1);
            }

            SheetView sheet = sheets[0];
            sheet.ClearRange(-1, -1, -1, -1, false);
            DefaultSheetStyleModel styleModel = sheet.Models.Style as DefaultSheetStyleModel;
            styleModel.SetDirectInfo(-1, -1, null);
            for (int col = 0; col < sheet.ColumnCount; col++)
            {
                styleModel.SetDirectInfo(-1, col, null);
                sheet.Columns[col].Visible = true;
            }
            for (int row = 0; row < sheet.RowCount; row++)
            {
                styleModel.SetDirectInfo(row, -1, null);
                sheet.Rows[row].Visible = true;
            }
            sheet.RowCount = DefaultRowCount;
            sheet.ColumnCount = DefaultColumnCount;
            sheet.SheetName = "Sheet1";
            sheet.ClearSelection();
            sheet.SetActiveCell(0, 0);

            m_StyleHelper.Reset();
            m_FpSpread.UndoManager.Clear();
            ApplyViewSettings();
        }
        #endregion

        #region view
        /// <summary>
        /// Grid lines show except in the minimalistic view.
        /// </summary>
        public void SetGridLine()
        {
            foreach (SheetView sheet in m_FpSpread.Sheets)
            {
                sheet.ShowGridLines = !m_MinimalisticView;
            }
        }

        /// <summary>
        /// The formula bar can edit the active cell unless the sheet is protected and the cell is
        /// locked; called when the cell's locking may have changed.
        /// </summary>
        public void ActiveCellLockingChanged()
        {
            Cell cell = GetActiveCell();
            m_FormulaEditor.ReadOnly = m_ActiveSheetProtect && cell != null && cell.Locked;
            m_AcceptButton.Enabled = !m_FormulaEditor.ReadOnly;
        }

        private void ApplyViewSettings()
        {
            foreach (SheetView sheet in m_FpSpread.Sheets)
            {
                sheet.Protect = m_ActiveSheetProtect;
                sheet.RowHeaderVisible = !m_HideHeaders && !m_MinimalisticView;
                sheet.ColumnHeaderVisible = !m_HideHeaders && !m_MinimalisticView;
            }
            SetGridLine();
            m_FpSpread.RightToLeft = m_Hebrew ? RightToLeft.Yes : RightToLeft.No;
            UpdateFormulaBar();
        }

        private void UpdateFormulaBar()
        {
            Cell cell = GetActiveCell();
            if (cell == null)
            {
                m_CellNameLabel.Text = string.Empty;
                m_FormulaEditor.Text = string.Empty;
            }
            else
            {
                m_CellNameLabel.Text = cell.Column.Label + cell.Row.Label;
                string formula = cell.Formula;
                m_FormulaEditor.Text = string.IsNullOrEmpty(formula) ? GeneralCellType.FormatGeneral(cell.Value) : "=" + formula;
            }
            ActiveCellLockingChanged();
        }

        private void SetButtonImage(Button button, int index, string text)
        {
            Image image = null;
            if (m_FormulaImages != null && (index + 1) * m_FormulaImages.Height <= m_FormulaImages.Width)
            {
                int size = m_FormulaImages.Height;
                image = new Bitmap(size, size);
                using (Graphics g = Graphics.FromImage(image))
                {
                    g.DrawImage(m_FormulaImages, new Rectangle(0, 0, size, size), new Rectangle(index * size, 0, size, size), GraphicsUnit.Pixel);
                }
            }
            button.Image = image;
            button.Text = image == null ? text : string.Empty;
        }
        #endregion

        #region cells and selection
        public Cell GetActiveCell()
        {
            SheetView sheet = ActiveSheet;
            return sheet == null ? null : sheet.ActiveCell;
        }

        public CellRange[] GetSelectedCells(bool nullIfNoSelection)
        {
            return GetSelectedCells(nullIfNoSelection, false);
        }

        /// <summary>
        /// The selected ranges of the active sheet. With no selection: null when nullIfNoSelection,
        /// else the active cell. Whole rows, columns or the whole sheet keep their -1 marks when
        /// keepWhole, else they are cut to the sheet's rows and columns.
        /// </summary>
        public CellRange[] GetSelectedCells(bool nullIfNoSelection, bool keepWhole)
        {
            SheetView sheet = ActiveSheet;
            if (sheet == null)
            {
                return null;
            }

            CellRange[] ranges = sheet.GetSelections();
            if (ranges.Length == 0)
            {
                if (nullIfNoSelection || sheet.ActiveCell == null)
                {
                    return null;
                }
                return new CellRange[] { new CellRange(sheet.ActiveRowIndex, sheet.ActiveColumnIndex, 1, 1) };
            }

            if (!keepWhole)
            {
                for (int i = 0; i < ranges.Length; i++)
                {
                    CellRange cr = ranges[i];
                    ranges[i] = new CellRange(
                        cr.Row < 0 ? 0 : cr.Row, cr.Column < 0 ? 0 : cr.Column,
                        cr.Row < 0 ? sheet.RowCount : cr.RowCount, cr.Column < 0 ? sheet.ColumnCount : cr.ColumnCount);
                }
            }
            return ranges;
        }

        /// <summary>
        /// What lies under the mouse: a row or column header, the cells, or the sheet (the corner
        /// and the area past the cells). Cells inside selected whole rows or columns count as those.
        /// </summary>
        public ActionArea GeHitArea()
        {
            Point at = m_FpSpread.PointToClient(Control.MousePosition);
            CellRange hit = m_FpSpread.GetCellFromPixel(0, 0, at.X, at.Y);
            if (hit == null)
            {
                return ActionArea.Sheet;
            }
            if (hit.Row < 0)
            {
                return ActionArea.Column;
            }
            if (hit.Column < 0)
            {
                return ActionArea.Row;
            }

            CellRange[] ranges = GetSelectedCells(true, true);
            if (ranges != null)
            {
                foreach (CellRange cr in ranges)
                {
                    bool inRows = cr.Row < 0 || (hit.Row >= cr.Row && hit.Row < cr.Row + cr.RowCount);
                    bool inColumns = cr.Column < 0 || (hit.Column >= cr.Column && hit.Column < cr.Column + cr.ColumnCount);
                    if (!inRows || !inColumns)
                    {
                        continue;
                    }
                    if (cr.Row < 0 && cr.Column < 0)
                    {
                        return ActionArea.Sheet;
                    }
                    if (cr.Column < 0)
                    {
                        return ActionArea.Row;
                    }
                    if (cr.Row < 0)
                    {
                        return ActionArea.Column;
                    }
                }
            }
            return ActionArea.Cells;
        }
        #endregion

        #region editing commands
        public void ClipboardCopy()
        {
            ActiveSheet.ClipboardCopy();
        }

        /// <summary>
        /// Copies the first selected range and clears its values and formulas (undoably); on a
        /// protected sheet it only copies.
        /// </summary>
        public void ClipboardCut()
        {
            ActiveSheet.ClipboardCopy();
            if (m_ActiveSheetProtect)
            {
                return;
            }
            ClearRanges(new CellRange[] { GetSelectedCells(false, false)[0] });
        }

        /// <summary>
        /// Clears the values and formulas of the selected cells (undoably), not on a protected
        /// sheet.
        /// </summary>
        public void ClearCells()
        {
            if (m_ActiveSheetProtect)
            {
                return;
            }
            ClearRanges(GetSelectedCells(false, false));
        }

        private void ClearRanges(CellRange[] ranges)
        {
            m_FpSpread.StopCellEditing();
            foreach (CellRange cr in ranges)
            {
                m_FpSpread.UndoManager.PerformUndoAction(new ClearCellsAction(this, cr));
                OnUserUpdatedCell(cr);
            }
        }

        /// <summary>
        /// Inserts as many rows (or columns) as are selected, before them. Returns an error text,
        /// or null.
        /// </summary>
        public string Insert(ActionArea area)
        {
            return ForEachSelectedAxisRange(area, delegate(SheetView sheet, bool rows, int index, int count)
            {
                if (rows)
                {
                    sheet.AddRows(index, count);
                }
                else
                {
                    sheet.AddColumns(index, count);
                }
            });
        }

        /// <summary>
        /// Removes the selected rows (or columns). Returns an error text, or null.
        /// </summary>
        public string Remove(ActionArea area)
        {
            return ForEachSelectedAxisRange(area, delegate(SheetView sheet, bool rows, int index, int count)
            {
                if (rows)
                {
                    sheet.RemoveRows(index, count);
                }
                else
                {
                    sheet.RemoveColumns(index, count);
                }
            });
        }

        /// <summary>
        /// Hides the selected rows (or columns). Returns an error text, or null.
        /// </summary>
        public string Hide(ActionArea area)
        {
            return ForEachSelectedAxisRange(area, delegate(SheetView sheet, bool rows, int index, int count)
            {
                SetVisible(sheet, rows, index, count, false);
            });
        }

        /// <summary>
        /// Shows the hidden rows (or columns) from the first to the last selected one; for the
        /// cells both, for the sheet all of them. Returns an error text, or null.
        /// </summary>
        public string UnHide(ActionArea area)
        {
            if (m_ActiveSheetProtect)
            {
                return SheetLockedError;
            }

            SheetView sheet = ActiveSheet;
            CellRange[] ranges = GetSelectedCells(false, true);
            if (area == ActionArea.Sheet)
            {
                ranges = new CellRange[] { new CellRange(-1, -1, -1, -1) };
            }
            else if (area != ActionArea.Row && area != ActionArea.Column && area != ActionArea.Cells)
            {
                return SelectRowsOrColumnsError;
            }

            if (area != ActionArea.Column)
            {
                int first, count;
                Bounds(ranges, true, sheet.RowCount, out first, out count);
                SetVisible(sheet, true, first, count, true);
            }
            if (area != ActionArea.Row)
            {
                int first, count;
                Bounds(ranges, false, sheet.ColumnCount, out first, out count);
                SetVisible(sheet, false, first, count, true);
            }
            OnUserUpdatedCell(null);
            return null;
        }

        private delegate void AxisAction(SheetView sheet, bool rows, int index, int count);

        /// <summary>
        /// Runs the action on the rows (area Row) or columns (area Column) of each selected range,
        /// the last range first so that the indexes of the others stay right.
        /// </summary>
        private string ForEachSelectedAxisRange(ActionArea area, AxisAction action)
        {
            if (m_ActiveSheetProtect)
            {
                return SheetLockedError;
            }
            if (area != ActionArea.Row && area != ActionArea.Column)
            {
                return SelectRowsOrColumnsError;
            }

            bool rows = area == ActionArea.Row;
            SheetView sheet = ActiveSheet;
            List<CellRange> ranges = new List<CellRange>(GetSelectedCells(false, true));
            foreach (CellRange cr in ranges)
            {
                if ((rows ? cr.Row : cr.Column) < 0)
                {
                    return WholeSheetError;
                }
            }
            ranges.Sort(delegate(CellRange a, CellRange b) { return rows ? b.Row.CompareTo(a.Row) : b.Column.CompareTo(a.Column); });

            m_FpSpread.StopCellEditing();
            foreach (CellRange cr in ranges)
            {
                if (rows)
                {
                    action(sheet, true, cr.Row, cr.RowCount);
                }
                else
                {
                    action(sheet, false, cr.Column, cr.ColumnCount);
                }
            }
            OnUserUpdatedCell(ranges[0]);
            return null;
        }

        private static void Bounds(CellRange[] ranges, bool rows, int total, out int first, out int count)
        {
            int start = total, end = 0;
            foreach (CellRange cr in ranges)
            {
                int index = rows ? cr.Row : cr.Column;
                if (index < 0)
                {
                    start = 0;
                    end = total;
                    break;
                }
                start = Math.Min(start, index);
                end = Math.Max(end, index + (rows ? cr.RowCount : cr.ColumnCount));
            }
            first = start;
            count = Math.Max(0, end - start);
        }

        private static void SetVisible(SheetView sheet, bool rows, int index, int count, bool visible)
        {
            for (int i = index; i < index + count; i++)
            {
                if (rows)
                {
                    sheet.Rows[i].Visible = visible;
                }
                else
                {
                    sheet.Columns[i].Visible = visible;
                }
            }
        }

        /// <summary>
        /// A clear of the values and formulas of a range; undo puts them back.
        /// </summary>
        private class ClearCellsAction : DoUndoActionBase
        {
            public ClearCellsAction(SpreadControl spreadCtrl, CellRange range)
                : base(spreadCtrl, range, ClipboardPasteOptions.All)
            {
            }

            public override bool PerformUndoAction(object sender)
            {
                if (!SaveUndoState())
                {
                    return false;
                }
                Sheet.ClearRange(CellRange.Row, CellRange.Column, CellRange.RowCount, CellRange.ColumnCount, true);
                return true;
            }
        }
        #endregion

        #region copy style
        /// <summary>
        /// The format painter. On: the styles of the first selected range are kept, and the next
        /// range the user selects with the mouse gets them (repeated over it when it is larger);
        /// then the painter turns off and CopyStyleOff is raised. Off: nothing is painted.
        /// </summary>
        public void CopyStyle(bool on)
        {
            m_CopiedStyles = null;
            if (!on)
            {
                return;
            }

            CellRange[] ranges = GetSelectedCells(false, false);
            if (ranges == null)
            {
                OnCopyStyleOff();
                return;
            }
            CellRange source = ranges[0];
            m_CopiedStyles = new SharedStyleInfo[source.RowCount, source.ColumnCount];
            for (int i = 0; i < source.RowCount; i++)
            {
                for (int j = 0; j < source.ColumnCount; j++)
                {
                    m_CopiedStyles[i, j] = m_StyleHelper.GetCompositeStyle(source.Row + i, source.Column + j);
                }
            }
        }

        private void PasteCopiedStyle()
        {
            SharedStyleInfo[,] styles = m_CopiedStyles;
            m_CopiedStyles = null;
            int rows = styles.GetLength(0), columns = styles.GetLength(1);
            foreach (CellRange target in GetSelectedCells(false, false))
            {
                for (int i = 0; i < target.RowCount; i++)
                {
                    for (int j = 0; j < target.ColumnCount; j++)
                    {
                        CellRange cell = new CellRange(target.Row + i, target.Column + j, 1, 1);
                        SharedStyleInfo style = (SharedStyleInfo)styles[i % rows, j % columns].Clone();
                        m_FpSpread.UndoManager.PerformUndoAction(new StyleHelper.SetSharedStyleAction(this, cell, style, null));
                    }
                }
                OnUserUpdatedCell(target);
            }
            OnCopyStyleOff();
        }

        private void OnCopyStyleOff()
        {
            if (CopyStyleOff != null)
            {
                CopyStyleOff(this, EventArgs.Empty);
            }
        }
        #endregion

        #region event handlers
        private void OnUserUpdatedCell(CellRange cells)
        {
            UpdateFormulaBar();
            if (UserUpdatedCell != null)
            {
                UserUpdatedCell(this, m_FpSpread.ActiveSheetIndex, cells);
            }
        }

        private void FpSpread_Change(object sender, ChangeEventArgs e)
        {
            if (e.Sheet == ActiveSheet)
            {
                OnUserUpdatedCell(e.Range);
            }
        }

        private void FpSpread_SelectionChanged(object sender, EventArgs e)
        {
            UpdateFormulaBar();
        }

        private void FpSpread_EditModeOff(object sender, EventArgs e)
        {
            UpdateFormulaBar();
        }

        // A drop, an undo or a recalculation may change the active cell; what the user is typing
        // in the bar stays.
        private void FpSpread_ContentChanged(object sender, EventArgs e)
        {
            if (!m_FormulaEditor.Focused)
            {
                UpdateFormulaBar();
            }
        }

        private void FpSpread_ActiveSheetChanged(object sender, EventArgs e)
        {
            UpdateFormulaBar();
            if (ActiveSheetChanged != null)
            {
                ActiveSheetChanged(this, EventArgs.Empty);
            }
        }

        private void FpSpread_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && m_CopiedStyles != null)
            {
                PasteCopiedStyle();
            }
        }

        private void FormulaEditor_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                CommitFormulaEditor();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                UpdateFormulaBar();
            }
            else
            {
                return;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
            m_FpSpread.Focus();
        }

        private void AcceptButton_Click(object sender, EventArgs e)
        {
            CommitFormulaEditor();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            UpdateFormulaBar();
        }

        /// <summary>
        /// Puts the formula bar's text into the active cell as typed: "=..." is a formula,
        /// anything else a value.
        /// </summary>
        private void CommitFormulaEditor()
        {
            Cell cell = GetActiveCell();
            if (cell == null || m_FormulaEditor.ReadOnly)
            {
                return;
            }

            string text = m_FormulaEditor.Text;
            SheetView sheet = ActiveSheet;
            int row = sheet.ActiveRowIndex, col = sheet.ActiveColumnIndex;
            if (text.StartsWith("=") && text.Length > 1)
            {
                sheet.SetValue(row, col, null);
                sheet.SetFormula(row, col, text.Substring(1));
            }
            else
            {
                sheet.SetFormula(row, col, null);
                sheet.SetText(row, col, text);
            }
            OnUserUpdatedCell(new CellRange(row, col, 1, 1));
        }
        #endregion

        #region utility
        /// <summary>
        /// A deep copy: Clone when the object has it, else through binary serialization.
        /// </summary>
        public static object CloneObject(object obj)
        {
            if (obj == null)
            {
                return null;
            }
            ICloneable cloneable = obj as ICloneable;
            if (cloneable != null)
            {
                return cloneable.Clone();
            }
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, obj);
                ms.Seek(0, SeekOrigin.Begin);
                return bf.Deserialize(ms);
            }
        }
        #endregion

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.m_FpSpread = new FarPoint.Win.Spread.FpSpread();
            this.m_FormulaPanel = new System.Windows.Forms.Panel();
            this.m_CellNameLabel = new System.Windows.Forms.Label();
            this.m_CancelButton = new System.Windows.Forms.Button();
            this.m_AcceptButton = new System.Windows.Forms.Button();
            this.m_FormulaEditor = new System.Windows.Forms.TextBox();
            this.m_FormulaPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_FormulaEditor
            // 
            this.m_FormulaEditor.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_FormulaEditor.Name = "m_FormulaEditor";
            this.m_FormulaEditor.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_FormulaEditor.TabIndex = 3;
            // 
            // m_AcceptButton
            // 
            this.m_AcceptButton.Dock = System.Windows.Forms.DockStyle.Left;
            this.m_AcceptButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.m_AcceptButton.FlatAppearance.BorderSize = 0;
            this.m_AcceptButton.Name = "m_AcceptButton";
            this.m_AcceptButton.Size = new System.Drawing.Size(22, 22);
            this.m_AcceptButton.TabIndex = 2;
            this.m_AcceptButton.Text = "V";
            // 
            // m_CancelButton
            // 
            this.m_CancelButton.Dock = System.Windows.Forms.DockStyle.Left;
            this.m_CancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.m_CancelButton.FlatAppearance.BorderSize = 0;
            this.m_CancelButton.Name = "m_CancelButton";
            this.m_CancelButton.Size = new System.Drawing.Size(22, 22);
            this.m_CancelButton.TabIndex = 1;
            this.m_CancelButton.Text = "X";
            // 
            // m_CellNameLabel
            // 
            this.m_CellNameLabel.Dock = System.Windows.Forms.DockStyle.Left;
            this.m_CellNameLabel.Name = "m_CellNameLabel";
            this.m_CellNameLabel.Size = new System.Drawing.Size(60, 22);
            this.m_CellNameLabel.TabIndex = 0;
            this.m_CellNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // m_FormulaPanel
            // 
            this.m_FormulaPanel.Controls.Add(this.m_FormulaEditor);
            this.m_FormulaPanel.Controls.Add(this.m_AcceptButton);
            this.m_FormulaPanel.Controls.Add(this.m_CancelButton);
            this.m_FormulaPanel.Controls.Add(this.m_CellNameLabel);
            this.m_FormulaPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.m_FormulaPanel.Name = "m_FormulaPanel";
            this.m_FormulaPanel.Size = new System.Drawing.Size(588, 22);
            this.m_FormulaPanel.TabIndex = 0;
            // 
            // m_FpSpread
            // 
            this.m_FpSpread.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_FpSpread.Name = "m_FpSpread";
            this.m_FpSpread.TabIndex = 1;
            // 
            // SpreadControl
            // 
            this.Controls.Add(this.m_FpSpread);
            this.Controls.Add(this.m_FormulaPanel);
            this.Name = "SpreadControl";
            this.Size = new System.Drawing.Size(588, 438);
            this.m_FormulaPanel.ResumeLayout(false);
            this.m_FormulaPanel.PerformLayout();
            this.ResumeLayout(false);
        }
        #endregion
    }
}
