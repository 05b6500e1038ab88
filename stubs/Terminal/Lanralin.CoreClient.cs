// Stand-in for the host terminal: the Core server client, simulated in-process from marketdata.csv and bondflows.csv.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Lanralin.Core;
using Lanralin.SpreadSheet;
using AceBase;

namespace Lanralin.CoreClient
{
    public class CellArrayResponse
    {
        public CellArrayResponse()
        {
            Error = "";
            Cells = new List<RTCell>();
        }

        public string Error { get; set; }
        public List<RTCell> Cells { get; private set; }
    }

    public class ClientCluster : Lanralin.Core.Cluster
    {
        Dictionary<string, string> m_Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        ItemList m_Items = new ItemList();

        public ClientCluster() : base(null) { }

        public ClientCluster(CoreClient client) : base(client) { }

        public ItemList GetItems()
        {
            if (m_Items.Count > 0)
                return m_Items;
            var items = new ItemList();
            items.AddRange(Elements.Where(e => Client.FindItem(e.Symbol) != null).Select(e => new Item(Client.FindItem(e.Symbol))));
            return items;
        }

        public string GetLastUpdatedValue(Item item, FieldInfo field)
        {
            string val;
            if (item == null || field == null || !m_Values.TryGetValue(item.Symbol + "|" + field.FullSymbol, out val))
                return null;
            return val;
        }

        /// <summary>
        /// Takes a cluster response: row 0 holds the field names, column 0 the item symbols.
        /// </summary>
        public void OnUpdate(CellArrayResponse response)
        {
            var headers = response.Cells.Where(c => c.Row == 0).ToDictionary(c => c.Column, c => c.Value);
            var symbols = response.Cells.Where(c => c.Row > 0 && c.Column == 0).ToDictionary(c => c.Row, c => c.Value);
            m_Items = new ItemList();
            m_Items.AddRange(symbols.OrderBy(kv => kv.Key).Select(kv => new Item(kv.Value)));
            foreach (var cell in response.Cells.Where(c => c.Row > 0))
            {
                string header, symbol;
                if (headers.TryGetValue(cell.Column, out header) && symbols.TryGetValue(cell.Row, out symbol))
                    m_Values[symbol + "|" + header] = cell.Value;
            }
        }
    }

    /// <summary>
    /// The Core server. Market data comes from marketdata.csv in the assembly's folder (read again
    /// when the file changes); spreadsheet functions are answered through SpreadHelper's polls, so
    /// a new request shows not-arrived until the next poll answers it.
    /// </summary>
    public class CoreClient : Lanralin.CoreClient.ICoreClient, Lanralin.SpreadSheet.ISpreadCoreClient
    {
        public const string NotArrived = "#NotArrived";
        const string NA = "#N/A";

        static readonly Lazy<CoreClient> m_Instance = new Lazy<CoreClient>(() => new CoreClient());

        readonly MarketData m_Data;
        readonly MarketData m_Flows;
        readonly ConcurrentDictionary<SpreadFuncInfo, object> m_Answers = new ConcurrentDictionary<SpreadFuncInfo, object>();
        readonly Dictionary<string, decimal> m_SimPositions = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, XElement> m_UserMetadata = new Dictionary<string, XElement>();
        int m_UserFieldCounter;

        CoreClient()
        {
            m_Data = new MarketData(Path.Combine(TerminalSettings.Folder, "marketdata.csv"));
            m_Flows = new MarketData(Path.Combine(TerminalSettings.Folder, "bondflows.csv"));
            SpreadHelper = new SpreadHelper(Answer, TerminalSettings.GetInt("spread.pollinterval", 500));
        }

        public static Lanralin.CoreClient.CoreClient Instance
        {
            get { return m_Instance.Value; }
        }

        public int SpreadNicDuration
        {
            get { return TerminalSettings.GetInt("spread.nicduration", 0); }
        }

        string m_UserId;

        /// <summary>
        /// From the "user.id" setting until set.
        /// </summary>
        public string UserId
        {
            get { return m_UserId ?? TerminalSettings.Get("user.id"); }
            set { m_UserId = value; }
        }

