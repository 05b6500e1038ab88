// Stand-in for the host terminal: the spreadsheet glue (function registration, data polling, buttons, cell labels).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread.Model;
using Lanralin.Core;
using Lanralin.CoreClient;

namespace Lanralin.SpreadSheet
{
    public class BondFlowDragData
    {
        public BondFlowDragData()
        {
            FieldsDetailsList = new List<FieldDetails>();
            Flow = new List<BondIntegrateFlowRec>();
        }

        public List<FieldDetails> FieldsDetailsList { get; private set; }
        public List<BondIntegrateFlowRec> Flow { get; private set; }
        public ClientCluster ItemCluster { get; set; }
        public bool OnlyData { get; set; }
    }

    /// <summary>
    /// One payment of a bond's cash flow; its properties are read by reflection (FieldDetails.Id).
    /// </summary>
    public class BondIntegrateFlowRec
    {
        public DateTime Date { get; set; }
        public double Interest { get; set; }
        public double Principal { get; set; }
        public double Total { get; set; }
    }

    /// <summary>
    /// acebutton(caption, kind, args...): kind is combo, boolean (or checkbox), copy, func, process or
    /// cmdwithtask. Combo items are "text--data" separated by "|" (or given as several arguments);
    /// a trailing ";n" on the last argument selects item n.
    /// </summary>
    public class ButtonInfo
    {
        public ButtonInfo()
        {
            Enable = true;
            NeedRedraw = true;
            Args = new string[0];
        }

        public ButtonInfoKind Kind { get; private set; }
        public object Value { get; set; }
        public string[] Args { get; private set; }
        public string ArgsString { get { return string.Join(" ", Args.Skip(1)); } }
        public string Caption { get; private set; }
        public bool Enable { get; set; }
        public bool NeedRedraw { get; set; }

        public bool Set(object[] args)
        {
            if (args == null || args.Length < 2 || args[0] == null || args[1] == null)
                return false;

            ButtonInfoKind kind;
            if (!TryParseKind(args[1].ToString(), out kind))
                return false;

            Caption = SpreadTypeConvert.ToString(args[0]);
            Kind = kind;
            Args = args.Skip(2).Select(a => SpreadTypeConvert.ToString(a)).ToArray();

            switch (Kind)
            {
                case ButtonInfoKind.Boolean:
                    Value = Args.Length > 0 && SpreadTypeConvert.ToBool(Args[0]);
                    break;
                case ButtonInfoKind.Combo:
                    {
                        List<KeyValuePair<string, string>> items;
                        int sel = 0;
                        if (!TryParseComboItems(Args, out items, ref sel))
                            return false;
                        Value = sel >= 0 && sel < items.Count ? items[sel].Key : null;
                    }
                    break;
                default:
                    Value = Caption;
                    break;
            }
            return true;
        }

        static bool TryParseKind(string s, out ButtonInfoKind kind)
        {
            switch (s.Trim().ToLowerInvariant())
            {
                case "bool":
                case "boolean":
                case "checkbox":
                    kind = ButtonInfoKind.Boolean;
                    return true;
                default:
                    return Enum.TryParse(s.Trim(), true, out kind);
            }
        }

