// Stand-in for FarPoint Spread: the calc engine (CalcError, formula parser and evaluator).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using FarPoint.Win.Spread;

namespace FarPoint.CalcEngine
{
    /// <summary>
    /// An error value of a formula; it shows and compares as its text (#N/A, #VALUE!...).
    /// </summary>
    [Serializable]
    public class CalcError
    {
        public static readonly CalcError NotAvailable = new CalcError("#N/A");
        public static readonly CalcError Null = new CalcError("#NULL!");
        public static readonly CalcError Value = new CalcError("#VALUE!");
        public static readonly CalcError Name = new CalcError("#NAME?");
        public static readonly CalcError DivideByZero = new CalcError("#DIV/0!");
        public static readonly CalcError Reference = new CalcError("#REF!");
        public static readonly CalcError Number = new CalcError("#NUM!");

        private static readonly CalcError[] All = { NotAvailable, Null, Value, Name, DivideByZero, Reference, Number };

        private readonly string m_Text;

        private CalcError(string text)
        {
            m_Text = text;
        }

        public override string ToString()
        {
            return m_Text;
        }

        public override bool Equals(object obj)
        {
            CalcError e = obj as CalcError;
            return e != null && e.m_Text == m_Text;
        }

        public override int GetHashCode()
        {
            return m_Text.GetHashCode();
        }

        public static bool TryParse(string s, out CalcError error)
        {
            error = null;
            if (s == null)
            {
                return false;
            }
            s = s.Trim();
            foreach (CalcError e in All)
            {
                if (string.Equals(e.m_Text, s, StringComparison.OrdinalIgnoreCase))
                {
                    error = e;
                    return true;
                }
            }
            return false;
        }
    }

    internal enum TokenKind
    {
        Number, Text, Ref, Ident, Op, LParen, RParen, Comma, Colon, Error, End
    }

    internal class Token
    {
        public TokenKind Kind;
        public string Text;
        public int Start;
        public int Length;
        public double Number;
        public CellRef Ref;
    }

    /// <summary>
    /// An A1 cell reference as written in a formula: optional sheet name and $ marks.
    /// </summary>
    internal class CellRef
    {
        public string Sheet;
        public int Row;
        public int Column;
        public bool RowAbs;
        public bool ColumnAbs;

        public string ToText()
        {
            string s = "";
            if (Sheet != null)
            {
                s = (Sheet.IndexOfAny(" -+()&,'".ToCharArray()) >= 0 ? "'" + Sheet.Replace("'", "''") + "'" : Sheet) + "!";
            }
            return s + (ColumnAbs ? "$" : "") + Formula.ColumnLabel(Column) + (RowAbs ? "$" : "") + (Row + 1);
        }
    }