        public SpreadHelper SpreadHelper { get; private set; }

        public IList<string> Symbols
        {
            get { return m_Data.Symbols; }
        }

        public IList<string> Fields
        {
            get { return m_Data.Fields; }
        }

        /// <summary>
        /// The item's symbol as the data file writes it (matched by symbol or id, ignoring case), or null.
        /// </summary>
        public string FindItem(string symbolOrId)
        {
            var row = m_Data.Find(symbolOrId);
            return row == null ? null : row["symbol"];
        }

        /// <summary>
        /// Sets one value as a market feed tick would (until the data file changes on disk).
        /// </summary>
        public void UpdateMarketValue(string symbol, string field, string value)
        {
            m_Data.SetValue(symbol, field, value);
        }

        #region Cluster queries

        public CellArrayResponse GetClusterValues(string query)
        {
            var resp = new CellArrayResponse();
            var cluster = CreateCluster(query, null);
            var symbols = cluster.Elements.Select(e => FindItem(e.Symbol)).Where(s => s != null).ToList();
            if (symbols.Count == 0)
            {
                resp.Error = "err: no known item in " + query;
                return resp;
            }

            var columns = cluster.Columns.ToList();
            if (columns.Count == 0)
                columns.AddRange(m_Data.Fields.Select(f => GetFieldInfo(f, "")));
            if (columns.Count == 0 || string.Compare(columns[0].FullSymbol, "symbol", true) != 0)
                columns.Insert(0, GetFieldInfo("symbol", ""));

            string account = GetAccount(cluster.Context);
            symbols = SortItems(symbols, cluster.SortFields, account);
            for (int c = 0; c < columns.Count; c++)
                resp.Cells.Add(new RTCell(0, c, columns[c].FullSymbol));
            for (int r = 0; r < symbols.Count; r++)
            {
                for (int c = 0; c < columns.Count; c++)
                {
                    object val = GetValue(symbols[r], columns[c].FullSymbol, account);
                    string format = columns[c].Formatter == null ? null : columns[c].Formatter.FormatString;
                    resp.Cells.Add(new RTCell(r + 1, c, FormatValue(val, format)));
                }
            }
            return resp;
        }

        public CellArrayResponse GetClusterValuesInChunks(string clusterStr, int chunk, int timeout)
        {
            return GetClusterValues(clusterStr);
        }

        public ClientCluster CreateCluster(string clusterStr, object o)
        {
            var cluster = new ClientCluster(this);
            cluster.Parse(clusterStr);
            return cluster;
        }

        public int GetClusterRowsCount(string clusterStr)
        {
            return CreateCluster(clusterStr, null).Elements.Count(e => FindItem(e.Symbol) != null);
        }

        List<string> SortItems(List<string> symbols, List<string> sortFields, string account)
        {
            var sorted = symbols.ToList();
            foreach (var sort in Enumerable.Reverse(sortFields))
            {
                string field = sort;
                int open = sort.LastIndexOf('(');
                if (open >= 0 && sort.IndexOf(')', open) > open)
                    field = sort.Substring(open + 1, sort.IndexOf(')', open) - open - 1);
                else
                    field = sort.Split(' ')[0];
                bool desc = sort.IndexOf("desc", StringComparison.OrdinalIgnoreCase) >= 0 || sort.Contains("▼");
                Func<string, object> key = s => GetValue(s, field.Trim(), account);
                var ordered = desc ? sorted.OrderByDescending(key, ValueComparer.Instance) : sorted.OrderBy(key, ValueComparer.Instance);
                sorted = ordered.ToList();
            }
            return sorted;
        }

        class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x is double && y is double)
                    return ((double)x).CompareTo((double)y);
                return string.Compare(Convert.ToString(x, CultureInfo.InvariantCulture), Convert.ToString(y, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            }
        }

        #endregion

        #region Items and fields

        public FieldInfo GetFieldInfo(string field, string s)
        {
            string name = m_Data.Fields.FirstOrDefault(f => string.Compare(f, field, true) == 0);
            if (name == null && string.Compare(field, "simamount", true) == 0)
                return new FieldInfo("simamount", "simamount", "Simulated amount", typeof(double), "0.##");
            if (name == null)
                return null;
            Type type = m_Data.IsNumeric(name) ? typeof(double) : typeof(string);
            return new FieldInfo(name, name, m_Data.Caption(name), type, type == typeof(double) ? "0.####" : null);
        }

