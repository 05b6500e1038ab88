/*
 * Tracks one trading order described by a spreadsheet cell formula, from parsing its arguments
 * through submit, update, simulated fill and cancel, and on to polling its status. The constructor
 * runs TryParseOrderParams and sets IsValid and NeedSend. SubmitOrder sends the order once and
 * fixes Source and RunTime. UpdateParams merges new arguments and raises NeedSend again, after
 * which UpdateOrder sends the change, or CancelOrder does when the amount is zero. The simulation
 * flag sends each action either to OrdersSimulator or to TradeHelper, and problems come back as
 * returned text rather than exceptions. UpdateStatusValues then refreshes OrderId, ActiveStatus
 * and FilledAmount through GetStatusFieldValue.
 */
using System;
using System.Text.RegularExpressions;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread;
using System.Windows.Forms;
using Lanralin;
using Lanralin.Core;
using Lanralin.SpreadSheet;
using AceBase;
using FarPoint.CalcEngine;

namespace Solvelin.Ace.UI
{
    public class DofiOrderInfo
    {
        /// <summary>
        /// Optional owner. When it is null, status lookups outside simulation return cNotArrived
        /// and the notification counters are left alone.
        /// </summary>
        private DofiOrderManager m_DofiOrderManager = null;
        
        /// <summary>
        /// Raw formula arguments as received. The constructor is the only place that parses them.
        /// </summary>
        readonly object[] Args;
        private bool m_IsValid;
        private string m_Account;
        private bool m_ForceIgnore = false;
        private OrderParams m_OrderParams;
        /// <summary>
        /// Set by CancelOrder on success. Once it is true, SubmitOrder, UpdateOrder and CancelOrder
        /// do nothing and UpdateParams refuses new parameters.
        /// </summary>
        public bool Canceled = false;
        private string m_Source;
        string m_cellContext;
        string m_cellName;
        string m_AssetName = "";
        private string m_OrderRet;
        private string m_OrderId;
        private double m_FilledAmount;
        /// <summary>
        /// GetStatusFieldValue returns this marker when there is no manager to ask, and
        /// IsValidValue treats it as no value.
        /// </summary>
        public const string cNotArrived = "#NotArrived";
        /// <summary>
        /// Stays UnKnown until UpdateStatusValues reads a non-empty orderisactive value.
        /// </summary>
        private OrderActiveStatus m_ActiveStatus=OrderActiveStatus.UnKnown;
        public enum OrderActiveStatus
        {
            UnKnown=0,
            Active=1,
            NotActive=2,
        }
        /// <summary>
        /// DateTime.MinValue means not submitted. Submitted compares against it, and a successful
        /// CancelOrder resets it.
        /// </summary>
        private DateTime m_RunTime = DateTime.MinValue;
        /// <summary>
        /// Starts true so the first SubmitOrder goes out. Every successful send clears it, and
        /// UpdateParams sets it again.
        /// </summary>
        private bool m_NeedSend;

        public DofiOrderInfo(DofiOrderManager manager, string account, string cellContext, string cellName, object[] args)
        {
            this.Args = args;
            this.Account = account;
            this.CellName = cellName;
            this.CellContext = cellContext;
            OrderParams orderp;
            // IsValid needs parsed args, a cell name and an account; with fewer than 4 args
            // TryParseOrderParams leaves orderp null.
            this.IsValid = TryParseOrderParams(args, out orderp) && !string.IsNullOrEmpty(this.CellName) && !string.IsNullOrEmpty(Account);
            // The account is copied into the parsed params so that UpdateParams can compare it
            // with incoming params after submit.
            if (orderp != null) orderp.AccountId = this.Account;
            this.OrderParams = orderp;
            m_NeedSend = true;
            this.m_DofiOrderManager = manager;
        }
        #region Props
        public DofiOrderManager DofiOrderManager { get { return this.m_DofiOrderManager; } }
        public bool IsValid { get { return this.m_IsValid; } private set { this.m_IsValid = value; } }
        public string Account { get { return this.m_Account; } private set { this.m_Account = value; } }
        /// <summary>
        /// НЕ посылать команду в Дофи! единоразово!
        /// </summary>
        public bool ForceIgnore { get { return this.m_ForceIgnore; } set { this.m_ForceIgnore = value; } }
        public OrderParams OrderParams { get { return this.m_OrderParams; } private set { this.m_OrderParams = value; } }
        /// <summary>
        /// An explicitly set name wins, then the item symbol, then an empty string.
        /// GetStatusFieldValue replaces a name that still equals the symbol with the looked-up
        /// asset name.
        /// </summary>
        public string AssetName
        {
            get
            {
                if (!string.IsNullOrEmpty(this.m_AssetName))
                    return m_AssetName;
                if (this.OrderParams != null)
                    return this.OrderParams.ItemSymbol;
                return "";
            }
            set
            {
                this.m_AssetName = value;
            }
        }

