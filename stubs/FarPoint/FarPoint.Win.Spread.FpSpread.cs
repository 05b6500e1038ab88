// Stand-in for FarPoint Spread: the FpSpread control, a sheet grid (DataGridView) with sheet tabs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;

namespace FarPoint.Win.Spread
{
    /// <summary>
    /// A workbook of sheets shown as an editable grid: the active sheet's cells in a virtual-mode
    /// DataGridView and a strip of sheet tabs below it.
    /// </summary>
    public partial class FpSpread : System.Windows.Forms.Control
    {
        private const int DefaultColumnWidth = 64;
        private const int DefaultRowHeight = 20;

        private GridView m_Grid;
        private ToolStrip m_Tabs;
        private SheetViewCollection m_Sheets;
        private NamedStyleCollection m_NamedStyles = new NamedStyleCollection();
        private SpreadSkin m_Skin = new SpreadSkin();
        private InputMap m_InputMap = new InputMap();
        private ActionMap m_ActionMap = new ActionMap();
        private int m_ActiveIndex;
        private float m_Zoom = 1f;
        private TabStripPolicy m_TabStripPolicy = TabStripPolicy.AsNeeded;
        private bool m_Syncing;
        private bool m_LayoutPending;
        private bool m_RaisingSelection;
        private CellRange m_HeaderSelection;
        private bool m_ContentPending;

        public FpSpread()
        {
            m_Sheets = new SheetViewCollection(this);
            UndoManager = new UndoManager(this);
            AllowUserFormulas = true;

            m_Grid = new GridView(this);
            m_Grid.Dock = DockStyle.Fill;
            m_Grid.VirtualMode = true;
            m_Grid.AllowUserToAddRows = false;
            m_Grid.AllowUserToDeleteRows = false;
            m_Grid.AllowUserToOrderColumns = false;
            m_Grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            m_Grid.MultiSelect = true;
            m_Grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            m_Grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.Disable;
            m_Grid.RowHeadersWidth = 50;
            m_Grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            m_Grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            m_Grid.BorderStyle = BorderStyle.None;
            m_Grid.CellValueNeeded += Grid_CellValueNeeded;
            m_Grid.CellValuePushed += Grid_CellValuePushed;
            m_Grid.CellBeginEdit += Grid_CellBeginEdit;
            m_Grid.CellEndEdit += Grid_CellEndEdit;
            m_Grid.EditingControlShowing += Grid_EditingControlShowing;
            m_Grid.CellPainting += Grid_CellPainting;
            m_Grid.CellMouseClick += Grid_CellMouseClick;
            m_Grid.CellMouseDown += (s, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) m_HeaderSelection = null; };
            m_Grid.ColumnHeaderMouseClick += (s, e) => { if (e.Button == MouseButtons.Left) SelectHeader(new CellRange(-1, e.ColumnIndex, -1, 1)); };
            m_Grid.SelectionChanged += Grid_SelectionChanged;
            m_Grid.CurrentCellChanged += (s, e) => { if (!m_Syncing) m_HeaderSelection = null; Grid_SelectionChanged(s, e); };
            m_Grid.ColumnWidthChanged += (s, e) => { if (!m_Syncing) ActiveSheet.GetAxis(false, e.Column.Index, true).Size = (int)(e.Column.Width / m_Zoom); };
            m_Grid.RowHeightChanged += (s, e) => { if (!m_Syncing) ActiveSheet.GetAxis(true, e.Row.Index, true).Size = (int)(e.Row.Height / m_Zoom); };
            m_Grid.KeyDown += Grid_KeyDown;
            m_Grid.KeyUp += (s, e) => OnKeyUp(e);
            m_Grid.KeyPress += (s, e) => OnKeyPress(e);
            m_Grid.PreviewKeyDown += (s, e) => OnPreviewKeyDown(e);
            m_Grid.MouseDown += (s, e) => OnMouseDown(Translate(e));
            m_Grid.MouseUp += (s, e) => { MouseEventArgs t = Translate(e); SelectRowHeader(t); OnMouseUp(t); };
            m_Grid.MouseClick += (s, e) => OnMouseClick(Translate(e));
            m_Grid.MouseDoubleClick += (s, e) => OnMouseDoubleClick(Translate(e));

