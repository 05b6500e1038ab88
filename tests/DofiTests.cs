using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FarPoint.Win.Spread;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    // Orders from cells (J12-J19, J21, J22): a sheet loaded from a file, linked to an account in the terminal
    // window. The sheet is unsigned, so what lies behind the signature is started from DofiOrderManager.
    public class DofiTests : IDisposable
    {
        static int s_Account = 7100;
        readonly string m_Account = (++s_Account).ToString();
        readonly XMziBar m_Bar = new XMziBar();
        readonly FRSpread m_Frs = new FRSpread();
        readonly string m_File = Path.Combine(Path.GetTempPath(), "dofi-" + Guid.NewGuid() + ".ace");

        public DofiTests()
        {
            AceMessageBox.AutoAnswer = AceMessageBoxResult.OK;
            m_Bar.AddControl(m_Frs);
        }

        public void Dispose()
        {
            m_Bar.Dispose();
            File.Delete(m_File);
            AceMessageBox.AutoAnswer = null;
            AceBase.TradeHelper.Connected = true;
        }

        SheetView Sheet { get { return m_Frs.FpSpread.ActiveSheet; } }

        DofiOrderManager Dom { get { return m_Frs.FuncsExecuter.DofiOrderManager; } }

        object Cell(string label)
        {
            return Sheet.Cells[int.Parse(label.Substring(1)) - 1, label[0] - 'A'].Value;
        }

        void Recalc()
        {
            typeof(FRSpreadBase).GetMethod("DoCalculate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_Frs, new object[] { true });
        }

        /// <summary>Puts formulas in column A from A2 down, saves and reopens the sheet, links the account.</summary>
        void Open(params string[] formulas)
        {
            for (int i = 0; i < formulas.Length; i++)
                Sheet.Cells[i + 1, 0].Formula = formulas[i];
            Assert.True(m_Frs.SaveToFile(m_File, true));
            Assert.True(m_Frs.LoadFromFile(m_File));
            m_Bar.LinkAccount(m_Account);
            Recalc();
        }

        /// <summary>
        /// Runs a command that opens modal dialogs and answers each dialog, in turn, with a step, as a user
        /// would; a dialog still open after its step is closed.
        /// </summary>
        static void Drive(Action command, params Action<Form>[] steps)
        {
            var done = new HashSet<Form>();
            int step = 0;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(o => o.Visible && o.Modal && !done.Contains(o));
                if (f == null)
                    return;
                done.Add(f);
                if (step < steps.Length)
                    steps[step++](f);
                if (f.Visible)
                    f.Close();
            };
            timer.Start();
            try
            {
                command();
            }
            finally
            {
                timer.Dispose();
            }
            Assert.Equal(steps.Length, done.Count);
        }

        static Action<Form> Click(string button)
        {
            return f => ((Button)f.Controls.Find(button, true)[0]).PerformClick();
        }

        void WaitFor(string label, object value)
        {
            for (int i = 0; i < 50 && !value.Equals(Cell(label)); i++)
            {
                Thread.Sleep(100);
                Recalc();
            }
            Assert.Equal(value, Cell(label));
        }

        object LiveField(string cell, string field)
        {
            return AceBase.TradeHelper.GetAccountRecordFieldValue(m_Account, Dom.OrdersToSend[cell].Source, field);
        }

        // J12
        [Fact]
        public void OrderCellsShowTheirOrderText()
        {
            Open("DofiOrder(\"buy/limit\",10,\"ALPHA\",100)", "DofiOrderIf(TRUE,\"sell/limit\",5,\"BETA\",45.5,\"jumbo\")",
                "DofiOrder(\"buy/limit\",10)", "DofiOrderIf(FALSE,\"buy/limit\",10,\"ALPHA\")", "DofiOrder(\"buy/limit\",\"x\",\"ALPHA\",100)");
            Assert.Equal(new object[] { "T ALPHA buy 10 limit 100", "X BETA sell 5 limit 45.5 jumbo", "#N/A", "#N/A", "#N/A" },
                new[] { "A2", "A3", "A4", "A5", "A6" }.Select(Cell));
            Assert.Equal(2, Dom.OrdersToSend.Count);
        }

        // J12 error paths: no account, no file, no user id, then another account under the same manager.
        [Fact]
        public void OrderCellsNeedAccountFileAndUser()
        {
            Sheet.Cells[1, 0].Formula = "DofiOrder(\"buy/limit\",10,\"ALPHA\",100)";
            Recalc();
            Assert.Equal("DOrder!Err!No account", Cell("A2"));
            m_Bar.LinkAccount(m_Account);
            Assert.Equal("DOrder!Err!Not loaded from file", Cell("A2"));
            CoreClient.Instance.UserId = "";
            try
            {
                Open();
                Assert.Equal("DOrder!Err!No user name", Cell("A2"));
            }
            finally
            {
                CoreClient.Instance.UserId = null;
            }
            Recalc();
            Assert.Equal("T ALPHA buy 10 limit 100", Cell("A2"));
            m_Bar.LinkAccount("9999");
            Assert.Equal("DOrder!Err!Source params changed", Cell("A2"));
        }

        // J13, J18 live: the player's send button submits to the trading server; a changed amount updates
        // the order, amount 0 cancels it.
        [Fact]
        public void LiveOrdersAreSentUpdatedAndCancelled()
        {
            Open("DofiOrder(\"buy/limit\",10,\"ALPHA\",100)", "DofiOrderStatus(\"A2\",\"orderstatus\")",
                "DofiOrderStatus(\"A2\",\"orderamount\")", "DofiOrderStatus(\"A2\",\"orderactionret\")");
            Drive(() => Dom.SendOrdersToDofi(), Click("m_SendOrderBtn"));
            Recalc();
            string id = (string)LiveField("A2", "orderid");
            Assert.Equal(new object[] { "accepted", 10.0, "ok:" + id }, new[] { "A3", "A4", "A5" }.Select(Cell));

            Sheet.Cells[1, 0].Formula = "DofiOrder(\"buy/limit\",20,\"ALPHA\",101)";
            Recalc();
            Drive(() => Dom.SendOrdersToDofi(), Click("m_SendOrderBtn"));
            Recalc();
            Assert.Equal(new object[] { "accepted", 20.0, id }, new[] { Cell("A3"), Cell("A4"), LiveField("A2", "orderid") });
            Assert.Equal(101m, LiveField("A2", "orderrate"));

            Sheet.Cells[1, 0].Formula = "DofiOrder(\"buy/limit\",0,\"ALPHA\",101)";
            Recalc();
            string source = Dom.OrdersToSend["A2"].Source;
            Drive(() => Dom.SendOrdersToDofi(), Click("m_SendOrderBtn"));
            Assert.Equal("cancelled", AceBase.TradeHelper.GetAccountRecordFieldValue(m_Account, source, "orderstatus"));
            Assert.StartsWith("TOrders(TS:1,TC:1,TU:1,TF:0, TE:0, TN:2)", Dom.Statistic.ToString());
        }

        // J13: a submit refused while the trading server was away goes out when sent again.
        [Fact]
        public void RefusedSubmitIsSentAgain()
        {
            Open("DofiOrder(\"buy/limit\",10,\"ALPHA\",100)");
            Drive(() => Dom.SendOrdersToDofi(), f => { AceBase.TradeHelper.Connected = false; Click("m_SendOrderBtn")(f); });
            Assert.Equal("err: not connected", Dom.OrdersToSend["A2"].OrderRet);
            AceBase.TradeHelper.Connected = true;
            Drive(() => Dom.SendOrdersToDofi(), Click("m_SendOrderBtn"));
            Assert.Equal(10m, LiveField("A2", "orderamount"));
            // J17 with the server away again: the cancel player tells why it has nothing to send.
            Recalc();
            AceBase.TradeHelper.Connected = false;
            Drive(m_Frs.StopOrdersToDofi, f => { ((dofiOrderStopDialog)f).CancelOrders = true; Click("renewButton")(f); }, f => { });
            Assert.Equal("DOrder!Err!No Toren", AceMessageBox.LastMessage);
        }

        // J14: the robot sends silently, without the dialog; an unsigned sheet stops its send on recalculation.
        [Fact]
        public void RobotSendsSilently()
        {
            Sheet.Cells[0, 1].Value = 5;
            Open("DofiOrder(\"sell/limit\",B1,\"BETA\",46)");
            Dom.IsAutoPlay = true;
            Drive(() => Dom.SendOrdersToDofi());
            Assert.Equal(5m, LiveField("A2", "orderamount"));
            Sheet.Cells[0, 1].Value = 7;
            Recalc();
            Assert.Equal("חסרה חתימה לגליון", AceMessageBox.LastMessage);
            Assert.Equal(5m, LiveField("A2", "orderamount"));
            Drive(() => Dom.SendOrdersToDofi());
            Assert.Equal(7m, LiveField("A2", "orderamount"));
            AceBase.TradeHelper.Connected = false;
            Assert.Equal("DOrder!Err!No Toren", Dom.SendOrdersToDofi());
        }

        // J14: one player sends silently twice; a player with no manager sends nothing.
        [Fact]
        public void OnePlayerSendsSilentlyTwice()
        {
            Open("DofiOrder(\"sell/limit\",5,\"BETA\",46)");
            var player = new DofiOrdersPlayer { DofiOrderManager = Dom };
            Assert.Equal("", player.SendOrdersSilent());
            Sheet.Cells[1, 0].Formula = "DofiOrder(\"sell/limit\",7,\"BETA\",46)";
            Recalc();
            Assert.Equal("", player.SendOrdersSilent());
            Assert.Equal(7m, LiveField("A2", "orderamount"));
            using (var none = new DofiOrdersPlayer())
                Assert.Equal("", none.SendOrdersSilent());
        }

        // J15, J18, J21: the player sends to the simulator, the order fills from the market data, the status
        // cells read the simulated order, and buyamount shows the simulated holding.
        [Fact]
        public void SimulatedOrdersFillAndShowTheirStatusAndHolding()
        {
            Open("DofiOrder(\"buy/limit\",1500,\"ALPHA\",104)", "DofiOrderStatus(\"A2\",\"orderstatus\")",
                "DofiOrderStatus(\"A2\",\"orderfilledamount\")", "DofiOrderStatus(\"A2\",\"ordersubop\")", "ace(\"ALPHA\",\"buyamount\")");
            Drive(m_Frs.SendOrdersToSimulation, Click("m_SendOrderBtn"));
            WaitFor("A3", "filled");
            Assert.Equal(new object[] { 1500.0, "LMT" }, new[] { Cell("A4"), Cell("A5") });
            Assert.Null(AceBase.TradeHelper.GetAccountRecordFieldValue(m_Account, Dom.OrdersToSend["A2"].Source, "orderid"));
            Assert.NotEqual(1500.0, Cell("A6"));
            m_Frs.SetSimulationAmount(true);
            Recalc();
            CoreClient.Instance.SpreadHelper.Poll();
            WaitFor("A6", 1500.0);
        }

        // J16: a part-filled simulated order walks the depth once more.
        [Fact]
        public void FillSimulationPushesAPartFilledOrder()
        {
            Open("DofiOrder(\"buy/market\",10000,\"GAMMA\",\"-\")", "DofiOrderStatus(\"A2\",\"orderfilledamount\")");
            Drive(m_Frs.SendOrdersToSimulation, Click("m_SendOrderBtn"));
            WaitFor("A3", 3000.0);
            Drive(() => Dom.SendOrdersToFillSimulation(), Click("m_SendOrderBtn"));
            WaitFor("A3", 6000.0);
        }

        // J17 (slips C12): going back keeps the run; renewing with the cancel box ticked cancels the simulated
        // orders in the simulator and ends the run.
        [Fact]
        public void StopKeepsOrCancelsTheSimulatedOrders()
        {
            Open("DofiOrder(\"buy/limit\",10,\"ALPHA\",100)", "DofiOrderStatus(\"A2\",\"orderstatus\")");
            Drive(m_Frs.SendOrdersToSimulation, Click("m_SendOrderBtn"));
            WaitFor("A3", "accepted");
            int id = int.Parse(Dom.OrdersToSend["A2"].OrderId);
            Drive(m_Frs.StopOrdersToDofi, Click("closeButton"));
            Assert.True(Dom.IsSimulation);
            Assert.True(Dom.OrdersToSend["A2"].Submitted);
            Drive(m_Frs.StopOrdersToDofi, f => { ((dofiOrderStopDialog)f).CancelOrders = true; Click("renewButton")(f); }, Click("m_SendOrderBtn"));
            Assert.Equal("discarded", OrdersSimulator.Instance.GetDofiOrderStatus(int.Parse(m_Account), id, "orderstatus"));
            Assert.Equal(DateTime.MinValue, Dom.RunTime);
            Assert.False(Dom.IsSimulation);
        }

        // J19: stages only go forward and keep their extra arguments; run time and counters follow the sends.
        [Fact]
        public void StageFunctionsRunAForwardOnlyStageMachine()
        {
            Sheet.Cells[0, 1].Value = false;
            Open("DofiOrder(\"buy/limit\",10,\"ALPHA\",100)", "DofiSetStage(B1=FALSE,2,\"x\",5)", "DofiSetStage(B1=FALSE,1)",
                "DofiStage()", "DofiStage(2,2)", "DofiStage(1)", "DofiRunTime()", "DofiOrderCounters()", "DofiSetStage(B1,0)");
            Recalc();
            Assert.Equal(new object[] { 2.0, 5.0, false }, new[] { "A5", "A6", "A7" }.Select(Cell));
            Dom.IsAutoPlay = true;
            Dom.SendOrdersToDofi();
            Dom.IsAutoPlay = false;
            Recalc();
            Assert.Equal(Dom.RunTime, Cell("A8"));
            Assert.StartsWith("TOrders(TS:1,", (string)Cell("A9"));

            Sheet.Cells[0, 1].Value = true;
            Recalc();
            Assert.Equal(0, Dom.CurrentStage);
            Assert.Equal(DateTime.MinValue, Dom.RunTime);
            Recalc();
            Assert.Equal(0.0, Cell("A5"));
            Assert.Equal("Err: set stage 0, fatal error", Cell("A10"));
            Assert.Equal("ארעה שגיאה חמורה באיפוס שלב הוראות, כל ההוראות הקיימות נמחקו.", AceMessageBox.LastMessage);
        }

        // J22: an unsigned sheet or a wrong signature is refused with the code's messages; the program as
        // built is no developer version.
        [Fact]
        public void UnsignedSheetIsRefused()
        {
            Open("DofiOrder(\"buy/limit\",10,\"ALPHA\",100)");
            Assert.False(Dom.IsDevVer);
            Assert.False(m_Bar.CommandBar.Items["SendOrdersToDofi"].Enabled);
            m_Frs.SendOrdersToDofi();
            Assert.Equal("חסרה חתימה לגליון", AceMessageBox.LastMessage);
            Sheet.Cells[0, 0].Value = "not a signature";
            m_Frs.PlayRobot();
            Assert.Equal("חתימת הגליון לא תואמת", AceMessageBox.LastMessage);
            Assert.False(Dom.IsAutoPlay);
            Assert.False(Dom.OrdersToSend["A2"].Submitted);
            AceBase.TradeHelper.Connected = false;
            m_Frs.SendOrdersToDofi();
            Assert.Equal("חיבור לשרת מסחר לא פעיל", AceMessageBox.LastMessage);
        }
    }
}