        public string Source { get { return this.m_Source; } set { this.m_Source = value; } }
        #endregion
        public string CellContext { get { return this.m_cellContext; } private set { this.m_cellContext = value; } }
        public string CellName { get { return this.m_cellName; } private set { this.m_cellName = value; } }
        /// <summary>
        /// Joins Op and SubOp with a slash, so Op "buy" and SubOp "limit" give "buy/limit". An
        /// invalid order gives the NotAvailable error text instead.
        /// </summary>
        public string FullOp
        {
            get
            {
                if (!this.IsValid)
                    return CalcError.NotAvailable.ToString();
                return string.Format("{0}/{1}", this.OrderParams.Op, this.OrderParams.SubOp);
            }
        }
        /// <summary>
        /// One-line summary used in log messages: X when ForceIgnore is set, else T, then asset,
        /// op, amount, subop and rate, e.g. "T 1234 buy 100 limit 1.5". A cancel prefix or a jumbo
        /// suffix is added when it applies.
        /// </summary>
        public override string ToString()
        {
            if (!this.IsValid)
                return CalcError.NotAvailable.ToString();
            string val = string.Format("{0} {1} {2} {3} {4} {5}", 
                this.ForceIgnore ? "X" : "T", this.AssetName,
                this.OrderParams.Op, 
                this.OrderParams.Amount, 
                this.OrderParams.SubOp, 
                this.OrderParams.Rate);
            if (this.Canceled)
                val = "canceld: " + val;
            if (this.OrderParams.IsJumbo)
                val += " jumbo";
            return val;
        }
        public string OrderRet { get { return this.m_OrderRet; } set { this.m_OrderRet = value; } }
        public string OrderId { get { return this.m_OrderId; } private set { this.m_OrderId = value; } }
        public double FilledAmount { get { return this.m_FilledAmount; } set { this.m_FilledAmount = value; } }
        /// <summary>
        /// Only an order known to be Active has anything left. For example, Amount 100 with
        /// FilledAmount 40 gives 60, while UnKnown or NotActive give 0.
        /// </summary>
        public double LeftAmount
        {
            get
            {
                if (this.ActiveStatus != OrderActiveStatus.Active)
                    return 0;
                return (double)this.OrderParams.Amount - FilledAmount;
            }
        }
        public OrderActiveStatus ActiveStatus { get { return this.m_ActiveStatus; } private set { this.m_ActiveStatus = value; } }
        
