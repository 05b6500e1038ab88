/*
 * Round-trips a small two-sheet FarPoint workbook through each storage path the terminal relies
 * on: the grid's own XML stream, xlsx and xls files, the spreadsheet module's layout and file
 * commands, delimited text and the sheet serializer. MakeWorkbook builds the same content each
 * time, and AssertData and AssertStyles check it after loading. They recalculate, so formulas are
 * shown to work and not merely to survive as text. xUnit makes a new instance for every test, so
 * each test gets a fresh temporary directory from the constructor, removed with its files in
 * Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using FarPoint.Excel;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Model;
using Lanralin;
using Lanralin.Core;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    public class PersistenceTests : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form (32 hex digits, no dashes) gives each instance its own directory.
        /// </summary>
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "fpio-" + Guid.NewGuid().ToString("N"));

        public PersistenceTests()
        {
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_Dir, true);
        }

        // ace(symbol, field) answers "<field>:<symbol>@<cell>" so the test sees that it was called.
        static void AddAce(SheetView sheet)
        {
            ((DefaultSheetDataModel)sheet.Models.Data).AddCustomFunction("ace", (ctx, args) => args[1] + ":" + args[0] + "@" + ctx);
        }

        // Two sheets: values, formulas (one calling ace, one across sheets), a named style, a direct style,
        // a span and a checkbox cell.
        static FpSpread MakeWorkbook()
        {
            FpSpread spread = new FpSpread();
            spread.Sheets.Count = 2;
            SheetView s1 = spread.Sheets[0];
            SheetView s2 = spread.Sheets[1];
            s2.SheetName = "Data";
            // The named style is registered on the workbook so that cell A1 can refer to it by
            // name.
            NamedStyle hot = new NamedStyle("Hot", null, null);
            hot.BackColor = Color.Yellow;
            hot.Font = new Font("Arial", 10, FontStyle.Bold);
            spread.NamedStyles.Add(hot);
            s1.SetValue(0, 0, 2.5);
            s1.SetValue(0, 1, "some text");
            s1.SetFormula(1, 0, "A1*4");
            s1.SetFormula(1, 1, "ace(\"A\",\"bid\")");
            s1.SetFormula(1, 2, "Data!A1+1");
            s1.SetFormula(1, 3, "ace(ALPHA,\"bid\")");
            ((DefaultSheetStyleModel)s1.Models.Style).SetDirectName(0, 0, "Hot");
            StyleInfo direct = new StyleInfo();
            direct.ForeColor = Color.Red;
            direct.HorizontalAlignment = CellHorizontalAlignment.Right;
            ((DefaultSheetStyleModel)s1.Models.Style).SetDirectInfo(1, 0, direct);
            // Rows 2 to 3 and columns 0 to 2 are joined into one span.
            s1.AddSpanCell(2, 0, 2, 3);
            // A checkbox cell with a caption, holding true, checks that cell types and boolean
            // values survive.
            s1.Cells[4, 0].CellType = new CheckBoxCellType { Caption = "on" };
            s1.SetValue(4, 0, true);
            s2.SetValue(0, 0, 10.0);
            // ace is registered after all formulas are set; the checks register it again on each
            // loaded sheet before recalculating.
            AddAce(s1);
            return spread;
        }

        static void AssertData(FpSpread spread)
        {
            Assert.Equal(2, spread.Sheets.Count);
            SheetView s1 = spread.Sheets[0];
            Assert.Equal("Data", spread.Sheets[1].SheetName);
            Assert.Equal(2.5, Convert.ToDouble(s1.GetValue(0, 0)));
            Assert.Equal("some text", s1.GetValue(0, 1));
            Assert.Equal("A1*4", s1.GetFormula(1, 0));
            Assert.Equal("ace(\"A\",\"bid\")", s1.GetFormula(1, 1));
            Assert.Equal("ace(ALPHA,\"bid\")", s1.GetFormula(1, 3));
            // The loaded sheet is given ace again so that the recalculation below can call it.
            AddAce(s1);
            // Changing A1 from 2.5 to 3.0 forces fresh results: A1*4 gives 12, Data!A1+1 gives 10
            // + 1 = 11, and ace at row 1, column 1 answers with its one-based position r2c2.
            s1.SetValue(0, 0, 3.0);
            // Every sheet is recalculated, since the cross-sheet formula reads from Data.
            foreach (SheetView s in spread.Sheets)
                s.RecalculateAll();
            Assert.Equal(12.0, Convert.ToDouble(s1.GetValue(1, 0)));
            Assert.Equal("bid:A@r2c2", s1.GetValue(1, 1));
            Assert.Equal(11.0, Convert.ToDouble(s1.GetValue(1, 2)));
        }

        static void AssertStyles(FpSpread spread, bool exact)
        {
            SheetView s1 = spread.Sheets[0];
            DefaultSheetStyleModel sm = (DefaultSheetStyleModel)s1.Models.Style;
            StyleInfo a1 = sm.GetDirectInfo(0, 0, null);
            // Colors are compared as ARGB because Color equality also compares names, and a loaded
            // yellow need not be the named Color.Yellow.
            Assert.Equal(Color.Yellow.ToArgb(), a1.BackColor.ToArgb());
            Assert.True(a1.Font.Bold);
            StyleInfo a2 = sm.GetDirectInfo(1, 0, null);
            Assert.Equal(Color.Red.ToArgb(), a2.ForeColor.ToArgb());
            Assert.Equal(CellHorizontalAlignment.Right, a2.HorizontalAlignment);
            // Any cell inside the span, here row 3, column 2, reports the whole range starting at
            // row 2, column 0.
            CellRange span = s1.GetSpanCell(3, 2);
            Assert.Equal(new CellRange(2, 0, 2, 3), span);
            // Only the grid's own XML is checked for the style name, the checkbox type and the
            // boolean value; the Excel tests pass false and check colors, alignment and the span
            // only.
            if (exact)
            {
                Assert.Equal("Hot", sm.GetDirectName(0, 0));
                Assert.Equal("on", Assert.IsType<CheckBoxCellType>(s1.Cells[4, 0].CellType).Caption);
                Assert.Equal(true, s1.GetValue(4, 0));
            }
        }

        [Fact]
        public void XmlSaveAndOpenKeepTheWorkbook()
        {
            FpSpread spread = MakeWorkbook();
            // Sheet Data gets a percent cell type, a string with edge spaces and a line break, and
            // 0.1 + 0.2 (0.30000000000000004 as a double), to show that the text and the exact
            // double come back unchanged.
            spread.Sheets[1].Cells[0, 1].CellType = new GenericCellType(typeof(double), "0.00%");
            spread.Sheets[1].SetValue(1, 0, " two\r\nlines ");
            spread.Sheets[1].SetValue(1, 1, 0.1 + 0.2);
            MemoryStream ms = new MemoryStream();
            spread.Save(ms, false);

            FpSpread opened = new FpSpread();
            // The stream is rewound, or Open would start reading at its end.
            ms.Position = 0;
            Assert.True(opened.Open(ms));
            AssertStyles(opened, true);
            GenericCellType gct = Assert.IsType<GenericCellType>(opened.Sheets[1].Cells[0, 1].CellType);
            Assert.Equal("0.00%", gct.FormatString);
            Assert.Equal(CellDataType.Percent, gct.DataFmtType);
            Assert.Equal(" two\r\nlines ", opened.Sheets[1].GetValue(1, 0));
            Assert.Equal(0.1 + 0.2, opened.Sheets[1].GetValue(1, 1));
            AssertData(opened);
        }

        /// <summary>
        /// The same workbook goes through both Excel formats: xlsx with the OOXML flag and xls with
        /// SaveAsViewed.
        /// </summary>
        [Theory]
        [InlineData("book.xlsx", ExcelSaveFlags.UseOOXMLFormat)]
        [InlineData("book.xls", ExcelSaveFlags.SaveAsViewed)]
        public void ExcelSaveAndOpenKeepValuesFormulasAndStyles(string name, ExcelSaveFlags flags)
        {
            string file = Path.Combine(m_Dir, name);
            MakeWorkbook().SaveExcel(file, flags);

            FpSpread opened = new FpSpread();
            Assert.True(opened.OpenExcel(file, ExcelOpenFlags.DefaultValues, new ExcelWarningList()));
            AssertStyles(opened, false);
            AssertData(opened);
        }

        // J29 layout, J25/J26 save and J23 open, through the module: the sheet inside a layout, .ace (the grid's
        // XML) and xlsx files; junk files fail to load.
        [Fact]
        public void ModuleSavesAndOpensSheets()
        {
            // Message boxes are answered OK automatically so a failed load does not block the
            // test; the finally block resets this for other tests.
            AceMessageBox.AutoAnswer = AceMessageBoxResult.OK;
            try
            {
                using (XMziBar bar = new XMziBar())
                {
                    FRSpread saver = new FRSpread();
                    bar.AddControl(saver);
                    SheetView sheet = saver.FpSpread.ActiveSheet;
                    sheet.SetValue(0, 0, 4.0);
                    // With A1 = 4, B1 = A1*2 must come to 8 after each load.
                    sheet.SetFormula(0, 1, "A1*2");
                    // A second module is built from the first one's layout XML, the same path a
                    // restored layout takes.
                    FRSpread fromLayout = new FRSpread(saver.GetXmlElement(new XmlDocument()));
                    bar.AddControl(fromLayout);
                    AssertOpened(fromLayout);
                    FRSpread opener = new FRSpread();
                    bar.AddControl(opener);
                    // The same opener loads each saved file in turn, so each load is checked on a
                    // sheet that already holds data.
                    foreach (string name in new[] { "s.ace", "s.xlsx" })
                    {
                        string file = Path.Combine(m_Dir, name);
                        Assert.True(saver.SaveToFile(file, true));
                        Assert.True(opener.LoadFromFile(file));
                        AssertOpened(opener);
                    }
                    foreach (string name in new[] { "junk.ace", "junk.xlsx" })
                    {
                        string file = Path.Combine(m_Dir, name);
                        // Plain text under a sheet extension must make LoadFromFile return false
                        // and show a message naming the file.
                        File.WriteAllText(file, "not a sheet");
                        Assert.False(opener.LoadFromFile(file));
                        Assert.Contains(name, AceMessageBox.LastMessage);
                    }
                }
            }
            finally
            {
                AceMessageBox.AutoAnswer = null;
            }
        }

        static void AssertOpened(FRSpread spread)
        {
            SheetView opened = spread.FpSpread.ActiveSheet;
            Assert.Equal("A1*2", opened.GetFormula(0, 1));
            opened.RecalculateAll();
            Assert.Equal(8.0, Convert.ToDouble(opened.GetValue(0, 1)));
        }

        [Fact]
        public void SaveTextFileRangeWritesDelimitedLines()
        {
            FpSpread spread = MakeWorkbook();
            SheetView s1 = spread.Sheets[0];
            s1.RecalculateAll();
            string file = Path.Combine(m_Dir, "out.csv");
            // Two rows and three columns from the top left are written, joined by commas and CRLF.
            // The empty C1 leaves a trailing comma on the first line, and the recalculation makes
            // the second line hold 10, bid:A@r2c2 and 11.
            s1.SaveTextFileRange(0, 0, 2, 3, file, TextFileFlags.None, IncludeHeaders.None, "\r\n", ",", "");
            Assert.Equal("2.5,some text,\r\n10,bid:A@r2c2,11\r\n", File.ReadAllText(file, Encoding.UTF8));
        }

        [Fact]
        public void SerializerCopiesOneSheet()
        {
            FpSpread spread = MakeWorkbook();
            // Sheet 0 alone is written to XML under the CopySheet name and read back as a new
            // SheetView.
            string xml = FarPoint.Win.Serializer.GetObjectXml(spread.Sheets[0], "CopySheet");
            SheetView copy = (SheetView)FarPoint.Win.Serializer.LoadObjectXml(typeof(SheetView), xml, "CopySheet");
            // Formulas are loaded and ace is registered again before recalculation; A1 is
            // unchanged here, so A2 = 2.5 × 4 = 10.
            copy.LoadFormulas(false);
            AddAce(copy);
            copy.RecalculateAll();
            Assert.Equal(10.0, Convert.ToDouble(copy.GetValue(1, 0)));
            StyleInfo a1 = ((DefaultSheetStyleModel)copy.Models.Style).GetDirectInfo(0, 0, null);
            Assert.Equal(Color.Yellow.ToArgb(), a1.BackColor.ToArgb());
        }

        [Fact]
        public void FilesThatAreNoSpreadsheetFail()
        {
            string file = Path.Combine(m_Dir, "junk.xlsx");
            File.WriteAllText(file, "just some text, not a workbook");
            FpSpread spread = MakeWorkbook();
            // An XML stream with another root and a non-XML stream both make Open return false,
            // while OpenExcel throws on a text file.
            Assert.False(spread.Open(new MemoryStream(Encoding.UTF8.GetBytes("<Other/>"))));
            Assert.False(spread.Open(new MemoryStream(Encoding.UTF8.GetBytes("not xml"))));
            Assert.ThrowsAny<Exception>(() => spread.OpenExcel(file, ExcelOpenFlags.DefaultValues, new ExcelWarningList()));
            // The workbook keeps its two sheets after the failed opens.
            Assert.Equal(2, spread.Sheets.Count);
        }
    }
}
