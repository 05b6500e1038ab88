// Stand-in for the host terminal: Core object model (clusters, items, fields, stances) and its message box.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Lanralin.Core
{
    /// <summary>
    /// Modal message box. When AutoAnswer is set (tests, unattended runs) nothing is shown and
    /// AutoAnswer is returned; the last caption and text are kept either way.
    /// </summary>
    public static class AceMessageBox
    {
        public static AceMessageBoxResult? AutoAnswer { get; set; }
        public static string LastCaption { get; private set; }
        public static string LastMessage { get; private set; }

        public static void Show(string caption, string format, params object[] args)
        {
            DoShow(null, MessageBoxButtons.OK, AceMessageBoxResult.OK, caption, FormatText(format, args));
        }

        public static void Show(IWin32Window owner, string caption, string message)
        {
            DoShow(owner, MessageBoxButtons.OK, AceMessageBoxResult.OK, caption, message);
        }

        public static AceMessageBoxResult Show(AceMessageBoxButtons buttons, AceMessageBoxResult defaultResult, string caption, string message)
        {
            return DoShow(null, ToButtons(buttons), defaultResult, caption, message);
        }

        public static AceMessageBoxResult ShowAnnoying(AceMessageBoxButtons buttons, AceMessageBoxResult defaultResult, string caption, string format, params object[] args)
        {
            return DoShow(null, ToButtons(buttons), defaultResult, caption, FormatText(format, args));
        }

        static string FormatText(string format, object[] args)
        {
            if (args == null || args.Length == 0)
                return format;
            return string.Format(format, args);
        }

        static MessageBoxButtons ToButtons(AceMessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case AceMessageBoxButtons.YesNo:
                    return MessageBoxButtons.YesNo;
                case AceMessageBoxButtons.YesNoCancel:
                    return MessageBoxButtons.YesNoCancel;
                default:
                    return MessageBoxButtons.OKCancel;
            }
        }

        static AceMessageBoxResult DoShow(IWin32Window owner, MessageBoxButtons buttons, AceMessageBoxResult defaultResult, string caption, string message)
        {
            LastCaption = caption;
            LastMessage = message;
            if (AutoAnswer.HasValue)
                return AutoAnswer.Value;

            MessageBoxDefaultButton defButton = MessageBoxDefaultButton.Button1;
            if ((defaultResult == AceMessageBoxResult.No && buttons != MessageBoxButtons.OKCancel) ||
                (defaultResult == AceMessageBoxResult.Cancel && buttons == MessageBoxButtons.OKCancel))
                defButton = MessageBoxDefaultButton.Button2;
            else if (defaultResult == AceMessageBoxResult.Cancel && buttons == MessageBoxButtons.YesNoCancel)
                defButton = MessageBoxDefaultButton.Button3;

            DialogResult res = MessageBox.Show(owner, message, caption, buttons, MessageBoxIcon.None, defButton);
            switch (res)
            {
                case DialogResult.OK:
                    return AceMessageBoxResult.OK;
                case DialogResult.Cancel:
                    return AceMessageBoxResult.Cancel;
                case DialogResult.Yes:
                    return AceMessageBoxResult.Yes;
                case DialogResult.No:
                    return AceMessageBoxResult.No;
                default:
                    return AceMessageBoxResult.None;
            }
        }
    }

    public enum AceMessageBoxButtons
    {
        YesNo, YesNoCancel, OKCancel
    }

    public enum AceMessageBoxResult
    {
        None, OK, Cancel, Yes, No
    }

    public enum AggFunc
    {
        None, Sum, Avg, Min, Max, Count, Wavg
    }

    /// <summary>
    /// A cluster query: select f1, f2:"fmt" from SYM1, SYM2 [Context 'account:1'] [SORTBY f [desc], ...]
    /// [HEADERS none, nototal]. Text that does not start with select is a list of items.
    /// </summary>
    public class Cluster
    {
        static readonly string[] Keywords = { "select", "from", "context", "sortby", "headers" };

        protected Lanralin.CoreClient.CoreClient m_Client;

        public Cluster(Lanralin.CoreClient.CoreClient client)
        {
            m_Client = client;
            Columns = new FieldInfoList();
            Elements = new List<ClusterElement>();
            HeadersOption = new List<string>();
            SortFields = new List<string>();
        }

        public FieldInfoList Columns { get; private set; }
        public Context Context { get; set; }
        public List<ClusterElement> Elements { get; private set; }
        public List<string> HeadersOption { get; private set; }
        public string Query { get; set; }
        public List<string> SortFields { get; private set; }

        protected Lanralin.CoreClient.CoreClient Client
        {
            get { return m_Client ?? Lanralin.CoreClient.CoreClient.Instance; }
        }

        public void Parse(string clusterStr)
        {
            Columns.Clear();
            Elements.Clear();
            HeadersOption.Clear();
            SortFields.Clear();
            Context = null;
            Query = clusterStr;
            if (string.IsNullOrEmpty(clusterStr))
                return;

            var parts = SplitKeywords(clusterStr.Trim());
            string text;
            if (!parts.ContainsKey("select") && !parts.ContainsKey("from"))
                parts["from"] = parts.ContainsKey("") ? parts[""] : "";

            if (parts.TryGetValue("select", out text))
            {
                foreach (var col in SplitList(text))
                {
                    if (col == "*")
                        continue;
                    string name = col;
                    string format = null;
                    int colon = IndexOutsideQuotes(col, ':');
                    if (colon > 0)
                    {
                        name = col.Substring(0, colon).Trim();
                        format = Unquote(col.Substring(colon + 1).Trim());
                    }
                    FieldInfo fi = Client.GetFieldInfo(name, "") ?? new FieldInfo(name, name, name, typeof(string), null);
                    if (format != null)
                        fi.Formatter = new Formatter(format);
                    Columns.Add(fi);
                }
            }

            if (parts.TryGetValue("from", out text))
            {
                foreach (var item in SplitList(text))
                {
                    if (item == "*")
                    {
                        foreach (var sym in Client.Symbols)
                            Elements.Add(new ClusterElement(ClusterElementKind.Item, sym));
                    }
                    else
                        Elements.Add(new ClusterElement(ClusterElementKind.Item, Unquote(item)));
                }
            }

            if (parts.TryGetValue("context", out text) && Unquote(text.Trim()) != "")
                Context = new Context(Unquote(text.Trim()));

            if (parts.TryGetValue("sortby", out text))
                SortFields.AddRange(SplitList(text));

            if (parts.TryGetValue("headers", out text))
                HeadersOption.AddRange(SplitList(text));
        }

        /// <summary>
        /// The query text as given, or, when Query is cleared, the text built from the parts.
        /// </summary>
        public override string ToString()
        {
            if (Query != null)
                return Query;

            var sb = new StringBuilder("select ");
            if (Columns.Count == 0)
                sb.Append("*");
            else
                sb.Append(string.Join(", ", Columns.Select(c => c.Formatter != null && !string.IsNullOrEmpty(c.Formatter.FormatString) ?
                    c.FullSymbol + ":\"" + c.Formatter.FormatString + "\"" : c.FullSymbol)));
            sb.Append(" from ");
            sb.Append(string.Join(", ", Elements.Select(e => e.Symbol)));
            if (Context != null)
                sb.Append(" Context '" + Context.Symbol + "'");
            if (SortFields.Count > 0)
                sb.Append(" SORTBY " + string.Join(", ", SortFields));
            if (HeadersOption.Count > 0)
                sb.Append(" HEADERS " + string.Join(", ", HeadersOption));
            return sb.ToString();
        }

        static Dictionary<string, string> SplitKeywords(string text)
        {
            var parts = new Dictionary<string, string>();
            string key = "";
            int start = 0;
            char quote = '\0';
            for (int i = 0; i <= text.Length; i++)
            {
                if (i < text.Length)
                {
                    char c = text[i];
                    if (quote != '\0')
                    {
                        if (c == quote)
                            quote = '\0';
                        continue;
                    }
                    if (c == '"' || c == '\'')
                    {
                        quote = c;
                        continue;
                    }
                    if (i > 0 && !char.IsWhiteSpace(text[i - 1]))
                        continue;
                }
                string kw = i < text.Length ? Keywords.FirstOrDefault(k => IsKeywordAt(text, i, k)) : "";
                if (kw == null)
                    continue;
                string value = text.Substring(start, i - start).Trim();
                if (key != "" || value != "")
                    parts[key] = value;
                if (i >= text.Length)
                    break;
                key = kw;
                start = i + kw.Length;
            }
            return parts;
        }

        static bool IsKeywordAt(string text, int i, string kw)
        {
            if (string.Compare(text, i, kw, 0, kw.Length, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            int end = i + kw.Length;
            return end == text.Length || char.IsWhiteSpace(text[end]);
        }

        static int IndexOutsideQuotes(string text, char ch)
        {
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote)
                        quote = '\0';
                }
                else if (c == '"' || c == '\'')
                    quote = c;
                else if (c == ch)
                    return i;
            }
            return -1;
        }

        internal static List<string> SplitList(string text)
        {
            var list = new List<string>();
            while (!string.IsNullOrEmpty(text))
            {
                int comma = IndexOutsideQuotes(text, ',');
                string one = (comma < 0 ? text : text.Substring(0, comma)).Trim();
                if (one != "")
                    list.Add(one);
                text = comma < 0 ? null : text.Substring(comma + 1);
            }
            return list;
        }

        static string Unquote(string s)
        {
            if (s.Length >= 2 && (s[0] == '"' || s[0] == '\'') && s[s.Length - 1] == s[0])
                return s.Substring(1, s.Length - 2);
            return s;
        }
    }

    public class ClusterElement
    {
        public ClusterElement(ClusterElementKind kind, string symbol)
        {
            Kind = kind;
            Symbol = symbol;
        }

        public ClusterElementKind Kind { get; private set; }
        public string Symbol { get; private set; }
    }

    public enum ClusterElementKind
    {
        Item
    }

    /// <summary>
    /// A context such as "account:12" (several as "key:value;key:value").
    /// </summary>
    public class Context
    {
        public Context()
        {
            Values = new Dictionary<string, string>();
        }

        public Context(string text)
            : this()
        {
            foreach (var pair in (text ?? "").Split(';'))
            {
                int colon = pair.IndexOf(':');
                if (colon > 0)
                    Values[pair.Substring(0, colon).Trim().ToLowerInvariant()] = pair.Substring(colon + 1).Trim();
            }
        }

        public string Symbol
        {
            get { return string.Join(";", Values.Select(kv => kv.Key + ":" + kv.Value)); }
        }

        public Dictionary<string, string> Values { get; private set; }

        public override string ToString()
        {
            return Symbol;
        }
    }

    public class CoreError
    {
        public CoreError() { }
    }

    public class CoreStringObject
    {
        public string Symbol { get; set; }

        public override string ToString()
        {
            return Symbol;
        }
    }

    public class FieldInfo : Lanralin.Core.CoreStringObject
    {
        public FieldInfo() { }

        public FieldInfo(string symbol, string name, string header, Type dataType, string format)
        {
            Symbol = symbol;
            Name = name;
            Header = header;
            DataType = dataType;
            if (format != null)
                Formatter = new Formatter(format);
        }

        public AggFunc AggFunc { get; set; }
        public Type DataType { get; set; }
        public Formatter Formatter { get; set; }
        public string FullSymbol { get { return Symbol; } }
        public string Header { get; set; }
        public string Name { get; set; }
        public Stance Stance { get; set; }
        public FieldInfo WavgField { get; set; }
        public int Width { get; set; }
    }

    public class FieldInfoList : List<FieldInfo>
    {
        public FieldInfoList() { }

        public FieldInfoList(IEnumerable<FieldInfo> fields)
            : base(fields)
        {
        }

        public object Clone()
        {
            return new FieldInfoList(this);
        }
    }

    public class Formatter
    {
        public Formatter(string formatString)
        {
            FormatString = formatString;
        }

        public string FormatString { get; private set; }
    }

    public class Item
    {
        public Item(string symbol)
        {
            Symbol = symbol;
        }

        public string Symbol { get; private set; }

        public override string ToString()
        {
            return Symbol;
        }
    }

    /// <summary>
    /// The total line of a grid (aceStat formulas).
    /// </summary>
    public class ItemFooter : Lanralin.Core.Item
    {
        public ItemFooter() : base("total") { }
    }

    public class ItemHeader : Lanralin.Core.Item
    {
        public ItemHeader() : base("header") { }
    }

    public class ItemInfo : Lanralin.Core.Item
    {
        public ItemInfo() : base(null) { }

        public ItemInfo(string symbol, string name)
            : base(symbol)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ItemList : List<Item>
    {
    }

    public class ItemSearchInfo
    {
    }

    public class Stance
    {
        public Stance() { }

        public Stance(StanceType type, string compareField)
        {
            Type = type;
            CompareField = compareField;
        }

        public StanceType Type { get; private set; }
        public string CompareField { get; private set; }
    }

    public enum StanceType
    {
        None, Abs, AbsEm, Rel, RelEm
    }

    public enum StanceValue
    {
        Exact, Bad, Good, Worse, Better
    }

    public static class StanceValueExtensions
    {
        /// <summary>
        /// The skin category (DrawStyle name) that shows a stance: the stance's own name
        /// (Good, Bad, Better, Worse, Exact).
        /// </summary>
        public static string StyleString(this StanceValue value)
        {
            return value.ToString();
        }
    }

    public enum UserActionType
    {
        Unknown, Insert, Update
    }

    public class UserFieldInfo : Lanralin.Core.FieldInfo
    {
        public UserFieldInfo(string symbol, string nameSpace, string name, string header, string kind, string format)
            : base(symbol, name, header, typeof(double), format ?? "")
        {
            NameSpace = nameSpace;
            Kind = kind;
        }

        public string NameSpace { get; private set; }
        public string Kind { get; private set; }
    }

}
