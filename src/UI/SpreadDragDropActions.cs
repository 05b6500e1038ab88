/*
 * Undoable spreadsheet drop actions, one class per kind of dragged content. Each constructor packs
 * its arguments into a DataObject held in DataForAction. PerformUndoAction applies the drop: it
 * saves the undo state first, unpacks the data and hands it to the matching FRSpread DoDrop method
 * with the target range. It then keeps the returned cell info in CellsInfo and ends in the base
 * class, which sets the spread's cell functions again. When a checked DoDrop call returns null,
 * the action returns false and skips that last step.
 */
using System;
using System.Linq;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread;
using System.Windows.Forms;
using Lanralin.Core;
using Lanralin.SpreadSheet;
using FarPoint.CalcEngine;

namespace Solvelin.Ace.UI
{
    #region FRSpread Drag/Drop do actions

    /// <summary>
    /// Common base that holds the FRSpread performing the drops. The underlying action works on its
    /// SpreadControl with all clipboard paste options.
    /// </summary>
    public abstract class SpreadDropActionBase : DoUndoActionBase
    {
        private FRSpread m_FrSpread;
        protected SpreadDropActionBase(FRSpread spread, CellRange range)
            : base(spread.SpreadControl, range, ClipboardPasteOptions.All)
        {
            m_FrSpread = spread;
        }
        public FRSpread FrSpread { get { return m_FrSpread; } }
        /// <summary>
        /// Moves the undo snapshot to a new range. A null range fails, an equal range is kept
        /// without a new snapshot, and any other range is stored and snapshotted again.
        /// </summary>
        protected bool UpdateUndoState(CellRange cellRange)
        {
            if (cellRange == null)
                return false;
            if (CellRange.Equals(cellRange))
                return true;
            CellRange = cellRange;
            return SaveUndoState();
        }
        /// <summary>
        /// Final step shared by every drop: it re-applies the spread's cell functions through its
        /// FuncsExecuter and always returns true.
        /// </summary>
        public override bool PerformUndoAction(object sender)
        {
            m_FrSpread.FuncsExecuter.SetCellFuncs(m_FrSpread);
            return true;
        }
    }
    public class DropSingleItemAction : SpreadDropActionBase
    {
        /// <summary>
        /// The field list, item and flags are each stored under their own type so PerformUndoAction
        /// can read them back by type. A null item or field list is simply not stored.
        /// </summary>
        public DropSingleItemAction(FRSpread spread, CellRange range, Item item, FieldInfoList aceColList, SpreadDragFlags dragFlags)
            : base(spread, range)
        {
            DataObject dobj = new DataObject();
            if (aceColList != null)
                dobj.SetData(typeof(FieldInfoList), aceColList); 
            if (item != null)
                dobj.SetData(typeof(Item), item);
            dobj.SetData(typeof(SpreadDragFlags), dragFlags);
            DataForAction = dobj;
        }

        public override bool PerformUndoAction(object sender)
        {
            if (!SaveUndoState())
                return false;
            // The item is looked up as Item first, then ItemInfo, then ItemSearchInfo, and is
            // passed on through an as-cast to Item.
            object mi = DataForAction.GetData(typeof(Item));
            if (mi == null)
                mi = DataForAction.GetData(typeof(ItemInfo));
            if (mi == null)
                mi = DataForAction.GetData(typeof(ItemSearchInfo));
            FieldInfoList aceColList = DataForAction.GetData(typeof(FieldInfoList)) as FieldInfoList;
            // The constructor always stores the flags, so this unboxing cast finds a value.
            SpreadDragFlags dragFlags = (SpreadDragFlags)DataForAction.GetData(typeof(SpreadDragFlags));
            // CellRange is passed by ref, so the drop can change the target range the action
            // keeps.
            CellInfoRange ciRange = FrSpread.DoDropSingleItem(ref this.CellRange, mi as Item, aceColList, dragFlags);
            if (ciRange == null)
                return false;
            this.CellsInfo = ciRange;
            return base.PerformUndoAction(sender);
        }
    }
    public class DropItemClusterAction : SpreadDropActionBase
    {
        public DropItemClusterAction(FRSpread spread, CellRange range, string clusterStr, FieldInfoList fields2Show, string sheetName, SpreadDragFlags dragFlags)
            : base(spread, range)
        {
            // The cluster text is the string payload, so the sheet name goes under a separate
            // "SheetName" key and does not clash with the typeof(string) lookup when the drop
            // runs.
            DataObject dobj = new DataObject(clusterStr);
            if (!string.IsNullOrEmpty(sheetName))
                dobj.SetData("SheetName", sheetName);
            if (fields2Show != null)
                dobj.SetData(fields2Show);
            dobj.SetData(dragFlags);
            DataForAction = dobj;
        }

