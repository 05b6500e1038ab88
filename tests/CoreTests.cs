/*
 * Tests of the Core client side: spreadsheet functions, simulator values, orders and cell helpers.
 * A SpreadFuncsExecuterClient answers later rather than at once. A first request returns
 * NotAvailable, AfterRecalc sends the pending requests, and SpreadHelper.Poll delivers the answers
 * and calls the holder's SpreadDataUpdated. Asking again then returns the data. Every test uses
 * the shared CoreClient instance, so a test that changes market data puts the old value back.
 */
using System;
using System.Reflection;
using System.Threading;
using FarPoint.CalcEngine;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.SpreadSheet;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// The smallest holder: always active, with a fixed file name. Updates counts the update
        /// calls, so a test can check that one poll gave one notice.
        /// </summary>
        class Holder : ISpreadFuncsExcuterHolder
        {
            public int Updates;
            public bool ActiveStatus { get { return true; } }
            public string LoadedFileName { get { return "test.ace"; } }
            public void SpreadDataUpdated() { Updates++; }
        }

        static CoreClient Core { get { return CoreClient.Instance; } }

        /// <summary>
        /// Asks once (not arrived yet), lets the Core answer, asks again.
        /// </summary>
        static object Ask(SpreadFuncsExecuterClient sfe, string func, params object[] args)
        {
            // The first call only registers the request; its NotAvailable result is ignored.
            sfe.GetFuncData(func, "r1c1", args);
            sfe.AfterRecalc();
            Core.SpreadHelper.Poll();
            return sfe.GetFuncData(func, "r1c1", args);
        }

        [Fact]
        public void AceFormulaShowsNAUntilPolledThenFollowsTheData()
        {
            var holder = new Holder();
            var sfe = new SpreadFuncsExecuterClient(Core, holder);
            var sheet = new SheetView();
            // Registers the custom functions on the sheet's data model, so the "ace" formula is
            // answered through this executer.
            SpreadFuncsFactory.LoadCustomFunctions(sheet.Models.Data as DefaultSheetDataModel, sfe);
            sheet.Cells[0, 0].Formula = "ace(\"SIGMA\",\"volume\")";

            sheet.RecalculateAll();
            Assert.Equal(CalcError.NotAvailable, sheet.Cells[0, 0].Value);

            sfe.AfterRecalc();
            Core.SpreadHelper.Poll();
            // One poll after one AfterRecalc gives exactly one update, and the next recalculation
            // shows the data.
            Assert.Equal(1, holder.Updates);
            sheet.RecalculateAll();
            Assert.Equal(602900.0, sheet.Cells[0, 0].Value);

            string old = "602900";
            try
            {
                Core.UpdateMarketValue("SIGMA", "volume", "603000");
                sfe.AfterRecalc();
                Core.SpreadHelper.Poll();
                Assert.Equal(2, holder.Updates);
                sheet.RecalculateAll();
                Assert.Equal(603000.0, sheet.Cells[0, 0].Value);
            }
            finally
            {
                // The volume is put back even if an assert fails, so later tests still read
                // 602900.
                Core.UpdateMarketValue("SIGMA", "volume", old);
                sfe.StopUpdates();
            }
        }

        [Fact]
        public void UnknownSymbolOrFieldStaysNA()
        {
            var sfe = new SpreadFuncsExecuterClient(Core, new Holder());
            // An unknown symbol, field or caption stays NotAvailable even after the poll, rather
            // than turning into an error value.
            Assert.Equal(CalcError.NotAvailable, Ask(sfe, "ace", "NOSUCH", "bid"));
            Assert.Equal(CalcError.NotAvailable, Ask(sfe, "ace", "ALPHA", "nosuchfield"));
            Assert.Equal(CalcError.NotAvailable, Ask(sfe, "acecaption", "nosuchfield"));
            sfe.StopUpdates();
        }

        [Fact]
        public void CoreFunctionsAnswerFromMarketData()
        {
            var sfe = new SpreadFuncsExecuterClient(Core, new Holder());
            // One query over three symbols with an account context, sorted by last in descending
            // order. So the sum is 45.2 + 101.5 + 250 = 396.7, and the volume-weighted average is
            // about 81471020 / 1139400 ≈ 71.503. A first index of 4, past the three listed
            // symbols, gives an empty string.
            const string grid = "select last from BETA, ALPHA, DELTA Context 'account:3' SORTBY last desc";
            Assert.Equal("Bid qty 2", Ask(sfe, "acecaption", "bidq2"));
            Assert.Equal(45.2, Ask(sfe, "ace", 1102.0, "last"));
            Assert.Equal("ALPHA", Ask(sfe, "AceList", grid, 2.0, 3.0));
            Assert.Equal("", Ask(sfe, "AceList", grid, 4.0, 3.0));
            Assert.Equal(250.0, Ask(sfe, "AceGrid", grid, 1.0, 3.0, "last"));
            Assert.Equal("account:3", Ask(sfe, "AceContext", grid));
            Assert.Equal(45.2 + 101.5 + 250, (double)Ask(sfe, "aceStat", grid, "last", "", ""), 6);
            Assert.Equal((45.2 * 871100 + 101.5 * 168200 + 250 * 100100) / (871100 + 168200 + 100100),
                (double)Ask(sfe, "aceStat", grid, "last", "Wavg", "volume"), 6);
            // The argument uses the group/id form that the parameter chooser lists from the
            // settings.
            Assert.Equal(10000.0, Ask(sfe, "AceParam", "risk/maxamount"));
            sfe.StopUpdates();
        }

        [Fact]
        public void SimulatorQueryReadsDepthWithHeadersAndSymbolColumn()
        {
            var values = new SimulatorItemValues(Core, "1103", "4");
            values.GetUpdates();
            Assert.Equal(12.345, values.GetFieldValue("ask"));
            Assert.Equal(600, values.GetFieldValue("bidq3"));
            Assert.Equal(12.295, values.GetFieldValue("bid5"));
            // A locale with a decimal comma reads the Core's dot decimals the same.
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes decimals with a comma, so this shows the Core's values are not read
            // through the thread's culture. The culture is restored in finally because it belongs
            // to the whole thread.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                values.GetUpdates();
                Assert.Equal(12.345, values.GetFieldValue("ask"));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }

            // A query naming an unknown symbol returns a non-empty Error.
            var resp = Core.GetClusterValues("select bid from NOSUCH HEADERS none, nototal");
            Assert.NotEqual("", resp.Error);
        }


        [Fact]
        public void TradeHelperKeepsOrdersAndAnswersStatusBySource()
        {
            // The order is later read back by source "src-31", the text after the semicolon in the
            // note. "hold" is refused with an exact message, and an unknown symbol with some
            // "err:" reply.
            string ret = AceBase.TradeHelper.SubmitOrder(31, "buy", "limit", "ALPHA", 10, 100m, "note;src-31");
            Assert.StartsWith("ok:", ret);
            int id = int.Parse(ret.Substring(3));
            Assert.Equal("err: bad operation", AceBase.TradeHelper.SubmitOrder(31, "hold", "limit", "ALPHA", 10, 100m, ""));
            Assert.StartsWith("err:", AceBase.TradeHelper.SubmitOrder(31, "buy", "limit", "NOSUCH", 10, 100m, ""));

            // An update keeps the same id and replaces the amount, 10 becoming 20.
            Assert.Equal("ok:" + id, AceBase.TradeHelper.UpdateOrder(31, id, "buy", "limit", "ALPHA", 20, 101m, "note;src-31"));
            Assert.Equal(20m, AceBase.TradeHelper.GetAccountRecordFieldValue("31", "src-31", "orderamount"));

            // The module's string call (DofiOrderInfo) reaches the Core, which asks the trading server.
            var sfe = new SpreadFuncsExecuterClient(Core, new Holder());
            ISpreadFuncsExecuter executer = sfe;
            // The same ask, poll, ask pattern as Ask, here through the interface and with no cell.
            executer.GetFuncData("DOFIORDERSTATUS", null, "31", "src-31", "orderstatus");
            sfe.AfterRecalc();
            Core.SpreadHelper.Poll();
            Assert.Equal("accepted", executer.GetFuncData("DOFIORDERSTATUS", null, "31", "src-31", "orderstatus"));
            sfe.StopUpdates();

            Assert.Equal("ok:" + id, AceBase.TradeHelper.CancelOrder(31, id, "ALPHA"));
            Assert.Equal("err: not active order", AceBase.TradeHelper.CancelOrder(31, id, "ALPHA"));
            // A source with no record returns null rather than an error string.
            Assert.Null(AceBase.TradeHelper.GetAccountRecordFieldValue("31", "other", "orderstatus"));
        }

        [Fact]
        public void ACellWaitingForNewDataKeepsItsLastValueForAWhile()
        {
            using (XMziBar bar = new XMziBar())
            {
                FRSpread sp = new FRSpread();
                bar.AddControl(sp);
                SheetView sheet = sp.FpSpread.ActiveSheet;
                MethodInfo calc = typeof(FRSpreadBase).GetMethod("DoCalculate", BindingFlags.Instance | BindingFlags.NonPublic);
                sheet.Cells[4, 3].Value = "GAMMA";
                sheet.Cells[4, 2].Formula = "ace(D5,\"low\")";
                // Binds the executer to this spread, so the DoCalculate calls send its requests
                // and the poll can answer them.
                sp.FuncsExecuter.SetCellFuncs(sp);
                calc.Invoke(sp, new object[] { true });
                Core.SpreadHelper.Poll();
                calc.Invoke(sp, new object[] { true });
                object low = sheet.Cells[4, 2].Value;
                Assert.IsType<double>(low);

                // Not answered yet: the settings' nicduration (2 s) keeps the last value.
                sheet.Cells[4, 3].Value = "OMEGA";
                calc.Invoke(sp, new object[] { true });
                Assert.Equal(low, sheet.Cells[4, 2].Value);
            }
        }

        [Fact]
        public void ComboButtonKeepsChosenItemInFormula()
        {
            var sfe = new SpreadFuncsExecuterClient(Core, new Holder());
            // The ";1" suffix selects the second item, so the button answers "2". Passing "1" to
            // FixComboboxFormulaSelItem writes ";0".
            Assert.Equal("2", sfe.GetFuncData("acebutton", "r2c3", new object[] { "pick", "combo", "one--1|two--2;1" }));

            string formula = ButtonInfo.FixComboboxFormulaSelItem("AceButton(\"pick\",\"combo\",\"one--1|two--2;1\")", "1");
            Assert.Equal("AceButton(\"pick\",\"combo\",\"one--1|two--2;0\")", formula);

            // Parsing is one-based and the constructor zero-based: r2c3 is (1, 2). So (2, 27)
            // becomes row 3 and column AB, since A is 0, Z is 25, AA is 26 and AB is 27.
            Assert.Equal(CellLocation.Parse("r2c3"), new CellLocation(1, 2));
            string label;
            Assert.True(DofiOrderManager.ExcelCellContextToLabel(new CellLocation(2, 27).GetLabel(), out label));
            Assert.Equal("AB3", label);
            sfe.StopUpdates();
        }
    }
}