        public override string ToString()
        {
            return Caption + "|" + Kind + "|" + string.Join("|", Args);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ButtonInfo;
            return other != null && other.ToString() == ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        /// <summary>
        /// Rewrites the combo's last string argument so that its ";n" selects the item whose data is value.
        /// </summary>
        public static string FixComboboxFormulaSelItem(string formula, object value)
        {
            if (string.IsNullOrEmpty(formula) || value == null)
                return formula;
            var literals = Regex.Matches(formula, "\"((?:[^\"]|\"\")*)\"");
            if (literals.Count < 3)
                return formula;

            var args = literals.Cast<Match>().Skip(2).Select(m => m.Groups[1].Value.Replace("\"\"", "\"")).ToArray();
            List<KeyValuePair<string, string>> items;
            int sel = 0;
            if (!TryParseComboItems(args, out items, ref sel))
                return formula;
            int index = items.FindIndex(kv => kv.Key == value.ToString());
            if (index < 0)
                return formula;

            Match last = literals[literals.Count - 1];
            string text = Regex.Replace(last.Groups[1].Value, @";\d+$", "") + ";" + index;
            return formula.Substring(0, last.Index) + "\"" + text + "\"" + formula.Substring(last.Index + last.Length);
        }

        /// <summary>
        /// Items as (data, text) pairs; selIndex becomes the ";n" of the last argument when there is
        /// one, else keeps the caller's default (0 when negative).
        /// </summary>
        public static bool TryParseComboItems(string[] args, out List<KeyValuePair<string, string>> items, ref int selIndex)
        {
            items = new List<KeyValuePair<string, string>>();
            if (args == null || args.Length == 0)
                return false;

            for (int a = 0; a < args.Length; a++)
            {
                string arg = args[a] ?? "";
                if (a == args.Length - 1)
                {
                    var m = Regex.Match(arg, @";(\d+)$");
                    if (m.Success)
                    {
                        selIndex = int.Parse(m.Groups[1].Value);
                        arg = arg.Substring(0, m.Index);
                    }
                }
                foreach (var entry in arg.Split('|'))
                {
                    int sep = entry.IndexOf("--", StringComparison.Ordinal);
                    string text = sep < 0 ? entry : entry.Substring(0, sep);
                    string data = sep < 0 ? entry : entry.Substring(sep + 2);
                    items.Add(new KeyValuePair<string, string>(data.Trim(), text.Trim()));
                }
            }

            if (selIndex < 0 || selIndex >= items.Count)
                selIndex = 0;
            return items.Count > 0;
        }
    }

    public enum ButtonInfoKind
    {
        Combo, Boolean, Copy, Func, Process, CmdWithTask
    }

    /// <summary>
    /// A cell by zero-based row and column; its label is the calc engine's cell context "r{row+1}c{col+1}".
    /// </summary>
    public struct CellLocation
    {
        public CellLocation(int row, int column) : this()
        {
            Row = row;
            Column = column;
        }

        public int Row { get; private set; }
        public int Column { get; private set; }

        public string GetLabel()
        {
            return "r" + (Row + 1) + "c" + (Column + 1);
        }