    internal static class Lexer
    {
        public static List<Token> Tokenize(string f)
        {
            List<Token> list = new List<Token>();
            int i = 0;
            while (true)
            {
                while (i < f.Length && char.IsWhiteSpace(f[i]))
                {
                    i++;
                }
                Token t = new Token();
                t.Start = i;
                if (i >= f.Length)
                {
                    t.Kind = TokenKind.End;
                    list.Add(t);
                    return list;
                }
                char ch = f[i];
                if (char.IsDigit(ch) || (ch == '.' && i + 1 < f.Length && char.IsDigit(f[i + 1])))
                {
                    int j = i;
                    while (j < f.Length && (char.IsDigit(f[j]) || f[j] == '.'))
                    {
                        j++;
                    }
                    if (j < f.Length && (f[j] == 'e' || f[j] == 'E'))
                    {
                        int k = j + 1;
                        if (k < f.Length && (f[k] == '+' || f[k] == '-'))
                        {
                            k++;
                        }
                        if (k < f.Length && char.IsDigit(f[k]))
                        {
                            j = k;
                            while (j < f.Length && char.IsDigit(f[j]))
                            {
                                j++;
                            }
                        }
                    }
                    t.Kind = TokenKind.Number;
                    t.Number = double.Parse(f.Substring(i, j - i), CultureInfo.InvariantCulture);
                    i = j;
                }
                else if (ch == '"')
                {
                    StringBuilder sb = new StringBuilder();
                    int j = i + 1;
                    while (true)
                    {
                        if (j >= f.Length)
                        {
                            throw new FormatException("Unterminated string");
                        }
                        if (f[j] == '"')
                        {
                            if (j + 1 < f.Length && f[j + 1] == '"')
                            {
                                sb.Append('"');
                                j += 2;
                                continue;
                            }
                            j++;
                            break;
                        }
                        sb.Append(f[j++]);
                    }
                    t.Kind = TokenKind.Text;
                    t.Text = sb.ToString();
                    i = j;
                }
                else if (ch == '#')
                {
                    int j = i + 1;
                    while (j < f.Length && (char.IsLetterOrDigit(f[j]) || f[j] == '/' || f[j] == '!' || f[j] == '?'))
                    {
                        j++;
                    }
                    CalcError err;
                    if (!CalcError.TryParse(f.Substring(i, j - i), out err))
                    {
                        throw new FormatException("Bad error literal");
                    }
                    t.Kind = TokenKind.Error;
                    t.Text = err.ToString();
                    i = j;
                }
                else if (ch == '\'' || ch == '$' || char.IsLetter(ch) || ch == '_' || ch == '[')
                {
                    i = ReadName(f, i, t);
                }
                else
                {
                    t.Kind = TokenKind.Op;
                    string two = i + 1 < f.Length ? f.Substring(i, 2) : "";
                    if (two == "<=" || two == ">=" || two == "<>")
                    {
                        t.Text = two;
                        i += 2;
                    }
                    else
                    {
                        t.Text = ch.ToString();
                        i++;
                        if (ch == '(') t.Kind = TokenKind.LParen;
                        else if (ch == ')') t.Kind = TokenKind.RParen;
                        else if (ch == ',' || ch == ';') t.Kind = TokenKind.Comma;
                        else if (ch == ':') t.Kind = TokenKind.Colon;
                        else if ("+-*/^&=<>%".IndexOf(ch) < 0) throw new FormatException("Unexpected " + ch);
                    }
                }
                t.Length = i - t.Start;
                list.Add(t);
            }
        }

        // A name: a sheet-qualified or plain cell reference, a function name or TRUE/FALSE.
        private static int ReadName(string f, int i, Token t)
        {
            string sheet = null;
            int j = i;
            if (f[j] == '\'')
            {
                StringBuilder sb = new StringBuilder();
                j++;
                while (true)
                {
                    if (j >= f.Length) throw new FormatException("Unterminated sheet name");
                    if (f[j] == '\'')
                    {
                        if (j + 1 < f.Length && f[j + 1] == '\'') { sb.Append('\''); j += 2; continue; }
                        j++;
                        break;
                    }
                    sb.Append(f[j++]);
                }
                if (j >= f.Length || f[j] != '!') throw new FormatException("Sheet name without reference");
                sheet = sb.ToString();
                j++;
            }
            else
            {
                int k = j;
                while (k < f.Length && (char.IsLetterOrDigit(f[k]) || f[k] == '_' || f[k] == '.' || f[k] == '[' || f[k] == ']' || f[k] == '#'))
                {
                    k++;
                }
                if (k < f.Length && f[k] == '!' && k > j)
                {
                    sheet = f.Substring(j, k - j);
                    j = k + 1;
                }
            }
            int start = j;
            while (j < f.Length && (char.IsLetterOrDigit(f[j]) || f[j] == '_' || f[j] == '$' || f[j] == '.'))
            {
                j++;
            }
            string word = f.Substring(start, j - start);
            CellRef r = Formula.ParseRef(word);
            int next = j;
            while (next < f.Length && f[next] == ' ')
            {
                next++;
            }
            if (r != null && (next >= f.Length || f[next] != '('))
            {
                r.Sheet = sheet;
                t.Kind = TokenKind.Ref;
                t.Ref = r;
                t.Text = word;
                return j;
            }
            if (sheet != null || word.Length == 0 || word.IndexOf('$') >= 0)
            {
                throw new FormatException("Bad reference " + word);
            }
            t.Kind = TokenKind.Ident;
            t.Text = word;
            return j;
        }
    }

    internal abstract class Expr
    {
    }

    internal class ConstExpr : Expr
    {
        public object Value;
    }

    // A bare name that is no cell reference: #NAME?, but its text for a registered function.
    internal class NameExpr : Expr
    {
        public string Name;
    }

