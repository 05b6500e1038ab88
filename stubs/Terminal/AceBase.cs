// Stand-in for the host terminal: application options from terminal.settings and the trading server (orders kept in memory).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lanralin;

namespace AceBase
{
    public static class Application
    {
        public static XMziBar AceBar { get; set; }

        public static object Options
        {
            get { return new AceApplicationOptions { SpreadOptions = ApplicationOptions.SpreadOptions }; }
        }

        public static bool SavingLayout { get; set; }

        /// <summary>
        /// The terminal is told that an export into a sheet is ready; nothing in the stand-in
        /// waits for it, so this is a no-op notification.
        /// </summary>
        public static void DoAfterExportToSpread(IExcelExportControl control)
        {
        }
    }

    public static class ApplicationOptions
    {
        static SpreadOptions m_SpreadOptions;

        /// <summary>
        /// From the "trading.mode" setting; a value that names no mode gives no trading mode.
        /// </summary>
        public static TradingModeOptions TradingMode
        {
            get
            {
                TradingModeOptions mode;
                if (Enum.TryParse(TerminalSettings.Get("trading.mode") ?? "", true, out mode))
                    return mode;
                return (TradingModeOptions)(-1);
            }
        }

        /// <summary>
        /// Each "spread.&lt;Property&gt;" setting sets that property of SpreadOptions.
        /// </summary>
        public static SpreadOptions SpreadOptions
        {
            get
            {
                if (m_SpreadOptions == null)
                {
                    var options = new SpreadOptions();
                    foreach (var prop in typeof(SpreadOptions).GetProperties().Where(p => p.CanWrite))
                    {
                        string val = TerminalSettings.Get("spread." + prop.Name);
                        if (val != null)
                            prop.SetValue(options, Convert.ChangeType(val, prop.PropertyType, CultureInfo.InvariantCulture), null);
                    }
                    m_SpreadOptions = options;
                }
                return m_SpreadOptions;
            }
        }
    }

    /// <summary>
    /// terminal.settings beside the assembly: "key=value" lines, # for comments; keys ignore case.
    /// </summary>
    public static class TerminalSettings
    {
        static Dictionary<string, string> m_Values;

        public static string Folder
        {
            get { return Path.GetDirectoryName(typeof(TerminalSettings).Assembly.Location); }
        }

        public static string Get(string key)
        {
            if (m_Values == null)
                m_Values = Load(Path.Combine(Folder, "terminal.settings"));
            string val;
            return m_Values.TryGetValue(key, out val) ? val : null;
        }

        /// <summary>The keys that start with prefix, in the file's order.</summary>
        public static IEnumerable<string> Keys(string prefix)
        {
            Get(prefix);
            return m_Values.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public static int GetInt(string key, int defaultValue)
        {
            int val;
            return int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out val) ? val : defaultValue;
        }

        public static bool GetBool(string key, bool defaultValue)
        {
            bool val;
            return bool.TryParse(Get(key), out val) ? val : defaultValue;
        }

