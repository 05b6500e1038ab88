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
using FarPoint.Win.Spread.UndoRedo;

namespace FarPoint.Win.Spread.Model
{
    public class CellRange
    {
        public CellRange(int row, int column, int rowCount, int columnCount) { }
        public int Row { get; set; }
        public int Column { get; set; }
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
        public bool Contains(CellRange range) { throw new NotImplementedException(); }
        public bool IsValidRange(SheetView sheetView, bool isSpan) { throw new NotImplementedException(); }
        public static bool TryParse(string s, out CellRange range) { throw new NotImplementedException(); }
    }

    public class DefaultSheetDataModel
    {
        // Registers a function for the calc engine: called with the cell's R1C1 context ("r{row+1}c{col+1}") and the argument values.
        public void AddCustomFunction(string name, Func<string, object[], object> function) { throw new NotImplementedException(); }
    }

    public class DefaultSheetStyleModel : FarPoint.Win.Spread.Model.ISheetStyleModel
    {
        public NamedStyleCollection NamedStyles { get; set; }
        public int NonEmptyRowCount { get; set; }
        public int NonEmptyColumnCount { get; set; }
        public int NextNonEmptyRow(int row) { throw new NotImplementedException(); }
        public int NextNonEmptyColumnInRow(int row, int column) { throw new NotImplementedException(); }
        public string GetDirectName(int row, int column) { throw new NotImplementedException(); }
        public void SetDirectName(int row, int column, string name) { throw new NotImplementedException(); }
        public StyleInfo GetDirectInfo(int row, int column, StyleInfo info) { throw new NotImplementedException(); }
        public void SetDirectInfo(int row, int column, StyleInfo info) { throw new NotImplementedException(); }
        public bool IsEmpty() { throw new NotImplementedException(); }
    }

    public enum IncludeHeaders
    {
        None
    }

    public interface ISheetDataModel
    {
    }

    public interface ISheetStyleModel
    {
    }

}