    internal class RefExpr : Expr
    {
        public CellRef From;
        public CellRef To;
    }

    internal class UnaryExpr : Expr
    {
        public string Op;
        public Expr Operand;
    }

    internal class BinaryExpr : Expr
    {
        public string Op;
        public Expr Left;
        public Expr Right;
    }

    internal class CallExpr : Expr
    {
        public string Name;
        public List<Expr> Args = new List<Expr>();
    }

    /// <summary>
    /// Recursive-descent parser of formula text (without the leading "=").
    /// </summary>
    internal class Parser
    {
        private List<Token> m_Tokens;
        private int m_Pos;

        public static Expr Parse(string formula)
        {
            Parser p = new Parser();
            p.m_Tokens = Lexer.Tokenize(formula);
            Expr e = p.ParseCompare();
            if (p.Peek.Kind != TokenKind.End)
            {
                throw new FormatException("Unexpected " + p.Peek.Text);
            }
            return e;
        }

        private Token Peek { get { return m_Tokens[m_Pos]; } }

        private bool IsOp(params string[] ops)
        {
            Token t = Peek;
            return t.Kind == TokenKind.Op && Array.IndexOf(ops, t.Text) >= 0;
        }

        private Expr Binary(Func<Expr> next, params string[] ops)
        {
            Expr a = next();
            while (IsOp(ops))
            {
                string op = m_Tokens[m_Pos++].Text;
                a = new BinaryExpr { Op = op, Left = a, Right = next() };
            }
            return a;
        }

        private Expr ParseCompare() { return Binary(ParseConcat, "=", "<>", "<", ">", "<=", ">="); }
        private Expr ParseConcat() { return Binary(ParseAdd, "&"); }
        private Expr ParseAdd() { return Binary(ParseMul, "+", "-"); }
        private Expr ParseMul() { return Binary(ParsePow, "*", "/"); }
        private Expr ParsePow() { return Binary(ParseUnary, "^"); }

        private Expr ParseUnary()
        {
            if (IsOp("-", "+"))
            {
                string op = m_Tokens[m_Pos++].Text;
                return new UnaryExpr { Op = op, Operand = ParseUnary() };
            }
            Expr e = ParsePrimary();
            while (IsOp("%"))
            {
                m_Pos++;
                e = new UnaryExpr { Op = "%", Operand = e };
            }
            return e;
        }

        private Expr ParsePrimary()
        {
            Token t = m_Tokens[m_Pos++];
            switch (t.Kind)
            {
                case TokenKind.Number:
                    return new ConstExpr { Value = t.Number };
                case TokenKind.Text:
                    return new ConstExpr { Value = t.Text };
                case TokenKind.Error:
                    CalcError err;
                    CalcError.TryParse(t.Text, out err);
                    return new ConstExpr { Value = err };
                case TokenKind.Ref:
                    RefExpr r = new RefExpr { From = t.Ref, To = t.Ref };
                    if (Peek.Kind == TokenKind.Colon)
                    {
                        m_Pos++;
                        Token t2 = m_Tokens[m_Pos++];
                        if (t2.Kind != TokenKind.Ref) throw new FormatException("Bad range");
                        r.To = t2.Ref;
                    }
                    return r;
                case TokenKind.LParen:
                    Expr inner = ParseCompare();
                    Expect(TokenKind.RParen);
                    return inner;
                case TokenKind.Ident:
                    if (Peek.Kind == TokenKind.LParen)
                    {
                        m_Pos++;
                        CallExpr call = new CallExpr { Name = t.Text };
                        if (Peek.Kind == TokenKind.RParen)
                        {
                            m_Pos++;
                            return call;
                        }
                        while (true)
                        {
                            if (Peek.Kind == TokenKind.Comma || Peek.Kind == TokenKind.RParen)
                                call.Args.Add(new ConstExpr { Value = null });
                            else
                                call.Args.Add(ParseCompare());
                            Token sep = m_Tokens[m_Pos++];
                            if (sep.Kind == TokenKind.RParen) break;
                            if (sep.Kind != TokenKind.Comma) throw new FormatException("Expected , or )");
                        }
                        return call;
                    }
                    if (string.Equals(t.Text, "TRUE", StringComparison.OrdinalIgnoreCase)) return new ConstExpr { Value = true };
                    if (string.Equals(t.Text, "FALSE", StringComparison.OrdinalIgnoreCase)) return new ConstExpr { Value = false };
                    return new NameExpr { Name = t.Text };
            }
            throw new FormatException("Unexpected " + t.Text);
        }