        /// <summary>
        /// The item's bond cash flow as a bond's flow is dragged: a field per BondIntegrateFlowRec
        /// property and a payment per line of bondflows.csv (none for an item without a flow).
        /// </summary>
        public BondFlowDragData GetBondFlow(string symbol)
        {
            var rows = m_Flows.FindAll(symbol);
            var flow = new BondFlowDragData { ItemCluster = CreateCluster(symbol, null) };
            var properties = typeof(BondIntegrateFlowRec).GetProperties();
            foreach (var p in properties)
                flow.FieldsDetailsList.Add(new FieldDetails { Id = p.Name, Caption = m_Flows.Caption(p.Name), DataType = p.PropertyType == typeof(DateTime) ? "date" : "double" });
            foreach (var row in rows)
            {
                var rec = new BondIntegrateFlowRec();
                foreach (var p in properties)
                    p.SetValue(rec, Convert.ChangeType(row[p.Name], p.PropertyType, CultureInfo.InvariantCulture));
                flow.Flow.Add(rec);
            }
            return flow;
        }

        public ItemInfo GetItemInfo(string symbol, string s)
        {
            var row = m_Data.Find(symbol);
            if (row == null)
                return null;
            return new ItemInfo(row["symbol"], row.ContainsKey("name") ? row["name"] : row["symbol"]);
        }

        public string GetItemName(string symbol)
        {
            var info = GetItemInfo(symbol, "");
            return info == null ? null : info.Name;
        }

        #endregion

        #region User metadata

        /// <summary>
        /// For a kind without an id, a template for a new user field (Field element with Symbol,
        /// Name, Header, Format); with an id, the stored document.
        /// </summary>
        public XElement GetUserMetadata(string kind, string id, UserActionType actionType)
        {
            lock (m_UserMetadata)
            {
                XElement stored;
                if (!string.IsNullOrEmpty(id))
                {
                    if (m_UserMetadata.TryGetValue(kind + "|" + id, out stored))
                        return stored;
                    return new XElement("Error", "No user metadata " + id);
                }

                int n = ++m_UserFieldCounter;
                return new XElement("UserMetadata", new XAttribute("Kind", kind ?? ""),
                    new XElement("Field", new XAttribute("Symbol", "user" + n), new XAttribute("Name", "UserField" + n),
                        new XAttribute("Header", "User field " + n), new XAttribute("Format", "0.##")));
            }
        }

        public string SetUserMetadata(string kind, UserActionType actionType, string xml)
        {
            if (string.IsNullOrEmpty(kind))
                return "err: no kind";
            XElement doc;
            try
            {
                doc = XElement.Parse(xml);
            }
            catch (Exception e)
            {
                return "err: bad metadata: " + e.Message;
            }

            lock (m_UserMetadata)
            {
                string id = (string)doc.Attribute("UserFileId");
                if (actionType == UserActionType.Update && !string.IsNullOrEmpty(id) && !m_UserMetadata.ContainsKey(kind + "|" + id))
                    return "err: no user metadata " + id;
                if (string.IsNullOrEmpty(id))
                    id = (m_UserMetadata.Count + 1).ToString();
                m_UserMetadata[kind + "|" + id] = doc;
            }
            return "^Success!";
        }

