/*
 * Checks the spreadsheet behaviour the module relies on: calculation and error values, custom
 * functions, editing through the inner DataGridView, protection, style inheritance, spans, cell
 * types, clipboard and undo, key mapping, the border dialog, range parsing, row insertion, tabs
 * and zoom, and two of the module's own spread helpers. Tests that need real editing put the
 * spread in a shown form with Show, reach the inner grid with Grid, and use Raise to call
 * protected grid handlers through reflection instead of sending window messages. Each test runs in
 * the invariant culture, and Dispose restores the culture in use before.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FarPoint.CalcEngine;
using FarPoint.Win;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;
using Xunit;

namespace Solvelin.Ace.Tests
{
    public class FarPointTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so it captures the culture in
        /// use before the switch.
        /// </summary>
        private readonly CultureInfo m_Culture = CultureInfo.CurrentCulture;

        public FarPointTests()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = m_Culture;
        }

        /// <summary>
        /// Showing the form and pumping messages creates and lays out the inner grid before a test
        /// touches its cells; the caller disposes the form through using.
        /// </summary>
        private static Form Show(FpSpread spread)
        {
            Form form = new Form { Width = 800, Height = 500 };
            spread.Dock = DockStyle.Fill;
            form.Controls.Add(spread);
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static DataGridView Grid(FpSpread spread)
        {
            // Single throws unless exactly one DataGridView is a direct child of the spread.
            return spread.Controls.OfType<DataGridView>().Single();
        }

        private static void Raise(Control c, string method, EventArgs e)
        {
            // The handler is matched by name and by a single parameter of exactly the runtime type
            // of e, for example OnKeyDown(KeyEventArgs).
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
        }

        [Fact]
        public void RecalculateEvaluatesFormulasAndTheirDependants()
        {
            SheetView sheet = new FpSpread().ActiveSheet;
            // With automatic calculation off, no formula is evaluated until RecalculateAll.
            sheet.AutoCalculation = false;
            sheet.Cells[0, 0].Value = 2;
            sheet.Cells[1, 0].Value = 3.5;
            sheet.Cells[2, 0].Text = "x";
            sheet.Cells[0, 1].Formula = "=B2*2";
            // SUM skips the text in A3, so B2 = (2 + 3.5) + 2 = 7.5, and B1 = 7.5 × 2 = 15.
            sheet.Cells[1, 1].Formula = "SUM(A1:A3)+$A$1";
            // B1 is 15, which is over 10, so the text is "big" & "-" & "x" = "big-x".
            sheet.Cells[2, 1].Formula = "IF(B1>10,\"big\",\"small\")&\"-\"&A3";
            // A2 <> 3.5 is FALSE, which counts as 0, so -(2 + 1)^2 is divided by 0 and gives
            // #DIV/0!.
            sheet.Cells[3, 1].Formula = "-(A1+1)^2/(A2<>3.5)";
            sheet.Cells[4, 1].Formula = "A1/0";
            sheet.RecalculateAll();
            Assert.Equal("B2*2", sheet.Cells[0, 1].Formula);
            Assert.Equal(15.0, sheet.Cells[0, 1].Value);
            Assert.Equal(7.5, sheet.Cells[1, 1].Value);
            Assert.Equal("big-x", sheet.Cells[2, 1].Value);
            Assert.Equal("#DIV/0!", sheet.Cells[3, 1].Text);
            Assert.Equal("#DIV/0!", sheet.Cells[4, 1].Text);

            // With A1 = 0, B2 becomes 3.5 and B1 becomes 7, so the IF takes "small".
            sheet.Cells[0, 0].Value = 0;
            sheet.RecalculateAll();
            Assert.Equal("small-x", sheet.Cells[2, 1].Value);
        }

        [Fact]
        public void AFormulaThatDoesNotParseShowsAnErrorAndTheOthersStillCalculate()
        {
            SheetView sheet = new FpSpread().ActiveSheet;
            // A syntax error, an unknown function, an unclosed string and a bare unknown name all
            // read #NAME?.
            sheet.Cells[0, 0].Formula = "1+*";
            sheet.Cells[1, 0].Formula = "nosuchfunc(1)";
            sheet.Cells[2, 0].Formula = "\"open";
            sheet.Cells[3, 0].Formula = "A1&ALPHA";
            // MAX(2,7) is 7 and LEN("ab") is 2, so the cell holds 9, which shows that the broken
            // cells don't stop the rest.
            sheet.Cells[4, 0].Formula = "MAX(2,7)+LEN(\"ab\")";
            sheet.RecalculateAll();
            Assert.Equal("#NAME?", sheet.Cells[0, 0].Text);
            Assert.Equal("#NAME?", sheet.Cells[1, 0].Text);
            Assert.Equal("#NAME?", sheet.Cells[2, 0].Text);
            Assert.Equal("#NAME?", sheet.Cells[3, 0].Text);
            Assert.Equal(9.0, sheet.Cells[4, 0].Value);
            Assert.Equal("1+*", sheet.Cells[0, 0].Formula);
        }

        [Fact]
        public void RegisteredFunctionsGetTheCellContextAndArgumentValues()
        {
            FpSpread spread = new FpSpread();
            // The function is registered only on sheet 0's data model, so sheet 1's ace() reads
            // #NAME?.
            spread.Sheets.Count = 2;
            SheetView sheet = spread.Sheets[0];
            List<object[]> calls = new List<object[]>();
            ((DefaultSheetDataModel)sheet.Models.Data).AddCustomFunction("Ace", (ctx, args) =>
            {
                // The name matches whatever the case: "ace" and "ACE" both reach the function
                // registered as "Ace".
                calls.Add(new object[] { ctx, args });
                // A call with no arguments returns the N/A error, which the cell shows as "#N/A".
                return args.Length == 0 ? (object)CalcError.NotAvailable : 42;
            });
            sheet.Cells[0, 0].Value = 5;
            sheet.Cells[0, 1].Value = "s";
            sheet.Cells[3, 2].Formula = "ace(A1, \"bid\", A1:B2, C9, TRUE, ALPHA)";
            sheet.Cells[4, 2].Formula = "ACE()";
            spread.Sheets[1].Cells[0, 0].Formula = "ace()";
            sheet.RecalculateAll();
            spread.Sheets[1].RecalculateAll();

            // The first call comes from cell [3, 2], and its context reads "r4c3", one-based row
            // then column.
            Assert.Equal("r4c3", calls[0][0]);
            object[] args = (object[])calls[0][1];
            Assert.Equal(5.0, args[0]);
            Assert.Equal("bid", args[1]);
            // The range A1:B2 arrives as a two-dimensional array read row by row: A1 = 5, B1 =
            // "s", and the empty A2 and B2 as null.
            object[,] range = (object[,])args[2];
            Assert.Equal(new object[] { 5.0, "s", null, null }, range.Cast<object>());
            // The empty cell C9 arrives as null, TRUE as a bool and the bare name ALPHA as the
            // string "ALPHA".
            Assert.Null(args[3]);
            Assert.Equal(true, args[4]);
            Assert.Equal("ALPHA", args[5]);
            Assert.Equal(42.0, sheet.Cells[3, 2].Value);
            Assert.Equal("#N/A", sheet.Cells[4, 2].Text);
            Assert.Equal("#NAME?", spread.Sheets[1].Cells[0, 0].Text);
            CalcError e;
            Assert.True(CalcError.TryParse("#N/A", out e) && e.ToString() == CalcError.NotAvailable.ToString());
            Assert.False(CalcError.TryParse("N/A", out e));
        }

        [Fact]
        public void TypingInTheGridStoresFormulasAndValuesAndRaisesEditEvents()
        {
            FpSpread spread = new FpSpread();
            using (Show(spread))
            {
                DataGridView grid = Grid(spread);
                SheetView sheet = spread.ActiveSheet;
                List<string> events = new List<string>();
                spread.EditModeOn += (s, e) => events.Add("on");
                spread.EditModeOff += (s, e) => events.Add("off");
                spread.Change += (s, e) => events.Add("change " + e.Range);
                sheet.Cells[0, 0].Value = 4;

                // The DataGridView indexer takes the column first, so grid[1, 2] is sheet cell [2,
                // 1], shown as B3.
                grid.CurrentCell = grid[1, 2];
                Assert.True(grid.BeginEdit(true));
                grid.EditingControl.Text = "=A1*3";
                grid.EndEdit();
                Assert.Equal("A1*3", sheet.Cells[2, 1].Formula);
                // A1 is 4, so A1*3 shows as "12".
                Assert.Equal("12", grid[1, 2].FormattedValue);
                Assert.Equal(new[] { "on", "change B3", "off" }, events);
                Assert.Equal(2, sheet.ActiveRowIndex);
                Assert.Equal(1, sheet.ActiveColumnIndex);
                // Rows 0 to 2 hold data and column 1 is the last filled column.
                Assert.Equal(3, sheet.NonEmptyRowCount);
                Assert.Equal(1, sheet.GetLastNonEmptyColumn(NonEmptyItemFlag.Data));

                grid.BeginEdit(true);
                // Editing again shows the formula with its "=" put back.
                Assert.Equal("=A1*3", grid.EditingControl.Text);
                // Under the invariant culture the thousands separator parses, and storing a value
                // clears the formula.
                grid.EditingControl.Text = "1,500.5";
                grid.EndEdit();
                Assert.Equal("", sheet.Cells[2, 1].Formula);
                Assert.Equal(1500.5, sheet.Cells[2, 1].Value);

                // Escape drops the typing and ends the edit as a commit does.
                events.Clear();
                grid.BeginEdit(true);
                grid.EditingControl.Text = "9";
                // Escape goes through the grid's protected key processing, just as a real key
                // press would.
                grid.GetType().GetMethod("ProcessDataGridViewKey", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new KeyEventArgs(Keys.Escape) });
                Assert.Equal(new[] { "on", "off" }, events);
                Assert.False(grid.IsCurrentCellInEditMode);
                Assert.Equal(1500.5, sheet.Cells[2, 1].Value);

                grid.BeginEdit(true);
                // ISO date text is stored as a DateTime value.
                grid.EditingControl.Text = "2024-03-15";
                grid.EndEdit();
                Assert.Equal(new DateTime(2024, 3, 15), sheet.Cells[2, 1].Value);
            }
        }

        [Fact]
        public void ProtectedLockedCellsAreNotEdited()
        {
            FpSpread spread = new FpSpread();
            using (Show(spread))
            {
                DataGridView grid = Grid(spread);
                // Cells are locked by default, so protection blocks every cell except [0, 1].
                spread.ActiveSheet.Protect = true;
                spread.ActiveSheet.Cells[0, 1].Locked = false;
                Application.DoEvents();
                grid.CurrentCell = grid[0, 0];
                Assert.False(grid.BeginEdit(true));
                // grid[1, 0] is column 1, row 0: the unlocked cell.
                grid.CurrentCell = grid[1, 0];
                Assert.True(grid.BeginEdit(true));
                // Cancelling and ending the edit leaves edit mode before the form is disposed.
                grid.CancelEdit();
                grid.EndEdit();
            }
        }

        [Fact]
        public void ACellShowsItsOwnThenColumnRowSheetAndNamedStyleSettings()
        {
            FpSpread spread = new FpSpread();
            SheetView sheet = spread.ActiveSheet;
            DefaultSheetStyleModel model = (DefaultSheetStyleModel)sheet.Models.Style;
            StyleInfo baseStyle = new StyleInfo { ForeColor = Color.Red, HorizontalAlignment = CellHorizontalAlignment.Right };
            // "child" inherits from "base", so cell [1, 2] gets base's red text and right
            // alignment besides its own yellow.
            spread.NamedStyles.Add(new NamedStyle("base", null, baseStyle));
            spread.NamedStyles.Add(new NamedStyle("child", "base", new StyleInfo { BackColor = Color.Yellow }));
            // Row -1 with column -1 sets the sheet default, a row index with column -1 sets a
            // whole row, and row -1 with a column sets a whole column.
            model.SetDirectInfo(-1, -1, new StyleInfo { Font = new Font("Arial", 12) });
            model.SetDirectInfo(1, -1, new StyleInfo { BackColor = Color.Green, Locked = false });
            model.SetDirectInfo(-1, 2, new StyleInfo { BackColor = Color.Blue });
            sheet.Cells[1, 2].StyleName = "child";

            // The named style's yellow wins over both row 1's green and column 2's blue.
            Assert.Equal(Color.Yellow, sheet.Cells[1, 2].BackColor);
            Assert.Equal(Color.Red, sheet.Cells[1, 2].ForeColor);
            Assert.Equal(CellHorizontalAlignment.Right, sheet.Cells[1, 2].HorizontalAlignment);
            Assert.Equal(Color.Blue, sheet.Cells[0, 2].BackColor);
            Assert.Equal(Color.Green, sheet.Cells[1, 0].BackColor);
            Assert.False(sheet.Cells[1, 0].Locked);
            Assert.True(sheet.Cells[0, 0].Locked);
            // Cell [5, 5] has no settings of its own, so it takes the sheet's 12-point font.
            Assert.Equal(12f, sheet.Cells[5, 5].Font.Size);

            StyleInfo direct = model.GetDirectInfo(1, 2, null);
            // The direct info of [1, 2] reports the colours coming from its named style but not
            // the sheet font.
            Assert.True(direct.IsForeColorSet() && direct.IsBackColorSet() && !direct.IsFontSet());
            // Writing the info back directly clears the style name and keeps the yellow.
            model.SetDirectInfo(1, 2, direct);
            Assert.Null(model.GetDirectName(1, 2));
            Assert.Equal(Color.Yellow, sheet.Cells[1, 2].BackColor);
            model.SetDirectName(1, 2, "base");
            // Setting a name drops the directly set back colour.
            Assert.False(model.GetDirectInfo(1, 2, null).IsBackColorSet());
            // Row 1 is the first non-empty row; in it, column 2 is the first non-empty column and
            // none follows it.
            Assert.Equal(1, model.NextNonEmptyRow(-1));
            Assert.Equal(2, model.NextNonEmptyColumnInRow(1, -1));
            Assert.Equal(-1, model.NextNonEmptyColumnInRow(1, 2));
        }

        [Fact]
        public void SpansAreKeptAndFound()
        {
            SheetView sheet = new FpSpread().ActiveSheet;
            // The arguments are row, column, row count and column count: rows 2 to 3, columns 1 to
            // 3.
            sheet.AddSpanCell(2, 1, 2, 3);
            Assert.Equal(new CellRange(2, 1, 2, 3), sheet.GetSpanCell(3, 3));
            Assert.Null(sheet.GetSpanCell(4, 1));
            Assert.Equal(3, sheet.Cells[2, 1].ColumnSpan);
            // A covered cell that isn't the anchor reports a span of 1.
            Assert.Equal(1, sheet.Cells[3, 2].RowSpan);
            Assert.True(sheet.GetSpanCell(2, 1).Contains(new CellRange(2, 2, 2, 2)));
            sheet.RemoveSpanCell(2, 1);
            Assert.Null(sheet.GetSpanCell(3, 3));
        }

        [Fact]
        public void CheckboxAndComboCellsChangeTheValueKeepTheFormulaAndRaiseEvents()
        {
            FpSpread spread = new FpSpread();
            using (Show(spread))
            {
                SheetView sheet = spread.ActiveSheet;
                // Calculation is off, so clicking the checkbox changes the value without
                // re-evaluating its formula.
                sheet.AutoCalculation = false;
                DataGridView grid = Grid(spread);
                List<string> events = new List<string>();
                spread.ButtonClicked += (s, e) => events.Add("click " + e.Row + "," + e.Column);
                spread.ComboCloseUp += (s, e) => events.Add("combo " + e.Row + "," + e.Column);
                sheet.Cells[1, 1].CellType = new CheckBoxCellType { Caption = "on" };
                sheet.Cells[1, 1].Locked = false;
                sheet.Cells[1, 1].Formula = "acebutton(\"on\",\"checkbox\")";
                sheet.Cells[2, 1].CellType = new ComboBoxCellType { Items = new[] { "one", "two" }, ItemData = new[] { "1", "2" }, EditorValue = EditorValue.ItemData };
                sheet.Cells[0, 0].CellType = new ButtonCellType { Text = "Go" };
                Application.DoEvents();

                // The arguments are column, row and the click offset within the cell, so this
                // clicks checkbox cell [1, 1].
                Raise(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(1, 1, 3, 3, new MouseEventArgs(MouseButtons.Left, 1, 3, 3, 0)));
                Assert.Equal(true, sheet.Cells[1, 1].Value);
                Assert.Equal("acebutton(\"on\",\"checkbox\")", sheet.Cells[1, 1].Formula);
                Raise(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(0, 0, 3, 3, new MouseEventArgs(MouseButtons.Left, 1, 3, 3, 0)));
                // Choosing index 1 stores its ItemData "2" as the value, since EditorValue is
                // ItemData, while the text shows "two".
                spread.ChooseComboItem(2, 1, 1);
                Assert.Equal("2", sheet.Cells[2, 1].Value);
                Assert.Equal("two", sheet.Cells[2, 1].Text);
                Assert.Equal(new[] { "click 1,1", "click 0,0", "combo 2,1" }, events);
            }
        }

        [Fact]
        public void GeneralCellTypeFormatsWithItsFormatString()
        {
            // The second section of the format applies to negatives, so -1234.5 shows as
            // "(1,234.50)".
            GeneralCellType ct = new GeneralCellType { FormatString = "#,##0.00;(#,##0.00)" };
            Assert.False(ct.IsDateFormat);
            Assert.Equal("(1,234.50)", ct.Format(-1234.5));
            Assert.Equal("text", ct.Format("text"));
            ct.FormatString = "yyyy-MM-dd";
            Assert.True(ct.IsDateFormat);
            // Dates are passed as OLE Automation numbers and formatted with the date pattern.
            Assert.Equal("2024-03-05", ct.Format(new DateTime(2024, 3, 5).ToOADate()));
            // With no format string, 1/3 shows ten decimals.
            Assert.Equal("0.3333333333", new GeneralCellType().Format(1 / 3.0));
        }

        [Fact]
        public void CopyAndPasteMoveValuesFormulasStylesAndPasteCanBeUndone()
        {
            FpSpread spread = new FpSpread();
            SheetView sheet = spread.ActiveSheet;
            sheet.Cells[0, 0].Value = 1.0;
            sheet.Cells[1, 0].Value = 2.0;
            sheet.Cells[0, 1].Formula = "A1+$A$2";
            sheet.Cells[1, 1].BackColor = Color.Pink;
            sheet.Cells[5, 4].Value = "old";
            // The selection is rows 0 to 1 and columns 0 to 1, that is A1:B2.
            sheet.AddSelection(0, 0, 2, 2);
            sheet.ClipboardCopy();

            sheet.SetActiveCell(4, 3);
            // Running the paste through the undo manager records it, so the Undo below can reverse
            // it.
            spread.UndoManager.PerformUndoAction(new ClipboardPasteUndoAction(ClipboardPasteOptions.All));
            Assert.Equal(1.0, sheet.Cells[4, 3].Value);
            // Pasting at D5 moves the formula by 4 rows and 3 columns: relative A1 becomes D5 and
            // absolute $A$2 stays.
            Assert.Equal("D5+$A$2", sheet.Cells[4, 4].Formula);
            Assert.Equal(Color.Pink, sheet.Cells[5, 4].BackColor);
            // The empty source cell B2 overwrites "old" along with the pink background.
            Assert.Null(sheet.Cells[5, 4].Value);

            Assert.True(spread.UndoManager.Undo());
            Assert.Equal("old", sheet.Cells[5, 4].Value);
            Assert.Equal("", sheet.Cells[4, 4].Formula);
            Assert.NotEqual(Color.Pink, sheet.Cells[5, 4].BackColor);

            // The cut takes the selection that is still active, A1:B2.
            sheet.ClipboardCut();
            Assert.Null(sheet.Cells[0, 0].Value);
            sheet.SetActiveCell(10, 0);
            sheet.ClipboardPaste();
            // A2's 2.0 lands one row below the paste cell A11.
            Assert.Equal(2.0, sheet.Cells[11, 0].Value);
        }

        [Fact]
        public void ASnapshotPastedBackWithFormattingRestoresOnlyStyles()
        {
            SheetView sheet = new FpSpread().ActiveSheet;
            sheet.Cells[2, 2].ForeColor = Color.Red;
            RowClipInfoRange rows = null;
            ColumnClipInfoRange cols = null;
            // The range covers all of row 2 (column -1, count -1), so row clip info is returned.
            CellInfoRange saved = CellInfoRange.FromCellRange(sheet, new CellRange(2, -1, 1, -1), ref rows, ref cols);
            Assert.NotNull(rows);
            sheet.Cells[2, 2].ForeColor = Color.Blue;
            sheet.Cells[2, 5].BackColor = Color.Blue;
            sheet.Cells[2, 2].Value = "kept";

            DataObject data = new DataObject();
            data.SetData(saved);
            sheet.SetActiveCell(2, 0);
            // Pasting only formatting puts back the row's saved styles, including the default
            // background of [2, 5], and leaves values alone.
            sheet.ClipboardPaste(ClipboardPasteOptions.Formatting, data);
            Assert.Equal(Color.Red, sheet.Cells[2, 2].ForeColor);
            Assert.NotEqual(Color.Blue, sheet.Cells[2, 5].BackColor);
            Assert.Equal("kept", sheet.Cells[2, 2].Value);
        }

        [Fact]
        public void AMappedKeystrokeRunsItsActionThroughTheUndoManager()
        {
            FpSpread spread = new FpSpread();
            using (Show(spread))
            {
                // Tab separates the columns, so A1 gets 7 and B1 gets =A1*2, which is 14.
                Clipboard.SetText("7\t=A1*2\r\n");
                spread.GetActionMap().Put("paste", new ClipboardPasteUndoAction(ClipboardPasteOptions.All));
                spread.GetInputMap(InputMapMode.WhenFocused).Put(new Keystroke(Keys.V, Keys.Control), "paste");
                // The key press goes to the inner grid, which finds Ctrl+V in the focused input
                // map and runs the action mapped to "paste".
                Raise(Grid(spread), "OnKeyDown", new KeyEventArgs(Keys.V | Keys.Control));
                Assert.Equal(7.0, spread.ActiveSheet.Cells[0, 0].Value);
                Assert.Equal(14.0, spread.ActiveSheet.Cells[0, 1].Value);
                Assert.True(spread.UndoManager.CanUndo);
            }
        }

        [Fact]
        public void BorderEditorClosedWithOkSetsTheBorderOfTheSelectedCells()
        {
            FpSpread spread = new FpSpread();
            using (Show(spread))
            {
                SheetView sheet = spread.ActiveSheet;
                // The selection is rows 1 to 2 in column 1.
                sheet.AddSelection(1, 1, 2, 1);
                using (BorderEditor editor = new BorderEditor(spread))
                {
                    // ShowDialog blocks in a modal loop; the timer fires inside that loop, sets
                    // the sides and clicks OK, and it stops first so it fires only once.
                    Timer t = new Timer { Interval = 200 };
                    t.Tick += (s, e) =>
                    {
                        t.Stop();
                        editor.BorderColor = Color.Blue;
                        editor.TopSide = editor.BottomSide = true;
                        ((Button)editor.AcceptButton).PerformClick();
                    };
                    t.Start();
                    Assert.Equal(DialogResult.OK, editor.ShowDialog());
                }
                // The border flags are left, top, right and bottom, so only the top and bottom
                // sides are set.
                Assert.Equal(new LineBorder(Color.Blue, 1, false, true, false, true), sheet.Cells[2, 1].Border);
                Assert.Null(sheet.Cells[3, 1].Border);
            }
        }

        [Fact]
        public void CellRangesParseFromLabels()
        {
            CellRange r;
            // Dollar signs and case are ignored, and reversed corners become the top-left cell
            // with 3 rows and 2 columns.
            Assert.True(CellRange.TryParse("$B$3:a1", out r));
            Assert.Equal(new CellRange(0, 0, 3, 2), r);
            Assert.True(CellRange.TryParse("C:D", out r));
            // Whole columns use -1 for the row and the row count: column 2, two columns wide.
            Assert.Equal(new CellRange(-1, 2, -1, 2), r);
            Assert.True(CellRange.TryParse("r5c3", out r));
            // R1C1 labels are one-based, so "r5c3" is row 4, column 2, one cell.
            Assert.Equal(new CellRange(4, 2, 1, 1), r);
            Assert.False(CellRange.TryParse("5C", out r));
            SheetView sheet = new FpSpread().ActiveSheet;
            sheet.Cells["B3"].Value = "x";
            Assert.Equal("x", sheet.Cells[2, 1].Value);
            Assert.True(new CellRange(0, 0, 500, 26).IsValidRange(sheet, false));
            // 501 rows go past the sheet's 500 rows, the same count that AddRows later raises to
            // 502.
            Assert.False(new CellRange(0, 0, 501, 1).IsValidRange(sheet, false));
        }

        [Fact]
        public void InsertingAndRemovingRowsMovesCellsAndFormulaReferences()
        {
            SheetView sheet = new FpSpread().ActiveSheet;
            sheet.Cells[2, 0].Value = 3.0;
            sheet.Cells[0, 1].Formula = "A3*2+A1";
            // Two rows are inserted at row 1, so A3 moves to A5; the formula follows it, while A1
            // above the insert keeps its name.
            sheet.AddRows(1, 2);
            Assert.Equal(3.0, sheet.Cells[4, 0].Value);
            Assert.Equal("A5*2+A1", sheet.Cells[0, 1].Formula);
            Assert.Equal(502, sheet.RowCount);
            sheet.RemoveRows(4, 1);
            // Removing the row the reference points to turns it into #REF!.
            Assert.Equal("#REF!*2+A1", sheet.Cells[0, 1].Formula);
        }

        [Fact]
        public void SheetTabsZoomAndActiveSheetFollowTheSpread()
        {
            FpSpread spread = new FpSpread();
            using (Show(spread))
            {
                int changed = 0;
                spread.ActiveSheetChanged += (s, e) => changed++;
                spread.Sheets.Add(new SheetView("Data"));
                // Sheet names are found without regard to case.
                spread.Sheets["data"].ColumnCount = 3;
                spread.ActiveSheetIndex = 1;
                spread.ZoomFactor = 2;
                Application.DoEvents();
                DataGridView grid = Grid(spread);
                ToolStrip tabs = spread.Controls.OfType<ToolStrip>().Single();
                Assert.Equal(1, changed);
                Assert.Equal("Data", spread.ActiveSheet.SheetName);
                Assert.Equal(3, grid.ColumnCount);
                // A zoom factor of 2 doubles the width, so 128 here is twice 64.
                Assert.Equal(128, grid.Columns[0].Width);
                Assert.True(tabs.Visible);
                spread.TabStripPolicy = TabStripPolicy.Never;
                Assert.False(tabs.Visible);
                // A point just inside the headers hits cell [0, 0], one cell.
                Assert.Equal(new CellRange(0, 0, 1, 1), spread.GetCellFromPixel(0, 0, grid.RowHeadersWidth + 5, grid.ColumnHeadersHeight + 5));
            }
        }

        [Fact]
        public void StyleHousekeepingNamesEqualCellStylesOnceAndDropsUnusedOnes()
        {
            Solvelin.Ace.UI.SpreadControl ctl = new Solvelin.Ace.UI.SpreadControl();
            FpSpread spread = ctl.FpSpread;
            SheetView sheet = spread.ActiveSheet;
            spread.NamedStyles.Add(new NamedStyle("x-1", null, new StyleInfo { ForeColor = Color.Green }));
            sheet.Cells[1, 1].BackColor = Color.Pink;
            sheet.Cells[3, 2].BackColor = Color.Pink;
            sheet.Cells[4, 2].ForeColor = Color.Navy;

            // Cells with equal direct styles share one generated name, and "x-1", which no cell
            // uses, is dropped.
            ctl.StyleHelper.ClearTrash();
            Assert.Equal("ace-1-1", sheet.Cells[1, 1].StyleName);
            Assert.Equal("ace-1-1", sheet.Cells[3, 2].StyleName);
            Assert.Equal("ace-1-2", sheet.Cells[4, 2].StyleName);
            Assert.Equal(new[] { "ace-1-1", "ace-1-2" }, spread.NamedStyles.Cast<NamedStyle>().Select(n => n.Name));
            Assert.Equal(Color.Pink, sheet.Cells[3, 2].BackColor);
            // After renaming, the composite style still resolves to the cell's pink.
            Assert.Equal(Color.Pink, ctl.StyleHelper.GetCompositeStyle(1, 1).BackColor);
        }

        [Fact]
        public void TheModuleCellTypeTellsPercentAndDateFormatsAndFormatsWithThem()
        {
            Solvelin.Ace.UI.GenericCellType percent = new Solvelin.Ace.UI.GenericCellType(typeof(double), "0.00%");
            // The percent sign in the format marks the cell type as Percent, and 0.125 shows as
            // "12.50%".
            Assert.Equal(Solvelin.Ace.UI.CellDataType.Percent, percent.DataFmtType);
            Assert.Equal("12.50%", percent.Format(0.125));
            Solvelin.Ace.UI.GenericCellType date = new Solvelin.Ace.UI.GenericCellType(typeof(double), "dd/MM/yyyy");
            Assert.Equal(Solvelin.Ace.UI.CellDataType.DateTime, date.DataFmtType);
            Assert.Equal("05/03/2024", date.Format(new DateTime(2024, 3, 5).ToOADate()));
            Solvelin.Ace.UI.GenericCellType copy = (Solvelin.Ace.UI.GenericCellType)date.Clone();
            // A clone compares equal to its source and keeps the date format.
            Assert.True(copy.Equals(date) && copy.IsDateFormat);
        }
    }
}
