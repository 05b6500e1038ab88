/*
 * Base for undoable Spread actions that snapshot a cell range before the action runs and restore
 * it by pasting the snapshot back. SaveUndoState captures the cell, row and column data of the
 * range on the sheet that was active when the SpreadControl was assigned. Undo wraps that data in
 * a DataObject and pastes it back with the stored paste options, so it depends on a snapshot taken
 * by SaveUndoState.
 */
using FarPoint.Win.Spread.UndoRedo;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using System.Windows.Forms;
using FarPoint.Win.Spread.CellType;

namespace Solvelin.Ace.UI
{
    public abstract class DoUndoActionBase : UndoAction
    {
        public SheetView Sheet 
        {
            get { return m_Sheet; }
        }
        protected SpreadControl SpreadControl
        {
            get { return m_SpreadCtrl; }
            // Assigning the control also fixes Sheet to the control's active sheet at that moment,
            // so switching sheets later does not redirect the action.
            set
            {
                m_SpreadCtrl = value;
                m_Sheet = m_SpreadCtrl.FpSpread.ActiveSheet;
            }
        }
        protected DataObject DataForAction
        {
            get { return m_Data4Action; }
            set { m_Data4Action = value; }
        }
        
        private RowClipInfoRange m_RowInfo;
        private ColumnClipInfoRange m_ColumnInfo;
        private ClipboardPasteOptions m_ClipboardPasteOptions;
        private SheetView m_Sheet;
        protected CellRange CellRange;
        protected CellInfoRange CellsInfo;
        private SpreadControl m_SpreadCtrl;
        private DataObject m_Data4Action;

        protected DoUndoActionBase()
        {
        }

        public DoUndoActionBase(SpreadControl spreadCtrl, CellRange range)
            : this(spreadCtrl, range, null, ClipboardPasteOptions.All)
        {
        }
        public DoUndoActionBase(SpreadControl spreadCtrl, CellRange range, ClipboardPasteOptions clipboardPasteOptions)
            : this(spreadCtrl, range, null, clipboardPasteOptions)
        {
        }
        public DoUndoActionBase(SpreadControl spreadCtrl, CellRange range, DataObject data, ClipboardPasteOptions clipboardPasteOptions)
        {
            SpreadControl = spreadCtrl;
            CellRange = range;
            m_ClipboardPasteOptions = clipboardPasteOptions;
            m_Data4Action = data;
        }

        /// <summary>
        /// With no range given, the first selected range is used and kept in CellRange for Undo. An
        /// invalid range or an empty selection returns false without capturing anything.
        /// </summary>
        protected override bool SaveUndoState()
        {
            if (m_Sheet == null)
                return false;
            if (CellRange == null)
            {
                CellRange[] ranges = SpreadControl.GetSelectedCells(false, true);
                if (ranges != null)
                    CellRange = ranges[0];
                if (CellRange == null)
                    return false;
            }
            else if (!CellRange.IsValidRange(m_Sheet, false))
            {
                return false;
            }
            // Row and Column both negative marks a whole-sheet range; it is captured like any other.
            CellsInfo = CellInfoRange.FromCellRange(m_Sheet, CellRange, ref m_RowInfo, ref m_ColumnInfo);
            return CellsInfo != null;
        }
        public override bool Undo(object sender)
        {
            if (!CellRange.IsValidRange(m_Sheet, false))
                return false;
            if (CellsInfo == null)
                return false;
            DataObject data = new DataObject();
            data.SetData(CellsInfo);
            if (m_ColumnInfo != null)
                data.SetData(m_ColumnInfo);
            if (m_RowInfo != null)
                data.SetData(m_RowInfo);
            // The active cell moves to the range's top-left corner before pasting, with 0 used for
            // a negative index. A whole row 3 (Column -1) ends at (3, 0) through either the first
            // or the second branch, and a whole sheet ends at (0, 0).
            if (m_Sheet.ActiveRowIndex != CellRange.Row && CellRange.Row >= 0
                || m_Sheet.ActiveColumnIndex != CellRange.Column && CellRange.Column >= 0)
            {
                m_Sheet.SetActiveCell(System.Math.Max(CellRange.Row, 0), System.Math.Max(CellRange.Column, 0));
            }else if(CellRange.Row >= 0 &&  CellRange.Column <0)
            {
                m_Sheet.SetActiveCell(CellRange.Row, 0);                
            }
            else if (CellRange.Column >= 0 && CellRange.Row < 0)
            {
                m_Sheet.SetActiveCell(0, CellRange.Column);
            }
            else if (CellRange.Row < 0 && CellRange.Column < 0)
            {
                m_Sheet.SetActiveCell(0, 0);
            }

            // The snapshot is passed in as the data object, along with the paste options given at
            // construction.
            m_Sheet.ClipboardPaste(m_ClipboardPasteOptions, data);
            return true;
        }
    }
}