        public static CellLocation Parse(string label)
        {
            var m = Regex.Match(label ?? "", @"^r(\d+)c(\d+)$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new FormatException("Bad cell label " + label);
            return new CellLocation(int.Parse(m.Groups[1].Value) - 1, int.Parse(m.Groups[2].Value) - 1);
        }

        public override string ToString()
        {
            return GetLabel();
        }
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
        public string DataType { get; set; }

        public Type GetDataType()
        {
            switch ((DataType ?? "").ToLowerInvariant())
            {
                case "double":
                case "number":
                    return typeof(double);
                case "date":
                case "datetime":
                    return typeof(DateTime);
                default:
                    return typeof(string);
            }
        }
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

    /// <summary>
    /// A user of Core data: the poll asks it for its pending requests, then hands it the answers.
    /// </summary>
    public interface ISpreadDataSupplier
    {
        IDataIndexRange FillRequest(List<SpreadFuncInfo> reqs, int max);
        void OnDataReceived(SpreadFuncInfo[] reqs, object[] data, IDataIndexRange fillRange);
    }

    public interface ISpreadFuncsExcuterHolder
    {
        bool ActiveStatus { get; }
        string LoadedFileName { get; }
        void SpreadDataUpdated();
    }

    /// <summary>
    /// The module's function executer. The object[] overload is the calc engine's (evaluated cell
    /// arguments); the string overload asks the Core directly.
    /// </summary>
    public interface ISpreadFuncsExecuter
    {
        object GetFuncData(string func, string cellContext, object[] args);
        object GetFuncData(string func, string cellContext, params string[] args);
        int NANum { get; }
        Item ActiveItem { get; }
        string UserPseudoKind { get; set; }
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
        public object value;

        public object GetValue()
        {
            return value;
        }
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

    /// <summary>
    /// One function request of one cell; equal when function (ignoring case), arguments and cell are.
    /// </summary>
    public class SpreadFuncInfo
    {
        public SpreadFuncInfo(string func, string[] args, string cellContext)
        {
            Func = func ?? "";
            Args = args ?? new string[0];
            CellContext = cellContext ?? "";
        }

        public string Func { get; private set; }
        public string[] Args { get; private set; }
        public string CellContext { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as SpreadFuncInfo;
            return other != null && string.Equals(Func, other.Func, StringComparison.OrdinalIgnoreCase) &&
                CellContext == other.CellContext && Args.SequenceEqual(other.Args);
        }

        public override int GetHashCode()
        {
            int h = Func.ToLowerInvariant().GetHashCode() ^ CellContext.GetHashCode();
            foreach (var a in Args)
                h = h * 31 + (a == null ? 0 : a.GetHashCode());
            return h;
        }

        public override string ToString()
        {
            return Func + "(" + string.Join(",", Args) + ")@" + CellContext;
        }
    }

    /// <summary>
    /// Registers the module's functions and the Core functions on a sheet's data model; the calc
    /// engine calls them with the cell's R1C1 context and the evaluated arguments.
    /// </summary>
    public static class SpreadFuncsFactory
    {
        public static readonly string[] ModuleFunctions =
        {
            "acebutton", "ace", "acenas", "dofiorder", "dofiorderif", "dofiruntime", "dofiordercounters",
            "dofistage", "dofisetstage", "dofiorderstatus", "acestyle"
        };

        public static readonly string[] CoreFunctions =
        {
            "aceX", "AceList", "AceGrid", "aceStat", "AceParam", "acecaption", "AceContext", "ACEFLOWF"
        };

        public const string NewFieldFunction = "NEWFIELD";
        public const string UserFormulaKind = "userformula";

        public static void LoadCustomFunctions(DefaultSheetDataModel model, ISpreadFuncsExecuter executer)
        {
            if (model == null || executer == null)
                return;

            foreach (var name in ModuleFunctions.Concat(CoreFunctions))
            {
                string func = name;
                model.AddCustomFunction(func, (cellContext, args) => Call(executer, func, cellContext, args));
            }

            // NEWFIELD(symbol, value, "Name", "Header", "Format"[, "Stance"]) shows its value and
            // marks the sheet as a user-field sheet for this recalc.
            model.AddCustomFunction(NewFieldFunction, (cellContext, args) =>
            {
                if (args == null || args.Length < 5)
                    return CalcError.Value;
                executer.UserPseudoKind = UserFormulaKind;
                return args[1];
            });
        }

        static object Call(ISpreadFuncsExecuter executer, string func, string cellContext, object[] args)
        {
            args = args ?? new object[0];
            // ace("field") reads the active item.
            if (func == "ace" && args.Length == 1 && executer.ActiveItem != null && !string.IsNullOrEmpty(executer.ActiveItem.Symbol))
                args = new object[] { executer.ActiveItem.Symbol, args[0] };
            return executer.GetFuncData(func, cellContext, args);
        }
    }

    /// <summary>
    /// Polls the registered data users on a timer: FillRequest, answer each request, OnDataReceived.
    /// </summary>
    public class SpreadHelper
    {
        public const int MaxRequests = 5000;

        readonly List<ISpreadDataSupplier> m_Users = new List<ISpreadDataSupplier>();
        readonly Func<SpreadFuncInfo, object> m_Answer;
        readonly object m_PollLock = new object();
        readonly int m_Interval;
        Timer m_Timer;

        public SpreadHelper(Func<SpreadFuncInfo, object> answer, int interval)
        {
            m_Answer = answer;
            m_Interval = Math.Max(interval, 50);
        }

        public void RegisterDataUser(ISpreadDataSupplier user)
        {
            lock (m_Users)
            {
                if (!m_Users.Contains(user))
                    m_Users.Add(user);
                if (m_Timer == null)
                    m_Timer = new Timer(state => PollSafe(), null, m_Interval, m_Interval);
            }
        }

        public void UnRegisterDataUser(ISpreadDataSupplier user)
        {
            lock (m_Users)
                m_Users.Remove(user);
        }

        /// <summary>
        /// Runs the next poll now instead of at its time.
        /// </summary>
        public void PollSoon()
        {
            lock (m_Users)
            {
                if (m_Timer != null)
                    m_Timer.Change(0, m_Interval);
            }
        }

        /// <summary>
        /// One poll of every registered user.
        /// </summary>
        public void Poll()
        {
            lock (m_PollLock)
            {
                ISpreadDataSupplier[] users;
                lock (m_Users)
                    users = m_Users.ToArray();

                foreach (var user in users)
                {
                    var reqs = new List<SpreadFuncInfo>();
                    var range = user.FillRequest(reqs, MaxRequests);
                    if (reqs.Count == 0)
                        continue;
                    var data = reqs.Select(r => m_Answer(r)).ToArray();
                    user.OnDataReceived(reqs.ToArray(), data, range);
                }
            }
        }

        void PollSafe()
        {
            try
            {
                Poll();
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Spread data poll");
            }
        }
    }

    public class SpreadResult
    {
        public SpreadResult() { }
        public int RecalcNum { get; set; }
        public object Result { get; set; }
    }

    public static class SpreadTypeConvert
    {
        public static string ToString(object o)
        {
            if (o == null)
                return "";
            if (o is double)
                return ((double)o).ToString(CultureInfo.InvariantCulture);
            return o.ToString();
        }

        /// <summary>
        /// NaN when the value is not a number.
        /// </summary>
        public static double ToDouble(object o)
        {
            if (o == null || o is CalcError)
                return double.NaN;
            if (o is bool)
                return (bool)o ? 1 : 0;
            if (o is string)
            {
                double d;
                if (double.TryParse((string)o, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out d))
                    return d;
                return double.NaN;
            }
            try
            {
                return Convert.ToDouble(o, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return double.NaN;
            }
        }

        public static bool ToBool(object o)
        {
            if (o is bool)
                return (bool)o;
            var s = o as string;
            if (s != null)
            {
                bool b;
                if (bool.TryParse(s.Trim(), out b))
                    return b;
            }
            double d = ToDouble(o);
            return !double.IsNaN(d) && d != 0;
        }
    }

    public class Worksheet : Lanralin.SpreadSheet.IWorksheet
    {
        readonly ISheetDataModel m_Model;

        public Worksheet(ISheetDataModel model)
        {
            m_Model = model;
        }

        /// <summary>
        /// 1 gives "A", 27 gives "AA"; 0 or less gives "".
        /// </summary>
        public static string GetExcelColumnName(int column)
        {
            string name = "";
            while (column > 0)
            {
                int mod = (column - 1) % 26;
                name = (char)('A' + mod) + name;
                column = (column - 1) / 26;
            }
            return name;
        }

        /// <summary>
        /// Text for a formula's string literal: quotes doubled.
        /// </summary>
        public static string EscapeFunctionParam(string s)
        {
            return (s ?? "").Replace("\"", "\"\"");
        }

        /// <summary>
        /// The cells whose formula calls funcName.
        /// </summary>
        public List<CellLocation> SearchForFunctions(string funcName)
        {
            var list = new List<CellLocation>();
            if (m_Model == null || string.IsNullOrEmpty(funcName))
                return list;
            var rx = new Regex(@"(^|[^\w.])" + Regex.Escape(funcName) + @"\s*\(", RegexOptions.IgnoreCase);
            for (int r = 0; r < m_Model.RowCount; r++)
            {
                for (int c = 0; c < m_Model.ColumnCount; c++)
                {
                    string f = m_Model.GetFormula(r, c);
                    if (!string.IsNullOrEmpty(f) && rx.IsMatch(f))
                        list.Add(new CellLocation(r, c));
                }
            }
            return list;
        }
    }

}
