// A plain stand-in for one Trader Workstation (TWS), not the real one: it listens on 127.0.0.1:PORT,
// speaks the message format of stubs/IBApi, keeps the orders placed on it and tells every connected
// client about them. Lines typed on its console stand for the trader at that workstation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IBApi;

namespace TwsStandIn
{
    public class Workstation
    {
        private const string Usage = "order ACCOUNT BUY|SELL QTY SYMBOL TYPE [LMTPRICE] | modify ID QTY [LMTPRICE] | cancel ID";
        private TcpListener listener;
        private string accounts;
        private List<StreamWriter> clients = new List<StreamWriter>();
        // The open orders by id, each as its placeOrder message; the trader's own orders have negative ids.
        private Dictionary<int, Message> orders = new Dictionary<int, Message>();
        private int nextId;
        private int nextManualId = -1;
        private int nextPermId;

        public Workstation(int port, string accounts)
        {
            this.accounts = accounts;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Ids unlike those of a stand-in on another port, as each workstation keeps its own.
            nextId = nextPermId = Port * 10000;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; private set; }

        private void Accept()
        {
            while (true)
            {
                TcpClient tcp = listener.AcceptTcpClient();
                new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient tcp)
        {
            var reader = new StreamReader(tcp.GetStream());
            var writer = new StreamWriter(tcp.GetStream());
            int clientId = 0;
            try
            {
                Message m;
                while ((m = Message.Read(reader)) != null)
                {
                    lock (orders)
                    {
                        switch (m.Type)
                        {
                            case "connect":
                                clientId = m.ClientId;
                                Console.WriteLine("client " + clientId + " connected");
                                clients.Add(writer);
                                Send(new Message { Type = "nextValidId", Id = nextId }, writer);
                                Send(new Message { Type = "managedAccounts", Text = accounts }, writer);
                                break;
                            case "reqOpenOrders":
                                // Every open order goes to the asking client here, whoever placed
                                // it, and no end message follows; a real workstation answers with
                                // that client's own orders and then sends openOrderEnd.
                                foreach (Message o in orders.Values)
                                    Send(OpenOrder(o), writer);
                                break;
                            case "placeOrder":
                                m.ClientId = clientId;
                                Place(m);
                                break;
                            case "cancelOrder":
                                Cancel(m.Id, writer);
                                break;
                        }
                    }
                }
            }
            catch (Exception) { }
            lock (orders) clients.Remove(writer);
            tcp.Close();
            Console.WriteLine("client " + clientId + " disconnected");
        }

        private void Place(Message placed)
        {
            placed.Order.OrderId = placed.Id;
            placed.Order.PermId = nextPermId++;
            nextId = Math.Max(nextId, placed.Id + 1);
            orders[placed.Id] = placed;
            Submitted(placed);
        }

        // Prints the order and sends it Submitted to every client.
        private void Submitted(Message o)
        {
            Order order = o.Order;
            Console.WriteLine("order " + o.Id + ": " + order.Account + " " + order.Action + " " + order.TotalQuantity + " " + o.Contract.Symbol
                + " " + order.OrderType + " lmt " + order.LmtPrice + " aux " + order.AuxPrice + " ref " + order.OrderRef + " perm " + order.PermId);
            foreach (StreamWriter client in clients)
            {
                Send(OpenOrder(o), client);
                Send(Status(o, "Submitted"), client);
            }
        }

        private void Cancel(int id, StreamWriter requester)
        {
            Message o;
            if (!orders.TryGetValue(id, out o))
            {
                Console.WriteLine("no order " + id);
                if (requester != null)
                    Send(new Message { Type = "error", Id = id, Code = 1, Text = "No order with id " + id }, requester);
                return;
            }
            orders.Remove(id);
            Console.WriteLine("order " + id + " cancelled");
            foreach (StreamWriter client in clients)
                Send(Status(o, "Cancelled"), client);
        }

        private static Message OpenOrder(Message o)
        {
            return new Message { Type = "openOrder", Id = o.Id, Contract = o.Contract, Order = o.Order, State = new OrderState { Status = "Submitted" } };
        }

        private static Message Status(Message o, string status)
        {
            return new Message { Type = "orderStatus", Id = o.Id, Text = status, Remaining = o.Order.TotalQuantity, PermId = o.Order.PermId, ClientId = o.ClientId, WhyHeld = "" };
        }

        // A client that has gone is dropped by its own Serve.
        private static void Send(Message message, StreamWriter client)
        {
            try
            {
                message.Write(client);
            }
            catch (Exception) { }
        }

        // One line typed by the trader.
        public void Command(string line)
        {
            string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            lock (orders)
            {
                try
                {
                    Message o;
                    if (w.Length >= 6 && w[0] == "order")
                    {
                        var order = new Order { Account = w[1], Action = w[2], TotalQuantity = Number(w[3]), OrderType = w[5] };
                        if (w.Length > 6) order.LmtPrice = Number(w[6]);
                        Place(new Message { Id = nextManualId--, Contract = new Contract { Symbol = w[4], SecType = "STK", Exchange = "SMART" }, Order = order });
                    }
                    else if (w.Length >= 3 && w[0] == "modify" && orders.TryGetValue(int.Parse(w[1]), out o))
                    {
                        o.Order.TotalQuantity = Number(w[2]);
                        if (w.Length > 3) o.Order.LmtPrice = Number(w[3]);
                        Submitted(o);
                    }
                    else if (w.Length == 2 && w[0] == "cancel")
                        Cancel(int.Parse(w[1]), null);
                    else
                        Console.WriteLine(Usage);
                }
                catch (FormatException)
                {
                    Console.WriteLine(Usage);
                }
            }
        }

        private static double Number(string s)
        {
            return double.Parse(s, CultureInfo.InvariantCulture);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: TwsStandIn PORT ACCOUNT[,ACCOUNT...]");
                return;
            }
            var tws = new Workstation(int.Parse(args[0]), args[1]);
            Console.WriteLine("TWS stand-in on 127.0.0.1:" + tws.Port + ", accounts " + args[1]);
            string line;
            while ((line = Console.ReadLine()) != null)
                tws.Command(line);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
