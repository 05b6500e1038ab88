/*
 * Resolves the spreadsheet's custom functions for one sheet. GetFuncData dispatches by function
 * name to local handlers (buttons, styles, order helpers) or to the core client through DoGetData.
 * DoGetData records each core request in ReqData, stamped with the recalculation it belongs to. A
 * poller reads that table page by page through FillRequest and writes answers back through
 * OnDataReceived, which tells the holder when a value changed. BeforeRecalc and AfterRecalc
 * bracket each recalculation: they reset the per-pass counters, drop stale requests and advance
 * MinRecalcNum, which decides which requests stay live. An optional cache can keep showing a
 * cell's last real value for PrevValDuration milliseconds while the core reports a "nic" result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanralin;
using Lanralin.Core;
using Lanralin.Collections;
using System.Windows.Forms;
using Lanralin.CoreClient;
using Lanralin.SpreadSheet;
using Lanralin.Mzi;
using System.Collections.Concurrent;
using Lanralin.Misc.Utility;
using FarPoint.CalcEngine;

namespace Solvelin.Ace.UI
{
    public class SpreadFuncsExecuterClient : ISpreadDataSupplier, ISpreadFuncsExecuter
    {
        /// <summary>
        /// Cached value for one function in one cell, stamped with DateTime.Now when created so
        /// GetNoNicValue can tell whether it is still within PrevValDuration.
        /// </summary>
        class PrevValItem
        {
            public DateTime Time;
            public string Value;
            public PrevValItem(string val)
            {
                Value = val;
                Time = DateTime.Now;
            }
        }

        /// <summary>
        /// Dictionary key for a function in a cell; equality ignores the case of the function name
        /// and treats a null cell as an empty string.
        /// </summary>
        class FuncCellKey
        {
            public string Func;
            public string Cell;
            public FuncCellKey(string func, string cell)
            {
                // The name is lower-cased here, so Equals and GetHashCode can compare plain
                // strings.
                Func = func.FastToLower();
                Cell = cell;
                if (Cell == null)
                    Cell = "";
            }

            public override bool Equals(object obj)
            {
                var fck = obj as FuncCellKey;
                if (fck == null)
                    return false;
                return Func == fck.Func && Cell == fck.Cell;
            }

            public override int GetHashCode()
            {
                // Matches Equals, which compares both fields, so equal keys always hash alike.
                return Func.GetHashCode() ^ Cell.GetHashCode();
            }
        }

        private ISpreadCoreClient m_SpreadCoreClient;
        public ISpreadFuncsExcuterHolder SpreadHolder { get; private set; }
        protected Item m_ActiveItem;
        protected Context m_ActiveContext;

        /// <summary>
        /// Last parsed button arguments per cell context; HandleButton uses them to avoid
        /// recreating an unchanged button.
        /// </summary>
        internal DS<ButtonInfo> ButtonsInfo = new DS<ButtonInfo>();
        /// <summary>
        /// Style strings per A1-style cell label written by HandleStyleFunc; cleared before every
        /// recalculation and by ClearData.
        /// </summary>
        internal DS<string> m_Styles = new DS<string>();

        /// <summary>
        /// Last real value per function and cell, read and written only when PrevValDuration is
        /// above zero.
        /// </summary>
        private ConcurrentDictionary<FuncCellKey, PrevValItem> m_PrevValues = new ConcurrentDictionary<FuncCellKey, PrevValItem>();
        /// <summary>
        /// Function-and-cell pairs found in formulas by SetCellFuncs; GetNoNicValue caches only
        /// values whose key is in this set, so the cache stays empty until SetCellFuncs runs.
        /// </summary>
        private HashSet<FuncCellKey> m_CellFuncs = new HashSet<FuncCellKey>();
        
        private DofiOrderManager m_DofiOrderManager;

        public SpreadFuncsExecuterClient(ISpreadCoreClient spreadCoreClient, ISpreadFuncsExcuterHolder spreadholder, int prevValDuration = 0)
        {
            m_SpreadCoreClient = spreadCoreClient;
            SpreadHolder = spreadholder;
            // Defaults to true, so dofiorderstatus is answered by the order manager unless a
            // caller turns this off.
            UpdateFromToren = true;
            PrevValDuration = prevValDuration;
            ReqData = new ConcurrentDictionary<SpreadFuncInfo, SpreadResult>();
            MinRecalcNum = 0;
            NotArrivedNum = 0;

            // Registers this object as a data user of the helper; StopUpdates undoes the
            // registration.
            if (m_SpreadCoreClient != null && m_SpreadCoreClient.SpreadHelper != null)
                m_SpreadCoreClient.SpreadHelper.RegisterDataUser(this);
        }

        /// <summary>
        /// True when at least one cell in the current recalculation got a not-arrived result; reset
        /// by BeforeRecalc.
        /// </summary>
        public bool NotAllArrived { get; private set; }

        public Item ActiveItem
        {
            get
            {
                return m_ActiveItem;
            }

            set
            {
                m_ActiveItem = value;
                ClearNoNaData();
                // MinValue marks the data as never fully requested, so the poller sees the new
                // item or context as needing a full pass.
                LastFullReqTime = DateTime.MinValue;
            }
        }

        public Context ActiveContext
        {
            get
            {
                return m_ActiveContext;
            }
            set
            {
                m_ActiveContext = value;
                ClearNoNaData();
                LastFullReqTime = DateTime.MinValue;
            }
        }

        public string UserPseudoKind{ get; set; }

        public const string cNotArrived = "#NotArrived";

        private string SpreadName;
        private string UserName;

        private int PrevValDuration; //мсек

        /// <summary>
        /// Count of results equal to N/A produced by GetFuncData; the acenas function reads it, and
        /// BeforeRecalc and ClearNoNaData reset it.
        /// </summary>
        public int NANum{ get; set; }

        public DofiOrderManager DofiOrderManager
        {
            get
            {
                return m_DofiOrderManager;
            }
        }

        public bool UpdateFromToren { get; set; }

        /// <summary>
        /// Entry point for a formula call with raw arguments. It first handles names answered
        /// locally, then turns the arguments into strings and passes them to the string overload,
        /// which queries the core client.
        /// </summary>
        public object GetFuncData(string func, string cellContext, object[] args)
        {
            if (string.Compare(func, "acebutton", true) == 0)
                    return HandleButton(cellContext, args);

            string[] sargs;

            // With an active context that has a symbol, ace is rewritten to aceX with three
            // arguments: the first argument, the context string and the second argument.
            if( (string.Compare(func, "ace", true) == 0) && (ActiveContext!=null) && !string.IsNullOrEmpty(ActiveContext.Symbol) )
            {
                func = func + "X";
                sargs = new string[args.Length + 1];

                // sargs has one more slot than args, so only calls with exactly two arguments go
                // on; any other count gives a value error.
                if (sargs.Length != 3)
                    return CalcError.Value;

                if (args[0] != null)
                    sargs[0] = args[0].ToString();

                sargs[1] = ActiveContext.ToString();

                if (args[1] != null)
                    sargs[2] = args[1].ToString();

                // In simulation-amount mode, any argument equal to buyamount (in any case) is
                // swapped for simamount before the request.
                if((m_DofiOrderManager != null) && m_DofiOrderManager.ShowSimulationAmount)
                {
                    for (int i = 0; i < sargs.Length; i++)
                    {
                        if (string.Compare(sargs[i], "buyamount", true) == 0)
                            sargs[i] = "simamount";
                    }
                }
            }
            else
            {
                if (string.Compare(func, "acenas", true) == 0)
                    return NANum;

                if ((string.Compare(func, "dofiorder", true) == 0) || (string.Compare(func, "dofiorderif", true) == 0))
                    return HandleDofiMethod(func, cellContext, args);

                if (string.Compare(func, "dofiruntime", true) == 0)
                    return HandleDofiRunTime();

                if (string.Compare(func, "dofiordercounters", true) == 0)
                    return HandleDofiOrderCounters(args);

                if (string.Compare(func, "dofistage", true) == 0)
                    return HandleDofiStage(args);

                if (string.Compare(func, "dofisetstage", true) == 0)
                    return HandleDofiSetStage(args);
                
                // Needs exactly two arguments. The manager translates them into the status
                // request; a null translation, which also happens when no manager exists, shows an
                // empty cell.
                if(string.Compare(func, "dofiorderstatus", true) == 0)
                {
                    if(args.Length != 2)
                        return CalcError.NotAvailable;

                    sargs = GetDofiOrderStatusArgs(args);

                    if(sargs== null)
                        return "";

                    if(m_DofiOrderManager != null)
                    {
                        if (m_DofiOrderManager.IsSimulation)
                            return HandleSimulationDofiOrderStatus(sargs);

                        // When UpdateFromToren is false and not simulating, control falls through
                        // and the translated arguments are sent to the core client like any other
                        // function.
                        if (UpdateFromToren)
                        {
                            object res = null;

                            if (sargs.Length == 3)
                                res = m_DofiOrderManager.GetDofiOrderStatus(sargs[0], sargs[1], sargs[2]);

                            if (res != null)
                                return res;

                            return "";
                        }
                    }
                }
                else
                {
                    if (string.Compare(func, "acestyle", true) == 0)
                        return HandleStyleFunc(func, cellContext, args);

                    // Null arguments stay null in sargs; IsValidFuncArgs accepts them.
                    sargs = new string[args.Length];
                    for( int i=0; i < args.Length; i++)
                    {
                        if(args[i]!=null)
                            sargs[i] = args[i].ToString();
                    }
                }
            }

            // Every path that did not return already ends here and goes through the core client
            // and request table.
            var spdat = GetFuncData(func, cellContext, sargs);

            // Results are compared by their string form, so an N/A value returned as a string is
            // counted too.
            if(spdat!=null && (spdat.ToString() == CalcError.NotAvailable.ToString()) )
                    NANum++;

            return spdat;
        }

        /// <summary>
        /// Converts the core's raw answer into a cell value. Empty stays empty, not-arrived becomes
        /// N/A and sets NotAllArrived, and strings that parse as a CalcError become that error. Any
        /// exception shows as N/A.
        /// </summary>
        public object GetFuncData(string func, string cellContext, string[] args)
        {
            try
            {
                object res = DoGetData(func, cellContext, args);
                string strRes= res == null?"":res.ToString();

                // Only with a positive duration can a "nic" answer be replaced by a recent cached
                // value.
                if(PrevValDuration > 0)
                    strRes = GetNoNicValue(func, cellContext, strRes);

                if(string.IsNullOrEmpty(strRes))
                    return strRes;
                
                // Comparing with cNotArrived after the cache step lets a cached value hide a
                // not-arrived result.
                if(strRes == cNotArrived)
                {
                    NotAllArrived = true;
                    return CalcError.NotAvailable;
                }

                CalcError calcError;

                // Error texts from the core are turned back into CalcError values so the calc
                // engine treats them as errors, not as text.
                if(CalcError.TryParse(strRes, out calcError))
                    return calcError;

                // A "nic" result hidden behind the stored value returns that value, as a number
                // when it reads as one.
                double prev;
                if (strRes != res.ToString())
                    return double.TryParse(strRes, out prev) ? (object)prev : strRes;

                return res;
            }
            catch (Exception)
            {
                return CalcError.NotAvailable;
            }
        }
        /// <summary>
        /// Очищает счетчик N/A.
        /// </summary>
        public  void ClearNoNaData()
        {
            NANum = 0;
        }

        /// <summary>
        /// Resets per-pass state before the calc engine reevaluates the sheet; AfterRecalc relies
        /// on m_EvalNum and NotArrivedNum starting from zero here.
        /// </summary>
        public virtual void BeforeRecalc()
        {
            UserPseudoKind = null;

            if(m_DofiOrderManager!= null)
                m_DofiOrderManager.ClearDofiOrdersToSend();

            m_Styles.Clear();
            ClearNoNaData();
            NotArrivedNum = 0;
            m_EvalNum = 0;
            NotAllArrived = false;
        }

        /// <summary>
        /// Returns the button's value and keeps the stored ButtonInfo when the new arguments equal
        /// it, so an unchanged button keeps its redraw state.
        /// </summary>
        private object HandleButton(string cellContext, object[] args)
        {
            ButtonInfo binfo;
            ButtonInfo binfoNow = new ButtonInfo();

            // Arguments that ButtonInfo rejects give a value error and leave the stored entry
            // alone.
            if(!binfoNow.Set(args))
            {
                return CalcError.Value;
            }

            if (ButtonsInfo.TryGetValue(cellContext, out binfo))
            {
                // When the stored button has no pending redraw and both print the same, the new
                // one is marked as needing no redraw, which can make it equal to the stored one
                // below.
                if(!binfo.NeedRedraw)
                {
                    if (binfo.ToString() == binfoNow.ToString())
                        binfoNow.NeedRedraw = false;
                }

                // On equality the stored object stays in ButtonsInfo; otherwise the new info
                // replaces it.
                if (binfoNow.Equals(binfo))
                    return binfo.Value;
            }

            ButtonsInfo[cellContext] = binfoNow;

            return binfoNow.Value;
        }

        /// <summary>
        /// Drops buttons, styles and all recorded requests, and ends any paged request pass, so the
        /// next FillRequest starts from an empty table.
        /// </summary>
        public void ClearData()
        {
            ButtonsInfo.Clear();
            m_Styles.Clear();

            LastFullReqTime = DateTime.MinValue;
            ReqData.Clear();
            m_ReqDataList = null;
            ReqLastIndex = 0;
        }

        public void StopUpdates()
        {
            if (m_SpreadCoreClient != null && m_SpreadCoreClient.SpreadHelper != null)
                m_SpreadCoreClient.SpreadHelper.UnRegisterDataUser(this);
        }

        /// <summary>
        /// Checks the holder, the context's account, the loaded file name and the user id in that
        /// order, returning an error string for the first one missing, then forwards the call to
        /// the order manager.
        /// </summary>
        private object HandleDofiMethod(string func, string cellContext, object[] args)
        {
            if (SpreadHolder == null)
                return "DOrder!Err!No control holder";

            string acc = DofiOrderManager.GetContextAccount(ActiveContext);

            if (string.IsNullOrEmpty(acc))
                return "DOrder!Err!No account";

            SpreadName = SpreadHolder.LoadedFileName;
            UserName = Lanralin.CoreClient.CoreClient.Instance.UserId;

            if (string.IsNullOrEmpty(SpreadName))
                return "DOrder!Err!Not loaded from file";

            if (string.IsNullOrEmpty(UserName))
                return "DOrder!Err!No user name";

            // The manager is created on the first order call and stays bound to the account, user
            // and spread it was created with.
            if (m_DofiOrderManager == null)
            {
                m_DofiOrderManager = new DofiOrderManager(m_SpreadCoreClient as Lanralin.CoreClient.CoreClient, acc, UserName, SpreadName);
                m_DofiOrderManager.SpreadExecuter = this;
            }
            else
            {
                // Later calls with a different account, user or file are refused instead of
                // reusing a manager bound to other values.
                if ((m_DofiOrderManager.Account != acc) || (m_DofiOrderManager.UserName != UserName) || (m_DofiOrderManager.SpreadName != SpreadName))
                    return "DOrder!Err!Source params changed";
            }

            return m_DofiOrderManager.HandleDofiMethod(func, cellContext, args);            
        }

        private object HandleDofiRunTime()
        {
            // Returns empty when there is no manager or when the active context now points at
            // another account; the same guard is used by the stage and counter handlers below.
            if ((m_DofiOrderManager == null) || (m_DofiOrderManager.Account != DofiOrderManager.GetContextAccount(ActiveContext)))
                return "";
            
            return m_DofiOrderManager.RunTime;
        }

        private object HandleDofiStage(object[] args)
        {
            if ((m_DofiOrderManager == null) || (m_DofiOrderManager.Account != DofiOrderManager.GetContextAccount(ActiveContext)))
                return "";

            return m_DofiOrderManager.HandleDofiStage(args);
        }

        private object HandleDofiSetStage(object[] args)
        {
            if ((m_DofiOrderManager == null) || (m_DofiOrderManager.Account != DofiOrderManager.GetContextAccount(ActiveContext)))
                return "";

            return m_DofiOrderManager.HandleDofiSetStage(args);
        }

        private string HandleDofiOrderCounters(object[] args)
        {
            if ((m_DofiOrderManager == null) || (m_DofiOrderManager.Account != DofiOrderManager.GetContextAccount(ActiveContext)))
                return "";

            return m_DofiOrderManager.Statistic.ToString();
        }

        private string[] GetDofiOrderStatusArgs(object[] args)
        {
            if (m_DofiOrderManager == null)
                return null;

            return m_DofiOrderManager.GetDofiOrderStatusArgs(args);
        }

        /// <summary>
        /// Expects item id, section id and order type; either id failing to parse as an integer
        /// gives N/A.
        /// </summary>
        private object HandleSimulationDofiOrderStatus(string[] args)
        {
            if ((args == null) || (args.Length != 3))
                return CalcError.NotAvailable;

            int ItemId;

            if (!int.TryParse(args[0], out ItemId))
                return CalcError.NotAvailable;

            int SectId;

            if (!int.TryParse(args[1], out SectId))
                return CalcError.NotAvailable;

            string OrderType = args[2];

            return OrdersSimulator.Instance.GetDofiOrderStatus(ItemId, SectId, OrderType);
        }

        /// <summary>
        /// acestyle(value, style, [reference], [threshold]) returns the value unchanged and, as a
        /// side effect, records a computed style for the calling cell in m_Styles.
        /// </summary>
        private object HandleStyleFunc(string func, string cellContext, object[] args)
        {
            if (args.Length < 2)
                return CalcError.Value;

            object val = args[0];
            string stsStyle = args[1] == null ? "" : args[1].ToString();

            object valrel = null;
            if (args.Length > 2)
                valrel = args[2];

            // Default threshold of 0.05 for the emphasised stances; a threshold that cannot be
            // read as a number (NaN) falls back to it.
            double maxpct = 0.05;

            if (args.Length > 3)
                maxpct = SpreadTypeConvert.ToDouble(args[3]);

            if (double.IsNaN(maxpct))
                maxpct = 0.05;

            stsStyle = GetStanceStyle(stsStyle, val, valrel, maxpct);

            if (!string.IsNullOrEmpty(cellContext))
            {
                string tcellcon = cellContext; 
                // A context shaped like r<row>c<col> is rewritten to letter-column form, e.g.
                // r5c28 becomes AB5, so styles are keyed by A1-style labels.
                if (tcellcon == (rx)(rx_i)"^r(\\d+)c(\\d+)$")
                {
                    string rowindstr = rx.D1;
                    string colstr = rx.D2;
                    tcellcon = GetExcelColumnName(int.Parse(colstr)) + rowindstr;
                }

                // A later acestyle call in the same cell during the same pass overwrites the
                // earlier style.
                m_Styles[tcellcon] = stsStyle;
            }

            return val;
        }


        /// <summary>
        /// Turns a stance name into a style string for the value. A non-numeric value, or a style
        /// that is not a stance name, is returned unchanged, so plain style strings pass through.
        /// </summary>
        private string GetStanceStyle(string style, object value, object relval, double pct)
        {
            double valsrc = SpreadTypeConvert.ToDouble(value);
            if (double.IsNaN(valsrc))
                return style;

            double cmpval = double.NaN;

            StanceType st;

            // The four common names are matched ignoring case; other names must match a StanceType
            // member exactly.
            switch (style.FastToLower())
            {
                case "abs":
                    st = StanceType.Abs;
                    break;
                case "absem":
                    st = StanceType.AbsEm;
                    break;
                case "rel":
                    st = StanceType.Rel;
                    break;
                case "relem":
                    st = StanceType.RelEm;
                    break;
                default:
                    if (!Enum.TryParse<StanceType>(style, out st))  
                        return style;

                    break;
            }

            // Only the relative stances use the reference value; without one, cmpval stays NaN and
            // the result is Exact.
            if ((st == StanceType.Rel) || (st == StanceType.RelEm))
            {
                if(relval != null)
                    cmpval = SpreadTypeConvert.ToDouble(relval);
            }

            return GetStanceValue(st, valsrc, cmpval, pct).StyleString();
        }

        /// <summary>
        /// Sorts a value into Worse, Bad, Exact, Good or Better. Rel and RelEm first turn the value
        /// into a relative change from cmpval. The non-emphasised kinds use a very large threshold,
        /// so they only give Bad, Exact or Good.
        /// </summary>
        private StanceValue GetStanceValue(StanceType st, double val, double cmpval, double pct)
        {
            switch(st)
            {
                case StanceType.None:
                    return StanceValue.Exact;

                case StanceType.Rel:
                case StanceType.RelEm:
                    {
                        // A zero value, or a reference that is missing or zero, gives Exact and
                        // also avoids dividing by zero.
                        if ((val == 0) || double.IsNaN(cmpval) || (cmpval == 0))
                            return StanceValue.Exact;

                        // Relative change: value 106 against 100 gives 0.06, which is above the
                        // default 0.05, so RelEm returns Better; 103 gives 0.03 and returns Good.
                        val = val / cmpval - 1.0;

                        if (st == StanceType.Rel)
                            pct = 1e99;
                    }
                    break;
                case StanceType.Abs:
                    pct = 1e99;
                    break;
                case StanceType.AbsEm:
                    break;
                default:
                    return StanceValue.Exact;
            }

            if (val == 0)
                return StanceValue.Exact;

            // Emphasis example for AbsEm with threshold 0.05: -3 is below -0.05 and gives Worse,
            // while -0.02 gives Bad. A NaN value fails every comparison and ends as Exact.
            if (val < -pct)
                return StanceValue.Worse;

            if (val < 0)
                return StanceValue.Bad;

            if (val > pct)
                return StanceValue.Better;

            if (val > 0)
                return StanceValue.Good;

            return StanceValue.Exact;
        }
        
        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26; zero or a negative
        /// number gives an empty string.
        /// </summary>
        public string GetExcelColumnName(int columnNumber)
        {
            int dividend = columnNumber;
            string columnName = string.Empty;

            while (dividend > 0)
            {
                // Subtracting one first maps 1 to A and 26 to Z. For 28: modulo 1 gives B and
                // dividend becomes 1; then modulo 0 gives A, which results in AB.
                var modulo = (dividend - 1) % 26;

                columnName = Convert.ToChar(65 + modulo).ToString() + columnName;
                dividend = ((dividend - modulo) / 26);
            }

            return columnName;
        }

        private int m_EvalNum;


        /// <summary>
        /// Applies the cache. A "nic" answer is replaced by the cached value while that value is
        /// younger than PrevValDuration, and the expired entry is removed. Any other answer is
        /// cached if SetCellFuncs listed the pair.
        /// </summary>
        private string GetNoNicValue(string func, string cell, string dat)
        {
            var key = new FuncCellKey(func, cell);

            if (CoreResult.IsNic(dat))
            {
                PrevValItem prevItem;

                // With no cached value, the "nic" answer is passed through as is.
                if (!m_PrevValues.TryGetValue(key, out prevItem))
                    return dat;
                // With a 500 ms duration, a value cached at 10:00:00.000 hides "nic" answers until
                // 10:00:00.500.
                if (prevItem != null && (prevItem.Time.AddMilliseconds(PrevValDuration) > DateTime.Now))
                    return prevItem.Value;
                PrevValItem ret;
                m_PrevValues.TryRemove(key, out ret);
            }
            else
            {
                // A non-"nic" answer refreshes the entry and its time stamp, so the hold period
                // restarts from the latest real value.
                if (m_CellFuncs.Contains(key))
                    m_PrevValues[key]= new PrevValItem(dat);
            }

            return dat;
        }

        /// <summary>
        /// Does nothing when caching is off (duration 0), so that m_CellFuncs stays empty. The last
        /// non-empty row and column are included.
        /// </summary>
        public void SetCellFuncs(FRSpreadBase spread)
        {
            if (PrevValDuration == 0)
                return;

            // The set is rebuilt from scratch, so cells whose formulas were removed stop being
            // cached.
            m_CellFuncs.Clear();

            var worksheet = spread.FpSpread.ActiveSheet;

            // The used range is scanned from row 0 and column 0.
            for (int row = 0; row <= spread.GetLastNonEmptyRow(); row++)
            {
                for (int column = 0; column <= spread.GetLastNonEmptyColumn(); column++)
                {
                    var form = worksheet.Cells[row, column].Formula;

                    if (!string.IsNullOrEmpty(form))
                    {
                        HashSet<string> funcs = new HashSet<string>();
                        // Each word followed by an opening parenthesis counts as a function name;
                        // names are lower-cased and de-duplicated per cell.
                        rx ft = (rx)@"(\w+)\(";
                        while (form == ft)
                        {
                            funcs.Add(rx.D1.FastToLower());
                            form = rx.Post;
                        }

                        var cellloc = new CellLocation(row, column);

                        foreach (var fu in funcs)
                            m_CellFuncs.Add(new FuncCellKey(fu, cellloc.GetLabel()));


                    }
                }
            }
        }

        /// <summary>
        /// Time the last complete pass over the request table was handed out by FillRequest;
        /// MinValue means no complete pass since the last reset.
        /// </summary>
        public DateTime LastFullReqTime { get; private set; }

        public bool IsActive
        {
            get
            {
                if (SpreadHolder == null)
                    return false;

                return SpreadHolder.ActiveStatus;
            }
        }

        public int MinRecalcNum { get; private set; }

        public int NotArrivedNum { get; private set; }

        public ConcurrentDictionary<SpreadFuncInfo, SpreadResult> ReqData { get; private set; }

        /// <summary>
        /// Called after each recalculation. Stale requests are dropped while MinRecalcNum still has
        /// its old value, then it is advanced, so only requests made in the pass that just ended
        /// stay eligible for FillRequest.
        /// </summary>
        public void AfterRecalc()
        {
            // Cleanup only runs when the table holds more than three entries per evaluation of
            // this pass, e.g. above 300 entries after 100 evaluations.
            if (ReqData.Count > m_EvalNum * 3)
                CleanReqData();

            MinRecalcNum += 1;

            // Any not-arrived answer in this pass asks the core client to fetch spreadsheet data
            // right away.
            if (NotArrivedNum > 0)
                m_SpreadCoreClient.ForceGettingSpreadDataNow();
        }


        public int RequestCount
        {
            get { return ReqData.Count; }
        }

        /// <summary>
        /// Snapshot entry for paged requests, keeping the function and the recalculation number it
        /// had when the snapshot was taken.
        /// </summary>
        private class SpreadFuncInfoExtra
        {
            public SpreadFuncInfoExtra(SpreadFuncInfo funcInfo, int recalcNum)
            {
                FuncInfo = funcInfo;
                RecalcNum = recalcNum;
            }

            public SpreadFuncInfo FuncInfo { get; set; }
            public int RecalcNum { get; set; }
        }

        /// <summary>
        /// Snapshot and read position of a paged pass; null between passes. ReqDataPartFill reports
        /// whether a pass is under way.
        /// </summary>
        List<SpreadFuncInfoExtra> m_ReqDataList;
        int ReqLastIndex;

        public bool ReqDataPartFill { get { return m_ReqDataList != null; } }

        /// <summary>
        /// Index span in the caller's request list that came from this object; -1 for either end
        /// marks it empty.
        /// </summary>
        private class DataIndexRange : IDataIndexRange
        {
            public int Start { get; set; }
            public int End { get; set; }

            public bool IsEmpty
            {
                get
                {
                    return (Start < 0) || (End < 0);
                }
            }

            /// <summary>
            /// The first call sets both ends; later calls only move End, so the range covers the
            /// first through the last index added.
            /// </summary>
            public void UpdateRange(int lastVal)
            {
                if (Start < 0)
                    Start = lastVal;
                End = lastVal;
            }

            public static DataIndexRange Empty
            {
                get
                {
                    return new DataIndexRange() { Start = -1, End = -1 };
                }
            }
        }

        /// <summary>
        /// Appends live requests to reqs without going past max in total and returns the index
        /// range added. If everything fits, all live requests go in one call. Otherwise a snapshot
        /// is served across calls, and LastFullReqTime is set only when the snapshot has been fully
        /// handed out.
        /// </summary>
        public IDataIndexRange FillRequest(List<SpreadFuncInfo> reqs, int max)
        {
            DataIndexRange range = DataIndexRange.Empty;
           
            if (ReqData.Count == 0)
            {
                LastFullReqTime = DateTime.Now;
                return range;
            }

            // The fit check uses the whole table size, including entries that the RecalcNum filter
            // will skip.
            if (m_ReqDataList == null && (ReqData.Count + reqs.Count <= max))
            {
                foreach (var k in ReqData.Keys)
                {
                    SpreadResult val;
                    if (ReqData.TryGetValue(k, out val) && val.RecalcNum >= MinRecalcNum)
                    {
                        reqs.Add(k);
                        range.UpdateRange(reqs.Count - 1);
                    }
                }

                LastFullReqTime = DateTime.Now;
                return range;
            }
            else
            {
                // A snapshot is taken only at the start of a pass; requests added later wait for
                // the next pass.
                if (m_ReqDataList == null)
                {
                    m_ReqDataList = new List<SpreadFuncInfoExtra>();
                    foreach (var k in ReqData.Keys)
                    {
                        SpreadResult val;
                        if (ReqData.TryGetValue(k, out val) && val.RecalcNum >= MinRecalcNum)
                            m_ReqDataList.Add(new SpreadFuncInfoExtra(k, val.RecalcNum));
                    }

                    ReqLastIndex = 0;
                }

                int n = reqs.Count;

                // With 10 requests already in reqs, max 50 and 100 snapshot entries, this call
                // adds 40 (indices 10 to 49) and the next call continues from entry 40.
                while (ReqLastIndex < m_ReqDataList.Count && n < max)
                {
                    var one = m_ReqDataList[ReqLastIndex];

                    reqs.Add(one.FuncInfo);
                    n++;
                    range.UpdateRange(reqs.Count - 1);
                    ReqLastIndex++;
                   
                }

                // When the snapshot is used up, the pass ends and the next call takes a new
                // snapshot.
                if (ReqLastIndex >= m_ReqDataList.Count)
                {
                    m_ReqDataList = null;
                    ReqLastIndex = 0;
                    LastFullReqTime = DateTime.Now;
                }

                return range;
            }
        }

        /// <summary>
        /// Writes answers back into the request table. Only indices inside fillRange are used, and
        /// nothing happens if the arrays differ in length.
        /// </summary>
        public void OnDataReceived(SpreadFuncInfo[] reqs, object[] data, IDataIndexRange fillRange)
        {
            if (data.Length != reqs.Length || fillRange.IsEmpty)
                return;

            bool updated = false;
            for (int i = fillRange.Start; i < data.Length && i <= fillRange.End; i++)
            {
                SpreadResult val;
                if (ReqData.TryGetValue(reqs[i], out val))
                {
                    // A change counts only if an earlier result existed and differs, so a first
                    // answer for a request alone does not notify the holder.
                    updated |= val.Result != null && !val.Result.Equals(data[i]);
                    val.Result = data[i];
                }
            }

            if (updated && SpreadHolder != null)
                SpreadHolder.SpreadDataUpdated();
        }

        /// <summary>
        /// An argument that is itself N/A or not-arrived makes the call not-arrived without
        /// querying the core.
        /// </summary>
        private bool IsValidFuncArgs(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg == "#N/A" || arg == cNotArrived)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Queries the core client and records the request so the poller keeps refreshing it. The
        /// returned value is whatever the core has now, possibly cNotArrived.
        /// </summary>
        private object DoGetData(string func, string cellContext, string[] args)
        {
            m_EvalNum++;
            object ret = cNotArrived;

            // Invalid calls still count in m_EvalNum but are neither sent nor recorded.
            if (!IsValidFuncArgs(args))
                return ret;

            ret = m_SpreadCoreClient.GetSpreadSheetData(func, cellContext, args);

            if (ret != null && (ret.ToString() == cNotArrived))
                NotArrivedNum++;

            SpreadResult val;
            SpreadFuncInfo funi = new SpreadFuncInfo(func, args, cellContext);
            if(!ReqData.TryGetValue(funi, out val))
            {
                val = new SpreadResult();
                ReqData.TryAdd(funi, val);
            }

            // One ahead of MinRecalcNum, so the entry passes FillRequest's filter both during this
            // pass and after AfterRecalc advances the counter.
            val.RecalcNum = MinRecalcNum + 1;
            val.Result = ret;

            return ret;
        }

        /// <summary>
        /// Removes requests that were not evaluated in the current or the previous recalculation;
        /// the matches are copied to a list before the removals run.
        /// </summary>
        private void CleanReqData()
        {
            SpreadResult ret;

            ReqData
                .Where(k => k.Value.RecalcNum < MinRecalcNum)
                .ToList()
                .ForEach(todel => ReqData.TryRemove(todel.Key, out ret));
        }
    }

}
