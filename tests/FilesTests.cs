/*
 * Exercises loading, saving, exporting and outside editing of spreadsheet files through an
 * FRSpread hosted in an XMziBar, using real files in a temporary directory that belongs to one
 * test instance. xUnit builds a new instance for each test, so the constructor and Dispose run
 * around every test. The constructor sets invariant culture, makes prompts answer No and creates
 * the directory. Dispose restores PATH, disposes the bar and deletes the directory with its
 * contents. WriteXlsx builds workbooks with NPOI and ReadCell reads them back; messages are
 * checked through AceMessageBox.LastMessage, and asynchronous results are awaited by pumping the
 * message loop with PumpUntil.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FarPoint.Win.Spread;
using Lanralin;
using Lanralin.Core;
using Lanralin.SpreadSheet;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    public class FilesTests : IDisposable
    {
        readonly XMziBar m_Bar = new XMziBar();
        readonly FRSpread m_Frs = new FRSpread();
        /// <summary>
        /// A GUID in the name keeps runs from sharing a directory; Dispose deletes it recursively,
        /// including the opener script and log.
        /// </summary>
        readonly string m_Dir = Path.Combine(Path.GetTempPath(), "files-" + Guid.NewGuid());
        /// <summary>
        /// PATH is captured here so that Dispose can undo whatever SetOpener puts on it.
        /// </summary>
        readonly string m_Path = Environment.GetEnvironmentVariable("PATH");

        public FilesTests()
        {
            // Invariant culture fixes decimal and list separators, so texts such as "12" and "a,6"
            // hold on any machine.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // AutoAnswer is static, so each constructor resets it to No; tests that need Yes set
            // it after construction.
            AceMessageBox.AutoAnswer = AceMessageBoxResult.No;
            Directory.CreateDirectory(m_Dir);
            // Hosting the spread in the bar lets tests resize and show the bar and reach the
            // spread through it.
            m_Bar.AddControl(m_Frs);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", m_Path);
            m_Bar.Dispose();
            Directory.Delete(m_Dir, true);
        }

        SheetView Sheet
        {
            get { return m_Frs.FpSpread.ActiveSheet; }
        }

        /// <summary>
        /// Builds a one-sheet workbook with a number in A1 and a formula in B1 and returns its
        /// path; for example ("a.xlsx", 4, "A1*3") gives a B1 that evaluates to 12 once loaded.
        /// </summary>
        string WriteXlsx(string name, double a1, string b1Formula)
        {
            string file = Path.Combine(m_Dir, name);
            XSSFWorkbook wb = new XSSFWorkbook();
            IRow row = wb.CreateSheet("s").CreateRow(0);
            row.CreateCell(0).SetCellValue(a1);
            row.CreateCell(1).SetCellFormula(b1Formula);
            using (FileStream fs = File.Create(file))
            {
                wb.Write(fs, false);
            }
            return file;
        }

        /// <summary>
        /// Returns the numeric value of a cell on the first sheet; a missing row or cell makes
        /// GetRow or GetCell return null and the test fails with an exception.
        /// </summary>
        static double ReadCell(string file, int row, int column)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                return WorkbookFactory.Create(fs).GetSheetAt(0).GetRow(row).GetCell(column).NumericCellValue;
            }
        }

        [Fact]
        public void OpenedExcelFileLoadsAndRecalculates()
        {
            string file = WriteXlsx("a.xlsx", 4, "A1*3");
            // CheckExcelFile takes the name by ref and may replace it, so a copy is passed and
            // `file` stays for the LoadedFileName check.
            string checkedName = file;
            Assert.True(FRSpread.CheckExcelFile(ref checkedName));
            Assert.True(m_Frs.LoadFromFile(checkedName));
            // A1 is 4 and B1 is A1*3, so a load that recalculates shows 12.
            Assert.Equal(12, Convert.ToDouble(Sheet.Cells[0, 1].Value));
            Assert.Equal(file, m_Frs.LoadedFileName);
            // The caption gains a trailing "*" only while there are unsaved changes, so a fresh
            // load must not have one.
            Assert.DoesNotContain("*", m_Frs.Caption);
            // The load leaves the spread's layout running: its grid follows the window's size.
            m_Bar.Width += 40;
            Assert.Equal(m_Frs.FpSpread.ClientSize.Width, m_Frs.FpSpread.Controls.OfType<DataGridView>().Single().Width);
        }

        [Fact]
        public void ExcelCheckBacksUpAMacroFileAndAsksForABrokenOne()
        {
            string file = WriteXlsx("m.xlsm", 1, "A1");
            using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(file))
            {
                zip.BeginUpdate();
                // The entry's content is the workbook file itself; only the presence of a
                // vbaProject.bin entry matters to the check.
                zip.Add(new ICSharpCode.SharpZipLib.Zip.StaticDiskDataSource(file), "xl/vbaProject.bin");
                zip.CommitUpdate();
            }
            string name = file;
            // The macro file is still accepted, but the check sets the message and writes a backup
            // whose name has "-Bak" before the extension.
            Assert.True(FRSpread.CheckExcelFile(ref name));
            Assert.Equal("הקובץ מכיל מאקרו שאינו ניתן להפעלה.", AceMessageBox.LastMessage);
            Assert.True(File.Exists(Path.Combine(m_Dir, "m-Bak.xlsm")));

            name = Path.Combine(m_Dir, "b.xls");
            File.WriteAllText(name, "not a workbook");
            // A text file with an .xls extension is rejected while the prompt answers No;
            // answering Yes makes the same check return true.
            Assert.False(FRSpread.CheckExcelFile(ref name));
            AceMessageBox.AutoAnswer = AceMessageBoxResult.Yes;
            Assert.True(FRSpread.CheckExcelFile(ref name));
        }

        [Fact]
        public void FileInUseOpensAsACopy()
        {
            string file = WriteXlsx("u.xlsx", 5, "A1+1");
            // FileShare.Read keeps the write lock, so the load sees the file as in use: it returns
            // false, yet it still opens a copy.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
            {
                Assert.False(m_Frs.LoadFromFile(file));
            }
            Assert.Equal("הקובץ בשימוש. שים לב - שמירה תעדכן עותק של הקובץ ולא את קובץ המקור", AceMessageBox.LastMessage);
            // The copy's B1 is A1+1 with A1 = 5, giving 6.
            Assert.Equal(6, Convert.ToDouble(Sheet.Cells[0, 1].Value));
            // The copy gets " (1)" before the extension, and later saves go to it.
            Assert.Equal(Path.Combine(m_Dir, "u (1).xlsx"), m_Frs.LoadedFileName);
        }

        [Fact]
        public void MissingAndBrokenFilesGiveTheMessage()
        {
            string missing = Path.Combine(m_Dir, "none.xlsx");
            Assert.False(m_Frs.LoadFromFile(missing));
            // The missing path is appended directly after the message text, with no separator.
            Assert.Equal(" קובץ לא קיים" + missing, AceMessageBox.LastMessage);

            string broken = Path.Combine(m_Dir, "b.xlsx");
            File.WriteAllText(broken, "not a workbook");
            Assert.False(m_Frs.LoadFromFile(broken));
            Assert.Equal(string.Format("Failed to load FRSpread from file '{0}'.", broken), AceMessageBox.LastMessage);

            string brokenAce = Path.Combine(m_Dir, "b.ace");
            File.WriteAllText(brokenAce, "<Other/>");
            // An .ace file whose root element is not the expected one fails as well.
            Assert.False(m_Frs.LoadFromFile(brokenAce));
        }

        [Theory]
        [InlineData("s.ace")]
        [InlineData("s.xls")]
        [InlineData("s.xlsx")]
        public void SaveWritesTheFileAndClearsTheMark(string name)
        {
            string file = Path.Combine(m_Dir, name);
            // Setting LoadedFileName gives Save a target without a save-as prompt.
            m_Frs.LoadedFileName = file;
            Sheet.Cells[2, 0].Value = 7;
            // A3 holds 7, so after the reload B3 must show the formula and the value 14 for every
            // format in the theory.
            Sheet.Cells[2, 1].Formula = "A3*2";
            // The changed mark is what makes the caption end with "*" and Save clear it.
            SetChanged();
            Assert.EndsWith("*", m_Frs.Caption);
            m_Frs.Save();
            Assert.True(File.Exists(file));
            Assert.DoesNotContain("*", m_Frs.Caption);

            FRSpread other = new FRSpread();
            m_Bar.AddControl(other);
            Assert.True(other.LoadFromFile(file));
            Assert.Equal("A3*2", other.FpSpread.ActiveSheet.Cells[2, 1].Formula);
            Assert.Equal(14, Convert.ToDouble(other.FpSpread.ActiveSheet.Cells[2, 1].Value));
        }

        // J26: a back colour set on the empty cells K2:L3 is saved in the Excel file and comes back with it.
        [Theory]
        [InlineData("c.xls")]
        [InlineData("c.xlsx")]
        public void SaveAsKeepsTheColourOfEmptyCells(string name)
        {
            string file = Path.Combine(m_Dir, name);
            // Rows 1–2 and columns 10–11 are K2:L3; the checked cell [2, 11] is L3, which has no
            // value.
            Sheet.AddSelection(1, 10, 2, 2);
            m_Frs.SetCellsBackColor(Color.Yellow);
            Assert.True(m_Frs.SaveToFile(file, true));
            FRSpread other = new FRSpread();
            m_Bar.AddControl(other);
            Assert.True(other.LoadFromFile(file));
            Assert.Equal(Color.Yellow.ToArgb(), other.FpSpread.ActiveSheet.Cells[2, 11].BackColor.ToArgb());
        }

        void SetChanged()
        {
            // Sets FRSpread's CellChanged property to true through reflection; tests call it after
            // editing cells so that Save and NewFile see unsaved changes.
            typeof(FRSpread).GetProperty("CellChanged").SetValue(m_Frs, true);
        }

        [Fact]
        public void SystemPathIsRefused()
        {
            // A target under the application's base directory is refused: SaveToFile returns false
            // and writes nothing.
            string sys = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sys.ace");
            Assert.False(m_Frs.SaveToFile(sys, true));
            Assert.False(File.Exists(sys));
        }

        [Fact]
        public void NewFileSavesChangesWhenAskedAndClears()
        {
            string file = Path.Combine(m_Dir, "n.ace");
            m_Frs.LoadedFileName = file;
            Sheet.Cells[0, 0].Value = "kept";
            SetChanged();
            // Yes answers the save prompt that NewFile raises, so the edit is written to
            // LoadedFileName before the sheet is cleared.
            AceMessageBox.AutoAnswer = AceMessageBoxResult.Yes;
            m_Frs.NewFile();
            // The .ace file is text, so the saved value can be found as a plain substring.
            Assert.Contains("kept", File.ReadAllText(file));
            Assert.Null(m_Frs.LoadedFileName);
            Assert.Null(Sheet.Cells[0, 0].Value);
        }

        [Fact]
        public void ExportWritesCsvAndXlsx()
        {
            Sheet.Cells[0, 0].Value = "a";
            Sheet.Cells[0, 1].Formula = "2*3";
            string csv = Path.Combine(m_Dir, "e.csv");
            m_Frs.SaveToCSVFile(csv);
            // The formula is exported as its value, 2*3 = 6, and each row ends with CRLF; only the
            // used cells are written.
            Assert.Equal("a,6\r\n", File.ReadAllText(csv));
            string xlsx = Path.Combine(m_Dir, "e.xlsx");
            Assert.True(m_Frs.SaveToXLSXFile(xlsx));
            Assert.True(File.Exists(xlsx));
        }

        [Fact]
        public void ExportDropFillsTheSheetAndSavesIt()
        {
            string file = Path.Combine(m_Dir, "x.xlsx");
            // The drop carries a "Cluster" text format with a query string and a FastGrid object.
            DataObject data = new DataObject("Cluster", "select last,bid from ALPHA,BETA");
            data.SetData(new FastGrid());
            DragEventArgs e = new DragEventArgs(data, 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            // With AfterSaveTo and a target path, the drop fills the sheet and then saves it to
            // that file.
            m_Frs.PerformDragDrop(this, e, ExportToExcelAction.AfterSaveTo, new[] { file });
            FRSpread other = new FRSpread();
            m_Bar.AddControl(other);
            Assert.True(other.LoadFromFile(file));
            // Joins the texts of the first three columns of row r of the reloaded sheet, for
            // example "ALPHA,101.5,100.75".
            Func<int, string> row = r => string.Join(",", Enumerable.Range(0, 3).Select(c => other.FpSpread.ActiveSheet.Cells[r, c].Text));
            // The dropped formulas show the Core's values once its poll has answered.
            PumpUntil(() => row(3) + "|" + row(4) == "ALPHA,101.5,100.75|BETA,45.2,45.1");
            // PumpUntil's result is ignored here; if it times out, this assert reports the texts
            // that actually arrived.
            Assert.Equal("ALPHA,101.5,100.75|BETA,45.2,45.1", row(3) + "|" + row(4));
        }

        // A stand-in desktop opener on PATH that writes down the file it is given.
        string SetOpener(bool present)
        {
            // The bin directory goes first on PATH, so its opener is found before any system one.
            string bin = Path.Combine(m_Dir, "bin");
            Directory.CreateDirectory(bin);
            string log = Path.Combine(m_Dir, "opened.txt");
            if (present)
            {
                // The script writes its first argument, with no newline, to the log; chmod makes
                // it executable, so this needs a system with /bin/sh and chmod.
                File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s' \"$1\" > " + log + "\n");
                Process.Start("chmod", "+x " + Path.Combine(bin, "xdg-open")).WaitForExit();
            }
            // Without the opener, PATH holds only the empty bin directory, so no opener can be
            // found; with it, bin comes before the saved PATH, separated by ":".
            Environment.SetEnvironmentVariable("PATH", bin + (present ? ":" + m_Path : ""));
            return log;
        }

        static bool PumpUntil(Func<bool> done)
        {
            // Checks every 50 ms for up to 10 seconds; DoEvents first runs pending messages such
            // as timers and Idle handlers so that the condition can change between checks.
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(50))
            {
                Application.DoEvents();
                if (done())
                {
                    return true;
                }
            }
            // A timeout returns false instead of throwing, so callers choose whether to assert on
            // it.
            return false;
        }

        [Fact]
        public void OutsideEditReloadsTheSheetAndSavesItsAceFile()
        {
            string log = SetOpener(true);
            m_Bar.Show();
            string ace = Path.Combine(m_Dir, "o.ace");
            Sheet.Cells[0, 0].Value = 1;
            // Saving to the .ace file makes it LoadedFileName, which the outside edit must keep
            // and save back to.
            Assert.True(m_Frs.SaveToFile(ace, true));
            // The sheet is exported to a temporary .xlsx and the opener is started with its path,
            // which the script logs.
            m_Frs.EditWithExcel();
            Assert.True(PumpUntil(() => File.Exists(log)));
            string tmp = File.ReadAllText(log);
            Assert.EndsWith(".xlsx", tmp);
            // The exported workbook carries the sheet's A1 = 1.
            Assert.Equal(1, ReadCell(tmp, 0, 0));

            // Overwriting the temporary file acts as the outside edit: A1 = 9 and B1 = A1*2, so
            // the reloaded sheet shows 18 and the .ace file is saved with the new formula.
            File.Copy(WriteXlsx("edit.xlsx", 9, "A1*2"), tmp, true);
            Assert.True(PumpUntil(() => Sheet.Cells[0, 1].Text == "18"));
            Assert.Equal(ace, m_Frs.LoadedFileName);
            Assert.Contains("A1*2", File.ReadAllText(ace));
            File.Delete(tmp);
        }

        [Fact]
        public void OutsideEditWithoutAnOpenerShowsTheError()
        {
            // PATH now holds only the empty bin directory, so launching the opener fails and the
            // error message is shown.
            SetOpener(false);
            m_Frs.EditWithExcel();
            Assert.Equal("לא ניתן להפעיל את ה Excel. ", AceMessageBox.LastMessage);
        }
    }
}