            m_Tabs = new ToolStrip();
            m_Tabs.Dock = DockStyle.Bottom;
            m_Tabs.GripStyle = ToolStripGripStyle.Hidden;
            m_Tabs.RenderMode = ToolStripRenderMode.System;

            Controls.Add(m_Grid);
            Controls.Add(m_Tabs);
            m_Sheets.Add(new SheetView("Sheet1"));
        }

        #region events
        public event EditorNotifyEventHandler ButtonClicked;
        public event EditorNotifyEventHandler ComboCloseUp;
        public event EventHandler EditModeOn;
        public event EventHandler EditModeOff;
        /// <summary>A user changed cells.</summary>
        public event ChangeEventHandler Change;
        public event EventHandler SelectionChanged;
        public event EventHandler ActiveSheetChanged;
        /// <summary>Cells of the active sheet changed, by anyone (raised once the current message is done).</summary>
        public event EventHandler ContentChanged;

        internal void RaiseChange(SheetView sheet, CellRange range)
        {
            if (Change != null) Change(this, new ChangeEventArgs(sheet, range));
        }
        #endregion

        #region properties
        public SheetViewCollection Sheets { get { return m_Sheets; } }

        public SheetView ActiveSheet
        {
            get { return m_Sheets.Count == 0 ? null : m_Sheets[m_ActiveIndex]; }
            set
            {
                int i = m_Sheets.IndexOf(value);
                if (i >= 0) ActiveSheetIndex = i;
            }
        }

