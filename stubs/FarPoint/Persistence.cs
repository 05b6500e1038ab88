// Stand-in for FarPoint Spread: saving and opening the grid's own XML (root element Spread), one sheet as XML, delimited text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Model;

namespace FarPoint.Win.Spread
{
    public partial class FpSpread
    {
        // Opens the grid's own XML in place of the sheets; false when the stream holds no Spread element with sheets.
        public bool Open(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                doc.Load(stream);
            }
            catch (XmlException)
            {
                return false;
            }
            XmlElement root = doc.DocumentElement;
            if (root == null || root.Name != "Spread")
                return false;
            XmlNodeList sheetNodes = root.SelectNodes("Sheet");
            if (sheetNodes.Count == 0)
                return false;

            Sheets.Clear();
            NamedStyles.Clear();
            foreach (XmlElement e in root.SelectNodes("NamedStyles/NamedStyle"))
                NamedStyles.Add(SpreadXml.ReadNamedStyle(e));
            foreach (XmlElement e in sheetNodes)
            {
                SheetView sheet = new SheetView(e.GetAttribute("Name"));
                Sheets.Add(sheet);
                SpreadXml.ReadSheet(sheet, e);
            }
            int active = SpreadXml.IntAttr(root, "ActiveSheet", 0);
            ActiveSheetIndex = active >= 0 && active < Sheets.Count ? active : 0;
            return true;
        }

