/*
 * Wraps one connection to a trading API endpoint described by a WorkStationInfo. The constructor
 * wires IBClient callbacks and starts a one-shot timer whose callback connects on a worker task
 * and spins a background reader thread. NextValidId marks the entry connected and requests open
 * orders. Errors and ConnectionClosed mark it disconnected and, in two cases, re-arm the timer for
 * a retry five seconds later. Order and status callbacks are forwarded through events that carry
 * this entry. Connection state, the account list and the master flag are exposed as notifying
 * properties for binding.
 */
using IBApi;
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace TradeManager
{
    public class WorkstationEntry : IDisposable, INotifyPropertyChanged
    {
        public WorkStationInfo workStationInfo { get; set; }

        /// <summary>
        /// Shared by IBClient and every EReader so the reader thread wakes when messages arrive.
        /// </summary>
        private EReaderMonitorSignal signal = new EReaderMonitorSignal();

        private bool _connected = false;

        public string ToolTipText { get; set; }

        private IBClient ibClient;
        private ObservableCollection<String> accountList = new ObservableCollection<string>();

        /// <summary>
        /// Delay in milliseconds before each reconnect attempt scheduled through connectTimer.
        /// </summary>
        int ReconnectTimeout = 5000;

        private Timer connectTimer;

        public event Action<String, int> OnlogMessage;
        public event Action<WorkstationEntry> OnCloseClient;
        public event Action<WorkstationEntry, int, Order, Contract, OrderState> OnOrder;
        public event Action<WorkstationEntry, int, string, double, double, double, int, int, double, int, string> OnStatus;

        public void ClearOnOrder()
        {
            OnOrder = null;
        }
        /// <summary>
        /// Runs on a thread-pool thread; the returned task is not awaited, so connection exceptions
        /// stay inside that task.
        /// </summary>
        private void TimerEvent(Object stateInfo)
        {
            ConnectSocket();
        }
        /// <summary>
        /// Each attempt takes the client id from ApiId first, so an edited id is used on the next
        /// reconnect. The connection and the reader run off the calling thread.
        /// </summary>
        private async Task ConnectSocket()
        {
            ibClient.ClientId = workStationInfo.ApiId;
            await Task.Run( ()=>
            {
                ibClient.ClientSocket.eConnect(workStationInfo.IPAddress, workStationInfo.Port, ibClient.ClientId);

                var reader = new EReader(ibClient.ClientSocket, signal);
                reader.Start();
                // Pumps messages only while the socket stays connected. IsBackground keeps this
                // thread from holding the process open at exit.
                var readerThread = new Thread(() =>
                {
                    while (ibClient.ClientSocket.IsConnected())
                    {
                        signal.waitForSignal();
                        reader.processMsgs();
                    }
                });
                readerThread.IsBackground = true;
                readerThread.Start();
            });
        }

        public void disconnect()
        {
            if (ibClient.ClientSocket.IsConnected())
                ibClient.ClientSocket.eDisconnect();
        }

        private void ibClient_Error(int id, int errorCode, string str, Exception ex)
        {
            // An exception from the client, such as a socket failure, drops the connection and
            // re-arms the one-shot timer so a reconnect runs after ReconnectTimeout.
            if (ex != null)
            {
                ToolTipText = "Error: " + ex.Message;
                NotifyPropertyChanged("ToolTipText");
                OnlogMessage?.Invoke(workStationInfo.Name + " " + ToolTipText, 1);
                        disconnect();
                        connectTimer.Change(ReconnectTimeout, 0);
            }
            else if ((id == 0) || (errorCode == 0))
            {
                Connected = false;
                ToolTipText = "Error: " + str + "\n";
                NotifyPropertyChanged("ToolTipText");
                OnlogMessage?.Invoke(workStationInfo.Name + " " + ToolTipText, 1);
                disconnect();
            }
            else
            {
                // Other errors are only logged: codes 2104 and 2106 at level 2, everything else at
                // level 1.
                int lg = 1;
                if ((errorCode == 2104) || (errorCode == 2106)) lg = 2;
                OnlogMessage?.Invoke(workStationInfo.Name + ": Code " + errorCode + ": " + str, lg);
            }
        }

        /// <summary>
        /// Receiving the first valid order id is what flips the state to connected; open orders are
        /// then requested so OnOrder reports existing orders.
        /// </summary>
        private void ibClient_NextValidId(int orderId)
        {
            Connected = true;
            ibClient.ClientSocket.reqOpenOrders();
        }

        private void ibClient_ConnectionClosed()
        {
            Connected = false;
            // The account list can be bound to the UI, so it is cleared on the UI dispatcher
            // thread rather than the callback thread.
            Application.Current.Dispatcher.Invoke(() => accountList.Clear());
            NotifyPropertyChanged("accountsList");
            // Schedules the next connection attempt ReconnectTimeout ms from now; period 0 keeps
            // the timer one-shot.
            connectTimer.Change(ReconnectTimeout, 0);
            OnlogMessage?.Invoke(workStationInfo.Name + " " + ToolTipText, 1);
            OnCloseClient?.Invoke(this);
        }

        /// <summary>
        /// With orderId 0 a new id is taken from NextOrderId, which is then incremented; e.g.
        /// NextOrderId 100 places order 100, returns 100 and leaves 101. A non-zero id is passed
        /// through, which modifies that order. Returns -1 without sending anything while
        /// disconnected.
        /// </summary>
        public int PlaceOrder(Order order, Contract contract, int orderId = 0)
        {
            int or_id = orderId;
            if (Connected)
            {
                if (orderId == 0)
                {
                    or_id = ibClient.NextOrderId;
                    ibClient.ClientSocket.placeOrder(ibClient.NextOrderId, contract, order);
                    ibClient.NextOrderId++;
                }
                else
                {
                    ibClient.ClientSocket.placeOrder(orderId, contract, order);
                }
                return or_id;
            }
            else return -1;
        }
        public void CancelOrder(int orderId)
        {
            if (Connected)
            {
                ibClient.ClientSocket.cancelOrder(orderId);
            }
        }
        public WorkstationEntry(WorkStationInfo info)
        {
            workStationInfo = info;
            ToolTipText = "Not connected";
            _connected = false;

            ibClient = new IBClient(signal);
            ibClient.Error += ibClient_Error;

            ibClient.NextValidId += ibClient_NextValidId;
            ibClient.ConnectionClosed += ibClient_ConnectionClosed;
            ibClient.OpenOrder += (int orderId, Contract contract, Order order, OrderState orderState) => 
            { 
                OnOrder?.Invoke(this, orderId, order, contract, orderState);
            };
            // The comma-separated list is split, with empty pieces and duplicates dropped; e.g.
            // "A,B,,A" yields A and B. A new collection replaces the old one, so the property
            // change tells bindings to pick up the new instance.
            ibClient.ManagedAccounts += (string accountsList) =>
           {
               string[] wsaccounts = accountsList.Split(',');
               accountList = new ObservableCollection<string>(wsaccounts.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList());
               NotifyPropertyChanged("accountsList");
           };
            ibClient.OrderStatus += (int orderId, string status, Double filled, Double remaining, Double avgFillPrice, int permId, int parentId, Double lastFillPrice, int clientId, string whyHeld) =>
            {
                OnStatus?.Invoke(this, orderId, status, filled, remaining, avgFillPrice, permId,
                parentId, lastFillPrice, clientId, whyHeld);
            };
            // Due time 0 and period 0 fire the callback once right away, which makes the first
            // connection attempt; retries re-arm it with Change.
            connectTimer = new Timer(new TimerCallback(TimerEvent));
            connectTimer.Change(0, 0);
        }

        /// <summary>
        /// Sets up no client or timer, so only the data-holding members are usable on this
        /// instance.
        /// </summary>
        public WorkstationEntry()
        {
            workStationInfo = new WorkStationInfo();
            ToolTipText = "Not connected";
            _connected = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(
            [CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void Dispose()
        {
            disconnect();
            connectTimer.Dispose();
        }
        public bool Connected
        {
            get => _connected;
            set
            {
                _connected = value;
                // ImageSource is computed from Connected, so its change is raised here as well.
                NotifyPropertyChanged("ImageSource");
                if (value)
                {
                    ToolTipText = "Connected";
                }
                else
                {
                    ToolTipText = "Not connected";
                }
                NotifyPropertyChanged("ToolTipText");
            }
        }
        public string ImageSource
        {

            get
            {
                if (Connected)
                    return "pack://application:,,,/Resources/plug_green.png";
                else
                    return "pack://application:,,,/Resources/plug_red.png";
            }
        }

        /// <summary>
        /// LinkImage depends on the master flag, so it is re-announced after the flag changes.
        /// </summary>
        public void setMaster(bool master)
        {
            workStationInfo.master = master;
            NotifyPropertyChanged("LinkImage");
        }

        public string LinkImage
        {
            get
            {
                if (workStationInfo.master)
                    return "pack://application:,,,/Resources/crown.png";
                else
                    return "pack://application:,,,/Resources/web-link.png";
            }
        }

        public ObservableCollection<string> accountsList
        {
            get
            {
                return accountList;
            }
        }
    }
}