        public bool Submitted { get { return this.RunTime != DateTime.MinValue; } }
        public DateTime RunTime { get { return this.m_RunTime; } private set { this.m_RunTime = value; } }
        public bool NeedSend { get { return this.m_NeedSend; } set { this.m_NeedSend = value; } }
        /// <summary>
        /// A zero amount marks the order for cancellation. SubmitOrder and UpdateOrder skip it, and
        /// only CancelOrder acts on it.
        /// </summary>
        public bool NeedCancel { get { return this.OrderParams.Amount == 0; } }
        /// <summary>
        /// Sends a new order. Guards run in order: they return an empty string when the order needs
        /// no action, or an error text when its state is broken, and the account must parse as an
        /// integer. The source is appended to any instructions after a semicolon, so instructions
        /// "tp:5" and source "S1" become "tp:5;S1". Instructions that already pass the "source:"
        /// check throw, and the catch turns that into "err: failed".
        /// </summary>
        public string SubmitOrder(DateTime runTime, string source, bool simulation = false)
        {
            try
            {
                if (this.ForceIgnore) // ничего для этого ордера не делаем
                    return "";
                if (!this.NeedSend || this.Canceled || this.NeedCancel)
                    return "";
                if (string.IsNullOrEmpty(source))
                    return "DOrder!Err!internal err source";
                if (this.Submitted)
                    return "DOrder!Err!internal err submite";
                if (string.IsNullOrEmpty(this.OrderParams.Op))
                    return "DOrder!Err!internal err operation";
                if (!this.IsValid)
                    return CalcError.Null.ToString();
                int accountId;
                if (!int.TryParse(Account, out accountId))
                    return "DOrder!Err!internal err account";
                // The source is fixed at the first accepted submit and cannot be replaced
                // afterwards; a refused or failed submit leaves source and instructions as they were.
                if (!string.IsNullOrEmpty(this.Source))
                    return "DOrder!Err!Couldnt change source id";
                string instructions = OrderParams.Instructions;
                if (string.IsNullOrEmpty(instructions))
                    instructions = source;
                else
                {
                    if (instructions == (rx)(rx_i)"source:") throw new Exception("Bad order source");
                    instructions += ";" + source;
                }
                // The simulation flag picks the target. Both targets take the same arguments, and
                // their text is stored in OrderRet and returned to the caller.
                if (simulation)
                    OrderRet = OrdersSimulator.Instance.SubmitOrder(accountId,OrderParams.Op,OrderParams.SubOp,OrderParams.ItemSymbol,OrderParams.Amount,OrderParams.Rate,instructions);
                else
                    OrderRet = TradeHelper.SubmitOrder(accountId, OrderParams.Op, OrderParams.SubOp, OrderParams.ItemSymbol, OrderParams.Amount, OrderParams.Rate, instructions);
                // Only a return passing the "^ok:" check commits Source, the merged instructions
                // and the sent state. Any other return leaves NeedSend set and Submitted false, so
                // the submit can be tried again.
                if (this.OrderRet != null && this.OrderRet == (rx)(rx_i)"^ok:")
                {
                    this.Source = source;
                    OrderParams.Instructions = instructions;
                    // Outside simulation the id stays empty here and UpdateStatusValues fills it
                    // later from the status lookup. In simulation the id comes from rx.Post.
                    this.OrderId = "";
                    if (simulation)
                        this.OrderId = rx.Post;
                    this.NeedSend = false;
                    // RunTime is set once, on the first successful submit, and from then on
                    // Submitted is true, so a second SubmitOrder call returns the "submite" error.
                    if (!this.Submitted)
                        this.RunTime = runTime;
                }
                return OrderRet;
            }
            catch (Exception ex)
            {
                // The catch logs the order id, or "noid", with the ToString summary and returns
                // "err: failed", so callers always get text back.
                string posid = string.IsNullOrEmpty(this.OrderId) ? "noid" : this.OrderId;
                Logger.WriteException(ex, string.Format("SubmitOrder for {0}: {1} failed", posid, this.ToString()));
                return "err: failed";
            }
        }
        /// <summary>
        /// Resends the changed parameters of a submitted order, identified by the integer OrderId
        /// that UpdateStatusValues or the simulator supplied. It needs NeedSend, which UpdateParams
        /// sets, and a non-zero amount; a zero amount goes through CancelOrder instead.
        /// </summary>
        public string UpdateOrder(bool simulation)
        {
            try
            {
                if (this.ForceIgnore) // ничего для этого ордера не делаем
                    return "";
                if (!this.Submitted)
                    return "err: not submite";
                if (!this.IsValid)
                    return "err: not valid";
                if (!this.NeedSend || this.Canceled || this.NeedCancel)
                    return "err: ignored";
                int accountId;
                if (!int.TryParse(Account, out accountId))
                    return "err: account";
                int orderId;
                if (string.IsNullOrEmpty(this.OrderId) || !int.TryParse(this.OrderId, out orderId))
                    return "err: orderId";
                if (simulation)
                    this.OrderRet = OrdersSimulator.Instance.UpdateOrder(accountId, orderId, OrderParams.Op, OrderParams.SubOp, OrderParams.ItemSymbol, OrderParams.Amount, OrderParams.Rate,OrderParams.Instructions);
                else
                    this.OrderRet = TradeHelper.UpdateOrder(accountId, orderId, OrderParams.Op, OrderParams.SubOp, OrderParams.ItemSymbol, OrderParams.Amount, OrderParams.Rate, OrderParams.Instructions);
                if (this.OrderRet != null && this.OrderRet == (rx)(rx_i)"^ok:")
                {
                    this.NeedSend = false;
                    // After a successful update outside simulation the id is cleared again, so the
                    // next UpdateStatusValues call fetches it anew.
                    this.OrderId = "";
                    if (simulation)
                        this.OrderId = rx.Post;
                }
                return this.OrderRet;
            }
            catch (Exception ex)
            {
                string posid =  string.IsNullOrEmpty(this.OrderId) ? "noid" : this.OrderId;
                Logger.WriteException(ex, string.Format("UpdateOrder for {0}: {1} failed", posid, this.ToString()));
                return "err: failed";
            }
        }
        /// <summary>
        /// Works only in simulation, where it asks OrdersSimulator to fill the order. Outside
        /// simulation it returns "err: ignored" without sending anything.
        /// </summary>
        public string FillOrder(bool simulation)
        {
            try
            {
                if (this.ForceIgnore) // ничего для этого ордера не делаем
                    return "";
                if (!this.Submitted)
                    return "err: not submite";
                if (!this.IsValid)
                    return "err: not valid";
                if (!simulation || this.Canceled || this.NeedCancel)
                    return "err: ignored";
                int accountId;
                if (!int.TryParse(Account, out accountId))
                    return "err: account";
                int orderId;
                if (string.IsNullOrEmpty(this.OrderId) || !int.TryParse(this.OrderId, out orderId))
                    return "err: orderId";
                    this.OrderRet = OrdersSimulator.Instance.FillOrder(accountId, orderId);
                    if (this.OrderRet != null && this.OrderRet == (rx)(rx_i)"^ok:")
                    {
                        this.NeedSend = false;
                        this.OrderId = rx.Post;
                    }
                return this.OrderRet;
            }
            catch (Exception ex)
            {
                string posid = string.IsNullOrEmpty(this.OrderId) ? "noid" : this.OrderId;
                Logger.WriteException(ex, string.Format("UpdateOrder for {0}: {1} failed", posid, this.ToString()));
                return "err: failed";
            }
        }
        /// <summary>
        /// Cancels a submitted order whose amount UpdateParams set to zero; UpdateParams also
        /// supplies the NeedSend this call requires. On success Canceled is set and RunTime reset,
        /// so Submitted turns false and later calls are stopped by their Canceled checks.
        /// </summary>
        public string CancelOrder(bool simulation=false)
        {
            try
            {
                if (this.ForceIgnore) // ничего для этого ордера не делаем
                    return "";
                if (!this.Submitted)
                    return "err: not submite";
                if (!this.NeedSend || this.Canceled || !this.NeedCancel)
                    return "err: ignored";
                if (!this.IsValid)
                    return "err: not valid";
                int accountId;
                if (!int.TryParse(Account, out accountId))
                    return "err: count";
                int orderId;
                if (string.IsNullOrEmpty(this.OrderId) || !int.TryParse(this.OrderId, out orderId))
                    return "err: orderId";
                if (simulation)
                    this.OrderRet = OrdersSimulator.Instance.CancelOrder(accountId, orderId, OrderParams.ItemSymbol);
                else
                    this.OrderRet = TradeHelper.CancelOrder(accountId, orderId, OrderParams.ItemSymbol);
                if (this.OrderRet != null && this.OrderRet == (rx)(rx_i)"^ok:")
                {
                    this.NeedSend = false;
                    this.Canceled = true;
                    this.RunTime = DateTime.MinValue;
                }
                return this.OrderRet;
            }
            catch (Exception ex)
            {
                string posid = string.IsNullOrEmpty(this.OrderId) ? "noid" : this.OrderId;
                Logger.WriteException(ex, string.Format("CancelOrder for {0}: {1} failed", posid, this.ToString()));
                return "err: failed";
            }
        }
        /// <summary>
        /// Merges parameters from a re-evaluated formula into this order and marks it for
        /// resending. After submit the cell, item symbol and account must not change, and an empty
        /// Op is refused at any time. Op, SubOp, Amount, Rate and ExtData are overwritten;
        /// ItemSymbol and IsJumbo are not copied.
        /// </summary>
        public string UpdateParams(OrderParams parms, string cellName)
        {
            if (this.Canceled)
                return "DOrder!Err!internal err canceld";
            if (parms == null)
                return "DOrder!Err!internal err parms";
            if (this.Submitted && ( cellName != this.CellName || parms.ItemSymbol != this.OrderParams.ItemSymbol || parms.AccountId != this.OrderParams.AccountId) ||
                string.IsNullOrEmpty(parms.Op))
                return "DOrder!Err!internal err parms";
            this.OrderParams.Op = parms.Op;
            this.OrderParams.SubOp = parms.SubOp;
            this.OrderParams.Amount = parms.Amount;
            this.OrderParams.Rate = parms.Rate;
            this.OrderParams.ExtData = parms.ExtData;
            // Incoming instructions are split on semicolons and trimmed. Empty and source entries
            // are skipped, and an entry is appended only when the current instructions fail the
            // check against its escaped text, so a repeated entry is not added twice. With no
            // incoming instructions, the stored ones fall back to Source alone.
            if (!string.IsNullOrEmpty(parms.Instructions) && parms.Instructions.Trim() != "")
            {
                var parr = parms.Instructions.Split(';');
                for (int i = 0; i < parr.Length; i++)
                {
                    parr[i] = parr[i].Trim();
                    if (parr[i] == "")
                        continue;
                    if (parr[i] == (rx)(rx_i)"source\\s*:") // ака source:
                        continue;
                    if (this.OrderParams.Instructions == null)
                        this.OrderParams.Instructions = parr[i];
                    else if (this.OrderParams.Instructions != (rx)(rx_i)Regex.Escape(parr[i]))
                        this.OrderParams.Instructions += ";" + parr[i];
                }
            }
            else
                this.OrderParams.Instructions = this.Source;
            this.NeedSend = true;
            return "";
        }
        /// <summary>
        /// Parses formula arguments as op, amount, item and rate, with optional instructions as a
        /// fifth argument. Fewer than four arguments fail with orderp null; a later failure returns
        /// false with orderp partly filled. A NaN amount fails. A numeric item is stored as number
        /// text, so 1234 gives "1234". A NaN rate is accepted only when SubOp is "market", and then
        /// becomes 0.
        /// </summary>
        public static bool TryParseOrderParams(object[] args, out OrderParams orderp)
        {
            orderp = null;
            if (args.Length < 4)
                return false;
            orderp = new OrderParams();
            orderp.Op = SpreadTypeConvert.ToString(args[0]);
            // An op that passes the "/" check is replaced by the lower-cased rx.Pre, and SubOp is
            // set from the lower-cased rx.Post. Otherwise SubOp stays unset, so a NaN rate fails.
            if (orderp.Op == (rx)"/")
            {
                orderp.Op = rx.Pre.ToLower();
                orderp.SubOp = rx.Post.ToLower();
            }
            double dval = SpreadTypeConvert.ToDouble(args[1]);
            if (double.IsNaN(dval))
                return false;
            orderp.Amount = (decimal)dval;
            dval = SpreadTypeConvert.ToDouble(args[2]);
            if (!double.IsNaN(dval))
                orderp.ItemSymbol = dval.ToString();// item id
            else
                orderp.ItemSymbol = SpreadTypeConvert.ToString(args[2]);
            dval = SpreadTypeConvert.ToDouble(args[3]);
            if (double.IsNaN(dval))
            {
                if (orderp.SubOp != "market")
                    return false;
                dval = 0;
            }
            orderp.Rate = (decimal)dval;
            if (args.Length > 4)
            {
                orderp.Instructions = SpreadTypeConvert.ToString(args[4]);
            }
            return true;
        }
        
