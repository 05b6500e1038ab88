/*
 * Tests of button cells and user fields, run against an FRSpread hosted in an XMziBar window. Each
 * test writes formulas into the active sheet and recalculates through the spread's non-public
 * DoCalculate. It clicks cells through FpSpread's non-public ClickCell, then checks cell values,
 * formulas, the last message AceMessageBox recorded and the records the Core keeps. xUnit builds a
 * new instance for each test, so each test gets its own window and spread. The Core client is a
 * shared instance, so stored user-field records and orders stay between tests.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.Misc;
using FieldInfo = Lanralin.Core.FieldInfo;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    // acebutton cells (J6-J11) and user fields (J51), driven through FRSpread in the host window.
    public class ButtonsTests : IDisposable
    {
        /// <summary>
        /// The host window: the constructor adds the spread to it, and the field test reads its
        /// Tools panel, whose tab pages are named after the tool type, hence the key
        /// "FieldChooser".
        /// </summary>
        readonly XMziBar m_Bar = new XMziBar();
        readonly FRSpread m_Frs = new FRSpread();

        /// <summary>
        /// The auto-answers make message boxes and the new-field wizard return at once, so no test
        /// blocks on a dialog.
        /// </summary>
        public ButtonsTests()
        {
            AceMessageBox.AutoAnswer = AceMessageBoxResult.OK;
            NewFieldWizard.AutoAnswer = DialogResult.OK;
            m_Bar.AddControl(m_Frs);
        }

        /// <summary>
        /// Only the wizard's auto-answer is reset here; the message box answer set in the
        /// constructor stays in place.
        /// </summary>
        public void Dispose()
        {
            NewFieldWizard.AutoAnswer = null;
            m_Bar.Dispose();
        }

        SheetView Sheet { get { return m_Frs.FpSpread.ActiveSheet; } }

        void Recalc()
        {
            // Reflection is needed because the method is non-public; if it is renamed, GetMethod
            // returns null and every test that recalculates fails here.
            typeof(FRSpreadBase).GetMethod("DoCalculate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_Frs, new object[] { true });
        }

        // A left click on the cell, as the grid makes it.
        void Click(int row, int column)
        {
            // Row and column are zero-based, so (0, 0) clicks A1.
            typeof(FpSpread).GetMethod("ClickCell", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_Frs.FpSpread, new object[] { row, column });
        }

        // Puts a button formula in A1, recalculates, clicks it and returns the message shown (or null).
        string ClickButton(string formula)
        {
            Sheet.Cells[0, 0].Formula = formula;
            Recalc();
            // Clearing first means a null return shows that the click itself showed no message.
            AceMessageBox.Show("", null); // (auto-answered) clears LastMessage
            Click(0, 0);
            return AceMessageBox.LastMessage;
        }

        /// <summary>
        /// A click toggles the checkbox: B1 reads "yes" after the first click and "no" after the
        /// second. The formula text never changes, so the state is kept outside the formula.
        /// </summary>
        [Fact]
        public void CheckboxClickReachesTheFormulasThatReadIt()
        {
            Sheet.Cells[0, 1].Formula = "IF(A1,\"yes\",\"no\")";
            ClickButton("acebutton(\"on\",\"checkbox\",FALSE)");
            Assert.IsType<CheckBoxCellType>(Sheet.Cells[0, 0].CellType);
            Assert.Equal("yes", Sheet.Cells[0, 1].Value);
            Click(0, 0);
            Assert.Equal("no", Sheet.Cells[0, 1].Value);
            Assert.Equal("acebutton(\"on\",\"checkbox\",FALSE)", Sheet.Cells[0, 0].Formula);
        }

        /// <summary>
        /// A2 starts at the first item's value, so B2 is 1*10 = 10. Choosing index 2 appends ";2"
        /// to the list string and selects "three--3", so B2 becomes 30.
        /// </summary>
        [Fact]
        public void ComboChoiceStaysInTheFormula()
        {
            Sheet.Cells[1, 0].Formula = "acebutton(\"pick\",\"combo\",\"one--1|two--2|three--3\")";
            Sheet.Cells[1, 1].Formula = "A2*10";
            Recalc();
            Assert.Equal(10.0, Convert.ToDouble(Sheet.Cells[1, 1].Value));
            m_Frs.FpSpread.ChooseComboItem(1, 0, 2);
            Assert.Equal("acebutton(\"pick\",\"combo\",\"one--1|two--2|three--3;2\")", Sheet.Cells[1, 0].Formula);
            Assert.Equal(30.0, Convert.ToDouble(Sheet.Cells[1, 1].Value));
        }

        /// <summary>
        /// The copy arguments come in source/target pairs: A3:B3 goes to D3:E3, and A4 goes to D4.
        /// D4 holds a checkbox, which cannot take "no bool", so it keeps TRUE. A single unpaired
        /// range gets one message, and a target at A501 gets another.
        /// </summary>
        [Fact]
        public void CopyButtonCopiesItsRangesAndSkipsValuesAControlCannotTake()
        {
            Sheet.Cells[2, 0].Value = 5;
            Sheet.Cells[2, 1].Value = "x";
            Sheet.Cells[3, 0].Value = "no bool";
            Sheet.Cells[3, 3].Formula = "acebutton(\"c\",\"checkbox\",TRUE)";
            Assert.Null(ClickButton("acebutton(\"copy\",\"copy\",\"A3:B3\",\"D3\",\"A4\",\"D4\")"));
            Assert.Equal(new object[] { 5, "x", true }, new[] { Sheet.Cells[2, 3].Value, Sheet.Cells[2, 4].Value, Sheet.Cells[3, 3].Value });

            Assert.Equal("מספר פרמטרים לא חוקיים", ClickButton("acebutton(\"copy\",\"copy\",\"A3:B3\")"));
            Assert.Equal("פרמטרים מחוץ לתחום הגליון", ClickButton("acebutton(\"copy\",\"copy\",\"A3\",\"A501\")"));
        }

        /// <summary>
        /// The "true" argument sets HideHeaders on the spread. An unknown function name is answered
        /// with a message.
        /// </summary>
        [Fact]
        public void CommandButtonRunsAMenuCommand()
        {
            ClickButton("acebutton(\"hide\",\"func\",\"menucommand\",\"HideHeaders\",\"true\")");
            Assert.True(m_Frs.HideHeaders);
            Assert.Equal("פקודה לא ידועה", ClickButton("acebutton(\"x\",\"func\",\"nosuch\")"));
        }

        /// <summary>
        /// The arguments are account 41, symbol, operation, order type, rate 100.5, amount 10 and
        /// source "btn-41". The stored record is read back by account and source, and its amount
        /// and rate come back as decimals.
        /// </summary>
        [Fact]
        public void OrderButtonSendsToTheTradingServerAndShowsItsReply()
        {
            string reply = ClickButton("acebutton(\"buy\",\"func\",\"submitorder\",\"41\",\"ALPHA\",\"buy\",\"limit\",\"100.5\",\"10\",\"btn-41\")");
            Assert.StartsWith("ok:", reply);
            Assert.Equal(new object[] { "ALPHA", "buy", 10m, 100.5m },
                new[] { "ordersymbol", "orderop", "orderamount", "orderrate" }.Select(f => AceBase.TradeHelper.GetAccountRecordFieldValue("41", "btn-41", f)));

            // The reply has the form "ok:<id>", so dropping the first three characters leaves the
            // order id. That id goes into the cancel formula unquoted, as a number.
            string id = reply.Substring(3);
            // The first cancel answers with the same "ok:<id>" text; a second cancel of the same
            // order is refused.
            Assert.Equal(reply, ClickButton("acebutton(\"c\",\"func\",\"cancelorder\",\"41\"," + id + ",\"ALPHA\")"));
            Assert.Equal("err: not active order", ClickButton("acebutton(\"c\",\"func\",\"cancelorder\",\"41\"," + id + ",\"ALPHA\")"));
        }

        [Fact]
        public void RunProgramButtonWorksOnlyOnAProtectedSheetAndReportsItsEnd()
        {
            Assert.Null(ClickButton("acebutton(\"run\",\"cmdwithtask\",\"/bin/true\")"));

            m_Frs.SetSheetProtected(true);
            Assert.Null(ClickButton("acebutton(\"run\",\"cmdwithtask\",\"/bin/true\")"));
            // Buttons are keyed by the one-based "r<row>c<column>" label, so A1 is "r1c1".
            var bi = m_Frs.FuncsExecuter.ButtonsInfo["r1c1"];
            // The loop waits up to 200 × 20 ms, pumping messages so the program's end can be
            // handled on this thread, until the button is enabled again.
            for (int i = 0; i < 200 && !bi.Enable; i++)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(bi.Enable);
            Assert.Equal("התוכנית /bin/true סיימה בהצלחה", AceMessageBox.LastMessage);
        }

        /// <summary>
        /// Clearing the active cell removes both the button cell type and the button's entry in
        /// ButtonsInfo.
        /// </summary>
        [Fact]
        public void StaleButtonGoesWhenItsCellChanges()
        {
            ClickButton("acebutton(\"hide\",\"func\",\"menucommand\",\"HideHeaders\",\"true\")");
            Assert.IsType<ButtonCellType>(Sheet.Cells[0, 0].CellType);
            Sheet.SetActiveCell(0, 0);
            m_Frs.SpreadControl.ClearCells();
            Assert.False(Sheet.Cells[0, 0].CellType is ButtonCellType);
            Assert.Empty(m_Frs.FuncsExecuter.ButtonsInfo);
        }

        /// <summary>
        /// Reads "userformula" records with ids 1, 2, 3 and so on until the Core answers with an
        /// element named Error. It returns the last record found, or null if id 1 is missing, so it
        /// relies on ids running on from 1 without gaps.
        /// </summary>
        static XElement LastStoredField()
        {
            XElement last = null;
            for (int i = 1; ; i++)
            {
                XElement e = CoreClient.Instance.GetUserMetadata("userformula", i.ToString(), UserActionType.Unknown);
                if (e.Name == "Error")
                    return last;
                last = e;
            }
        }

        /// <summary>
        /// Defining a field from A1, which holds 1+2, writes a newfield formula into A2 that wraps
        /// A1 in IF(ISERROR()), so A2 shows 3. The stored XML escapes the formula's quotes, so the
        /// search uses &amp;quot;. The field chooser then selects the new field, whose symbol is
        /// the formula's first argument.
        /// </summary>
        [Fact]
        public void DefineFieldStoresItInTheCoreAndShowsItInTheFieldChooser()
        {
            Sheet.Cells[0, 0].Formula = "1+2";
            Sheet.SetActiveCell(0, 0);
            m_Frs.DefineNewField();
            string formula = Sheet.Cells[1, 0].Formula;
            Assert.Matches("^newfield\\(\"user\\d+\",IF\\(ISERROR\\(A1\\),\"\",A1\\),\"UserField\\d+\",\"User field \\d+\",\"0.##\"\\)$", formula);
            Assert.Equal(3.0, Convert.ToDouble(Sheet.Cells[1, 0].Value));
            Assert.Contains(formula.Replace("\"", "&quot;"), LastStoredField().ToString());
            ListBox fields = ((FieldChooser)m_Bar.Tools.TabPages["FieldChooser"].Controls[0]).List;
            Assert.StartsWith("newfield(\"" + ((FieldInfo)fields.SelectedItem).FullSymbol + "\",", formula);

            // Editing the field: the hand-written form is rewritten in the module's own form.
            Sheet.Cells[1, 0].Formula = "NEWFIELD(\"mine\",A1,\"Mine\",\"My field\",\"0.0\")";
            Sheet.SetActiveCell(1, 0);
            m_Frs.DefineNewField();
            // The third argument makes the comparison ignore case.
            Assert.Equal("NEWFIELD(\"mine\",IF(ISERROR(A1),\"\",A1),\"Mine\",\"My field\",\"0.0\")", Sheet.Cells[1, 0].Formula, true);
            Assert.Equal("My field", ((FieldInfo)fields.SelectedItem).Header);

            // A field formula in a form the module does not read is left as it is.
            Sheet.Cells[1, 0].Formula = "NEWFIELD(\"mine\",A1)";
            // The active cell is still A2 from the step before.
            m_Frs.DefineNewField();
            Assert.Equal("NEWFIELD(\"mine\",A1)", Sheet.Cells[1, 0].Formula, true);
        }

        [Fact]
        public void StanceWithACompareFieldReadsBack()
        {
            // GetStance is static and non-public. "Rel:bid" parses into type Rel with compare
            // field "bid".
            Stance stance = (Stance)typeof(SpreadPseudoAuditor).GetMethod("GetStance", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { "Rel:bid" });
            Assert.Equal(StanceType.Rel, stance.Type);
            Assert.Equal("bid", stance.CompareField);
        }

        /// <summary>
        /// D4 is empty, so defining a field there only shows an explanation. A6 is asked about and
        /// confirmed with the Yes answer, and its field formula lands in A7. With two fields on the
        /// sheet, the empty cell then gets a different message.
        /// </summary>
        [Fact]
        public void DefineFieldExplainsEmptyCellsAndSheetsWithSeveralFields()
        {
            Sheet.SetActiveCell(3, 3);
            m_Frs.DefineNewField();
            Assert.StartsWith("על מנת להגדיר שדה חדש", AceMessageBox.LastMessage);

            Sheet.Cells[0, 0].Formula = "1+2";
            Sheet.Cells[5, 0].Formula = "4*2";
            Sheet.SetActiveCell(0, 0);
            m_Frs.DefineNewField();
            AceMessageBox.AutoAnswer = AceMessageBoxResult.Yes;
            Sheet.SetActiveCell(5, 0);
            m_Frs.DefineNewField();
            Assert.StartsWith("newfield(", Sheet.Cells[6, 0].Formula);

            Sheet.SetActiveCell(3, 3);
            m_Frs.DefineNewField();
            Assert.StartsWith("גיליון זה מכיל יותר מהגדרת שדה אחד.", AceMessageBox.LastMessage);
        }

        /// <summary>
        /// After A1 changes to 7*6, Save rewrites the sheet's field in the Core, and the newest
        /// record holds the new formula.
        /// </summary>
        [Fact]
        public void SaveOfASheetWithUserFieldsGoesToTheCore()
        {
            Sheet.Cells[0, 0].Formula = "1+2";
            Sheet.SetActiveCell(0, 0);
            m_Frs.DefineNewField();
            Sheet.Cells[0, 0].Formula = "7*6";
            Recalc();
            m_Frs.Save();
            XElement after = LastStoredField();
            Assert.Contains("7*6", after.ToString());

            // A sheet stored under an id keeps it, so each later save updates that record.
            int id = 1;
            // The loop stops at the highest id before the first gap, so id names the newest
            // record. That value is then put into the auditor's private field through reflection.
            while (CoreClient.Instance.GetUserMetadata("userformula", (id + 1).ToString(), UserActionType.Unknown).Name != "Error")
                id++;
            ((SpreadPseudoAuditor)typeof(FRSpread).GetField("m_SpreadPseudoAuditor", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(m_Frs)).UserFileId = id.ToString();
            m_Frs.Save();
            Sheet.Cells[0, 0].Formula = "6*6";
            Recalc();
            m_Frs.Save();
            Assert.Contains("6*6", CoreClient.Instance.GetUserMetadata("userformula", id.ToString(), UserActionType.Unknown).ToString());
        }
    }
}