        static Dictionary<string, string> Load(string path)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
                return values;
            foreach (var line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                int eq = text.IndexOf('=');
                if (text.StartsWith("#") || eq <= 0)
                    continue;
                values[text.Substring(0, eq).Trim()] = text.Substring(eq + 1).Trim();
            }
            return values;
        }
    }

    public class OrderParams
    {
        public OrderParams() { }
        public string AccountId { get; set; }
        public decimal Amount { get; set; }
        public object ExtData { get; set; }
        public string Instructions { get; set; }

        /// <summary>
        /// A "jumbo" entry among the ";"-separated instructions.
        /// </summary>
        public bool IsJumbo
        {
            get { return (Instructions ?? "").Split(';').Any(s => string.Compare(s.Trim(), "jumbo", true) == 0); }
        }

        public string ItemSymbol { get; set; }
        public string Op { get; set; }
        public decimal Rate { get; set; }
        public string SubOp { get; set; }
    }

    /// <summary>
    /// The trading server: orders are kept per account in memory and stay accepted until updated
    /// or cancelled. Replies are "ok:&lt;id&gt;" or "err: ...".
    /// </summary>
    public static class TradeHelper
    {
        class Order
        {
            public int Id;
            public DateTime Time;
            public string Op, SubOp, Symbol, Instructions, Status;
            public decimal Amount, Rate, FilledAmount;
        }

        static readonly Dictionary<int, List<Order>> m_Orders = new Dictionary<int, List<Order>>();
        static int m_LastId;
        static bool? m_Connected;

        /// <summary>
        /// From the "trading.connected" setting until set.
        /// </summary>
        public static bool Connected
        {
            get { return m_Connected ?? TerminalSettings.GetBool("trading.connected", false); }
            set { m_Connected = value; }
        }

        public static string SubmitOrder(int account, string op, string subOp, string symbol, decimal amount, decimal rate, string instructions)
        {
            string err = Validate(account, op, subOp, symbol, amount, rate);
            if (err != null)
                return err;
            lock (m_Orders)
            {
                List<Order> orders;
                if (!m_Orders.TryGetValue(account, out orders))
                    m_Orders[account] = orders = new List<Order>();
                var order = new Order { Id = ++m_LastId, Time = DateTime.Now, Status = "accepted" };
                Fill(order, op, subOp, symbol, amount, rate, instructions);
                orders.Add(order);
                return "ok:" + order.Id;
            }
        }

        public static string UpdateOrder(int account, int orderId, string op, string subOp, string symbol, decimal amount, decimal rate, string instructions)
        {
            string err = Validate(account, op, subOp, symbol, amount, rate);
            if (err != null)
                return err;
            lock (m_Orders)
            {
                Order order;
                err = FindActive(account, orderId, out order);
                if (err != null)
                    return err;
                Fill(order, op, subOp, symbol, amount, rate, instructions);
                order.Time = DateTime.Now;
                return "ok:" + order.Id;
            }
        }

        public static string CancelOrder(int account, int orderId, string symbol)
        {
            if (!Connected)
                return "err: not connected";
            lock (m_Orders)
            {
                Order order;
                string err = FindActive(account, orderId, out order);
                if (err != null)
                    return err;
                order.Status = "cancelled";
                return "ok:" + order.Id;
            }
        }

        /// <summary>
        /// A field (orderid, orderstatus, orderamount, ...) of the account's latest order whose
        /// instructions carry source; null when there is none.
        /// </summary>
        public static object GetAccountRecordFieldValue(string account, string source, string field)
        {
            int acc;
            if (!int.TryParse(account, out acc) || string.IsNullOrEmpty(source) || string.IsNullOrEmpty(field))
                return null;
            Order order;
            lock (m_Orders)
            {
                List<Order> orders;
                if (!m_Orders.TryGetValue(acc, out orders))
                    return null;
                order = orders.LastOrDefault(o => (o.Instructions ?? "").Split(';').Any(s => string.Compare(s.Trim(), source.Trim(), true) == 0));
            }
            if (order == null)
                return null;

            switch (field.ToLowerInvariant())
            {
                case "orderid": return order.Id.ToString();
                case "orderstatus": return order.Status;
                case "orderop": return order.Op;
                case "ordersubop": return order.SubOp == "limit" ? "LMT" : order.SubOp == "market" ? "MKT" : order.SubOp;
                case "ordersymbol": return order.Symbol;
                case "orderrate": return order.Rate;
                case "orderamount": return order.Amount;
                case "orderfilledamount": return order.FilledAmount;
                case "orderleftamount": return Math.Max(0, order.Amount - order.FilledAmount);
                case "ordertradestatus": return order.FilledAmount == 0 ? "" : order.FilledAmount < order.Amount ? "ביצוע חלקי::Down" : "ביצוע מלא::Up";
                case "orderinstructions": return order.Instructions;
                case "orderisactive": return IsActive(order);
                case "orderisjumbo": return new OrderParams { Instructions = order.Instructions }.IsJumbo ? "J" : null;
                case "ordertime": return order.Time;
                default: return null;
            }
        }

        static string Validate(int account, string op, string subOp, string symbol, decimal amount, decimal rate)
        {
            if (!Connected)
                return "err: not connected";
            if (account <= 0 || string.IsNullOrEmpty(symbol))
                return "err: bad account/symbol";
            if (Lanralin.CoreClient.CoreClient.Instance.FindItem(symbol) == null)
                return "err: unknown symbol " + symbol;
            op = (op ?? "").ToLowerInvariant();
            subOp = (subOp ?? "").ToLowerInvariant();
            if (op != "buy" && op != "sell")
                return "err: bad operation";
            if (subOp != "limit" && subOp != "market")
                return "err: bad sub operation";
            if (amount <= 0 || (rate <= 0 && subOp != "market"))
                return "err: bad amount/rate";
            return null;
        }

        static void Fill(Order order, string op, string subOp, string symbol, decimal amount, decimal rate, string instructions)
        {
            order.Op = op.ToLowerInvariant();
            order.SubOp = subOp.ToLowerInvariant();
            order.Symbol = Lanralin.CoreClient.CoreClient.Instance.FindItem(symbol);
            order.Amount = amount;
            order.Rate = rate;
            order.Instructions = instructions;
        }

        static string FindActive(int account, int orderId, out Order order)
        {
            order = null;
            List<Order> orders;
            if (!m_Orders.TryGetValue(account, out orders))
                return "err: bad account";
            order = orders.FirstOrDefault(o => o.Id == orderId);
            if (order == null)
                return "err: bad order id";
            if (!IsActive(order))
                return "err: not active order";
            return null;
        }

        static bool IsActive(Order order)
        {
            return order.Status == "accepted";
        }
    }

}
