using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Globalization;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Linq;
using System.Text;
using FarPoint.CalcEngine;
using FarPoint.Excel;
using FarPoint.Win;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;
using Lanralin;
using Lanralin.Collections;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.MIS;
using Lanralin.Misc;
using Lanralin.Misc.Utility;
using Lanralin.SpreadSheet;
using AceBase;
using Mzi;
using Solvelin.Ace;
using Solvelin.Ace.Excel;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.UI
{
    public class AceToolStripCheckBox
    {
    }

    public class SpreadControl : System.Windows.Forms.UserControl
    {
        public SpreadControl() { }
        public FpSpread FpSpread { get; set; }
        public SheetView ActiveSheet { get; set; }
        public bool ActiveSheetProtect { get; set; }
        public event EventHandler ActiveSheetChanged;
        public event EventHandler CopyStyleOff;
        public event CellsChangeEventHandler UserUpdatedCell;
        public Control FormulaEditor { get; set; }
        public Image FormulaImages { get; set; }
        public bool Hebrew { get; set; }
        public bool HideHeaders { get; set; }
        public bool MinimalisticView { get; set; }
        public StyleHelper StyleHelper { get; set; }
        public void ActiveCellLockingChanged() { throw new NotImplementedException(); }
        public void ClearCells() { throw new NotImplementedException(); }
        public void ClearSpread() { throw new NotImplementedException(); }
        public void ClipboardCopy() { throw new NotImplementedException(); }
        public void ClipboardCut() { throw new NotImplementedException(); }
        public void CopyStyle(bool on) { throw new NotImplementedException(); }
        public void InitAfterLoad(bool isExcelFile) { throw new NotImplementedException(); }
        public void Reopen(Stream stream) { throw new NotImplementedException(); }
        public void SetGridLine() { throw new NotImplementedException(); }
        public ActionArea GeHitArea() { throw new NotImplementedException(); }
        public Cell GetActiveCell() { throw new NotImplementedException(); }
        public CellRange[] GetSelectedCells(bool b) { throw new NotImplementedException(); }
        public CellRange[] GetSelectedCells(bool b1, bool b2) { throw new NotImplementedException(); }
        public string Insert(ActionArea area) { throw new NotImplementedException(); }
        public string Remove(ActionArea area) { throw new NotImplementedException(); }
        public string Hide(ActionArea area) { throw new NotImplementedException(); }
        public string UnHide(ActionArea area) { throw new NotImplementedException(); }
        public static object CloneObject(object obj) { throw new NotImplementedException(); }
    }

}