        public int ActiveSheetIndex
        {
            get { return m_ActiveIndex; }
            set
            {
                if (value < 0 || value >= m_Sheets.Count || value == m_ActiveIndex) return;
                StopCellEditing();
                m_ActiveIndex = value;
                SyncAll();
                if (ActiveSheetChanged != null) ActiveSheetChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>Whether typed text starting with "=" is a formula.</summary>
        public bool AllowUserFormulas { get; set; }

        /// <summary>Named styles shared by all the sheets.</summary>
        public NamedStyleCollection NamedStyles
        {
            get { return m_NamedStyles; }
            set
            {
                m_NamedStyles = value ?? new NamedStyleCollection();
                foreach (SheetView s in m_Sheets) s.StyleModel.NamedStyles = m_NamedStyles;
            }
        }

        public SpreadSkin Skin
        {
            get { return m_Skin; }
            set { m_Skin = value ?? new SpreadSkin(); m_Grid.Invalidate(); }
        }

        public object FocusRenderer { get; set; }

        public UndoManager UndoManager { get; private set; }

        public float ZoomFactor
        {
            get { return m_Zoom; }
            set
            {
                if (value <= 0) return;
                m_Zoom = value;
                SyncAll();
            }
        }

        public TabStripPolicy TabStripPolicy
        {
            get { return m_TabStripPolicy; }
            set { m_TabStripPolicy = value; SyncTabs(); }
        }

        public bool EditMode
        {
            get { return m_Grid.IsCurrentCellInEditMode; }
            set
            {
                if (value == m_Grid.IsCurrentCellInEditMode) return;
                if (value) m_Grid.BeginEdit(true);
                else m_Grid.EndEdit();
            }
        }

        public override bool AllowDrop
        {
            get { return base.AllowDrop; }
            set
            {
                base.AllowDrop = value;
                m_Grid.AllowDrop = value;
            }
        }
        #endregion

        public void StopCellEditing()
        {
            if (m_Grid.IsCurrentCellInEditMode) m_Grid.EndEdit();
        }

        public ActionMap GetActionMap()
        {
            return m_ActionMap;
        }

        /// <summary>
        /// The mode argument is ignored in this stub, so every InputMapMode gives the same single
        /// map; Spread keeps a separate input map for each mode.
        /// </summary>
        public InputMap GetInputMap(InputMapMode mode)
        {
            return m_InputMap;
        }

        /// <summary>
        /// The cell under a point of this control (Row -1 on a column header, Column -1 on a row
        /// header), or null.
        /// </summary>
        public CellRange GetCellFromPixel(int rowViewportIndex, int columnViewportIndex, int x, int y)
        {
            // The two viewport indexes are ignored in this stub, and the point is tested against
            // the one grid; Spread resolves the point within the row and column viewport those
            // indexes name.
            DataGridView.HitTestInfo hit = m_Grid.HitTest(x - m_Grid.Left, y - m_Grid.Top);
            switch (hit.Type)
            {
                case DataGridViewHitTestType.Cell: return new CellRange(hit.RowIndex, hit.ColumnIndex, 1, 1);
                case DataGridViewHitTestType.ColumnHeader: return new CellRange(-1, hit.ColumnIndex, -1, 1);
                case DataGridViewHitTestType.RowHeader: return new CellRange(hit.RowIndex, -1, 1, -1);
            }
            return null;
        }

        /// <summary>The screen rectangle of a cell of the active sheet, relative to this control.</summary>
        public Rectangle GetCellRectangle(int row, int column)
        {
            SyncIfPending();
            if (row < 0 || column < 0 || row >= m_Grid.RowCount || column >= m_Grid.ColumnCount) return Rectangle.Empty;
            Rectangle r = m_Grid.GetCellDisplayRectangle(column, row, false);
            r.Offset(m_Grid.Location);
            return r;
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            m_Grid.Focus();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SyncAll();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            SyncAll();
        }

        protected override void OnRightToLeftChanged(EventArgs e)
        {
            base.OnRightToLeftChanged(e);
            SyncAll();
        }

        /// <summary>
        /// The grid inside: drags over it are the spread's own (raised by FpSpread only once,
        /// whoever listens to the grid).
        /// </summary>
        private class GridView : DataGridView
        {
            private FpSpread m_Spread;

            /// <summary>Set while a key or click is handled that must not start the cell editor.</summary>
            internal bool NoEdit;
            /// <summary>Set while Escape ends an edit: the editor's text is not stored.</summary>
            internal bool CancellingEdit;

            public GridView(FpSpread spread)
            {
                m_Spread = spread;
            }

            // Only a key going down (not Shift) or a printable character starts the editor, and
            // not with Ctrl or Alt held: shortcuts, control characters and key releases run as keys.
            protected override bool ProcessKeyEventArgs(ref Message m)
            {
                int key = (int)m.WParam;
                NoEdit = (ModifierKeys & (Keys.Control | Keys.Alt)) != 0 || !(m.Msg == 0x100 && key != (int)Keys.ShiftKey || m.Msg == 0x102 && key >= 32);
                try { return base.ProcessKeyEventArgs(ref m); }
                finally { NoEdit = false; }
            }

            // Escape drops what the editor holds and ends the edit as a commit does.
            protected override bool ProcessDataGridViewKey(KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Escape || !IsCurrentCellInEditMode) return base.ProcessDataGridViewKey(e);
                CancellingEdit = true;
                try { EndEdit(); }
                finally { CancellingEdit = false; }
                Focus();
                return true;
            }

            // Only a left click may start the editor.
            protected override void OnMouseDown(MouseEventArgs e)
            {
                NoEdit = e.Button != MouseButtons.Left;
                try { base.OnMouseDown(e); }
                finally { NoEdit = false; }
            }

            protected override void OnDragEnter(DragEventArgs e) { m_Spread.OnDragEnter(e); }
            protected override void OnDragOver(DragEventArgs e) { m_Spread.OnDragOver(e); }
            protected override void OnDragDrop(DragEventArgs e) { m_Spread.OnDragDrop(e); }
            protected override void OnDragLeave(EventArgs e) { m_Spread.OnDragLeave(e); }
        }

        private MouseEventArgs Translate(MouseEventArgs e)
        {
            return new MouseEventArgs(e.Button, e.Clicks, e.X + m_Grid.Left, e.Y + m_Grid.Top, e.Delta);
        }

        #region sheet notifications
        internal void SheetsChanged()
        {
            if (m_ActiveIndex >= m_Sheets.Count) m_ActiveIndex = Math.Max(0, m_Sheets.Count - 1);
            SyncAll();
        }

        internal void SheetLayoutChanged(SheetView sheet)
        {
            if (sheet == ActiveSheet) SyncAll();
            else SyncTabs();
        }

        internal void SheetContentChanged(SheetView sheet)
        {
            if (sheet != ActiveSheet) return;
            m_Grid.Invalidate();
            if (m_ContentPending || ContentChanged == null || !IsHandleCreated) return;
            m_ContentPending = true;
            BeginInvoke(new MethodInvoker(() => { m_ContentPending = false; ContentChanged(this, EventArgs.Empty); }));
        }

        internal void SheetSelectionChanged(SheetView sheet)
        {
            if (sheet != ActiveSheet || m_Syncing || m_RaisingSelection) return;
            if (!m_LayoutPending && IsHandleCreated) SyncSelection();
            m_RaisingSelection = true;
            try
            {
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            }
            finally
            {
                m_RaisingSelection = false;
            }
        }
        #endregion

        #region grid synchronisation
        // Rebuilds the grid from the active sheet, once the current message is done.
        private void SyncAll()
        {
            if (m_LayoutPending) return;
            if (!IsHandleCreated)
            {
                SyncTabs();
                return;
            }
            m_LayoutPending = true;
            BeginInvoke(new MethodInvoker(SyncIfPending));
        }

        private void SyncIfPending()
        {
            if (!m_LayoutPending) return;
            m_LayoutPending = false;
            SyncGrid();
            SyncTabs();
            SyncSelection();
        }

        private void SyncGrid()
        {
            SheetView sheet = ActiveSheet;
            m_Syncing = true;
            int firstRow = m_Grid.FirstDisplayedScrollingRowIndex, firstColumn = m_Grid.FirstDisplayedScrollingColumnIndex;
            try
            {
                if (m_Grid.IsCurrentCellInEditMode) m_Grid.EndEdit();
                m_Grid.CurrentCell = null;
                m_Grid.RowCount = 0;
                if (sheet == null)
                {
                    m_Grid.ColumnCount = 0;
                    return;
                }
                Font f = Font;
                m_Grid.Font = m_Zoom == 1f ? f : new Font(f.FontFamily, f.Size * m_Zoom, f.Style);
                m_Grid.ColumnHeadersDefaultCellStyle.Font = m_Grid.Font;
                m_Grid.BackgroundColor = sheet.GrayAreaBackColor;
                m_Grid.RowHeadersVisible = sheet.RowHeaderVisible;
                m_Grid.ColumnHeadersVisible = sheet.ColumnHeaderVisible;
                m_Grid.ColumnHeadersHeight = Math.Max(4, (int)(DefaultRowHeight * m_Zoom));
                m_Grid.RowHeadersWidth = Math.Max(4, (int)(50 * m_Zoom));
                m_Grid.ColumnCount = sheet.ColumnCount;
                for (int c = 0; c < sheet.ColumnCount; c++)
                {
                    DataGridViewColumn col = m_Grid.Columns[c];
                    col.SortMode = DataGridViewColumnSortMode.NotSortable;
                    col.HeaderText = FarPoint.CalcEngine.Formula.ColumnLabel(c);
                    SheetView.AxisInfo a = sheet.GetAxis(false, c, false);
                    col.Width = Math.Max(2, (int)(((a == null || a.Size < 0) ? DefaultColumnWidth : a.Size) * m_Zoom));
                    col.Visible = a == null || a.Visible;
                }
                m_Grid.RowTemplate.Height = Math.Max(2, (int)(DefaultRowHeight * m_Zoom));
                m_Grid.RowCount = sheet.ColumnCount == 0 ? 0 : sheet.RowCount;
                if (sheet.ColumnCount > 0)
                {
                    for (int r = 0; r < sheet.RowCount; r++)
                    {
                        SheetView.AxisInfo a = sheet.GetAxis(true, r, false);
                        if (a == null) continue;
                        if (a.Size >= 0) m_Grid.Rows[r].Height = Math.Max(2, (int)(a.Size * m_Zoom));
                        m_Grid.Rows[r].Visible = a.Visible;
                    }
                }
                if (firstRow > 0 && firstRow < m_Grid.RowCount && m_Grid.Rows[firstRow].Visible) m_Grid.FirstDisplayedScrollingRowIndex = firstRow;
                if (firstColumn > 0 && firstColumn < m_Grid.ColumnCount && m_Grid.Columns[firstColumn].Visible) m_Grid.FirstDisplayedScrollingColumnIndex = firstColumn;
            }
            finally
            {
                m_Syncing = false;
            }
            m_Grid.Invalidate();
        }

        private void SyncTabs()
        {
            m_Tabs.Items.Clear();
            for (int i = 0; i < m_Sheets.Count; i++)
            {
                int index = i;
                ToolStripButton b = new ToolStripButton(m_Sheets[i].SheetName);
                b.Checked = i == m_ActiveIndex;
                b.Click += (s, e) => ActiveSheetIndex = index;
                m_Tabs.Items.Add(b);
            }
            m_Tabs.Visible = m_TabStripPolicy == TabStripPolicy.Always || (m_TabStripPolicy == TabStripPolicy.AsNeeded && m_Sheets.Count > 1);
        }

        // Shows the sheet's active cell and selection in the grid.
        private void SyncSelection()
        {
            SheetView sheet = ActiveSheet;
            if (sheet == null || m_Grid.RowCount == 0 || m_Grid.ColumnCount == 0) return;
            m_Syncing = true;
            try
            {
                int r = Math.Min(sheet.ActiveRowIndex, m_Grid.RowCount - 1), c = Math.Min(sheet.ActiveColumnIndex, m_Grid.ColumnCount - 1);
                if (m_Grid.Rows[r].Visible && m_Grid.Columns[c].Visible) m_Grid.CurrentCell = m_Grid[c, r];
                m_Grid.ClearSelection();
                foreach (CellRange range in sheet.GetSelections())
                {
                    SheetView.Span(range.Row, range.RowCount, m_Grid.RowCount, range.Column, range.ColumnCount, m_Grid.ColumnCount, (i, j) =>
                    {
                        if (i < m_Grid.RowCount && j < m_Grid.ColumnCount) m_Grid[j, i].Selected = true;
                    });
                }
                if (sheet.SelectionCount == 0 && m_Grid.CurrentCell != null) m_Grid.CurrentCell.Selected = true;
            }
            finally
            {
                m_Syncing = false;
            }
            m_Grid.Invalidate();
        }

        private void SelectHeader(CellRange range)
        {
            SheetView sheet = ActiveSheet;
            if (sheet == null) return;
            m_HeaderSelection = range;
            sheet.SetSelectionsFromView(new List<CellRange> { range }, Math.Max(0, range.Row), Math.Max(0, range.Column));
            SyncSelection();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        // A left click on a row header selects the row.
        private void SelectRowHeader(MouseEventArgs e)
        {
            CellRange hit = e.Button == MouseButtons.Left ? GetCellFromPixel(0, 0, e.X, e.Y) : null;
            if (hit != null && hit.Column < 0) SelectHeader(hit);
        }

        // The grid's selection becomes the sheet's: one range when it is a rectangle, else runs per row.
        private void Grid_SelectionChanged(object sender, EventArgs e)
        {
            SheetView sheet = ActiveSheet;
            if (m_Syncing || sheet == null) return;
            List<CellRange> ranges = new List<CellRange>();
            if (m_HeaderSelection != null)
            {
                ranges.Add(m_HeaderSelection);
            }
            else
            {
                SortedDictionary<int, SortedSet<int>> rows = new SortedDictionary<int, SortedSet<int>>();
                int r0 = int.MaxValue, r1 = -1, c0 = int.MaxValue, c1 = -1, n = 0;
                foreach (DataGridViewCell cell in m_Grid.SelectedCells)
                {
                    SortedSet<int> set;
                    if (!rows.TryGetValue(cell.RowIndex, out set)) rows[cell.RowIndex] = set = new SortedSet<int>();
                    set.Add(cell.ColumnIndex);
                    r0 = Math.Min(r0, cell.RowIndex); r1 = Math.Max(r1, cell.RowIndex);
                    c0 = Math.Min(c0, cell.ColumnIndex); c1 = Math.Max(c1, cell.ColumnIndex);
                    n++;
                }
                if (n > 0 && n == (r1 - r0 + 1) * (c1 - c0 + 1))
                {
                    ranges.Add(new CellRange(r0, c0, r1 - r0 + 1, c1 - c0 + 1));
                }
                else
                {
                    foreach (var row in rows)
                    {
                        int start = -1, prev = -2;
                        foreach (int c in row.Value)
                        {
                            if (c != prev + 1)
                            {
                                if (start >= 0) ranges.Add(new CellRange(row.Key, start, 1, prev - start + 1));
                                start = c;
                            }
                            prev = c;
                        }
                        if (start >= 0) ranges.Add(new CellRange(row.Key, start, 1, prev - start + 1));
                    }
                }
            }
            DataGridViewCell cur = m_Grid.CurrentCell;
            sheet.SetSelectionsFromView(ranges, cur != null ? cur.RowIndex : sheet.ActiveRowIndex, cur != null ? cur.ColumnIndex : sheet.ActiveColumnIndex);
            if (ranges.Count > 0) m_Grid.Invalidate();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }
        #endregion

        #region editing
        private bool CanEdit(SheetView sheet, int row, int column, StyleInfo si)
        {
            return !(sheet.Protect && si.Locked);
        }

        private void Grid_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            SheetView sheet = ActiveSheet;
            if (sheet != null) e.Value = sheet.GetText(e.RowIndex, e.ColumnIndex);
        }

        private void Grid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            SheetView sheet = ActiveSheet;
            StyleInfo si = sheet.GetCompositeInfo(e.RowIndex, e.ColumnIndex);
            if (m_Grid.NoEdit || si.CellType is ButtonCellType || si.CellType is CheckBoxCellType || si.CellType is ComboBoxCellType || !CanEdit(sheet, e.RowIndex, e.ColumnIndex, si))
            {
                e.Cancel = true;
                return;
            }
            if (EditModeOn != null) EditModeOn(this, EventArgs.Empty);
        }

