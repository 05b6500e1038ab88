// Stand-in for FarPoint Spread: undoable actions and the clipboard paste action.
using System;
using System.Windows.Forms;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;

namespace FarPoint.Win.Spread.UndoRedo
{
    public abstract class UndoAction
    {
        protected UndoAction() { }
        public abstract bool PerformUndoAction(object sender);
        public abstract bool Undo(object sender);
        protected abstract bool SaveUndoState();
    }

    /// <summary>
    /// Pastes the clipboard at the active cell of the active sheet; Undo puts back what the paste
    /// covered. The sender is the FpSpread (or a SheetView).
    /// </summary>
    public class ClipboardPasteUndoAction : FarPoint.Win.Spread.UndoRedo.UndoAction
    {
        private ClipboardPasteOptions m_Options;
        private SheetView m_Sheet;
        private CellRange m_Range;
        private CellInfoRange m_Saved;

        public ClipboardPasteUndoAction(ClipboardPasteOptions options)
        {
            m_Options = options;
        }

        public override bool PerformUndoAction(object sender)
        {
            m_Sheet = SheetOf(sender);
            if (m_Sheet == null) return false;
            CellRange size = SheetView.ClipboardRangeSize();
            if (size == null) return false;
            m_Range = new CellRange(m_Sheet.ActiveRowIndex, m_Sheet.ActiveColumnIndex, size.RowCount, size.ColumnCount);
            if (!SaveUndoState()) return false;
            CellRange pasted = m_Sheet.PasteClipboard(m_Options);
            FpSpread spread = m_Sheet.Owner;
            if (pasted != null && spread != null) spread.RaiseChange(m_Sheet, pasted);
            return pasted != null;
        }

        public override bool Undo(object sender)
        {
            if (m_Sheet == null || m_Saved == null) return false;
            m_Sheet.PasteInfo(m_Saved, m_Range.Row, m_Range.Column, ClipboardPasteOptions.All);
            if (m_Sheet.Owner != null) m_Sheet.Owner.RaiseChange(m_Sheet, m_Range);
            return true;
        }

        protected override bool SaveUndoState()
        {
            RowClipInfoRange ri = null;
            ColumnClipInfoRange ci = null;
            m_Saved = CellInfoRange.FromCellRange(m_Sheet, m_Range, ref ri, ref ci);
            return m_Saved != null;
        }

        internal static SheetView SheetOf(object sender)
        {
            FpSpread spread = sender as FpSpread;
            if (spread != null) return spread.ActiveSheet;
            return sender as SheetView;
        }
    }
}
