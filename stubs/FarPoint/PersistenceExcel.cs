// Stand-in for FarPoint Spread: opening and saving xls and xlsx files through NPOI (values, formulas, spans, basic styles).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using FarPoint.CalcEngine;
using FarPoint.Excel;
using FarPoint.Win.Spread.Model;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.Formula;
using NPOI.SS.Formula.Atp;
using NPOI.SS.Formula.Eval;
using NPOI.SS.Formula.Function;
using NPOI.SS.Formula.Functions;
using NPOI.SS.Formula.UDF;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;

namespace FarPoint.Win.Spread
{
    public partial class FpSpread
    {
        // Replaces the sheets with those of an xls or xlsx file. Throws when the file can't be read as one,
        // or when another program holds it open (it is read alone).
        public bool OpenExcel(string fileName, ExcelOpenFlags flags, ExcelWarningList warnings)
        {
            // This stub ignores flags and warnings: every open reads values, formulas, spans and
            // basic styles, and nothing is added to the warning list. In FarPoint Spread,
            // ExcelOpenFlags such as DataOnly change what is imported.
            IWorkbook wb;
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                wb = WorkbookFactory.Create(fs);
            }
            if (wb.NumberOfSheets == 0)
                return false;
            Sheets.Clear();
            NamedStyles.Clear();
            for (int i = 0; i < wb.NumberOfSheets; i++)
            {
                ISheet xs = wb.GetSheetAt(i);
                SheetView sheet = new SheetView(xs.SheetName);
                Sheets.Add(sheet);
                ExcelIO.ReadSheet(wb, xs, sheet);
            }
            ActiveSheetIndex = wb.ActiveSheetIndex < Sheets.Count ? wb.ActiveSheetIndex : 0;
            return true;
        }

