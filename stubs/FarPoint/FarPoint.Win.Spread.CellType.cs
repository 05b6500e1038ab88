// Stand-in for FarPoint Spread: cell types (how a cell formats, paints and edits its value).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using System.Xml;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread;

namespace FarPoint.Win.Spread.CellType
{
    /// <summary>
    /// Base of the cell types. Serialize writes the type's public settable properties as child
    /// elements (the caller writes the enclosing "CellType" element); Deserialize reads them back
    /// from a reader on that element.
    /// </summary>
    [Serializable]
    public class BaseCellType
    {
        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>The text the cell shows for a value.</summary>
        public virtual string FormatValue(object value)
        {
            return GeneralCellType.FormatGeneral(value);
        }

        public virtual bool Serialize(XmlTextWriter w)
        {
            foreach (PropertyInfo pi in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!pi.CanRead || !pi.CanWrite || pi.GetIndexParameters().Length > 0) continue;
                object v = pi.GetValue(this, null);
                if (v == null) continue;
                string[] items = v as string[];
                if (items != null)
                {
                    w.WriteStartElement(pi.Name);
                    foreach (string s in items) w.WriteElementString("Item", s ?? "");
                    w.WriteEndElement();
                }
                else if (IsSimple(pi.PropertyType))
                {
                    w.WriteElementString(pi.Name, TypeDescriptor.GetConverter(pi.PropertyType).ConvertToInvariantString(v));
                }
            }
            return true;
        }

