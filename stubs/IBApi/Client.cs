// Replaces the IB API, which no registry here serves: the client, its socket and its reader. It speaks
// real TCP to a workstation in a message format of this project's own (one JSON Message a line), so it
// talks to stubs/TwsStandIn, not to a real Trader Workstation.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;

namespace IBApi
{
    public class Message
    {
        public string Type;
        public int Id;
        public int Code;
        public string Text;
        public Contract Contract;
        public Order Order;
        public OrderState State;
        public double Filled;
        public double Remaining;
        public double AvgFillPrice;
        public int PermId;
        public int ParentId;
        public double LastFillPrice;
        public int ClientId;
        public string WhyHeld;

        // The next message, or null at the end of the connection.
        public static Message Read(TextReader reader)
        {
            string line = reader.ReadLine();
            return line == null ? null : JsonConvert.DeserializeObject<Message>(line);
        }

        public void Write(TextWriter writer)
        {
            lock (writer)
            {
                writer.WriteLine(JsonConvert.SerializeObject(this));
                writer.Flush();
            }
        }
    }

    public class EReaderMonitorSignal
    {
        private AutoResetEvent signaled = new AutoResetEvent(false);

        internal void issueSignal()
        {
            signaled.Set();
        }

        public void waitForSignal()
        {
            signaled.WaitOne();
        }
    }

    public class EClientSocket
    {
        internal IBClient client;
        private volatile TcpClient connection;
        private StreamWriter writer;

        internal EClientSocket(IBClient client)
        {
            this.client = client;
        }

        internal TcpClient Connection => connection;

        public void eConnect(string host, int port, int clientId)
        {
            try
            {
                var tcp = new TcpClient();
                tcp.Connect(host, port);
                writer = new StreamWriter(tcp.GetStream());
                connection = tcp;
                send(new Message { Type = "connect", ClientId = clientId });
            }
            catch (Exception ex)
            {
                // A failed connect is reported here with code 0 and the exception's text, where
                // the IB API reports its own connect-failure error code.
                client.error(-1, 0, ex.Message, ex);
            }
        }

        public bool IsConnected()
        {
            return connection != null;
        }

        public void eDisconnect()
        {
            close(connection);
        }

        // Ends that connection once, if it is still the current one, and tells the client.
        internal void close(TcpClient tcp)
        {
            lock (this)
            {
                if (tcp == null || tcp != connection) return;
                connection = null;
            }
            tcp.Close();
            client.connectionClosed();
        }

        public void reqOpenOrders()
        {
            send(new Message { Type = "reqOpenOrders" });
        }

        public void placeOrder(int id, Contract contract, Order order)
        {
            send(new Message { Type = "placeOrder", Id = id, Contract = contract, Order = order });
        }

        public void cancelOrder(int id)
        {
            send(new Message { Type = "cancelOrder", Id = id });
        }

        private void send(Message message)
        {
            try
            {
                message.Write(writer);
            }
            catch (Exception ex)
            {
                client.error(message.Id, 0, ex.Message, ex);
            }
        }
    }

    public class EReader
    {
        private EClientSocket socket;
        private EReaderMonitorSignal signal;
        private TcpClient connection;
        // What has arrived; null stands for the end of the connection.
        private ConcurrentQueue<Message> messages = new ConcurrentQueue<Message>();

        public EReader(EClientSocket socket, EReaderMonitorSignal signal)
        {
            this.socket = socket;
            this.signal = signal;
            connection = socket.Connection;
        }

        public void Start()
        {
            if (connection == null) return;
            var thread = new Thread(() =>
            {
                try
                {
                    var reader = new StreamReader(connection.GetStream());
                    Message message;
                    while ((message = Message.Read(reader)) != null)
                    {
                        messages.Enqueue(message);
                        signal.issueSignal();
                    }
                }
                catch (Exception) { }
                messages.Enqueue(null);
                signal.issueSignal();
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void processMsgs()
        {
            Message message;
            while (messages.TryDequeue(out message))
            {
                if (message == null)
                    socket.close(connection);
                else
                    socket.client.dispatch(message);
            }
        }
    }

    public class IBClient
    {
        public IBClient(EReaderMonitorSignal signal)
        {
            ClientSocket = new EClientSocket(this);
        }

        public EClientSocket ClientSocket { get; private set; }
        public int ClientId { get; set; }
        public int NextOrderId { get; set; }

        public event Action<int, int, string, Exception> Error;
        public event Action<int> NextValidId;
        public event Action ConnectionClosed;
        public event Action<int, Contract, Order, OrderState> OpenOrder;
        public event Action<string> ManagedAccounts;
        public event Action<int, string, double, double, double, int, int, double, int, string> OrderStatus;

        internal void error(int id, int errorCode, string message, Exception ex)
        {
            Error?.Invoke(id, errorCode, message, ex);
        }

        internal void connectionClosed()
        {
            ConnectionClosed?.Invoke();
        }

        internal void dispatch(Message m)
        {
            switch (m.Type)
            {
                case "error":
                    error(m.Id, m.Code, m.Text, null);
                    break;
                case "nextValidId":
                    NextOrderId = m.Id;
                    NextValidId?.Invoke(m.Id);
                    break;
                case "managedAccounts":
                    ManagedAccounts?.Invoke(m.Text);
                    break;
                case "openOrder":
                    OpenOrder?.Invoke(m.Id, m.Contract, m.Order, m.State);
                    break;
                case "orderStatus":
                    OrderStatus?.Invoke(m.Id, m.Text, m.Filled, m.Remaining, m.AvgFillPrice, m.PermId, m.ParentId, m.LastFillPrice, m.ClientId, m.WhyHeld);
                    break;
            }
        }
    }
}