        public override bool PerformUndoAction(object sender)
        {
            if (!SaveUndoState())
                return false;
            string clusterStr = DataForAction.GetData(typeof(string)) as string;
            FieldInfoList fields2Show = DataForAction.GetData(typeof(FieldInfoList)) as FieldInfoList;
            SpreadDragFlags dragFlags = (SpreadDragFlags)DataForAction.GetData(typeof(SpreadDragFlags));
            string sheetName = DataForAction.GetData("SheetName") as string;
            CellInfoRange ciRange = FrSpread.DoDropItemCluster(ref CellRange, clusterStr, fields2Show, sheetName, dragFlags);
            if (ciRange == null)
                return false;
            CellsInfo = ciRange;
            return base.PerformUndoAction(sender);
        }
    }
    public class DropGroupTotalAction : SpreadDropActionBase
    {
        public DropGroupTotalAction(FRSpread spread, CellRange range, ItemFooter footer, string clusterStr, FieldInfoList aceColList)
            : base(spread, range)
        {
            // The footer and the optional field list are stored under their own types next to the
            // cluster text, and each is read back by type.
            DataObject dobj = new DataObject(clusterStr);
            dobj.SetData(footer);
            if (aceColList != null)
                dobj.SetData(aceColList);
            DataForAction = dobj;
        }

        public override bool PerformUndoAction(object sender)
        {
            if (!SaveUndoState())
                return false;
            string clusterStr = DataForAction.GetData(typeof(string)) as string;
            FieldInfoList aceColList = DataForAction.GetData(typeof(FieldInfoList)) as FieldInfoList;
            ItemFooter footer = DataForAction.GetData(typeof(ItemFooter)) as ItemFooter;
            CellInfoRange ciRange = FrSpread.DoDropGroupTotal(ref CellRange, footer, clusterStr, aceColList);
            if (ciRange == null)
                return false;
            CellsInfo = ciRange;
            return base.PerformUndoAction(sender);
        }
    }
    public class DropObjectsTableAction : SpreadDropActionBase
    {
        public DropObjectsTableAction(FRSpread spread, CellRange range, object[][] table, Item item)
            : base(spread, range)
        {
            // The jagged table is the main payload and the item is optional; both are read back by
            // type before calling DoDropObjectsTable.
            DataObject dobj = new DataObject(table);
            if (item != null)
                dobj.SetData(item);
            DataForAction = dobj;
        }

        public override bool PerformUndoAction(object sender)
        {
            if (!SaveUndoState())
                return false;

            object[][] table = DataForAction.GetData(typeof(object[][])) as object[][];
            Item item = DataForAction.GetData(typeof(Item)) as Item;
            CellInfoRange ciRange = FrSpread.DoDropObjectsTable(ref CellRange, table, item);
            if (ciRange == null)
                return false;
            this.CellsInfo = ciRange;
            return base.PerformUndoAction(sender);
        }
    }
    public class DropMiscObjectAction : SpreadDropActionBase
    {
        /// <summary>
        /// The type given at construction is the key used to read the payload back out of the
        /// DataObject.
        /// </summary>
        Type m_Type;
        public DropMiscObjectAction(FRSpread spread, CellRange range, Type objType, object misc)
            : base(spread, range)
        {
            DataObject dobj = new DataObject(misc);
            m_Type = objType;
            DataForAction = dobj;
        }

        public override bool PerformUndoAction(object sender)
        {
            if (!SaveUndoState())
                return false;
            object misc = DataForAction.GetData(m_Type);
            // The result of DoDropMiscObject is not checked, so once the undo state is saved the
            // action always goes on to the base step.
            FrSpread.DoDropMiscObject(CellRange, m_Type, misc);
            return base.PerformUndoAction(sender);
        }
    }
    public class DropValueAction : SpreadDropActionBase
    {
        public DropValueAction(FRSpread spread, CellRange range, string value)
            : base(spread, range)
        {
            DataForAction = new DataObject(value);
        }
        public override bool PerformUndoAction(object sender)
        {
            if (!SaveUndoState())
                return false;
            string str = DataForAction.GetData(typeof(string)) as string;
            // The dropped text is passed with the current range, not by ref, and no result is
            // checked before the base step.
            FrSpread.DoDropValue(CellRange, str);
            return base.PerformUndoAction(sender);
        }
    }
    public class DropFlowObjectAction : SpreadDropActionBase
    {
        Type m_Type;
        public DropFlowObjectAction(FRSpread spread, CellRange range, Type objType, object flow)
            : base(spread, range)
        {
            DataObject dobj = new DataObject(flow);
            m_Type = objType;
            DataForAction = dobj;
        }

        public override bool PerformUndoAction(object sender)
        {
            if (!SaveUndoState())
                return false;
            object flow = DataForAction.GetData(m_Type);
            // A null result leaves CellsInfo unchanged and returns before the cell functions are
            // set again.
            CellInfoRange ciRange = FrSpread.DoDropFlowObject(ref this.CellRange, m_Type, flow);
            if (ciRange == null)
                return false;
            this.CellsInfo = ciRange;
            return base.PerformUndoAction(sender);
        }
    }
    public class DropHtmlDataObjectAction : SpreadDropActionBase
    {
        Type m_Type;

        public DropHtmlDataObjectAction(FRSpread spread, CellRange range, Type objType, object htmlData)
            : base(spread, range)
        {
            DataObject dobj = new DataObject(htmlData);
            m_Type = objType;
            DataForAction = dobj;
        }

        public override bool PerformUndoAction(object sender)
        {
            if (!SaveUndoState())
                return false;
            object htmlData = DataForAction.GetData(m_Type);
            // The HTML payload is read back by the type given at construction; a null drop result
            // stops the action before the base step.
            CellInfoRange ciRange = FrSpread.DoDropHtmlDataObject(ref this.CellRange, m_Type, htmlData);
            if (ciRange == null)
                return false;
            this.CellsInfo = ciRange;
            return base.PerformUndoAction(sender);
        }
    }

    #endregion
}