        public virtual bool Deserialize(XmlNodeReader r)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(r);
            if (doc.DocumentElement == null) return false;
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            {
                XmlElement e = n as XmlElement;
                if (e == null) continue;
                PropertyInfo pi = GetType().GetProperty(e.Name, BindingFlags.Instance | BindingFlags.Public);
                if (pi == null || !pi.CanWrite) continue;
                if (pi.PropertyType == typeof(string[]))
                {
                    List<string> l = new List<string>();
                    foreach (XmlNode i in e.ChildNodes) l.Add(i.InnerText);
                    pi.SetValue(this, l.ToArray(), null);
                }
                else if (IsSimple(pi.PropertyType))
                {
                    pi.SetValue(this, TypeDescriptor.GetConverter(pi.PropertyType).ConvertFromInvariantString(e.InnerText), null);
                }
            }
            return true;
        }

        private static bool IsSimple(Type t)
        {
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Color);
        }

        /// <summary>
        /// Paints the formatted value with the appearance's colours, font and alignment.
        /// </summary>
        public virtual void PaintCell(Graphics g, Rectangle r, Appearance appearance, object value, bool isSelected, bool isLocked, float zoomFactor)
        {
            PaintText(g, r, appearance, FormatValue(value), value, zoomFactor, false);
        }

        internal static void PaintText(Graphics g, Rectangle r, Appearance a, string text, object value, float zoom, bool wrap)
        {
            if (string.IsNullOrEmpty(text)) return;
            CellHorizontalAlignment h = a.HorizontalAlignment;
            if (h == CellHorizontalAlignment.General)
            {
                bool number = value is double || value is int || value is decimal || value is float || value is long || value is DateTime;
                h = number != a.RightToLeft ? CellHorizontalAlignment.Right : CellHorizontalAlignment.Left;
            }
            else if (a.RightToLeft && h != CellHorizontalAlignment.Center)
            {
                h = h == CellHorizontalAlignment.Left ? CellHorizontalAlignment.Right : CellHorizontalAlignment.Left;
            }
            using (StringFormat sf = new StringFormat())
            {
                sf.Alignment = h == CellHorizontalAlignment.Right ? StringAlignment.Far : h == CellHorizontalAlignment.Center ? StringAlignment.Center : StringAlignment.Near;
                sf.LineAlignment = a.VerticalAlignment == CellVerticalAlignment.Top ? StringAlignment.Near
                    : a.VerticalAlignment == CellVerticalAlignment.Bottom ? StringAlignment.Far : StringAlignment.Center;
                if (!wrap) sf.FormatFlags |= StringFormatFlags.NoWrap;
                sf.Trimming = StringTrimming.None;
                Font font = a.Font ?? Control.DefaultFont;
                Font zoomed = zoom != 1f && zoom > 0 ? new Font(font.FontFamily, font.Size * zoom, font.Style) : null;
                using (Brush b = new SolidBrush(a.ForeColor.IsEmpty ? SystemColors.WindowText : a.ForeColor))
                {
                    Rectangle tr = Rectangle.Inflate(r, -2, 0);
                    g.DrawString(text, zoomed ?? font, b, tr, sf);
                }
                if (zoomed != null) zoomed.Dispose();
            }
        }
    }

    [Serializable]
    public class EditBaseCellType : FarPoint.Win.Spread.CellType.BaseCellType
    {
    }

    /// <summary>
    /// A clickable button; clicking raises FpSpread.ButtonClicked.
    /// </summary>
    [Serializable]
    public class ButtonCellType : FarPoint.Win.Spread.CellType.BaseCellType
    {
        public ButtonCellType() { }
        public string Text { get; set; }

        public override string FormatValue(object value)
        {
            // FarPoint Spread draws a push button for this cell type. This stub has no PaintCell
            // override of its own, so the base PaintCell draws only this text, with no button face
            // or border.
            return Text ?? "";
        }
    }

    /// <summary>
    /// A checkbox; clicking toggles the cell's value (true/false) and raises FpSpread.ButtonClicked.
    /// </summary>
    [Serializable]
    public class CheckBoxCellType : FarPoint.Win.Spread.CellType.BaseCellType
    {
        public CheckBoxCellType() { }
        public string Caption { get; set; }
        public bool ThreeState { get; set; }

        public override string FormatValue(object value)
        {
            // FarPoint Spread draws a check box showing the cell's checked state. This stub paints
            // through the base PaintCell with only this caption, so no box or check mark is drawn
            // at all.
            return Caption ?? "";
        }

        internal static bool IsChecked(object value)
        {
            bool b;
            return Calc.TryBool(value, out b) && b && value != null;
        }
    }

    public enum EditorValue
    {
        String, Index, ItemData
    }

    /// <summary>
    /// A drop-down list; choosing an item sets the cell's value (the item's text, index or data,
    /// as EditorValue says) and raises FpSpread.ComboCloseUp.
    /// </summary>
    [Serializable]
    public class ComboBoxCellType : FarPoint.Win.Spread.CellType.EditBaseCellType
    {
        public ComboBoxCellType() { MaxDrop = 8; }
        public bool Editable { get; set; }
        public EditorValue EditorValue { get; set; }
        public string[] ItemData { get; set; }
        public string[] Items { get; set; }
        public int MaxDrop { get; set; }

        /// <summary>The value stored for the item at index.</summary>
        public object ValueOf(int index)
        {
            if (EditorValue == EditorValue.Index) return (double)index;
            if (EditorValue == EditorValue.ItemData && ItemData != null && index < ItemData.Length) return ItemData[index];
            return Items[index];
        }

        public override string FormatValue(object value)
        {
            if (value != null && Items != null)
            {
                for (int i = 0; i < Items.Length; i++)
                {
                    if (Calc.Compare(Calc.Normalize(ValueOf(i)), Calc.Normalize(value)) == 0) return Items[i];
                }
            }
            return GeneralCellType.FormatGeneral(value);
        }
    }

    public enum DateTimeFormat
    {
        TimeOnly, ShortDate, ShortDateWithTime, LongDate, LongDateWithTime, UserDefined
    }

    [Serializable]
    public class DateTimeCellType : EditBaseCellType
    {
        public DateTimeCellType() { DateTimeFormat = DateTimeFormat.ShortDate; }
        public DateTimeFormat DateTimeFormat { get; set; }
        public string UserDefinedFormat { get; set; }

        public override string FormatValue(object value)
        {
            DateTime dt;
            if (!GeneralCellType.TryDate(value, out dt)) return GeneralCellType.FormatGeneral(value);
            switch (DateTimeFormat)
            {
                case DateTimeFormat.TimeOnly: return dt.ToString("T");
                case DateTimeFormat.ShortDateWithTime: return dt.ToString("g");
                case DateTimeFormat.LongDate: return dt.ToString("D");
                case DateTimeFormat.LongDateWithTime: return dt.ToString("F");
                case DateTimeFormat.UserDefined: return dt.ToString(UserDefinedFormat ?? "d");
                default: return dt.ToString("d");
            }
        }
    }

    [Serializable]
    public class NumberCellType : EditBaseCellType
    {
        public NumberCellType() { DecimalPlaces = 2; }
        public int DecimalPlaces { get; set; }
        public bool ShowSeparator { get; set; }

        public override string FormatValue(object value)
        {
            double d;
            if (!GeneralCellType.TryNumber(value, out d)) return GeneralCellType.FormatGeneral(value);
            return d.ToString((ShowSeparator ? "N" : "F") + Math.Max(0, DecimalPlaces), CultureInfo.CurrentCulture);
        }
    }

    [Serializable]
    public class PercentCellType : EditBaseCellType
    {
        public PercentCellType() { DecimalPlaces = 2; }
        public int DecimalPlaces { get; set; }
        public bool ShowSeparator { get; set; }

        public override string FormatValue(object value)
        {
            double d;
            if (!GeneralCellType.TryNumber(value, out d)) return GeneralCellType.FormatGeneral(value);
            string n = (d * 100).ToString((ShowSeparator ? "N" : "F") + Math.Max(0, DecimalPlaces), CultureInfo.CurrentCulture);
            return n + "%";
        }
    }

    /// <summary>
    /// The general cell type: shows numbers and dates with an optional format string (a .NET or
    /// Excel-like custom format; "@" keeps typed text as text), in red when negative if asked.
    /// </summary>
    [Serializable]
    public class GeneralCellType : FarPoint.Win.Spread.CellType.EditBaseCellType, ISerializable
    {
        private string m_FormatString;
        private bool m_IsDateFormat;

        public GeneralCellType() { }

        protected GeneralCellType(SerializationInfo info, StreamingContext context)
        {
            m_FormatString = info.GetString("formatString");
            m_IsDateFormat = info.GetBoolean("isDateFormat");
            WordWrap = info.GetBoolean("wordWrap");
            NegativeRed = info.GetBoolean("negativeRed");
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("formatString", m_FormatString);
            info.AddValue("isDateFormat", m_IsDateFormat);
            info.AddValue("wordWrap", WordWrap);
            info.AddValue("negativeRed", NegativeRed);
        }

        public override bool Serialize(XmlTextWriter w)
        {
            return base.Serialize(w);
        }

        public override bool Deserialize(XmlNodeReader r)
        {
            return base.Deserialize(r);
        }

        public override object Clone()
        {
            return base.Clone();
        }

        public override void PaintCell(Graphics g, Rectangle r, Appearance appearance, object value, bool isSelected, bool isLocked, float zoomFactor)
        {
            double d;
            if (NegativeRed && !(value is string) && TryNumber(value, out d) && d < 0)
            {
                appearance.ForeColor = Color.Red;
            }
            PaintText(g, r, appearance, Format(value), value, zoomFactor, WordWrap);
        }

        /// <summary>Setting a format string also tells whether it is a date format.</summary>
        public string FormatString
        {
            get { return m_FormatString; }
            set
            {
                m_FormatString = value;
                m_IsDateFormat = LooksLikeDate(value);
            }
        }

        public bool IsDateFormat
        {
            get { return m_IsDateFormat; }
            set { m_IsDateFormat = value; }
        }

        public bool WordWrap { get; set; }
        public bool NegativeRed { get; set; }

        public NumberFormatInfo NumberFormat { get { return CultureInfo.CurrentCulture.NumberFormat; } }

        internal bool IsTextType { get { return m_FormatString == "@"; } }

        public override string FormatValue(object value)
        {
            return Format(value);
        }

        public string Format(object value)
        {
            string fs = m_FormatString;
            if (string.IsNullOrEmpty(fs) || fs == "@" || string.Equals(fs, "General", StringComparison.OrdinalIgnoreCase) || value is string || value is bool || value is CalcError)
            {
                return FormatGeneral(value);
            }
            try
            {
                DateTime dt;
                double d;
                if (value is DateTime || (m_IsDateFormat && TryDate(value, out dt)))
                {
                    TryDate(value, out dt);
                    return dt.ToString(fs, CultureInfo.CurrentCulture);
                }
                if (TryNumber(value, out d)) return d.ToString(fs, NumberFormat);
            }
            catch (FormatException)
            {
            }
            return FormatGeneral(value);
        }

        internal static bool TryNumber(object value, out double d)
        {
            d = 0;
            if (value == null || value is string || value is bool || value is DateTime) return false;
            return Calc.TryNumber(value, out d);
        }

        internal static bool TryDate(object value, out DateTime dt)
        {
            dt = DateTime.MinValue;
            if (value is DateTime)
            {
                dt = (DateTime)value;
                return true;
            }
            double d;
            if (TryNumber(value, out d) && d > -657435 && d < 2958466)
            {
                dt = DateTime.FromOADate(d);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Numbers with up to 10 decimals (exponent form when very large or small), TRUE/FALSE,
        /// errors and text as they are.
        /// </summary>
        public static string FormatGeneral(object value)
        {
            if (value == null) return "";
            if (value is bool) return (bool)value ? "TRUE" : "FALSE";
            if (value is DateTime) return ((DateTime)value).ToString(CultureInfo.CurrentCulture);
            double d;
            if (!(value is string) && TryNumber(value, out d))
            {
                if (double.IsNaN(d) || double.IsInfinity(d)) return CalcError.Number.ToString();
                double a = Math.Abs(d);
                if (a != 0 && (a >= 1e15 || a < 1e-9)) return d.ToString("0.#####E+0", CultureInfo.CurrentCulture);
                return d.ToString("0.##########", CultureInfo.CurrentCulture);
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture);
        }

        private static bool LooksLikeDate(string fs)
        {
            if (string.IsNullOrEmpty(fs)) return false;
            bool quoted = false, date = false;
            foreach (char ch in fs)
            {
                if (ch == '"') quoted = !quoted;
                if (quoted) continue;
                if (ch == '0' || ch == '#') return false;
                if ("dMyHhsm".IndexOf(ch) >= 0) date = true;
            }
            return date;
        }
    }
}