        /// <summary>
        /// The user fields of the stored sheets: each NEWFIELD("symbol",value,"Name","Header","Format")
        /// cell, the latest stored one per symbol.
        /// </summary>
        public IList<UserFieldInfo> UserFields
        {
            get
            {
                var fields = new Dictionary<string, UserFieldInfo>(StringComparer.OrdinalIgnoreCase);
                lock (m_UserMetadata)
                {
                    foreach (var entry in m_UserMetadata)
                    {
                        foreach (var formula in entry.Value.Descendants("Cell").Select(c => (string)c.Attribute("Formula")).Where(f => f != null))
                        {
                            var m = System.Text.RegularExpressions.Regex.Match(formula,
                                "^NEWFIELD\\(\"([^\"]+)\",.*?,\"([^\"]+)\",\"([^\"]+)\",\"([^\"]*)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                            if (m.Success)
                                fields[m.Groups[1].Value] = new UserFieldInfo(m.Groups[1].Value, null, m.Groups[2].Value, m.Groups[3].Value,
                                    entry.Key.Substring(0, entry.Key.IndexOf('|')), m.Groups[4].Value);
                        }
                    }
                }
                return fields.Values.ToList();
            }
        }

        #endregion

        #region Simulation

        public void AddSimulation(string symbol, decimal amount, decimal rate, int i, DateTime time, string account)
        {
            lock (m_SimPositions)
            {
                string key = account + "|" + (FindItem(symbol) ?? symbol);
                decimal pos;
                m_SimPositions.TryGetValue(key, out pos);
                m_SimPositions[key] = pos + amount;
            }
        }

        /// <summary>
        /// The simulated position of an account in an item (sum of the simulated executions).
        /// </summary>
        public decimal GetSimulationAmount(string account, string symbol)
        {
            lock (m_SimPositions)
            {
                decimal pos;
                m_SimPositions.TryGetValue(account + "|" + (FindItem(symbol) ?? symbol), out pos);
                return pos;
            }
        }

        #endregion

        #region Spreadsheet functions

        public void ForceGettingSpreadDataNow()
        {
            SpreadHelper.PollSoon();
        }

        /// <summary>
        /// The last answer for this request, or not-arrived until a poll has answered it; the
        /// trading records (dofiorderstatus) sit in the terminal itself and are answered at once.
        /// </summary>
        public object GetSpreadSheetData(string func, string cellContext, string[] args)
        {
            if (string.Compare(func, "dofiorderstatus", true) == 0)
                return Evaluate(func, args ?? new string[0]);
            object val;
            if (m_Answers.TryGetValue(new SpreadFuncInfo(func, args, cellContext), out val))
                return val;
            return NotArrived;
        }

        object Answer(SpreadFuncInfo req)
        {
            object val;
            try
            {
                val = Evaluate(req.Func, req.Args ?? new string[0]);
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Core function " + req.Func);
                val = NA;
            }
            m_Answers[req] = val;
            return val;
        }

        object Evaluate(string func, string[] args)
        {
            switch (func.ToLowerInvariant())
            {
                case "ace":
                    if (args.Length != 2)
                        return NA;
                    return GetValue(args[0], args[1], null);
                case "acex":
                    if (args.Length != 3)
                        return NA;
                    return GetValue(args[0], args[2], GetAccount(new Context(args[1])));
                case "acecaption":
                    {
                        if (args.Length != 1)
                            return NA;
                        var fi = GetFieldInfo(args[0], "");
                        return fi == null ? NA : fi.Header;
                    }
                case "acelist":
                    {
                        if (args.Length < 2)
                            return NA;
                        var items = GetSortedItems(args[0]);
                        int i = ToIndex(args[1]);
                        if (i < 1)
                            return NA;
                        return i <= items.Count ? items[i - 1] : "";
                    }
                case "acegrid":
                    {
                        if (args.Length != 4)
                            return NA;
                        var items = GetSortedItems(args[0]);
                        int i = ToIndex(args[1]);
                        if (i < 1)
                            return NA;
                        return i <= items.Count ? GetValue(items[i - 1], args[3], GetAccount(CreateCluster(args[0], null).Context)) : "";
                    }
                case "acestat":
                    if (args.Length < 2)
                        return NA;
                    return GetStat(args[0], args[1], args.Length > 2 ? args[2] : "", args.Length > 3 ? args[3] : "");
                case "aceparam":
                    {
                        if (args.Length != 1)
                            return NA;
                        string val = TerminalSettings.Get("param." + args[0]);
                        return val == null ? NA : ToValue(val);
                    }
                case "acecontext":
                    {
                        if (args.Length < 1)
                            return NA;
                        var ctx = CreateCluster(args[0], null).Context;
                        if (ctx == null)
                            return "";
                        if (args.Length > 1 && string.Compare(args[1], "name", true) == 0)
                            return GetAccount(ctx) ?? "";
                        return ctx.Symbol;
                    }
                case "aceflowf":
                    {
                        if (args.Length != 3)
                            return NA;
                        var flow = m_Flows.FindAll(args[0]);
                        int i = ToIndex(args[1]);
                        string val;
                        if (i < 1 || i > flow.Count || !flow[i - 1].TryGetValue(args[2], out val))
                            return NA;
                        return ToValue(val);
                    }
                case "dofiorderstatus":
                    {
                        if (args.Length != 3)
                            return NA;
                        object val = AceBase.TradeHelper.GetAccountRecordFieldValue(args[0], args[1], args[2]);
                        return val ?? "";
                    }
                default:
                    return NA;
            }
        }

        List<string> GetSortedItems(string clusterStr)
        {
            var cluster = CreateCluster(clusterStr, null);
            var symbols = cluster.Elements.Select(e => FindItem(e.Symbol)).Where(s => s != null).ToList();
            return SortItems(symbols, cluster.SortFields, GetAccount(cluster.Context));
        }

        object GetStat(string arena, string field, string func, string wfield)
        {
            var cluster = CreateCluster(arena, null);
            string account = GetAccount(cluster.Context);
            var symbols = cluster.Elements.Select(e => FindItem(e.Symbol)).Where(s => s != null).ToList();
            var values = symbols.Select(s => GetValue(s, field, account)).ToList();
            if (values.Count == 0 || values.Any(v => !(v is double)))
                return NA;
            var nums = values.Cast<double>().ToList();
            switch ((func ?? "").ToLowerInvariant())
            {
                case "":
                case "none":
                case "sum":
                    return nums.Sum();
                case "avg":
                    return nums.Average();
                case "min":
                    return nums.Min();
                case "max":
                    return nums.Max();
                case "count":
                    return (double)nums.Count;
                case "wavg":
                    {
                        var weights = symbols.Select(s => GetValue(s, wfield, account)).ToList();
                        if (weights.Any(w => !(w is double)))
                            return NA;
                        double total = weights.Cast<double>().Sum();
                        if (total == 0)
                            return NA;
                        return nums.Select((v, i) => v * (double)weights[i]).Sum() / total;
                    }
                default:
                    return NA;
            }
        }

        /// <summary>
        /// One field of one item: a double for numbers, else the text; #N/A for an unknown item or field.
        /// </summary>
        object GetValue(string symbol, string field, string account)
        {
            var row = m_Data.Find(symbol);
            if (row == null || string.IsNullOrEmpty(field))
                return NA;
            if (string.Compare(field, "simamount", true) == 0)
                return (double)GetSimulationAmount(account ?? "", row["symbol"]);
            string val;
            if (!row.TryGetValue(field, out val))
                return NA;
            return ToValue(val);
        }

        static object ToValue(string val)
        {
            double d;
            if (double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            return val;
        }

        static string FormatValue(object val, string format)
        {
            if (val is double)
                return string.IsNullOrEmpty(format) ? ((double)val).ToString(CultureInfo.InvariantCulture) : ((double)val).ToString(format, CultureInfo.InvariantCulture);
            return val == null ? "" : val.ToString();
        }

        static int ToIndex(string s)
        {
            double d;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return -1;
            return (int)d;
        }

        static string GetAccount(Context context)
        {
            string acc;
            if (context == null || !context.Values.TryGetValue("account", out acc))
                return null;
            return acc;
        }

        #endregion
    }

    public static class CoreResult
    {
        /// <summary>
        /// "No information currently": the not-arrived marker or #N/A, which the spreadsheet may
        /// hide behind the last good value for a short time.
        /// </summary>
        public static bool IsNic(string value)
        {
            return value == CoreClient.NotArrived || value == "#N/A";
        }
    }

    public interface ICoreClient
    {
        void AddSimulation(string symbol, decimal amount, decimal rate, int i, DateTime time, string account);
        XElement GetUserMetadata(string kind, string id, UserActionType actionType);
    }

    public class RTCell
    {
        public RTCell(int row, int column, string value)
        {
            Row = row;
            Column = column;
            Value = value;
        }

        public int Row { get; private set; }
        public int Column { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>
    /// marketdata.csv: a header line of field names (symbol first), an optional "#caption" line
    /// with each field's caption, then one line per item. Other lines starting with # are comments.
    /// bondflows.csv is read the same way, with a line per payment of an item's flow.
    /// </summary>
    class MarketData
    {
        readonly string m_Path;
        DateTime m_LastWrite;
        DateTime m_LastCheck;
        List<string> m_Fields = new List<string>();
        Dictionary<string, string> m_Captions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        List<Dictionary<string, string>> m_Rows = new List<Dictionary<string, string>>();

        public MarketData(string path)
        {
            m_Path = path;
        }

        public IList<string> Fields
        {
            get { Refresh(); return m_Fields; }
        }

        public IList<string> Symbols
        {
            get { Refresh(); lock (this) return m_Rows.Select(r => r["symbol"]).ToList(); }
        }

        public string Caption(string field)
        {
            string cap;
            return m_Captions.TryGetValue(field, out cap) && cap != "" ? cap : field;
        }

        public bool IsNumeric(string field)
        {
            lock (this)
            {
                double d;
                return m_Rows.Count > 0 && m_Rows.All(r => !r.ContainsKey(field) || r[field] == "" ||
                    double.TryParse(r[field], NumberStyles.Float, CultureInfo.InvariantCulture, out d));
            }
        }

        public Dictionary<string, string> Find(string symbolOrId)
        {
            if (string.IsNullOrEmpty(symbolOrId))
                return null;
            Refresh();
            lock (this)
            {
                return m_Rows.FirstOrDefault(r => string.Compare(r["symbol"], symbolOrId.Trim(), true) == 0) ??
                    m_Rows.FirstOrDefault(r => r.ContainsKey("id") && r["id"] == symbolOrId.Trim());
            }
        }

        /// <summary>
        /// The lines of the item's symbol, in the file's order.
        /// </summary>
        public List<Dictionary<string, string>> FindAll(string symbol)
        {
            Refresh();
            lock (this)
            {
                return m_Rows.Where(r => string.Compare(r["symbol"], symbol.Trim(), true) == 0).ToList();
            }
        }

        public void SetValue(string symbol, string field, string value)
        {
            var row = Find(symbol);
            if (row == null)
                throw new ArgumentException("Unknown item " + symbol);
            lock (this)
            {
                if (!m_Fields.Contains(field, StringComparer.OrdinalIgnoreCase))
                    m_Fields.Add(field);
                row[field] = value;
            }
        }

        void Refresh()
        {
            // The file's time is looked at no more than every 200 ms.
            if ((DateTime.UtcNow - m_LastCheck).TotalMilliseconds < 200)
                return;
            m_LastCheck = DateTime.UtcNow;
            DateTime write = File.Exists(m_Path) ? File.GetLastWriteTimeUtc(m_Path) : DateTime.MinValue;
            if (write == m_LastWrite)
                return;
            lock (this)
            {
                m_LastWrite = write;
                var fields = new List<string>();
                var captions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var rows = new List<Dictionary<string, string>>();
                string[] lines = write == DateTime.MinValue ? new string[0] : File.ReadAllLines(m_Path);
                foreach (var line in lines.Where(l => l.Trim() != ""))
                {
                    var cells = line.Split(',').Select(c => c.Trim()).ToArray();
                    if (fields.Count == 0)
                    {
                        fields.AddRange(cells.Select(c => c.ToLowerInvariant()));
                        continue;
                    }
                    if (cells[0] == "#caption")
                    {
                        for (int i = 1; i < cells.Length && i <= fields.Count; i++)
                            captions[fields[i - 1]] = cells[i];
                        continue;
                    }
                    if (cells[0].StartsWith("#"))
                        continue;
                    var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < fields.Count; i++)
                        row[fields[i]] = i < cells.Length ? cells[i] : "";
                    rows.Add(row);
                }
                m_Fields = fields;
                m_Captions = captions;
                m_Rows = rows;
            }
        }
    }

}