        private void Expect(TokenKind kind)
        {
            if (m_Tokens[m_Pos++].Kind != kind) throw new FormatException("Expected " + kind);
        }
    }

    /// <summary>
    /// A rectangle of cells on a sheet, the value of a reference before it is read.
    /// </summary>
    internal class RangeValue
    {
        public SheetView Sheet;
        public int Row, Column, Row2, Column2;

        public IEnumerable<object> Values()
        {
            for (int r = Row; r <= Row2; r++)
                for (int c = Column; c <= Column2; c++)
                    yield return Sheet.GetCalcValue(r, c);
        }
    }

    /// <summary>
    /// Evaluates a parsed formula of one cell.
    /// </summary>
    internal class Evaluator
    {
        private SheetView m_Sheet;
        private int m_Row, m_Column;

        public static object EvaluateCell(Expr e, SheetView sheet, int row, int column)
        {
            Evaluator ev = new Evaluator { m_Sheet = sheet, m_Row = row, m_Column = column };
            return Scalar(ev.Eval(e));
        }

        private static object Scalar(object v)
        {
            RangeValue r = v as RangeValue;
            if (r == null) return v;
            if (r.Row == r.Row2 && r.Column == r.Column2) return r.Sheet.GetCalcValue(r.Row, r.Column);
            return CalcError.Value;
        }

        private object Eval(Expr e)
        {
            if (e is ConstExpr) return ((ConstExpr)e).Value;
            if (e is NameExpr) return CalcError.Name;
            RefExpr re = e as RefExpr;
            if (re != null)
            {
                SheetView sheet = m_Sheet;
                if (re.From.Sheet != null)
                {
                    sheet = m_Sheet.FindSheet(re.From.Sheet);
                    if (sheet == null) return CalcError.Reference;
                }
                return new RangeValue
                {
                    Sheet = sheet,
                    Row = Math.Min(re.From.Row, re.To.Row),
                    Row2 = Math.Max(re.From.Row, re.To.Row),
                    Column = Math.Min(re.From.Column, re.To.Column),
                    Column2 = Math.Max(re.From.Column, re.To.Column)
                };
            }
            UnaryExpr ue = e as UnaryExpr;
            if (ue != null)
            {
                object v = Scalar(Eval(ue.Operand));
                if (v is CalcError) return v;
                double d;
                if (!Calc.TryNumber(v, out d)) return CalcError.Value;
                return ue.Op == "-" ? -d : ue.Op == "%" ? d / 100 : d;
            }
            BinaryExpr be = e as BinaryExpr;
            if (be != null)
            {
                return Binary(be.Op, Scalar(Eval(be.Left)), Scalar(Eval(be.Right)));
            }
            return Call((CallExpr)e);
        }

        private static object Binary(string op, object a, object b)
        {
            if (a is CalcError) return a;
            if (b is CalcError) return b;
            if (op == "&") return Calc.ToText(a) + Calc.ToText(b);
            switch (op)
            {
                case "=": return Calc.Compare(a, b) == 0;
                case "<>": return Calc.Compare(a, b) != 0;
                case "<": return Calc.Compare(a, b) < 0;
                case ">": return Calc.Compare(a, b) > 0;
                case "<=": return Calc.Compare(a, b) <= 0;
                case ">=": return Calc.Compare(a, b) >= 0;
            }
            double x, y;
            if (!Calc.TryNumber(a, out x) || !Calc.TryNumber(b, out y)) return CalcError.Value;
            switch (op)
            {
                case "+": return x + y;
                case "-": return x - y;
                case "*": return x * y;
                case "/": return y == 0 ? (object)CalcError.DivideByZero : x / y;
                default: return Math.Pow(x, y);
            }
        }

