/*
 * Turns number and percent display options into .NET custom format strings, and reads them back
 * from standard or custom format strings. Options come from the defaults, a NumberFormatInfo, a
 * Spread cell type, a copy of another formatter, or Parse. GetFormatString then builds a positive
 * section and a negative section from them. Parse sends a letter-plus-digits string such as "N2"
 * to FromStandardFormat and anything else to FromCustomFormat, and either one may return a
 * CellPercentFormatter. CellPercentFormatter reuses the number string and adds a % sign to each
 * section, either a scaling one or a literal one depending on MultiplyBy100.
 */
using System;
using System.Text;
using System.Reflection;
using Lanralin;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// The defaults give two decimals, thousands grouping, a leading minus for negatives and a
    /// Factor of 1.
    /// </summary>
    public class CellNumberFormatter : ICellFormatter
    {
        private int m_DecimalPlaces = 2;
        private bool m_GroupThousands = true;
        private bool m_ShowPlus = false;
        private bool m_UseParenthesis;        
        private bool m_TruncateZeroes = false;
        private bool m_ReverseSignLocation;
        private ZeroFormatOption m_ZeroFormat = ZeroFormatOption.Default;
        /// <summary>
        /// CellPercentFormatter's copy constructor reads a Factor of exactly 0.01 as a sign that
        /// the values were already scaled for percent.
        /// </summary>
        private double m_Factor = 1;
        
        internal CellNumberFormatter()
        {
        }

        internal CellNumberFormatter(System.Globalization.NumberFormatInfo nfi)
            : this()
        {
            SetByNumberFormatInfo(nfi);
        }

        /// <summary>
        /// Copies every public writable property of nf through CopyProperties; a null nf leaves the
        /// field defaults in place.
        /// </summary>
        public CellNumberFormatter(CellNumberFormatter nf)
        {
            CopyProperties(nf, this);
        }

        /// <summary>
        /// Takes only the decimal places and the separator flag from the cell type; all other
        /// options keep their defaults.
        /// </summary>
        internal CellNumberFormatter(FarPoint.Win.Spread.CellType.NumberCellType ct)
        {
            DecimalPlaces = ct.DecimalPlaces;
            GroupThousands = ct.ShowSeparator;
        }

        [Saveable]
        public virtual int DecimalPlaces
        {
            get { return m_DecimalPlaces; }
            set { m_DecimalPlaces = value; }
        }

        public bool GroupThousands
        {
            get { return m_GroupThousands; }
            set { m_GroupThousands = value; }
        }

        public bool ShowPlus
        {
            get { return m_ShowPlus; }
            set { m_ShowPlus = value; }
        }

        public bool UseParenthesisForNegative
        {
            get { return m_UseParenthesis; }
            set { m_UseParenthesis = value; }
        }

        public bool TruncateZeroes
        {
            get { return m_TruncateZeroes; }
            set { m_TruncateZeroes = value; }
        }

        [Saveable]
        public bool ReverseSignLocation
        {
            get { return m_ReverseSignLocation; }
            set { m_ReverseSignLocation = value; }
        }

        [Saveable]
        public ZeroFormatOption ZeroFormat
        {
            get { return m_ZeroFormat; }
            set { m_ZeroFormat = value; }
        }

        [Saveable]
        public double Factor
        {
            get { return m_Factor; }
            set { m_Factor = value; }
        }

        /// <summary>
        /// Only moves options toward the regional settings. A NumberNegativePattern of 0, which is
        /// the .NET pattern "(n)", turns parentheses on, but any other pattern never turns them
        /// off. Grouping follows whether the first group size is positive, and an empty group size
        /// array leaves GroupThousands unchanged. A null nfi changes nothing.
        /// </summary>
        internal void SetByNumberFormatInfo(System.Globalization.NumberFormatInfo nfi)
        {
            if (nfi == null)
                return;
            if (nfi.NumberDecimalDigits != DecimalPlaces)
                DecimalPlaces = nfi.NumberDecimalDigits;
            if (nfi.NumberNegativePattern == 0 && !UseParenthesisForNegative)
                UseParenthesisForNegative = true;
            if (nfi.NumberGroupSizes.Length > 0)
            {
                bool b = nfi.NumberGroupSizes[0] > 0;
                if (b != GroupThousands)
                    GroupThousands = b;
            }
        }

        public enum ZeroFormatOption
        { 
            Default,
            SingleZero,
            Blank
        }

        /// <summary>
        /// With the defaults the result is "#,##0.00;-#,##0.00". TruncateZeroes gives
        /// "#,##0.##;-#,##0.##", parentheses give "#,##0.00;(#,##0.00)", and ShowPlus puts a +
        /// before the first section. A DecimalPlaces of 0 or less drops the decimal point.
        /// </summary>
        public virtual string GetFormatString()
        {
            string s1 = m_GroupThousands ? "#,##0" : "#0";
            char z = TruncateZeroes ? '#' : '0';
            StringBuilder sb = new StringBuilder();
            sb.Append(s1);
            int p = m_DecimalPlaces;
            if (p > 0)
            {
                sb.Append('.');
                sb.Append(new String(z, p));
            }
            string fmt1 = sb.ToString();
            sb.Length = 0;
            AppendWithSign(sb, fmt1, '+');
            if (UseParenthesisForNegative)
            {
                sb.Append(";(");
                sb.Append(fmt1);
                sb.Append(")");
            }
            else
            {
                sb.Append(";");
                AppendWithSign(sb, fmt1, '-');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The sign is written when ShowPlus is set, or for the minus section when parentheses are
        /// off. ReverseSignLocation moves the sign after the digits, so the default negative
        /// section becomes "#,##0.00-".
        /// </summary>
        private void AppendWithSign(StringBuilder fs, string s, char sign)
        {
            bool b = ShowPlus || (!UseParenthesisForNegative && sign == '-');
            if (b && !m_ReverseSignLocation)
                fs.Append(sign);
            fs.Append(s);
            if (b && m_ReverseSignLocation)
                fs.Append(sign);
        }
        /// <summary>
        /// Compares every option field; two instances with the same options are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            CellNumberFormatter cf = obj as CellNumberFormatter;
            if (cf == null)
                return false;
            if (m_DecimalPlaces != cf.m_DecimalPlaces)
                return false;
            if (m_GroupThousands != cf.m_GroupThousands)
                return false;
            if (m_ShowPlus != cf.m_ShowPlus)
                return false;
            if (m_TruncateZeroes != cf.TruncateZeroes)
                return false;
            if (m_UseParenthesis != cf.m_UseParenthesis)
                return false;
            if (m_ZeroFormat != cf.m_ZeroFormat)
                return false;
            if (m_ReverseSignLocation != cf.m_ReverseSignLocation)
                return false;
            if (m_Factor != cf.m_Factor)
                return false;
            return true;
        }

        /// <summary>
        /// Reflection walks the public instance properties of CellNumberFormatter only, so
        /// MultiplyBy100 is not copied even when both sides are percent formatters. A null on
        /// either side does nothing.
        /// </summary>
        internal static void CopyProperties(CellNumberFormatter src, CellNumberFormatter dest)
        {
            if (src == null || dest == null)
                return;
            foreach (PropertyInfo pi in typeof(CellNumberFormatter).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!(pi.CanWrite))
                    continue;
                object v = pi.GetValue(src, null);
                pi.SetValue(dest, v, null);
            }
        }

        /// <summary>
        /// Null or empty input returns null. A single letter with optional digits counts as a
        /// standard format; for example, "P1" gives a percent formatter with 1 decimal. A digit run
        /// too large for an int makes int.Parse throw. Everything else is read as a custom format.
        /// </summary>
        internal static CellNumberFormatter Parse(string fmt, System.Globalization.NumberFormatInfo nfi)
        {
            if (string.IsNullOrEmpty(fmt))
                return null;
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(fmt, @"^([a-zA-Z])(\d*)$");
            CellNumberFormatter cf = null;
            if (m.Success)
            {
                char fc = m.Groups[1].Value[0];
                int length = -1;
                if (m.Groups[2].Length > 0)
                {
                    length = int.Parse(m.Groups[2].Value);                    
                }
                cf = FromStandardFormat(fc, length, nfi);
            }
            else
            {
                cf = FromCustomFormat(fmt, nfi);
            }
            return cf;
        }

        /// <summary>
        /// Letters other than P, N, F, G and C, in either case, return null. C is treated like a
        /// plain number, so the resulting format string carries no currency symbol.
        /// </summary>
        private static CellNumberFormatter FromStandardFormat(char fmt, int length, System.Globalization.NumberFormatInfo nfi)
        {
            CellNumberFormatter cf = null;
            switch (fmt)
            {
                case 'P':
                case 'p':
                    cf = new CellPercentFormatter(nfi);
                    break;
                case 'N':
                case 'n':
                case 'F':
                case 'f':
                case 'G':
                case 'g':
                case 'c':
                case 'C':
                    cf = new CellNumberFormatter(nfi);
                    break;
                default:
                    return null;
            }
            // No precision keeps the regional decimal count; "N0" gives no decimals.
            if (length >= 0)
                cf.DecimalPlaces = length;
            return cf;
        }

        /// <summary>
        /// Trace for "#,##0.00;(#,##0.00)": the '.' is at index 5, the section length is 8 and no
        /// suffix follows, so DecimalPlaces is 8 - 5 - 1 - 0 = 2, with grouping and parentheses on.
        /// Any section after the second is not read.
        /// </summary>
        private static CellNumberFormatter FromCustomFormat(string fmt, System.Globalization.NumberFormatInfo ni)
        {
            CellNumberFormatter cf = null;
            // The positive section gives the options; the negative one only its parentheses.
            string[] fs = fmt.Split(';');
            if (fs == null || fs.Length == 0)
                return null;
            fmt = fs[0];
            // A trailing % marks a percent. Backslashes directly before it mean a literal %, so
            // "0.00%" keeps MultiplyBy100 while "0.00\%" clears it. Both are rewritten to end in a
            // bare % before the decimals are counted.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(fmt, @"^(?<f>.+?)(?<n>\\*)%$");
            if (m.Success)
            {
                cf = new CellPercentFormatter(ni);
                ((CellPercentFormatter)cf).MultiplyBy100 = m.Groups["n"].Length == 0;
                fmt = m.Groups["f"].Value + "%";

            }
            else
            {
                cf = new CellNumberFormatter(ni);
            }
            cf.GroupThousands = fmt.Contains(",");
            cf.ShowPlus = fmt.StartsWith("+");
            cf.TruncateZeroes = fmt.Contains(".#");
            cf.UseParenthesisForNegative = fs.Length > 1 && fs[1].StartsWith("(");
            int z = fmt.IndexOf('.');
            if (z < 0)
            {
                cf.DecimalPlaces = 0;
            }
            else
            {
                // The % is skipped so it is not counted as a decimal: for "0.00%", z moves from 1
                // to 2 and DecimalPlaces is 5 - 2 - 1 - 0 = 2.
                if (fmt.IndexOf("%") >= 0)
                    z++;
                // Leaves out a suffix after the digits, so "0.00 kg" gives 2 decimals.
                cf.DecimalPlaces = fmt.Length - z - 1 - System.Text.RegularExpressions.Regex.Match(fmt, "[^0#%.]*$").Length;
            }
            return cf;
        }
    }

    /// <summary>
    /// Percent variant whose format string adds % to every section; MultiplyBy100 chooses between a
    /// scaling % and an escaped literal one.
    /// </summary>
    [Serializable]
    public class CellPercentFormatter : CellNumberFormatter
    {
        private bool m_MultiplyBy100 = true;
        GenericCellType cellType;
        internal CellPercentFormatter()
        {
            MultiplyBy100 = true;
            Factor = 1;
        }

        internal CellPercentFormatter(System.Globalization.NumberFormatInfo nfi)
            : this()
        {
            SetByNumberFormatInfo(nfi);
        }

        public CellPercentFormatter(CellNumberFormatter nf)
            : this()
        {
            if (nf == null)
                return;
            CellNumberFormatter.CopyProperties(nf, this);
            // A percent source keeps its own choice; for another source a Factor of exactly 0.01
            // means it already scaled by hand. After that the factor is reset to 1.
            CellPercentFormatter pf = nf as CellPercentFormatter;
            MultiplyBy100 = pf != null ? pf.MultiplyBy100 : nf.Factor == 0.01d;
            Factor = 1;
        }

        internal CellPercentFormatter(FarPoint.Win.Spread.CellType.PercentCellType nf)
            : this()
        {
            if (nf == null)
                return;
            DecimalPlaces = nf.DecimalPlaces;
            GroupThousands = nf.ShowSeparator;
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, but the field initializers still leave
        /// MultiplyBy100 true and Factor 1.
        /// </summary>
        public CellPercentFormatter(GenericCellType cellType)  
        {            
            this.cellType = cellType;
        }

        public bool MultiplyBy100
        {
            get { return m_MultiplyBy100; }
            set { m_MultiplyBy100 = value; }
        }

        /// <summary>
        /// From the default base "#,##0.00;-#,##0.00", MultiplyBy100 gives "#,##0.00%;-#,##0.00%",
        /// where .NET scales the value by 100. Otherwise it gives "#,##0.00\%;-#,##0.00\%", which
        /// shows the value unscaled. Empty sections get no %.
        /// </summary>
        public override string GetFormatString()
        {
            string fmt = base.GetFormatString();
            if (string.IsNullOrEmpty(fmt))
                return null;
            if (!MultiplyBy100)
            {
                // The base format has no %, so an escaped one is added to each section.
                fmt = System.Text.RegularExpressions.Regex.Replace(fmt, "[^;]+", @"$0\%");
            }
            else
            {                
                string[] ss = fmt.Split(';');
                if (ss.Length > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < ss.Length; i++)
                    {
                        if (i != 0)
                            sb.Append(";");
                        string s = ss[i];
                        if (s != "" && s.IndexOf("%") == -1)
                            s += "%";
                        sb.Append(s);
                    }
                    fmt = sb.ToString();
                }
            }
            return fmt;
        }
    }
}