        // Saves all sheets as xls, or as xlsx with ExcelSaveFlags.UseOOXMLFormat.
        public void SaveExcel(string fileName, ExcelSaveFlags flags)
        {
            // Only UseOOXMLFormat is read from flags here, and the other bits are ignored.
            // FarPoint Spread also honours its other ExcelSaveFlags, such as DataOnly and the
            // flags that save custom row or column headers.
            IWorkbook wb;
            if ((flags & ExcelSaveFlags.UseOOXMLFormat) != 0)
                wb = new XSSFWorkbook();
            else
                wb = new HSSFWorkbook();
            ExcelIO.RegisterUserFunctions(wb, this);
            ExcelIO.StyleCache styles = new ExcelIO.StyleCache(wb);
            // All sheets exist before any formula is written, so that references across sheets resolve.
            foreach (SheetView sheet in Sheets)
                wb.CreateSheet(WorkbookUtil.CreateSafeSheetName(string.IsNullOrEmpty(sheet.SheetName) ? "Sheet" + (wb.NumberOfSheets + 1) : sheet.SheetName));
            for (int i = 0; i < Sheets.Count; i++)
                ExcelIO.WriteSheet(wb.GetSheetAt(i), Sheets[i], styles, RightToLeft == System.Windows.Forms.RightToLeft.Yes);
            if (Sheets.Count > 0 && ActiveSheetIndex >= 0 && ActiveSheetIndex < Sheets.Count)
                wb.SetActiveSheet(ActiveSheetIndex);
            using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                wb.Write(fs, false);
            }
        }
    }

    internal static class ExcelIO
    {
        // A user function seen by NPOI only so that formulas calling it can be written; never evaluated here.
        class NotAvailableFunction : FreeRefFunction
        {
            public ValueEval Evaluate(ValueEval[] args, OperationEvaluationContext ec)
            {
                return ErrorEval.NA;
            }
        }

        static readonly Regex FunctionName = new Regex(@"(?<![\w.$!])([A-Za-z_][A-Za-z0-9_.]*)\s*\(");
        static readonly Regex StringLiteral = new Regex("\"([^\"]|\"\")*\"|'([^']|'')*'");
        // A bare word that is no call, cell reference, sheet prefix or boolean: the calc engine reads it as its text.
        static readonly Regex BareName = new Regex(@"(?<![\w.$!:])(?![A-Za-z]{1,3}\d+(?![\w.]))(?!(?i:TRUE|FALSE)(?![\w.]))([A-Za-z_][A-Za-z0-9_.]*)(?![\w.!:($]|\s*\()");

        // NPOI parses each formula it is given and refuses names it doesn't know, so the names of the
        // functions that are neither built in nor in its analysis tool pack are registered as user functions.
        public static void RegisterUserFunctions(IWorkbook wb, FpSpread spread)
        {
            List<string> names = new List<string>();
            foreach (SheetView sheet in spread.Sheets)
            {
                int rows = sheet.NonEmptyRowCount;
                int columns = sheet.NonEmptyColumnCount;
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < columns; c++)
                    {
                        string f = sheet.GetFormula(r, c);
                        if (string.IsNullOrEmpty(f))
                            continue;
                        foreach (System.Text.RegularExpressions.Match m in FunctionName.Matches(StringLiteral.Replace(f, "\"\"")))
                        {
                            string name = m.Groups[1].Value;
                            if (FunctionMetadataRegistry.GetFunctionByName(name.ToUpperInvariant()) == null
                                && AnalysisToolPak.instance.FindFunction(name) == null
                                && !names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)))
                                names.Add(name);
                        }
                        // NPOI refuses a name the workbook doesn't define: the word is defined as its own text.
                        foreach (System.Text.RegularExpressions.Match m in BareName.Matches(StringLiteral.Replace(f, "\"\"")))
                        {
                            if (wb.GetName(m.Value) == null)
                            {
                                IName name = wb.CreateName();
                                name.NameName = m.Value;
                                name.RefersToFormula = "\"" + m.Value + "\"";
                            }
                        }
                    }
                }
            }
            if (names.Count == 0)
                return;
            FreeRefFunction[] impls = new FreeRefFunction[names.Count];
            for (int i = 0; i < impls.Length; i++)
                impls[i] = new NotAvailableFunction();
            wb.AddToolPack(new DefaultUDFFinder(names.ToArray(), impls));
        }

        public static void WriteSheet(ISheet xs, SheetView sheet, StyleCache styles, bool rightToLeft)
        {
            xs.IsRightToLeft = rightToLeft;
            DefaultSheetStyleModel sm = sheet.Models.Style as DefaultSheetStyleModel;
            int rows = Math.Min(sheet.NonEmptyRowCount, sheet.RowCount);
            int columns = Math.Min(sheet.NonEmptyColumnCount, sheet.ColumnCount);
            foreach (CellRange span in sheet.GetSpans())
                xs.AddMergedRegion(new CellRangeAddress(span.Row, span.Row + span.RowCount - 1, span.Column, span.Column + span.ColumnCount - 1));
            for (int r = 0; r < rows; r++)
            {
                IRow xr = null;
                for (int c = 0; c < columns; c++)
                {
                    string formula = sheet.GetFormula(r, c);
                    object value = sheet.GetValue(r, c);
                    StyleInfo style = sm.GetDirectInfo(r, c, null);
                    if (string.IsNullOrEmpty(formula) && value == null && style.IsEmpty)
                        continue;
                    if (xr == null)
                        xr = xs.CreateRow(r);
                    ICell xc = xr.CreateCell(c);
                    if (!string.IsNullOrEmpty(formula))
                        xc.SetCellFormula(formula);
                    if (value is string)
                        xc.SetCellValue((string)value);
                    else if (value is bool)
                        xc.SetCellValue((bool)value);
                    else if (value is DateTime)
                        xc.SetCellValue((DateTime)value);
                    else if (value is double || value is float || value is decimal || value is int || value is long || value is short)
                        xc.SetCellValue(Convert.ToDouble(value));
                    else if (value != null && !(value is CalcError))
                        xc.SetCellValue(value.ToString());
                    ICellStyle cs = styles.Get(style, value is DateTime);
                    if (cs != null)
                        xc.CellStyle = cs;
                }
            }
        }

        // Excel cell styles made once per distinct look.
        public class StyleCache
        {
            readonly IWorkbook m_Wb;
            readonly Dictionary<string, ICellStyle> m_Styles = new Dictionary<string, ICellStyle>();
            readonly HashSet<short> m_Used = new HashSet<short>();
            short m_NextIndex = 63;

            public StyleCache(IWorkbook wb)
            {
                m_Wb = wb;
            }

            public ICellStyle Get(StyleInfo si, bool date)
            {
                bool back = si != null && si.IsBackColorSet() && !si.BackColor.IsEmpty;
                bool fore = si != null && si.IsForeColorSet() && !si.ForeColor.IsEmpty;
                bool font = si != null && si.IsFontSet() && si.Font != null;
                bool hal = si != null && si.IsHorizontalAlignmentSet();
                bool val = si != null && si.IsVerticalAlignmentSet();
                FarPoint.Win.Spread.CellType.GeneralCellType gt = si != null ? si.CellType as FarPoint.Win.Spread.CellType.GeneralCellType : null;
                string fmt = gt != null && !string.IsNullOrEmpty(gt.FormatString) ? gt.FormatString : null;
                if (!back && !fore && !font && !hal && !val && !date && fmt == null)
                    return null;
                string key = string.Join("|", back ? si.BackColor.ToArgb().ToString() : "", fore ? si.ForeColor.ToArgb().ToString() : "",
                    font ? SpreadXml.FontName(si.Font) + "/" + si.Font.SizeInPoints + "/" + si.Font.Style : "",
                    hal ? si.HorizontalAlignment.ToString() : "", val ? si.VerticalAlignment.ToString() : "", date ? "d" : "", fmt);
                ICellStyle cs;
                if (m_Styles.TryGetValue(key, out cs))
                    return cs;
                cs = m_Wb.CreateCellStyle();
                if (back)
                {
                    cs.FillPattern = FillPattern.SolidForeground;
                    XSSFCellStyle xcs = cs as XSSFCellStyle;
                    if (xcs != null)
                        xcs.SetFillForegroundColor(new XSSFColor(Rgb(si.BackColor)));
                    else
                        cs.FillForegroundColor = PaletteIndex(si.BackColor);
                }
                if (fore || font)
                {
                    IFont f = m_Wb.CreateFont();
                    if (font)
                    {
                        f.FontName = SpreadXml.FontName(si.Font);
                        f.FontHeightInPoints = si.Font.SizeInPoints;
                        f.IsBold = si.Font.Bold;
                        f.IsItalic = si.Font.Italic;
                        if (si.Font.Underline)
                            f.Underline = FontUnderlineType.Single;
                    }
                    if (fore)
                    {
                        XSSFFont xf = f as XSSFFont;
                        if (xf != null)
                            xf.SetColor(new XSSFColor(Rgb(si.ForeColor)));
                        else
                            f.Color = PaletteIndex(si.ForeColor);
                    }
                    cs.SetFont(f);
                }
                if (hal)
                    cs.Alignment = ToExcel(si.HorizontalAlignment);
                if (val)
                    cs.VerticalAlignment = ToExcel(si.VerticalAlignment);
                if (date || fmt != null)
                    cs.DataFormat = m_Wb.CreateDataFormat().GetFormat(fmt ?? "yyyy-mm-dd hh:mm:ss");
                m_Styles[key] = cs;
                return cs;
            }

            // xls keeps colours in a palette of 56: a colour that isn't there takes a place no style uses yet,
            // or the nearest colour when none is left.
            short PaletteIndex(Color c)
            {
                HSSFPalette palette = ((HSSFWorkbook)m_Wb).GetCustomPalette();
                HSSFColor hc = palette.FindColor(c.R, c.G, c.B);
                while (hc == null && m_NextIndex >= 8)
                {
                    short i = m_NextIndex--;
                    if (!m_Used.Contains(i))
                    {
                        palette.SetColorAtIndex(i, c.R, c.G, c.B);
                        hc = palette.GetColor(i);
                    }
                }
                if (hc == null)
                    hc = palette.FindSimilarColor(c.R, c.G, c.B);
                m_Used.Add(hc.Indexed);
                return hc.Indexed;
            }
        }

        static byte[] Rgb(Color c)
        {
            return new byte[] { c.R, c.G, c.B };
        }

        static NPOI.SS.UserModel.HorizontalAlignment ToExcel(CellHorizontalAlignment a)
        {
            switch (a)
            {
                case CellHorizontalAlignment.Left: return NPOI.SS.UserModel.HorizontalAlignment.Left;
                case CellHorizontalAlignment.Center: return NPOI.SS.UserModel.HorizontalAlignment.Center;
                case CellHorizontalAlignment.Right: return NPOI.SS.UserModel.HorizontalAlignment.Right;
                default: return NPOI.SS.UserModel.HorizontalAlignment.General;
            }
        }

        static NPOI.SS.UserModel.VerticalAlignment ToExcel(CellVerticalAlignment a)
        {
            switch (a)
            {
                case CellVerticalAlignment.Top: return NPOI.SS.UserModel.VerticalAlignment.Top;
                case CellVerticalAlignment.Center: return NPOI.SS.UserModel.VerticalAlignment.Center;
                default: return NPOI.SS.UserModel.VerticalAlignment.Bottom;
            }
        }

        public static void ReadSheet(IWorkbook wb, ISheet xs, SheetView sheet)
        {
            DefaultSheetStyleModel sm = sheet.Models.Style as DefaultSheetStyleModel;
            sheet.AutoCalculation = false;
            sheet.SheetName = xs.SheetName;
            int rows = xs.LastRowNum + 1;
            int columns = 0;
            for (int r = xs.FirstRowNum; r <= xs.LastRowNum; r++)
            {
                IRow xr = xs.GetRow(r);
                if (xr != null && xr.LastCellNum > columns)
                    columns = xr.LastCellNum;
            }
            for (int i = 0; i < xs.NumMergedRegions; i++)
            {
                CellRangeAddress a = xs.GetMergedRegion(i);
                rows = Math.Max(rows, a.LastRow + 1);
                columns = Math.Max(columns, a.LastColumn + 1);
            }
            sheet.RowCount = Math.Max(sheet.RowCount, rows);
            sheet.ColumnCount = Math.Max(sheet.ColumnCount, columns);
            List<ICell> formulas = new List<ICell>();
            Dictionary<short, StyleInfo> styles = new Dictionary<short, StyleInfo>();
            for (int r = xs.FirstRowNum; r <= xs.LastRowNum; r++)
            {
                IRow xr = xs.GetRow(r);
                if (xr == null)
                    continue;
                foreach (ICell xc in xr.Cells)
                {
                    int c = xc.ColumnIndex;
                    if (sm != null && xc.CellStyle != null && xc.CellStyle.Index != 0)
                    {
                        StyleInfo si;
                        if (!styles.TryGetValue(xc.CellStyle.Index, out si))
                        {
                            si = ReadStyle(wb, xc.CellStyle);
                            styles[xc.CellStyle.Index] = si;
                        }
                        if (si != null)
                            sm.SetDirectInfo(r, c, (StyleInfo)si.Clone());
                    }
                    switch (xc.CellType)
                    {
                        case NPOI.SS.UserModel.CellType.Formula:
                            formulas.Add(xc);
                            break;
                        case NPOI.SS.UserModel.CellType.Numeric:
                            if (DateUtil.IsCellDateFormatted(xc))
                                sheet.SetValue(r, c, xc.DateCellValue);
                            else
                                sheet.SetValue(r, c, xc.NumericCellValue);
                            break;
                        case NPOI.SS.UserModel.CellType.String:
                            sheet.SetValue(r, c, xc.StringCellValue);
                            break;
                        case NPOI.SS.UserModel.CellType.Boolean:
                            sheet.SetValue(r, c, xc.BooleanCellValue);
                            break;
                        case NPOI.SS.UserModel.CellType.Error:
                            CalcError err;
                            if (CalcError.TryParse(FormulaError.ForInt(xc.ErrorCellValue).String, out err))
                                sheet.SetValue(r, c, err);
                            break;
                    }
                }
            }
            foreach (ICell xc in formulas)
                sheet.SetFormula(xc.RowIndex, xc.ColumnIndex, xc.CellFormula);
            for (int i = 0; i < xs.NumMergedRegions; i++)
            {
                CellRangeAddress a = xs.GetMergedRegion(i);
                sheet.AddSpanCell(a.FirstRow, a.FirstColumn, a.LastRow - a.FirstRow + 1, a.LastColumn - a.FirstColumn + 1);
            }
        }

        // The parts of an Excel cell style the sheet keeps; null when none differs from the default.
        static StyleInfo ReadStyle(IWorkbook wb, ICellStyle cs)
        {
            StyleInfo si = new StyleInfo();
            bool any = false;
            if (cs.FillPattern == FillPattern.SolidForeground)
            {
                Color? back = ToColor(wb, cs.FillForegroundColorColor, cs.FillForegroundColor);
                if (back.HasValue)
                {
                    si.BackColor = back.Value;
                    any = true;
                }
            }
            IFont f = cs.GetFont(wb);
            if (f != null && f.Index != 0)
            {
                IFont normal = wb.GetFontAt(0);
                FontStyle fs = FontStyle.Regular;
                if (f.IsBold)
                    fs |= FontStyle.Bold;
                if (f.IsItalic)
                    fs |= FontStyle.Italic;
                if (f.Underline != FontUnderlineType.None)
                    fs |= FontStyle.Underline;
                // A font that differs from the workbook's normal one only in colour sets no font.
                if (fs != FontStyle.Regular || f.FontName != normal.FontName || f.FontHeightInPoints != normal.FontHeightInPoints)
                    si.Font = new Font(f.FontName, (float)f.FontHeightInPoints, fs);
                XSSFFont xf = f as XSSFFont;
                Color? fore = xf != null ? ToColor(wb, xf.GetXSSFColor(), 0) : ToColor(wb, null, f.Color);
                if (fore.HasValue)
                    si.ForeColor = fore.Value;
                any = true;
            }
            if (cs.Alignment == NPOI.SS.UserModel.HorizontalAlignment.Left)
                si.HorizontalAlignment = CellHorizontalAlignment.Left;
            else if (cs.Alignment == NPOI.SS.UserModel.HorizontalAlignment.Center)
                si.HorizontalAlignment = CellHorizontalAlignment.Center;
            else if (cs.Alignment == NPOI.SS.UserModel.HorizontalAlignment.Right)
                si.HorizontalAlignment = CellHorizontalAlignment.Right;
            if (cs.VerticalAlignment == NPOI.SS.UserModel.VerticalAlignment.Top)
                si.VerticalAlignment = CellVerticalAlignment.Top;
            else if (cs.VerticalAlignment == NPOI.SS.UserModel.VerticalAlignment.Center)
                si.VerticalAlignment = CellVerticalAlignment.Center;
            any = any || si.IsHorizontalAlignmentSet() || si.IsVerticalAlignmentSet();
            // A number format is kept as the cell type's format; date formats are left to the values.
            string fmt = cs.GetDataFormatString();
            if (cs.DataFormat != 0 && !string.IsNullOrEmpty(fmt) && !DateUtil.IsADateFormat(cs.DataFormat, fmt))
            {
                si.CellType = new FarPoint.Win.Spread.CellType.GeneralCellType { FormatString = fmt };
                any = true;
            }
            return any ? si : null;
        }

        // An Excel colour as an RGB colour; null for automatic.
        static Color? ToColor(IWorkbook wb, IColor color, short index)
        {
            XSSFColor xc = color as XSSFColor;
            if (xc != null)
            {
                byte[] rgb = xc.RGB;
                if (rgb == null)
                    return null;
                return Color.FromArgb(rgb[0], rgb[1], rgb[2]);
            }
            HSSFWorkbook hwb = wb as HSSFWorkbook;
            if (hwb == null || index == HSSFColor.Automatic.Index || index == 0)
                return null;
            HSSFColor hc = hwb.GetCustomPalette().GetColor(index);
            if (hc == null)
                return null;
            byte[] t = hc.RGB;
            return Color.FromArgb(t[0], t[1], t[2]);
        }
    }
}
