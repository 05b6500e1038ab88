/*
 * Exercises the order simulator shared through OrdersSimulator.Instance: orders are submitted,
 * filled against market depth in the background, queried field by field, updated, force-filled and
 * cancelled. Replies are strings, "ok:<id>" on success and "err: ..." otherwise. Fills happen
 * asynchronously, so the tests poll until the expected status appears. Each test uses its own
 * account number, since the simulator and CoreClient are singletons shared by the tests.
 */
using System;
using System.Threading;
using Lanralin.CoreClient;
using Xunit;

namespace Solvelin.Ace.Tests
{
    // Depth comes from stubs/Terminal/marketdata.csv through CoreClient.GetClusterValues.
    public class OrdersSimulatorTests
    {
        static OrdersSimulator Sim { get { return OrdersSimulator.Instance; } }

        /// <summary>
        /// Takes the id from an "ok:&lt;id&gt;" reply; any other reply fails the test at this
        /// point.
        /// </summary>
        static int Id(string reply)
        {
            Assert.StartsWith("ok:", reply);
            return int.Parse(reply.Substring(3));
        }

        /// <summary>
        /// Polls up to 40 times, 100 ms apart (about four seconds), and returns the last status
        /// read, so a timeout shows up as a mismatch in the caller's assertion.
        /// </summary>
        static object WaitStatus(int account, int id, string status)
        {
            for (int i = 0; i < 40 && !status.Equals(Sim.GetDofiOrderStatus(account, id, "orderstatus")); i++)
                Thread.Sleep(100);
            return Sim.GetDofiOrderStatus(account, id, "orderstatus");
        }

        [Fact]
        public void OrdersFillFromTheDepthOfTheMarketData()
        {
            const int acc = 501;
            // ALPHA asks 1000@102.25, 2000@103.75: a buy limit at 104 takes both levels.
            int buy = Id(Sim.SubmitOrder(acc, "buy", "limit", "ALPHA", 1500, 104, null));
            // BETA bids 50@45.1, 100@44.9: a sell walks down the bids.
            int sell = Id(Sim.SubmitOrder(acc, "sell", "limit", "BETA", 120, 44.9m, null));
            // Below the best ask: crosses no level.
            int rest = Id(Sim.SubmitOrder(acc, "buy", "limit", "ALPHA", 10, 100, null));
            // GAMMA has 3000 on the ask side in all.
            int big = Id(Sim.SubmitOrder(acc, "buy", "market", "GAMMA", 10000, 0, null));

            // The buy of 1500 fills as 1000 at 102.25 and 500 at 103.75, and the sell of 120 as 50
            // at 45.1 and 70 at 44.9, all within their limits.
            Assert.Equal("filled", WaitStatus(acc, buy, "filled"));
            Assert.Equal("filled", WaitStatus(acc, sell, "filled"));
            Assert.Equal("partfill", WaitStatus(acc, big, "partfill"));
            Assert.Equal("accepted", Sim.GetDofiOrderStatus(acc, rest, "orderstatus"));
            // The market order for 10000 takes all 3000 on the ask side and leaves 7000 open,
            // hence partfill.
            Assert.Equal(3000m, Sim.GetDofiOrderStatus(acc, big, "orderfilledamount"));
            Assert.Equal(7000m, Sim.GetDofiOrderStatus(acc, big, "orderleftamount"));
            Assert.Equal("ביצוע מלא::Up", Sim.GetDofiOrderStatus(acc, buy, "ordertradestatus"));
            Assert.Equal("LMT", Sim.GetDofiOrderStatus(acc, buy, "ordersubop"));

            var core = CoreClient.Instance;
            Assert.Equal(1500m, core.GetSimulationAmount(acc.ToString(), "ALPHA"));
            // Positions are signed: the buy puts 1500 into ALPHA and the sell leaves BETA at -120.
            Assert.Equal(-120m, core.GetSimulationAmount(acc.ToString(), "BETA"));

            // A forced fill walks the depth once more.
            Assert.Equal("ok:" + big, Sim.FillOrder(acc, big));
            // The forced fill is asynchronous too; another 3000 from the same depth takes the
            // GAMMA position from 3000 to 6000.
            for (int i = 0; i < 40 && core.GetSimulationAmount(acc.ToString(), "GAMMA") < 6000m; i++)
                Thread.Sleep(100);
            Assert.Equal(6000m, core.GetSimulationAmount(acc.ToString(), "GAMMA"));

            // An update replaces the order under a new id; a cancel discards it.
            int moved = Id(Sim.UpdateOrder(acc, rest, "buy", "limit", "ALPHA", 20, 101, null));
            Assert.Equal("discarded", Sim.GetDofiOrderStatus(acc, rest, "orderstatus"));
            Assert.Equal(20m, Sim.GetDofiOrderStatus(acc, moved, "orderamount"));
            Assert.Equal("ok:" + moved, Sim.CancelOrder(acc, moved, "ALPHA"));
            // Once cancelled, the order is no longer active, so a second cancel fails, and so does
            // an update of the fully filled buy.
            Assert.Equal("err: not active order", Sim.CancelOrder(acc, moved, "ALPHA"));
            Assert.Equal("err: not active order", Sim.UpdateOrder(acc, buy, "buy", "limit", "ALPHA", 1, 1, null));
        }

        [Fact]
        public void BadOrdersAreRejectedWithTheirErrors()
        {
            const int acc = 502;
            Assert.Equal("err: bad operation", Sim.SubmitOrder(acc, "hold", "limit", "ALPHA", 10, 100, null));
            // A mixed-case operation and sub-operation are accepted; the id just below the new one
            // is expected to hold the refused "hold" order, recorded as rejected.
            int next = Id(Sim.SubmitOrder(acc, "BUY", "Limit", "ALPHA", 10, 1, null));
            Assert.Equal("rejected", Sim.GetDofiOrderStatus(acc, next - 1, "orderstatus"));
            Assert.Equal("err: bad sub operation", Sim.SubmitOrder(acc, "buy", "stop", "ALPHA", 10, 100, null));
            Assert.Equal("err: bad amount/rate", Sim.SubmitOrder(acc, "buy", "limit", "ALPHA", 10, 0, null));
            Assert.Equal("err: empty operation", Sim.SubmitOrder(acc, "", "limit", "ALPHA", 10, 1, null));
            // Account 0 fails on submit and account 9503 fails on update; an id that was never
            // issued gives "bad order id" to fill and cancel, and null as its status.
            Assert.Equal("err: bad account/symbol", Sim.SubmitOrder(0, "buy", "limit", "ALPHA", 10, 1, null));
            Assert.Equal("err: bad account", Sim.UpdateOrder(9503, next, "buy", "limit", "ALPHA", 10, 1, null));
            Assert.Equal("err: bad order id", Sim.FillOrder(acc, 999999));
            Assert.Equal("err: bad order id", Sim.CancelOrder(acc, 999999, "ALPHA"));
            Assert.Null(Sim.GetDofiOrderStatus(acc, 999999, "orderstatus"));
        }
    }
}