        /// <summary>
        /// Compares the fields that are sent: Op, SubOp, Amount, ItemSymbol, Rate and IsJumbo.
        /// Account, cell, instructions and ExtData are not compared. A null argument gives false
        /// and the same instance gives true.
        /// </summary>
        public bool EqualArgs(DofiOrderInfo orderi)
        {
            if (orderi == null)
                return false;
            if (orderi == this)
                return true;
            return this.OrderParams.Op == orderi.OrderParams.Op && this.OrderParams.SubOp == orderi.OrderParams.SubOp &&
                this.OrderParams.Amount == orderi.OrderParams.Amount 
                && this.OrderParams.ItemSymbol == orderi.OrderParams.ItemSymbol &&
                this.OrderParams.Rate == orderi.OrderParams.Rate&&
                this.OrderParams.IsJumbo == orderi.OrderParams.IsJumbo;
        }
        
        /// <summary>
        /// A status value counts only if it is non-empty, is not cNotArrived, and fails the "err"
        /// check.
        /// </summary>
        private bool IsValidValue(string val)
        {
            return !string.IsNullOrEmpty(val) && val != DofiOrderInfo.cNotArrived && val != (rx)(rx_i)"err";
        }
        /// <summary>
        /// Polls status for a submitted order. The order id is fetched only while the current one
        /// is not a valid value, and each newly obtained id bumps the manager's two notification
        /// counters once. ActiveStatus becomes Active when the value passes the "true" check, and
        /// any other non-empty value gives NotActive. A filled amount is taken only when it parses
        /// as a double.
        /// </summary>
        public void UpdateStatusValues(ISpreadFuncsExecuter spreadExecuter, bool simulation)
        {
            if (!this.Submitted)
                return;
            string valStr=null;
            if (!IsValidValue(OrderId))
            {
                valStr = GetStatusFieldValue(spreadExecuter, simulation, "orderid");
                if (IsValidValue(valStr))
                {
                    this.OrderId = valStr;
                    if (this.DofiOrderManager != null)
                    {
                        DofiOrderManager.Statistic.NotificationNum++;
                        DofiOrderManager.Statistic.TotalNotificationNum++;
                    }
                }
            }
            valStr = GetStatusFieldValue(spreadExecuter, simulation, "orderisactive");
            if (!string.IsNullOrEmpty(valStr))
            {
                this.ActiveStatus = valStr == (rx)(rx_i)"true" ? OrderActiveStatus.Active : OrderActiveStatus.NotActive;
            }
            valStr = GetStatusFieldValue(spreadExecuter, simulation, "orderfilledamount");
            double filleda;
            if (!string.IsNullOrEmpty(valStr) && double.TryParse(valStr, out filleda))
            {
                this.FilledAmount = filleda;
            }
        }
        /// <summary>
        /// Returns one status field as text, or null. First, whenever AssetName is empty or still
        /// equals the item symbol, it looks the name up through "ace"; this happens even before
        /// submit. In simulation it queries OrdersSimulator by account and order id. Otherwise,
        /// with a manager present, the DOFIORDERSTATUS lookup is keyed by account and Source rather
        /// than by order id, so it depends on Source staying as it was at submit.
        /// </summary>
        private string GetStatusFieldValue(ISpreadFuncsExecuter spreadExecuter, bool simulation, string field)
        {
            if (spreadExecuter == null || !IsValid || string.IsNullOrEmpty(field))
                return null;
            if (string.IsNullOrEmpty(this.AssetName) || this.AssetName==this.OrderParams.ItemSymbol)
            {
                string aname = spreadExecuter.GetFuncData("ace", null, this.OrderParams.ItemSymbol, "name") as string;
                if (!string.IsNullOrEmpty(aname))
                    this.AssetName = aname;
            }
            if (!this.Submitted)
                return null;
            int accountId;
            
            if (simulation)
            {
                if (!int.TryParse(Account, out accountId))
                    return null;
                int orderId;
                if (!int.TryParse(this.OrderId, out orderId))
                    return null;
                object dat = OrdersSimulator.Instance.GetDofiOrderStatus(accountId, orderId, field);
                if(dat==null)
                    return null;
                return dat.ToString();
            }
            if (this.DofiOrderManager == null)
            {
                return cNotArrived;
            }
            object val = spreadExecuter.GetFuncData("DOFIORDERSTATUS", null, this.Account, this.Source, field);
            if (val == null)
                return null;
            return val.ToString();
        }
    }
}