        private object Call(CallExpr call)
        {
            string name = call.Name.ToUpperInvariant();
            Func<string, object[], object> custom = m_Sheet.FindFunction(call.Name);
            if (custom != null)
            {
                object[] args = new object[call.Args.Count];
                for (int i = 0; i < args.Length; i++)
                {
                    NameExpr bare = call.Args[i] as NameExpr;
                    args[i] = bare != null ? bare.Name : ForCustom(Eval(call.Args[i]));
                }
                try
                {
                    object res = custom("r" + (m_Row + 1) + "c" + (m_Column + 1), args);
                    return Calc.Normalize(res);
                }
                catch (Exception)
                {
                    return CalcError.Value;
                }
            }
            // Functions whose arguments are evaluated only when needed.
            if (name == "IF")
            {
                if (call.Args.Count < 2 || call.Args.Count > 3) return CalcError.Value;
                object c = Scalar(Eval(call.Args[0]));
                if (c is CalcError) return c;
                bool b;
                if (!Calc.TryBool(c, out b)) return CalcError.Value;
                if (b) return Eval(call.Args[1]);
                return call.Args.Count > 2 ? Eval(call.Args[2]) : (object)false;
            }
            if (name == "IFERROR")
            {
                if (call.Args.Count != 2) return CalcError.Value;
                object v = Scalar(Eval(call.Args[0]));
                return v is CalcError ? Eval(call.Args[1]) : v;
            }
            Func<object[], object> builtin;
            if (!Builtins.Table.TryGetValue(name, out builtin)) return CalcError.Name;
            object[] vals = new object[call.Args.Count];
            for (int i = 0; i < vals.Length; i++)
            {
                vals[i] = Eval(call.Args[i]);
            }
            try
            {
                return builtin(vals);
            }
            catch (Exception)
            {
                return CalcError.Value;
            }
        }

        // Arguments of a registered function: values, a one-cell range as its value, a range as object[,].
        private static object ForCustom(object v)
        {
            RangeValue r = v as RangeValue;
            if (r == null) return Calc.Normalize(v);
            if (r.Row == r.Row2 && r.Column == r.Column2) return Calc.Normalize(r.Sheet.GetCalcValue(r.Row, r.Column));
            object[,] a = new object[r.Row2 - r.Row + 1, r.Column2 - r.Column + 1];
            for (int i = r.Row; i <= r.Row2; i++)
                for (int j = r.Column; j <= r.Column2; j++)
                    a[i - r.Row, j - r.Column] = Calc.Normalize(r.Sheet.GetCalcValue(i, j));
            return a;
        }
    }

    /// <summary>
    /// Value conversions shared by the evaluator and the built-in functions.
    /// </summary>
    internal static class Calc
    {
        public static object Normalize(object v)
        {
            if (v == null || v is double || v is string || v is bool || v is CalcError || v is object[,]) return v;
            if (v is int || v is long || v is float || v is decimal || v is short || v is byte || v is uint || v is ulong)
                return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            return v;
        }

        public static bool TryNumber(object v, out double d)
        {
            d = 0;
            if (v == null) return true;
            if (v is bool) { d = (bool)v ? 1 : 0; return true; }
            if (v is DateTime) { d = ((DateTime)v).ToOADate(); return true; }
            string s = v as string;
            if (s != null)
            {
                if (s.Trim().Length == 0) return true;
                return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out d)
                    || double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            }
            if (v is IConvertible && !(v is char))
            {
                try { d = Convert.ToDouble(v, CultureInfo.InvariantCulture); return true; }
                catch (Exception) { return false; }
            }
            return false;
        }

        public static bool TryBool(object v, out bool b)
        {
            b = false;
            if (v is bool) { b = (bool)v; return true; }
            string s = v as string;
            if (s != null)
            {
                if (string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase)) { b = true; return true; }
                if (string.Equals(s, "FALSE", StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            }
            double d;
            if (!TryNumber(v, out d)) return false;
            b = d != 0;
            return true;
        }

        public static string ToText(object v)
        {
            if (v == null) return "";
            if (v is bool) return (bool)v ? "TRUE" : "FALSE";
            if (v is double) return ((double)v).ToString("G15", CultureInfo.CurrentCulture);
            return Convert.ToString(v, CultureInfo.CurrentCulture);
        }

        private static int Rank(object v)
        {
            if (v == null) return 0;
            if (v is string) return 2;
            if (v is bool) return 3;
            return 1;
        }

        public static int Compare(object a, object b)
        {
            if (a == null) a = b is string ? (object)"" : b is bool ? (object)false : 0.0;
            if (b == null) b = a is string ? (object)"" : a is bool ? (object)false : 0.0;
            int ra = Rank(a), rb = Rank(b);
            if (ra != rb) return ra.CompareTo(rb);
            if (ra == 2) return string.Compare((string)a, (string)b, StringComparison.CurrentCultureIgnoreCase);
            if (ra == 3) return ((bool)a).CompareTo((bool)b);
            double x, y;
            TryNumber(a, out x);
            TryNumber(b, out y);
            return x.CompareTo(y);
        }
    }

