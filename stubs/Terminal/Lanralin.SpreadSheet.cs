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
using AceBase;
using Mzi;
using Solvelin.Ace;
using Solvelin.Ace.Excel;
using Solvelin.Ace.Util;

namespace Lanralin.SpreadSheet
{
    public class BondFlowDragData
    {
        public List<FieldDetails> FieldsDetailsList { get; set; }
        public List<BondIntegrateFlowRec> Flow { get; set; }
        public ClientCluster ItemCluster { get; set; }
        public bool OnlyData { get; set; }
    }

    public class BondIntegrateFlowRec
    {
    }

    public class ButtonInfo
    {
        public ButtonInfo() { }
        public ButtonInfoKind Kind { get; set; }
        public object Value { get; set; }
        public string[] Args { get; set; }
        public string ArgsString { get; set; }
        public string Caption { get; set; }
        public bool Enable { get; set; }
        public bool NeedRedraw { get; set; }
        public bool Set(object[] args) { throw new NotImplementedException(); }
        public static string FixComboboxFormulaSelItem(string formula, object value) { throw new NotImplementedException(); }
        public static bool TryParseComboItems(string[] args, out List<KeyValuePair<string, string>> items, ref int selIndex) { throw new NotImplementedException(); }
    }

    public enum ButtonInfoKind
    {
        Combo, Boolean, Copy, Func, Process, CmdWithTask, CheckBox
    }

    public struct CellLocation
    {
        public CellLocation(int row, int column) : this() { }
        public int Row { get; set; }
        public int Column { get; set; }
        public string GetLabel() { throw new NotImplementedException(); }
        public static CellLocation Parse(string label) { throw new NotImplementedException(); }
    }

    public class EditStat
    {
    }

    public enum ExportToExcelAction
    {
        Open, AfterSaveTo
    }

    public class FastGrid
    {
        public Cluster Cluster { get; set; }
        public Context Context { get; set; }
        public FieldInfoList TabColumns { get; set; }
    }

    public class FieldDetails
    {
        public string Id { get; set; }
        public string Caption { get; set; }
        public string format { get; set; }
        public Type GetDataType() { throw new NotImplementedException(); }
    }

    public class HtmlExportDragData
    {
        public Cluster Cluster { get; set; }
        public JSData Data { get; set; }
    }

    public interface IDataIndexRange
    {
        int Start { get; }
        int End { get; }
        bool IsEmpty { get; }
    }

    public interface ISpreadCoreClient
    {
        SpreadHelper SpreadHelper { get; }
        void ForceGettingSpreadDataNow();
        object GetSpreadSheetData(string func, string cellContext, string[] args);
    }

    public interface ISpreadDataSupplier
    {
    }

    public interface ISpreadFuncsExcuterHolder
    {
        bool ActiveStatus { get; }
        string LoadedFileName { get; }
        void SpreadDataUpdated();
    }

    public interface ISpreadFuncsExecuter
    {
        object GetFuncData(string func, string cellContext, params object[] args);
        int NANum { get; }
    }

    public interface IWorkbook
    {
    }

    public interface IWorksheet
    {
        List<CellLocation> SearchForFunctions(string funcName);
    }

    public class JSCellObject
    {
        public string stylename;
        public object GetValue() { throw new NotImplementedException(); }
    }

    public class JSData
    {
        public JSTableObject[] data;
    }

    public class JSRowObject
    {
        public JSCellObject[] rows;
    }

    public class JSTableObject
    {
        public JSRowObject[] table;
    }

    public class SpreadFuncInfo
    {
        public SpreadFuncInfo(string func, string[] args, string cellContext) { }
    }

    public static class SpreadFuncsFactory
    {
        public static void LoadCustomFunctions(DefaultSheetDataModel model, ISpreadFuncsExecuter executer) { throw new NotImplementedException(); }
    }

    public class SpreadHelper
    {
        public void RegisterDataUser(ISpreadDataSupplier user) { throw new NotImplementedException(); }
        public void UnRegisterDataUser(ISpreadDataSupplier user) { throw new NotImplementedException(); }
    }

    public class SpreadResult
    {
        public SpreadResult() { }
        public int RecalcNum { get; set; }
        public object Result { get; set; }
    }

    public static class SpreadTypeConvert
    {
        public static string ToString(object o) { throw new NotImplementedException(); }
        public static double ToDouble(object o) { throw new NotImplementedException(); }
        public static bool ToBool(object o) { throw new NotImplementedException(); }
    }

    public class Worksheet : Lanralin.SpreadSheet.IWorksheet
    {
        public Worksheet(ISheetDataModel model) { }
        public static string GetExcelColumnName(int column) { throw new NotImplementedException(); }
        public static string EscapeFunctionParam(string s) { throw new NotImplementedException(); }
        public List<CellLocation> SearchForFunctions(string funcName) { throw new NotImplementedException(); }
    }

}
