/*
 * xUnit tests that drive a SpreadControl through its FRSpread host, which sits on an XMziBar, and
 * check the cells, formulas, styles, visibility and protection that result. They use three routes:
 * menu commands through MenuClick, direct calls on the control, and the protected OnMouseUp raised
 * by reflection. The constructor builds a fresh fixture for each test, and Dispose disposes the
 * bar. The constructor sets the invariant culture and makes AceMessageBox answer No by itself, and
 * a test reads AceMessageBox.LastMessage afterwards.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Lanralin;
using Lanralin.Core;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    public class SpreadControlTests : IDisposable
    {
        /// <summary>
        /// Disposed in Dispose; the constructor adds the FRSpread host to it.
        /// </summary>
        readonly XMziBar m_Bar = new XMziBar();
        readonly FRSpread m_Frs;
        readonly SpreadControl m_Ctrl;
        readonly SheetView m_Sheet;

        public SpreadControlTests()
            : this(new FRSpread())
        {
        }

        /// <summary>
        /// The private overload lets the file test build a second fixture around an FRSpread opened
        /// from a file, with the same setup. The invariant culture keeps numbers such as -5.125
        /// written with a period when the formula bar test compares editor text.
        /// </summary>
        SpreadControlTests(FRSpread frs)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            AceMessageBox.AutoAnswer = AceMessageBoxResult.No;
            m_Frs = frs;
            m_Bar.AddControl(m_Frs);
            m_Ctrl = m_Frs.SpreadControl;
            // Captured once, so the NewFile test can check that the same SheetView object stays
            // active.
            m_Sheet = m_Ctrl.ActiveSheet;
        }

        public void Dispose()
        {
            m_Bar.Dispose();
        }

        /// <summary>
        /// A -1 in the selection means whole rows or whole columns, but the active cell needs a
        /// real index, so it is clamped to 0. For example, Select(1, -1, 2, -1) selects rows 1 and
        /// 2 in full, with the active cell at (1, 0).
        /// </summary>
        void Select(int row, int column, int rowCount, int columnCount)
        {
            m_Sheet.ClearSelection();
            m_Sheet.SetActiveCell(Math.Max(row, 0), Math.Max(column, 0));
            m_Sheet.AddSelection(row, column, rowCount, columnCount);
        }

        // The format painter paints on the mouse button's release over the grid.
        static void LeftMouseUp(Control c)
        {
            // Invokes the protected OnMouseUp through reflection, raising MouseUp for one left
            // click at (0, 0) without any real mouse input.
            typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
        }

        [Fact]
        public void InsertAndRemoveRowsFromTheMenuShiftCellsAndFormulas()
        {
            m_Sheet.Cells[1, 0].Value = 4;
            m_Sheet.Cells[2, 1].Formula = "A2*2";
            int updates = 0;
            m_Ctrl.UserUpdatedCell += (s, i, r) => updates++;

            // Two rows are inserted at row 1. The 4 moves from row 1 to row 3, and the formula
            // moves from row 2 to row 4 with its reference following it, so A2*2 becomes A4*2.
            Select(1, -1, 2, -1);
            m_Frs.MenuClick("AreaRow", "Insert", null);
            Assert.Null(m_Sheet.Cells[1, 0].Value);
            Assert.Equal(4, Convert.ToInt32(m_Sheet.Cells[3, 0].Value));
            Assert.Equal("A4*2", m_Sheet.Cells[4, 1].Formula);

            // Removing row 0 moves the 4 up to row 2. Each of the two menu actions raises
            // UserUpdatedCell once, so the count is 2.
            Select(0, -1, 1, -1);
            m_Frs.MenuClick("AreaRow", "Remove", null);
            Assert.Equal(4, Convert.ToInt32(m_Sheet.Cells[2, 0].Value));
            Assert.Equal(2, updates);
            Assert.True(m_Frs.CellChanged);
        }

        [Fact]
        public void InsertWantsRowsOrColumnsAndAnUnprotectedSheet()
        {
            // Insert and Remove return their error text rather than showing it. A cells-only
            // selection and a selection of the whole sheet (all -1) each return a message.
            Select(0, 0, 1, 1);
            Assert.Equal("יש לבחור שורות או עמודות", m_Ctrl.Insert(ActionArea.Cells));
            Select(-1, -1, -1, -1);
            Assert.Equal("לא ניתן לבצע על כל הגיליון", m_Ctrl.Remove(ActionArea.Row));

            m_Frs.SetSheetProtected(true);
            Select(0, -1, 1, -1);
            // When the sheet is protected, the menu path shows its message through AceMessageBox
            // instead of returning it.
            m_Frs.MenuClick("AreaRow", "Insert", null);
            Assert.Equal("הגיליון נעול", AceMessageBox.LastMessage);
        }

        [Fact]
        public void HiddenRowsAndColumnsShowAgainFromASelectionAcrossThem()
        {
            // Hides rows 1–2 and columns 1–2. Only row 2 and column 1 are checked, as one sample
            // of each.
            Select(1, 1, 2, 2);
            Assert.Null(m_Ctrl.Hide(ActionArea.Row));
            Assert.Null(m_Ctrl.Hide(ActionArea.Column));
            Assert.False(m_Sheet.Rows[2].Visible);
            Assert.False(m_Sheet.Columns[1].Visible);

            // The grid selects the visible cells around the hidden ones as separate runs.
            m_Sheet.ClearSelection();
            m_Sheet.AddSelection(0, 0, 1, 1);
            m_Sheet.AddSelection(3, 3, 1, 1);
            // Selections at (0,0) and (3,3) lie on either side of the hidden rows and columns.
            // UnHide with the Cells area must show everything between them again.
            Assert.Null(m_Ctrl.UnHide(ActionArea.Cells));
            Assert.True(m_Sheet.Rows[1].Visible && m_Sheet.Rows[2].Visible);
            Assert.True(m_Sheet.Columns[1].Visible && m_Sheet.Columns[2].Visible);
        }

        [Fact]
        public void ProtectionLocksTheSheetsAndTheFormulaBar()
        {
            TextBox editor = (TextBox)m_Ctrl.FormulaEditor;
            m_Sheet.Cells[0, 0].Value = 1;
            m_Frs.SetSheetProtected(true);
            Assert.True(m_Sheet.Protect);
            Assert.True(editor.ReadOnly);

            // Cell (0,0) is still locked, so clearing it under protection leaves the 1 in place.
            m_Frs.MenuClick("AreaCells", "CellsClear", null);
            Assert.Equal(1, Convert.ToInt32(m_Sheet.Cells[0, 0].Value));

            m_Sheet.Cells[0, 0].Locked = false;
            // Unlocking the cell does not update the formula bar by itself. The editor becomes
            // editable again only after ActiveCellLockingChanged is called.
            m_Ctrl.ActiveCellLockingChanged();
            Assert.False(editor.ReadOnly);
            m_Frs.SetSheetProtected(false);
            Assert.False(m_Sheet.Protect);
        }

        [Fact]
        public void CutAndPasteMoveACellAndClearIsUndone()
        {
            m_Sheet.Cells[0, 0].Formula = "2+3";
            m_Sheet.RecalculateAll();
            Select(0, 0, 1, 1);
            m_Frs.MenuClick("AreaCells", "CutSelect", null);
            // The ?? "" lets a null formula and an empty formula both count as cleared.
            Assert.Equal("", m_Sheet.Cells[0, 0].Formula ?? "");

            Select(2, 2, 1, 1);
            m_Frs.MenuClick("AreaCells", "PasteSelect", null);
            Assert.Equal("2+3", m_Sheet.Cells[2, 2].Formula);

            m_Frs.MenuClick("AreaCells", "CellsClear", null);
            Assert.Equal("", m_Sheet.Cells[2, 2].Formula ?? "");
            // Undo goes through the FpSpread UndoManager, so the clear must have been recorded
            // there to bring back "2+3".
            m_Frs.FpSpread.UndoManager.Undo();
            Assert.Equal("2+3", m_Sheet.Cells[2, 2].Formula);

            // Text from elsewhere that holds a '<' is no column data and pastes as it is.
            Clipboard.SetText("a<b");
            m_Frs.MenuClick("AreaCells", "PasteSelect", null);
            Assert.Equal("a<b", m_Sheet.Cells[2, 2].Value);
        }

        [Fact]
        public void CopyStylePaintsTheNextSelectedRangeAndTurnsOff()
        {
            m_Sheet.Cells[0, 0].BackColor = Color.Red;
            m_Sheet.Cells[0, 1].BackColor = Color.Blue;
            int off = 0;
            m_Ctrl.CopyStyleOff += (s, e) => off++;

            Select(0, 0, 1, 2);
            // The source is 1×2 (red, blue) and the target is 1×3, so the pattern repeats across
            // the columns. Column 2 maps to source column 2 mod 2 = 0, which gives red.
            m_Frs.CopyStyle(true);
            Select(4, 0, 1, 3);
            LeftMouseUp(m_Frs.FpSpread);
            Assert.Equal(Color.Red, m_Sheet.Cells[4, 0].BackColor);
            Assert.Equal(Color.Blue, m_Sheet.Cells[4, 1].BackColor);
            Assert.Equal(Color.Red, m_Sheet.Cells[4, 2].BackColor);
            Assert.Equal(1, off);

            // The painter switched off after its first paint. A second mouse-up leaves the cell
            // unpainted, and CopyStyleOff stays at one call.
            Select(6, 0, 1, 1);
            LeftMouseUp(m_Frs.FpSpread);
            Assert.NotEqual(Color.Red, m_Sheet.Cells[6, 0].BackColor);
            Assert.Equal(1, off);
        }

        [Fact]
        public void FormulaBarShowsAndSetsTheActiveCell()
        {
            TextBox editor = (TextBox)m_Ctrl.FormulaEditor;
            m_Sheet.Cells[1, 1].Formula = "1+1";
            m_Bar.Show();
            Application.DoEvents();
            DataGridView grid = m_Frs.FpSpread.Controls.OfType<DataGridView>().Single();
            // The FpSpread contains a DataGridView, and moving its CurrentCell is what loads the
            // editor. The formula is shown with a leading "=", which is gone again once it is
            // stored.
            grid.CurrentCell = grid[1, 1];
            Assert.Equal("=1+1", editor.Text);

            CellRange updated = null;
            m_Ctrl.UserUpdatedCell += (s, i, r) => updated = r;
            editor.Text = "=B2*3";
            ((Button)editor.Parent.Controls["m_AcceptButton"]).PerformClick();
            Assert.Equal("B2*3", m_Sheet.Cells[1, 1].Formula);
            Assert.Equal(new CellRange(1, 1, 1, 1), updated);

            // A value shows and commits as it is, not as formatted.
            m_Sheet.Cells[1, 1].Formula = null;
            // With the format "0.00;(0.00)", -5.125 would display as (5.13). The editor must show
            // the raw value instead, and committing must store the same double.
            m_Sheet.Cells[1, 1].CellType = new FarPoint.Win.Spread.CellType.GeneralCellType { FormatString = "0.00;(0.00)" };
            m_Sheet.Cells[1, 1].Value = -5.125;
            // Moving away and back makes the editor reload the cell, which now holds a value
            // instead of a formula.
            grid.CurrentCell = grid[2, 2];
            grid.CurrentCell = grid[1, 1];
            Assert.Equal("-5.125", editor.Text);
            ((Button)editor.Parent.Controls["m_AcceptButton"]).PerformClick();
            Assert.Equal(-5.125, m_Sheet.Cells[1, 1].Value);
        }

        [Fact]
        public void HitAreaFollowsTheHeadersAndSelectedWholeRows()
        {
            m_Bar.Show();
            Application.DoEvents();
            FpSpread fp = m_Frs.FpSpread;
            Rectangle cell = fp.GetCellRectangle(2, 1);
            // Cursor.Position moves the real pointer 5 pixels inside row 2, column 1, and
            // GeHitArea reads that position.
            Cursor.Position = fp.PointToScreen(new Point(cell.Left + 5, cell.Top + 5));
            Assert.Equal(ActionArea.Cells, m_Ctrl.GeHitArea());
            Select(2, -1, 1, -1);
            // The cursor has not moved, but a whole-row selection now makes the area Row.
            Assert.Equal(ActionArea.Row, m_Ctrl.GeHitArea());
            // With equal row heights, two rows up from row 2's top is row 0's top. Another 5
            // pixels up lands in the column header.
            Cursor.Position = fp.PointToScreen(new Point(cell.Left + 5, cell.Top - cell.Height * 2 - 5));
            Assert.Equal(ActionArea.Column, m_Ctrl.GeHitArea());
        }

        [Fact]
        public void StyleSnapshotIsADeepCopy()
        {
            m_Sheet.Cells[0, 0].BackColor = Color.Red;
            DefaultSheetStyleModel snapshot = (DefaultSheetStyleModel)m_Ctrl.StyleHelper.GetStyleModels()[0];
            m_Sheet.Cells[0, 0].BackColor = Color.Blue;
            // The snapshot must keep red after the cell turns blue, so GetStyleModels returns
            // copies and not the live model.
            Assert.Equal(Color.Red, snapshot.GetDirectInfo(0, 0, null).BackColor);
        }

        [Fact]
        public void NewFileEmptiesTheSpreadAndKeepsTheCustomFunctions()
        {
            m_Sheet.Cells[3, 3].Value = "x";
            m_Frs.FpSpread.Sheets.Add(new SheetView("Sheet2"));
            m_Frs.NewFile();
            Assert.Equal(1, m_Frs.FpSpread.Sheets.Count);
            Assert.Same(m_Sheet, m_Ctrl.ActiveSheet);
            Assert.Null(m_Sheet.Cells[3, 3].Value);
            // Function names are lowercased before the check, so "ace" matches whatever casing it
            // was registered with.
            Assert.Contains("ace", ((DefaultSheetDataModel)m_Sheet.Models.Data).GetCustomFunctionNames().Select(n => n.ToLower()));
        }

        [Fact]
        public void RevertReopensTheProtectedSnapshot()
        {
            m_Sheet.Cells[0, 0].Value = 7;
            m_Frs.SetSheetProtected(true);
            m_Ctrl.ActiveSheet.Cells[0, 0].Value = 8;
            // After the revert the cell holds 7 again and the sheet is still protected, so the
            // revert goes back to the state saved when protection was set, not to the later 8.
            m_Frs.RevertCommand();
            Assert.Equal(7, Convert.ToInt32(m_Ctrl.ActiveSheet.Cells[0, 0].Value));
            Assert.True(m_Ctrl.ActiveSheet.Protect);
        }

        // J54: the workbook API that other modules call.
        [Fact]
        public void WorkbookApiSetsAndReadsCells()
        {
            string sheet = m_Sheet.SheetName;
            // Fills the formula cell, B2 and row 2, column 1 (B3). GetCellBelow on the formula
            // cell is expected to name B4, the cell just below that filled run.
            m_Frs.SetCellFormula(new Lanralin.SpreadSheet.CellLocation(0, 1), "ace(\"ALPHA\",\"last\")");
            m_Frs.SetCellValue(sheet, "B2", "x");
            m_Frs.SetCellValue(sheet, 2, 1, "y");
            // Setting a plain value leaves no formula behind in the cell.
            Assert.Equal("", m_Sheet.Cells[2, 1].Formula ?? "");
            Assert.Equal("y", m_Frs.GetCellValue(sheet, 2, 1));
            Assert.Equal("B4", m_Frs.GetCellName(m_Frs.GetCellBelow(new Lanralin.SpreadSheet.CellLocation(0, 1))));
            Assert.Equal(new[] { new Lanralin.SpreadSheet.CellLocation(0, 1) }, m_Frs.ActiveSheetData.SearchForFunctions("ace"));
            Assert.Single(m_Frs.Sheets);
            Assert.True(m_Frs.IsLastRowEmpty() && m_Frs.IsLastColumnEmpty());
            // Shrinking the sheet to 3 rows and 2 columns puts the filled B3 in both the last row
            // and the last column.
            m_Sheet.RowCount = 3;
            m_Sheet.ColumnCount = 2;
            Assert.False(m_Frs.IsLastRowEmpty() || m_Frs.IsLastColumnEmpty());
        }

        // J52: printing recalculates first; with no printer here the terminal reports the failure.
        [Fact]
        public void PrintRecalculatesTheSheet()
        {
            // Automatic calculation is off, so the 6 can only come from the recalculation that
            // Print runs.
            m_Sheet.AutoCalculation = false;
            m_Sheet.Cells[0, 0].Formula = "2*3";
            m_Frs.Print();
            Assert.Equal(6, Convert.ToInt32(m_Sheet.Cells[0, 0].Value));
        }

        [Fact]
        public void SaveSpreadAsXmlEndsWithTheXml()
        {
            // Enough cells that the XML reaches the stream in several writes.
            for (int i = 0; i < 200; i++)
            {
                m_Sheet.Cells[i, 0].Value = "value " + i;
            }
            string xml = m_Frs.SaveSpreadAsXml();
            // No NUL characters may appear, so the string holds only the text that was written. It
            // must also parse with a root element named Spread.
            Assert.DoesNotContain('\0', xml);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal("Spread", doc.DocumentElement.Name);
        }

        [Fact]
        public void NewControlOpensAFileOnActivation()
        {
            // A Guid in the temp file name keeps runs from sharing a file. The finally block
            // deletes the file even when an assertion fails.
            string file = Path.Combine(Path.GetTempPath(), "spreadctl-" + Guid.NewGuid() + ".ace");
            try
            {
                m_Sheet.Cells[2, 1].Value = "opened";
                Assert.True(m_Frs.SaveToFile(file, FRSpreadBase.SpreadFileType.FarPoint));
                // Built through the private constructor, so the opened control gets the same
                // setup. The using block disposes its bar before the file is deleted.
                using (SpreadControlTests other = new SpreadControlTests(new FRSpread(file)))
                {
                    Assert.Equal("opened", other.m_Sheet.Cells[2, 1].Value);
                    Assert.Equal(file, other.m_Frs.LoadedFileName);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