    /// <summary>
    /// The built-in functions a sheet user needs (SUM, IF...), by upper-case name.
    /// </summary>
    internal static class Builtins
    {
        /// <summary>
        /// Only the functions registered here are evaluated, and any other name gives #NAME? in
        /// this stub. FarPoint Spread's own calc engine, by contrast, provides a much larger
        /// built-in function library, including lookups such as VLOOKUP.
        /// </summary>
        public static readonly Dictionary<string, Func<object[], object>> Table = new Dictionary<string, Func<object[], object>>();

        static Builtins()
        {
            Table["SUM"] = a => Agg(a, l => { double s = 0; foreach (double d in l) s += d; return s; });
            Table["AVERAGE"] = a => Agg(a, l => l.Count == 0 ? (object)CalcError.DivideByZero : Sum(l) / l.Count);
            Table["MIN"] = a => Agg(a, l => { double m = l.Count == 0 ? 0 : double.MaxValue; foreach (double d in l) m = Math.Min(m, d); return m; });
            Table["MAX"] = a => Agg(a, l => { double m = l.Count == 0 ? 0 : double.MinValue; foreach (double d in l) m = Math.Max(m, d); return m; });
            Table["COUNT"] = a => Agg(a, l => (double)l.Count);
            Table["COUNTA"] = a => { double n = 0; foreach (object v in Flat(a)) if (v != null) n++; return n; };
            Table["ABS"] = a => Num1(a, Math.Abs);
            Table["INT"] = a => Num1(a, Math.Floor);
            Table["SQRT"] = a => Num1(a, Math.Sqrt);
            Table["ROUND"] = a => Num2(a, (x, n) => Math.Round(x * Math.Pow(10, n), MidpointRounding.AwayFromZero) / Math.Pow(10, n));
            Table["MOD"] = a => Num2(a, (x, y) => x - y * Math.Floor(x / y));
            Table["POWER"] = a => Num2(a, Math.Pow);
            Table["AND"] = a => Logic(a, true);
            Table["OR"] = a => Logic(a, false);
            Table["NOT"] = a => { object v = Arg(a, 0); bool b; return v is CalcError ? v : Calc.TryBool(v, out b) ? (object)!b : CalcError.Value; };
            Table["TRUE"] = a => true;
            Table["FALSE"] = a => false;
            Table["NA"] = a => CalcError.NotAvailable;
            Table["ISERROR"] = a => Arg(a, 0) is CalcError;
            Table["ISNA"] = a => CalcError.NotAvailable.Equals(Arg(a, 0));
            Table["ISBLANK"] = a => Arg(a, 0) == null;
            Table["ISNUMBER"] = a => Arg(a, 0) is double;
            Table["ISTEXT"] = a => Arg(a, 0) is string;
            Table["CONCATENATE"] = a => { StringBuilder sb = new StringBuilder(); foreach (object v in a) { object x = Scalar(v); if (x is CalcError) return x; sb.Append(Calc.ToText(x)); } return sb.ToString(); };
            Table["LEN"] = a => Str(a, s => (double)s.Length);
            Table["UPPER"] = a => Str(a, s => s.ToUpper());
            Table["LOWER"] = a => Str(a, s => s.ToLower());
            Table["TRIM"] = a => Str(a, s => s.Trim());
            Table["LEFT"] = a => Str(a, s => s.Substring(0, Math.Min(s.Length, (int)NumArg(a, 1, 1))));
            Table["RIGHT"] = a => Str(a, s => { int n = Math.Min(s.Length, (int)NumArg(a, 1, 1)); return s.Substring(s.Length - n); });
            Table["MID"] = a => Str(a, s => { int st = (int)NumArg(a, 1, 1) - 1; int n = (int)NumArg(a, 2, 0); return st >= s.Length ? "" : s.Substring(st, Math.Min(n, s.Length - st)); });
            Table["VALUE"] = a => { object v = Arg(a, 0); double d; return v is CalcError ? v : Calc.TryNumber(v, out d) ? (object)d : CalcError.Value; };
            Table["TEXT"] = a => { object v = Arg(a, 0); double d; return !Calc.TryNumber(v, out d) ? Calc.ToText(v) : d.ToString(Calc.ToText(Arg(a, 1)), CultureInfo.CurrentCulture); };
            Table["NOW"] = a => DateTime.Now.ToOADate();
            Table["TODAY"] = a => DateTime.Today.ToOADate();
            Table["INDEX"] = Index;
            Table["MATCH"] = Match;
        }

