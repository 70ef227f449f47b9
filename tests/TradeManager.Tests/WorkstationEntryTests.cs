/*
 * Integration tests that run WorkstationEntry over real sockets. One test talks to an in-process
 * TwsStandIn Workstation that serves two accounts, and the other targets a port where nothing
 * listens. Events from the entry can arrive on other threads, so the tests collect them in
 * BlockingCollections and read them with timeouts.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IBApi;
using TwsStandIn;
using Xunit;

namespace TradeManager.Tests
{
    // Under Mono no test may let a connection close: WorkstationEntry's ConnectionClosed handler needs WPF.
    public class WorkstationEntryTests
    {
        [Fact]
        public void PlacesAndCancelsOrdersOnTheWorkstation()
        {
            var tws = new Workstation(0, "DU001,DU002");
            var orders = new BlockingCollection<Order>();
            var statuses = new BlockingCollection<string>();
            var we = new WorkstationEntry(new WorkStationInfo { Name = "tws", Port = tws.Port, ApiId = 3 });
            // Only the Submitted open-order callback is queued, so the take below waits until the
            // order reaches that state.
            we.OnOrder += (ws, id, order, contract, state) => { if (state.Status == "Submitted") orders.Add(order); };
            we.OnStatus += (ws, id, status, filled, remaining, avgFillPrice, permId, parentId, lastFillPrice, clientId, whyHeld) => statuses.Add(status);

            Assert.True(SpinWait.SpinUntil(() => we.Connected && we.accountsList.Count == 2, 5000));
            Assert.Equal(new[] { "DU001", "DU002" }, we.accountsList);

            int orderId = we.PlaceOrder(new Order { Account = "DU002", Action = "BUY", OrderType = "LMT", TotalQuantity = 3, LmtPrice = 10, OrderRef = "TM:1000:3" },
                new Contract { Symbol = "IBM" });
            Order placed;
            Assert.True(orders.TryTake(out placed, 5000));
            Assert.Equal(orderId, placed.OrderId);
            Assert.Equal("TM:1000:3", placed.OrderRef);
            Assert.NotEqual(0, placed.PermId);

            we.CancelOrder(orderId);
            string last;
            // Submitted statuses may still arrive before the cancel takes effect. The loop skips
            // them and requires the first other status to be Cancelled, with each wait capped at 5
            // s.
            do
            {
                Assert.True(statuses.TryTake(out last, 5000));
            } while (last == "Submitted");
            Assert.Equal("Cancelled", last);
        }

        [Fact]
        public void ReportsAWorkstationThatDoesNotAnswer()
        {
            // Binding to port 0 and then stopping the listener gives a loopback port that was free
            // a moment ago, so the connection attempt is expected to fail.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var logs = new BlockingCollection<string>();
            var we = new WorkstationEntry(new WorkStationInfo { Name = "gone", Port = port });
            we.OnlogMessage += (msg, type) => logs.Add(msg);

            string log;
            Assert.True(logs.TryTake(out log, 7000));   // the first try, or the retry 5 s later
            Assert.StartsWith("gone Error: ", log);
            Assert.False(we.Connected);
            // With no connection, PlaceOrder returns -1 instead of an order id.
            Assert.Equal(-1, we.PlaceOrder(new Order(), new Contract()));
            we.Dispose();
        }
    }
}