        public void Save(string fileName, bool dataOnly)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                Save(fs, dataOnly);
            }
        }

        // Writes the grid's own XML; dataOnly leaves out styles, cell types and spans. The stream stays open.
        public void Save(Stream stream, bool dataOnly)
        {
            XmlTextWriter w = new XmlTextWriter(stream, new UTF8Encoding(false));
            w.Formatting = Formatting.Indented;
            w.WriteStartDocument();
            w.WriteStartElement("Spread");
            w.WriteAttributeString("ActiveSheet", ActiveSheetIndex.ToString(CultureInfo.InvariantCulture));
            if (!dataOnly)
                SpreadXml.WriteNamedStyles(w, NamedStyles);
            foreach (SheetView sheet in Sheets)
                SpreadXml.WriteSheet(w, sheet, dataOnly);
            w.WriteEndElement();
            w.WriteEndDocument();
            w.Flush();
        }
    }

    public partial class SheetView
    {
        // Sets each formula again so that it is parsed anew on this sheet.
        public void LoadFormulas(bool b)
        {
            for (int r = 0; r < NonEmptyRowCount; r++)
            {
                for (int c = 0; c < NonEmptyColumnCount; c++)
                {
                    string f = GetFormula(r, c);
                    if (!string.IsNullOrEmpty(f))
                        SetFormula(r, c, f);
                }
            }
        }

        // Writes the range as lines of cell texts: each text between cellDelimiter, texts joined by columnDelimiter,
        // each line ended by rowDelimiter.
        public void SaveTextFileRange(int row, int column, int rowCount, int columnCount, string fileName, TextFileFlags textFileFlags, IncludeHeaders includeHeaders, string rowDelimiter, string columnDelimiter, string cellDelimiter)
        {
            // textFileFlags and includeHeaders are ignored here, so no row or column header texts
            // are ever written; in the library, includeHeaders chooses which headers go into the
            // file.
            StringBuilder sb = new StringBuilder();
            for (int r = row; r < row + rowCount; r++)
            {
                for (int c = column; c < column + columnCount; c++)
                {
                    if (c > column)
                        sb.Append(columnDelimiter);
                    sb.Append(cellDelimiter).Append(GetText(r, c)).Append(cellDelimiter);
                }
                sb.Append(rowDelimiter);
            }
            File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
        }
    }

    // Reads and writes sheets, named styles, styles and cell types as XML.
    internal static class SpreadXml
    {
        public static void WriteNamedStyles(XmlTextWriter w, NamedStyleCollection styles)
        {
            w.WriteStartElement("NamedStyles");
            foreach (NamedStyle ns in styles)
            {
                w.WriteStartElement("NamedStyle");
                w.WriteAttributeString("Name", ns.Name);
                if (ns.IsParentSet())
                    w.WriteAttributeString("Parent", ns.Parent);
                WriteStyleContent(w, ns);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        public static NamedStyle ReadNamedStyle(XmlElement e)
        {
            string parent = e.HasAttribute("Parent") ? e.GetAttribute("Parent") : null;
            return new NamedStyle(e.GetAttribute("Name"), parent, ReadStyle(e));
        }

        // Cells hold a value or a formula, and a style name or direct style settings; row -1 and column -1
        // hold the styles of whole columns and rows.
        public static void WriteSheet(XmlTextWriter w, SheetView sheet, bool dataOnly)
        {
            DefaultSheetStyleModel sm = sheet.Models.Style as DefaultSheetStyleModel;
            int rows = Math.Min(sheet.NonEmptyRowCount, sheet.RowCount);
            int columns = Math.Min(sheet.NonEmptyColumnCount, sheet.ColumnCount);
            w.WriteStartElement("Sheet");
            w.WriteAttributeString("Name", sheet.SheetName ?? "");
            w.WriteAttributeString("RowCount", sheet.RowCount.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("ColumnCount", sheet.ColumnCount.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("AutoCalculation", sheet.AutoCalculation ? "true" : "false");
            for (int r = -1; r < rows; r++)
            {
                for (int c = -1; c < columns; c++)
                {
                    string formula = r < 0 || c < 0 ? null : sheet.GetFormula(r, c);
                    object value = r < 0 || c < 0 || !string.IsNullOrEmpty(formula) ? null : sheet.GetValue(r, c);
                    string styleName = dataOnly ? null : sm.GetDirectName(r, c);
                    StyleInfo direct = dataOnly || styleName != null ? null : sm.GetDirectInfo(r, c, null);
                    if (direct != null && direct.IsEmpty)
                        direct = null;
                    if (string.IsNullOrEmpty(formula) && value == null && styleName == null && direct == null)
                        continue;
                    w.WriteStartElement("Cell");
                    w.WriteAttributeString("Row", r.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("Column", c.ToString(CultureInfo.InvariantCulture));
                    if (styleName != null)
                        w.WriteAttributeString("StyleName", styleName);
                    if (!string.IsNullOrEmpty(formula))
                        w.WriteAttributeString("Formula", formula);
                    if (value != null)
                        WriteValue(w, value);
                    if (direct != null)
                    {
                        w.WriteStartElement("Style");
                        WriteStyleContent(w, direct);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
            }
            if (!dataOnly)
            {
                foreach (CellRange span in sheet.GetSpans())
                {
                    w.WriteStartElement("Span");
                    w.WriteAttributeString("Row", span.Row.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("Column", span.Column.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("RowCount", span.RowCount.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("ColumnCount", span.ColumnCount.ToString(CultureInfo.InvariantCulture));
                    w.WriteEndElement();
                }
            }
            w.WriteEndElement();
        }

        // Fills an empty sheet from its element; formulas are set after all values.
        public static void ReadSheet(SheetView sheet, XmlElement e)
        {
            DefaultSheetStyleModel sm = sheet.Models.Style as DefaultSheetStyleModel;
            sheet.AutoCalculation = false;
            sheet.SheetName = e.GetAttribute("Name");
            sheet.RowCount = IntAttr(e, "RowCount", sheet.RowCount);
            sheet.ColumnCount = IntAttr(e, "ColumnCount", sheet.ColumnCount);
            List<XmlElement> formulas = new List<XmlElement>();
            foreach (XmlElement ce in e.SelectNodes("Cell"))
            {
                int r = IntAttr(ce, "Row", 0);
                int c = IntAttr(ce, "Column", 0);
                XmlElement style = ce["Style"];
                if (style != null)
                    sm.SetDirectInfo(r, c, ReadStyle(style));
                if (ce.HasAttribute("StyleName"))
                    sm.SetDirectName(r, c, ce.GetAttribute("StyleName"));
                if (ce.HasAttribute("Value") && r >= 0 && c >= 0)
                    sheet.SetValue(r, c, ReadValue(ce));
                if (ce.HasAttribute("Formula") && r >= 0 && c >= 0)
                    formulas.Add(ce);
            }
            foreach (XmlElement ce in formulas)
                sheet.SetFormula(IntAttr(ce, "Row", 0), IntAttr(ce, "Column", 0), ce.GetAttribute("Formula"));
            foreach (XmlElement se in e.SelectNodes("Span"))
                sheet.AddSpanCell(IntAttr(se, "Row", 0), IntAttr(se, "Column", 0), IntAttr(se, "RowCount", 1), IntAttr(se, "ColumnCount", 1));
            sheet.AutoCalculation = e.GetAttribute("AutoCalculation") != "false";
        }

        public static int IntAttr(XmlElement e, string name, int def)
        {
            int i;
            if (int.TryParse(e.GetAttribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                return i;
            return def;
        }

        static void WriteValue(XmlTextWriter w, object value)
        {
            string type;
            string text;
            if (value is double)
            {
                type = "Double";
                text = ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            else if (value is float || value is decimal || value is int || value is long || value is short)
            {
                type = value.GetType().Name;
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else if (value is bool)
            {
                type = "Boolean";
                text = (bool)value ? "true" : "false";
            }
            else if (value is DateTime)
            {
                type = "DateTime";
                text = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            else if (value is CalcError)
            {
                type = "Error";
                text = value.ToString();
            }
            else
            {
                type = "String";
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            w.WriteAttributeString("ValueType", type);
            w.WriteAttributeString("Value", text);
        }

        static object ReadValue(XmlElement e)
        {
            string text = e.GetAttribute("Value");
            CultureInfo ci = CultureInfo.InvariantCulture;
            switch (e.GetAttribute("ValueType"))
            {
                case "Double": return double.Parse(text, ci);
                case "Single": return float.Parse(text, ci);
                case "Decimal": return decimal.Parse(text, ci);
                case "Int32": return int.Parse(text, ci);
                case "Int64": return long.Parse(text, ci);
                case "Int16": return short.Parse(text, ci);
                case "Boolean": return text == "true";
                case "DateTime": return DateTime.Parse(text, ci, DateTimeStyles.RoundtripKind);
                case "Error":
                    CalcError err;
                    if (CalcError.TryParse(text, out err))
                        return err;
                    return text;
                default: return text;
            }
        }

        static void WriteStyleContent(XmlTextWriter w, StyleInfo si)
        {
            if (si.IsBackColorSet())
                w.WriteAttributeString("BackColor", ColorText(si.BackColor));
            if (si.IsForeColorSet())
                w.WriteAttributeString("ForeColor", ColorText(si.ForeColor));
            if (si.IsFontSet() && si.Font != null)
            {
                w.WriteAttributeString("FontName", SpreadXml.FontName(si.Font));
                w.WriteAttributeString("FontSize", si.Font.SizeInPoints.ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("FontStyle", si.Font.Style.ToString());
            }
            if (si.IsHorizontalAlignmentSet())
                w.WriteAttributeString("HorizontalAlignment", si.HorizontalAlignment.ToString());
            if (si.IsVerticalAlignmentSet())
                w.WriteAttributeString("VerticalAlignment", si.VerticalAlignment.ToString());
            if (si.IsLockedSet())
                w.WriteAttributeString("Locked", si.Locked ? "true" : "false");
            LineBorder b = si.Border as LineBorder;
            if (b != null)
                w.WriteAttributeString("Border", string.Join(";", ColorText(b.Color), b.Thickness.ToString(CultureInfo.InvariantCulture),
                    (b.Left ? "L" : "") + (b.Top ? "T" : "") + (b.Right ? "R" : "") + (b.Bottom ? "B" : "")));
            if (si.IsCellTypeSet() && si.CellType != null)
                WriteCellType(w, si.CellType);
        }

        static StyleInfo ReadStyle(XmlElement e)
        {
            StyleInfo si = new StyleInfo();
            if (e.HasAttribute("BackColor"))
                si.BackColor = ParseColor(e.GetAttribute("BackColor"));
            if (e.HasAttribute("ForeColor"))
                si.ForeColor = ParseColor(e.GetAttribute("ForeColor"));
            if (e.HasAttribute("FontName"))
            {
                float size = float.Parse(e.GetAttribute("FontSize"), CultureInfo.InvariantCulture);
                FontStyle fs = (FontStyle)Enum.Parse(typeof(FontStyle), e.GetAttribute("FontStyle"));
                si.Font = new Font(e.GetAttribute("FontName"), size, fs);
            }
            if (e.HasAttribute("HorizontalAlignment"))
                si.HorizontalAlignment = (CellHorizontalAlignment)Enum.Parse(typeof(CellHorizontalAlignment), e.GetAttribute("HorizontalAlignment"));
            if (e.HasAttribute("VerticalAlignment"))
                si.VerticalAlignment = (CellVerticalAlignment)Enum.Parse(typeof(CellVerticalAlignment), e.GetAttribute("VerticalAlignment"));
            if (e.HasAttribute("Locked"))
                si.Locked = e.GetAttribute("Locked") == "true";
            string[] b = e.GetAttribute("Border").Split(';');
            if (b.Length == 3)
                si.Border = new LineBorder(ParseColor(b[0]), int.Parse(b[1], CultureInfo.InvariantCulture),
                    b[2].Contains("L"), b[2].Contains("T"), b[2].Contains("R"), b[2].Contains("B"));
            XmlElement ct = e["CellType"];
            if (ct != null)
            {
                BaseCellType type = ReadCellType(ct);
                if (type != null)
                    si.CellType = type;
            }
            return si;
        }

        // The family name asked for, which Mono may have replaced by a font it has.
        public static string FontName(Font f)
        {
            return string.IsNullOrEmpty(f.OriginalFontName) ? f.Name : f.OriginalFontName;
        }

        public static string ColorText(Color c)
        {
            if (c.IsEmpty)
                return "Empty";
            if (c.IsNamedColor)
                return c.Name;
            return "#" + c.ToArgb().ToString("X8");
        }

        public static Color ParseColor(string s)
        {
            if (s == "Empty" || s.Length == 0)
                return Color.Empty;
            if (s[0] == '#')
                return Color.FromArgb(int.Parse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
            return Color.FromName(s);
        }

        // A cell type is written with its class and assembly names around what it writes of itself.
        static void WriteCellType(XmlTextWriter w, BaseCellType ct)
        {
            Type t = ct.GetType();
            w.WriteStartElement("CellType");
            w.WriteAttributeString("class", t.FullName);
            w.WriteAttributeString("assembly", t.Assembly.GetName().Name);
            ct.Serialize(w);
            w.WriteEndElement();
        }

        static BaseCellType ReadCellType(XmlElement e)
        {
            Type t = FindType(e.GetAttribute("class"), e.GetAttribute("assembly"));
            if (t == null || !typeof(BaseCellType).IsAssignableFrom(t))
                return null;
            BaseCellType ct = (BaseCellType)Activator.CreateInstance(t);
            return ct.Deserialize(new XmlNodeReader(e)) ? ct : null;
        }

        // Finds a type by name in its assembly or, failing that, in any loaded assembly.
        static Type FindType(string name, string assembly)
        {
            Type t = null;
            if (!string.IsNullOrEmpty(assembly))
            {
                try
                {
                    t = Type.GetType(name + ", " + assembly, false);
                }
                catch (Exception)
                {
                    t = null;
                }
            }
            if (t != null)
                return t;
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                t = a.GetType(name, false);
                if (t != null)
                    return t;
            }
            return null;
        }
    }
}

namespace FarPoint.Win
{
    using FarPoint.Win.Spread;

    // Writes and reads one sheet as XML under an element of the given name.
    public static class Serializer
    {
        public static string GetObjectXml(object obj, string name)
        {
            // This stub writes only a SheetView and throws ArgumentException for anything else,
            // while the library's Serializer writes other Spread objects that support XML
            // serialization too.
            SheetView sheet = obj as SheetView;
            if (sheet == null)
                throw new ArgumentException("Only a SheetView can be written.", "obj");
            StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
            XmlTextWriter w = new XmlTextWriter(sw);
            w.WriteStartElement(name);
            DefaultSheetStyleModel sm = sheet.Models.Style as DefaultSheetStyleModel;
            SpreadXml.WriteNamedStyles(w, sm == null ? null : sm.NamedStyles);
            SpreadXml.WriteSheet(w, sheet, false);
            w.WriteEndElement();
            w.Flush();
            return sw.ToString();
        }

        public static object LoadObjectXml(Type type, string xml, string name)
        {
            if (type != typeof(SheetView))
                throw new ArgumentException("Only a SheetView can be read.", "type");
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            if (root.Name != name || root["Sheet"] == null)
                throw new XmlException("No sheet named " + name + " in the XML.");
            SheetView sheet = new SheetView();
            DefaultSheetStyleModel sm = sheet.Models.Style as DefaultSheetStyleModel;
            if (sm != null)
            {
                NamedStyleCollection styles = new NamedStyleCollection();
                foreach (XmlElement e in root.SelectNodes("NamedStyles/NamedStyle"))
                    styles.Add(SpreadXml.ReadNamedStyle(e));
                sm.NamedStyles = styles;
            }
            SpreadXml.ReadSheet(sheet, root["Sheet"]);
            return sheet;
        }
    }
}