        private static object Scalar(object v)
        {
            RangeValue r = v as RangeValue;
            if (r == null) return v;
            if (r.Row == r.Row2 && r.Column == r.Column2) return r.Sheet.GetCalcValue(r.Row, r.Column);
            return CalcError.Value;
        }

        private static object Arg(object[] a, int i)
        {
            return i < a.Length ? Scalar(a[i]) : null;
        }

        private static double NumArg(object[] a, int i, double def)
        {
            if (i >= a.Length || a[i] == null) return def;
            double d;
            if (!Calc.TryNumber(Scalar(a[i]), out d)) throw new FormatException();
            return d;
        }

        private static double Sum(List<double> l)
        {
            double s = 0;
            foreach (double d in l) s += d;
            return s;
        }

        private static IEnumerable<object> Flat(object[] a)
        {
            foreach (object v in a)
            {
                RangeValue r = v as RangeValue;
                if (r == null)
                {
                    yield return v;
                    continue;
                }
                foreach (object x in r.Values()) yield return x;
            }
        }

        // Numbers of the arguments: range cells that are not numbers are skipped, direct arguments converted.
        private static object Agg(object[] a, Func<List<double>, object> f)
        {
            List<double> l = new List<double>();
            foreach (object v in a)
            {
                RangeValue r = v as RangeValue;
                if (r != null)
                {
                    foreach (object x in r.Values())
                    {
                        if (x is CalcError) return x;
                        if (x is double) l.Add((double)x);
                        else if (x != null && !(x is string) && !(x is bool)) { double d; if (Calc.TryNumber(x, out d)) l.Add(d); }
                    }
                    continue;
                }
                if (v is CalcError) return v;
                if (v == null) continue;
                double n;
                if (!Calc.TryNumber(v, out n)) return CalcError.Value;
                l.Add(n);
            }
            return f(l);
        }

        private static object Num1(object[] a, Func<double, double> f)
        {
            if (a.Length != 1) return CalcError.Value;
            object v = Arg(a, 0);
            if (v is CalcError) return v;
            double d;
            if (!Calc.TryNumber(v, out d)) return CalcError.Value;
            double r = f(d);
            return double.IsNaN(r) || double.IsInfinity(r) ? (object)CalcError.Number : r;
        }

        private static object Num2(object[] a, Func<double, double, double> f)
        {
            if (a.Length != 2) return CalcError.Value;
            object v = Arg(a, 0), w = Arg(a, 1);
            if (v is CalcError) return v;
            if (w is CalcError) return w;
            double x, y;
            if (!Calc.TryNumber(v, out x) || !Calc.TryNumber(w, out y)) return CalcError.Value;
            double r = f(x, y);
            return double.IsNaN(r) || double.IsInfinity(r) ? (object)CalcError.DivideByZero : r;
        }

        private static object Str(object[] a, Func<string, object> f)
        {
            object v = Arg(a, 0);
            if (v is CalcError) return v;
            return f(Calc.ToText(v));
        }

        private static object Logic(object[] a, bool and)
        {
            bool any = false;
            foreach (object v in Flat(a))
            {
                if (v is CalcError) return v;
                if (v == null || v is string) continue;
                bool b;
                if (!Calc.TryBool(v, out b)) return CalcError.Value;
                if (b != and) return !and;
                any = true;
            }
            return any ? and : (object)CalcError.Value;
        }