        // The editor shows the formula ("=...") or the value as typed.
        private void Grid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            SheetView sheet = ActiveSheet;
            DataGridViewCell cell = m_Grid.CurrentCell;
            if (sheet == null || cell == null) return;
            string f = sheet.GetFormula(cell.RowIndex, cell.ColumnIndex);
            object v = sheet.DataModel.GetValue(cell.RowIndex, cell.ColumnIndex);
            e.Control.Text = !string.IsNullOrEmpty(f) ? "=" + f : GeneralCellType.FormatGeneral(v);
        }

        private void Grid_CellValuePushed(object sender, DataGridViewCellValueEventArgs e)
        {
            SheetView sheet = ActiveSheet;
            if (sheet == null || m_Grid.CancellingEdit) return;
            string text = e.Value == null ? null : e.Value.ToString();
            sheet.SetUserInput(e.RowIndex, e.ColumnIndex, text, AllowUserFormulas);
            RaiseChange(sheet, new CellRange(e.RowIndex, e.ColumnIndex, 1, 1));
        }

        private void Grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (EditModeOff != null) EditModeOff(this, EventArgs.Empty);
        }

        // Buttons, checkboxes and combos act on a left click.
        private void Grid_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            SheetView sheet = ActiveSheet;
            if (sheet == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (e.Button != MouseButtons.Left) return;
            ClickCell(e.RowIndex, e.ColumnIndex);
        }

        /// <summary>
        /// What a left click on a cell does: a button raises ButtonClicked, a checkbox toggles its
        /// value (keeping the cell's formula) and raises ButtonClicked, a combo drops its list.
        /// </summary>
        internal void ClickCell(int row, int column)
        {
            SheetView sheet = ActiveSheet;
            StyleInfo si = sheet.GetCompositeInfo(row, column);
            if (!CanEdit(sheet, row, column, si)) return;
            if (si.CellType is ButtonCellType)
            {
                if (ButtonClicked != null) ButtonClicked(this, new EditorNotifyEventArgs(sheet, row, column));
            }
            else if (si.CellType is CheckBoxCellType)
            {
                bool on = CheckBoxCellType.IsChecked(sheet.GetValue(row, column));
                sheet.SetEditorValue(row, column, !on);
                if (ButtonClicked != null) ButtonClicked(this, new EditorNotifyEventArgs(sheet, row, column));
            }
            else if (si.CellType is ComboBoxCellType)
            {
                DropCombo(sheet, row, column, (ComboBoxCellType)si.CellType);
            }
        }

        private void DropCombo(SheetView sheet, int row, int column, ComboBoxCellType combo)
        {
            if (combo.Items == null || combo.Items.Length == 0) return;
            ContextMenuStrip menu = new ContextMenuStrip();
            for (int i = 0; i < combo.Items.Length; i++)
            {
                int index = i;
                menu.Items.Add(combo.Items[i], null, (s, e) => ChooseComboItem(row, column, index));
            }
            Rectangle r = m_Grid.GetCellDisplayRectangle(column, row, false);
            menu.Show(m_Grid, new Point(r.Left, r.Bottom));
        }

        /// <summary>
        /// Picks an item of a combo cell of the active sheet: the cell's value becomes the item's
        /// (keeping the formula) and ComboCloseUp is raised.
        /// </summary>
        public void ChooseComboItem(int row, int column, int index)
        {
            SheetView sheet = ActiveSheet;
            ComboBoxCellType combo = sheet.GetCompositeInfo(row, column).CellType as ComboBoxCellType;
            if (combo == null || combo.Items == null || index < 0 || index >= combo.Items.Length) return;
            sheet.SetEditorValue(row, column, combo.ValueOf(index));
            if (ComboCloseUp != null) ComboCloseUp(this, new EditorNotifyEventArgs(sheet, row, column));
        }

        private void Grid_KeyDown(object sender, KeyEventArgs e)
        {
            OnKeyDown(e);
            if (e.Handled) return;
            SheetView sheet = ActiveSheet;
            if (sheet == null) return;
            UndoAction action = m_ActionMap.Get(m_InputMap.Get(new Keystroke(e.KeyCode, e.Modifiers)));
            if (action != null)
            {
                UndoManager.PerformUndoAction(action);
            }
            else if (e.Control && e.KeyCode == Keys.C)
            {
                sheet.ClipboardCopy();
            }
            else if (e.Control && e.KeyCode == Keys.X)
            {
                CellRange r = sheet.SelectedOrActive();
                sheet.ClipboardCut();
                RaiseChange(sheet, r);
            }
            else if (e.Control && e.KeyCode == Keys.V)
            {
                UndoManager.PerformUndoAction(new ClipboardPasteUndoAction(ClipboardPasteOptions.All));
            }
            else if (e.Control && e.KeyCode == Keys.Z)
            {
                UndoManager.Undo();
            }
            else if (e.Control && e.KeyCode == Keys.Y)
            {
                UndoManager.Redo();
            }
            else if (e.KeyCode == Keys.Delete && e.Modifiers == Keys.None && !sheet.Protect)
            {
                foreach (CellRange r in sheet.SelectionCount > 0 ? sheet.GetSelections() : new[] { sheet.SelectedOrActive() })
                {
                    sheet.ClearRange(r.Row, r.Column, r.RowCount, r.ColumnCount, true);
                    RaiseChange(sheet, r);
                }
            }
            else
            {
                return;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        #endregion

        #region painting
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            SheetView sheet = ActiveSheet;
            if (sheet == null || e.RowIndex < 0) return;
            Graphics g = e.Graphics;
            if (e.ColumnIndex < 0)
            {
                e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border);
                TextRenderer.DrawText(g, (e.RowIndex + 1).ToString(), m_Grid.Font, e.CellBounds, SystemColors.ControlText,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                e.Handled = true;
                return;
            }
            int row = e.RowIndex, column = e.ColumnIndex;
            e.Handled = true;
            Rectangle r = e.CellBounds;
            CellRange span = sheet.GetSpanCell(row, column);
            if (span != null)
            {
                // Each covered cell paints its part of the whole span, as drawn from the anchor.
                r = SpanBounds(span, row, column, r);
                row = span.Row;
                column = span.Column;
            }
            GraphicsState state = g.Save();
            g.SetClip(e.CellBounds, CombineMode.Intersect);
            PaintCell(g, sheet, row, column, r);
            g.Restore(state);
        }

        private void PaintCell(Graphics g, SheetView sheet, int row, int column, Rectangle r)
        {
            StyleInfo si = sheet.GetCompositeInfo(row, column);
            bool selected = m_Grid[column, row].Selected;
            Color back = si.BackColor.IsEmpty ? SystemColors.Window : si.BackColor;
            if (selected) back = Blend(back, SystemColors.Highlight);
            using (Brush b = new SolidBrush(back)) g.FillRectangle(b, r);
            if (sheet.ShowGridLines)
            {
                using (Pen p = new Pen(m_Grid.GridColor))
                {
                    g.DrawLine(p, r.Left, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
                    g.DrawLine(p, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
                }
            }
            Appearance a = new Appearance();
            a.BackColor = back;
            a.ForeColor = si.ForeColor;
            a.Font = si.Font ?? Font;
            a.HorizontalAlignment = si.HorizontalAlignment;
            a.VerticalAlignment = si.VerticalAlignment;
            a.RightToLeft = RightToLeft == RightToLeft.Yes;
            object value = sheet.GetValue(row, column);
            Rectangle inner = Rectangle.Inflate(r, -1, -1);
            BaseCellType ct = si.CellType ?? new GeneralCellType();
            if (ct is ButtonCellType)
            {
                ControlPaint.DrawButton(g, inner, ButtonState.Normal);
                a.HorizontalAlignment = CellHorizontalAlignment.Center;
                BaseCellType.PaintText(g, inner, a, ct.FormatValue(value), null, m_Zoom, false);
            }
            else if (ct is CheckBoxCellType)
            {
                int size = Math.Min(13, inner.Height - 2);
                Rectangle box = new Rectangle(a.RightToLeft ? inner.Right - size - 2 : inner.Left + 2, inner.Top + (inner.Height - size) / 2, size, size);
                ControlPaint.DrawCheckBox(g, box, CheckBoxCellType.IsChecked(value) ? ButtonState.Checked : ButtonState.Normal);
                Rectangle text = a.RightToLeft ? new Rectangle(inner.Left, inner.Top, inner.Width - size - 4, inner.Height) : new Rectangle(box.Right + 2, inner.Top, inner.Right - box.Right - 2, inner.Height);
                BaseCellType.PaintText(g, text, a, ct.FormatValue(value), null, m_Zoom, false);
            }
            else if (ct is ComboBoxCellType)
            {
                int w = Math.Min(16, inner.Width / 2);
                Rectangle button = new Rectangle(a.RightToLeft ? inner.Left : inner.Right - w, inner.Top, w, inner.Height);
                ControlPaint.DrawComboButton(g, button, ButtonState.Normal);
                Rectangle text = new Rectangle(a.RightToLeft ? button.Right : inner.Left, inner.Top, inner.Width - w, inner.Height);
                BaseCellType.PaintText(g, text, a, ct.FormatValue(value), value, m_Zoom, false);
            }
            else
            {
                ct.PaintCell(g, r, a, value, selected, si.Locked, m_Zoom);
            }
            LineBorder border = si.Border as LineBorder;
            if (border != null) border.Paint(g, r);
            if (m_Grid.CurrentCell != null && m_Grid.CurrentCell.RowIndex == row && m_Grid.CurrentCell.ColumnIndex == column)
            {
                using (Pen p = new Pen(SystemColors.WindowText, 2)) g.DrawRectangle(p, r.Left + 1, r.Top + 1, r.Width - 3, r.Height - 3);
            }
        }

        // The rectangle of a whole span, from the bounds of one of its cells.
        private Rectangle SpanBounds(CellRange span, int row, int column, Rectangle cell)
        {
            int w = 0, h = 0, dx = 0, dy = 0;
            for (int c = span.Column; c < span.Column + span.ColumnCount && c < m_Grid.ColumnCount; c++)
            {
                if (!m_Grid.Columns[c].Visible) continue;
                if (c < column) dx += m_Grid.Columns[c].Width;
                w += m_Grid.Columns[c].Width;
            }
            for (int r = span.Row; r < span.Row + span.RowCount && r < m_Grid.RowCount; r++)
            {
                if (!m_Grid.Rows[r].Visible) continue;
                if (r < row) dy += m_Grid.Rows[r].Height;
                h += m_Grid.Rows[r].Height;
            }
            return new Rectangle(cell.Left - dx, cell.Top - dy, w, h);
        }

        private static Color Blend(Color a, Color b)
        {
            return Color.FromArgb((a.R * 3 + b.R) / 4, (a.G * 3 + b.G) / 4, (a.B * 3 + b.B) / 4);
        }
        #endregion
    }
}