        private static object Index(object[] a)
        {
            RangeValue r = a.Length > 1 ? a[0] as RangeValue : null;
            if (r == null) return CalcError.Value;
            int row = (int)NumArg(a, 1, 0), col = (int)NumArg(a, 2, 0);
            if (r.Row == r.Row2 && a.Length == 2) { col = row; row = 1; }
            if (row == 0) row = 1;
            if (col == 0) col = 1;
            if (row < 1 || col < 1 || r.Row + row - 1 > r.Row2 || r.Column + col - 1 > r.Column2) return CalcError.Reference;
            return r.Sheet.GetCalcValue(r.Row + row - 1, r.Column + col - 1);
        }

        private static object Match(object[] a)
        {
            if (a.Length < 2) return CalcError.Value;
            object key = Arg(a, 0);
            if (key is CalcError) return key;
            RangeValue r = a[1] as RangeValue;
            if (r == null) return CalcError.NotAvailable;
            int type = (int)NumArg(a, 2, 1);
            int i = 0, found = -1;
            foreach (object v in r.Values())
            {
                i++;
                if (v is CalcError || v == null) continue;
                int c = Calc.Compare(v, key);
                if (type == 0 ? c == 0 : type > 0 ? c <= 0 : c >= 0)
                {
                    found = i;
                    if (type == 0) break;
                }
            }
            return found < 0 ? (object)CalcError.NotAvailable : (double)found;
        }
    }

    /// <summary>
    /// Formula text helpers: A1 references and rewriting them when cells move.
    /// </summary>
    internal static class Formula
    {
        public static string ColumnLabel(int column)
        {
            string s = "";
            int n = column + 1;
            while (n > 0)
            {
                int m = (n - 1) % 26;
                s = (char)('A' + m) + s;
                n = (n - m) / 26;
            }
            return s;
        }

        // "A1", "$B$2": null when the text is no cell reference.
        public static CellRef ParseRef(string s)
        {
            int i = 0;
            CellRef r = new CellRef();
            if (i < s.Length && s[i] == '$') { r.ColumnAbs = true; i++; }
            int c0 = i;
            while (i < s.Length && s[i] < 128 && char.IsLetter(s[i])) i++;
            if (i == c0 || i - c0 > 3) return null;
            string letters = s.Substring(c0, i - c0).ToUpperInvariant();
            if (i < s.Length && s[i] == '$') { r.RowAbs = true; i++; }
            int r0 = i;
            while (i < s.Length && char.IsDigit(s[i])) i++;
            if (i == r0 || i != s.Length) return null;
            int row;
            if (!int.TryParse(s.Substring(r0), out row) || row < 1) return null;
            int col = 0;
            foreach (char ch in letters) col = col * 26 + (ch - 'A' + 1);
            r.Row = row - 1;
            r.Column = col - 1;
            return r;
        }

        /// <summary>
        /// Rewrites every cell reference of a formula; the function returns false for a reference
        /// that no longer exists (written as #REF!). Text that does not parse is returned unchanged.
        /// </summary>
        public static string RewriteRefs(string formula, Func<CellRef, bool> change)
        {
            if (string.IsNullOrEmpty(formula)) return formula;
            List<Token> tokens;
            try
            {
                tokens = Lexer.Tokenize(formula);
            }
            catch (FormatException)
            {
                return formula;
            }
            StringBuilder sb = new StringBuilder();
            int pos = 0;
            foreach (Token t in tokens)
            {
                if (t.Kind != TokenKind.Ref) continue;
                sb.Append(formula, pos, t.Start - pos);
                sb.Append(change(t.Ref) ? t.Ref.ToText() : "#REF!");
                pos = t.Start + t.Length;
            }
            sb.Append(formula, pos, formula.Length - pos);
            return sb.ToString();
        }

        // Moves the relative parts of each reference, as a copied formula does.
        public static string Offset(string formula, int dRow, int dColumn)
        {
            if (dRow == 0 && dColumn == 0) return formula;
            return RewriteRefs(formula, r =>
            {
                if (!r.RowAbs) r.Row += dRow;
                if (!r.ColumnAbs) r.Column += dColumn;
                return r.Row >= 0 && r.Column >= 0;
            });
        }
    }
}
