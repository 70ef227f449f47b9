/*
 * Mirrors orders seen on a master workstation account into other accounts, following the
 * allocation picked in the window, and keeps those copies in line with the master. Each
 * WorkstationEntry added through AddWorkstationList reports open orders, order status and client
 * close through events, and these handlers read and write the TrackingOrders map under TraceLock.
 * A new master order is cloned per allocation detail with its quantity scaled, and each copy is
 * tagged "TM:<master PermId>:<multiplier>". A later event for a tracked master cancels its copies
 * and re-places them, and a master cancel cancels them all. Settings are read from settings.json
 * at construction and written back when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.IO;

using Newtonsoft.Json;

namespace TradeManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Allocation used when mirroring master orders; it is set only from the allocation list
        /// selection and stays null until something is picked.
        /// </summary>
        AllocationInfo SelAllocation = null;
        /// <summary>
        /// Builds a new order carrying only the fields that the switch lists for the source order's
        /// type. Quantity, account and reference come from the arguments, so a child gets its own
        /// scaled size and tag. An order type not listed in the switch yields an order with only
        /// Account and OrderRef set.
        /// </summary>
        private IBApi.Order CloneOrder(IBApi.Order order, double TotalQuantity, string Account, string OrderRef="")
        {
            IBApi.Order childOrder = new IBApi.Order();
            switch (order.OrderType)
            {
                case "LMT":
                    //ASSIGN LIMIT ORDER PARAMETERS HERE
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.LmtPrice = order.LmtPrice;
                    childOrder.DiscretionaryAmt = order.DiscretionaryAmt;
                    childOrder.SweepToFill = order.SweepToFill;
                    childOrder.AuctionStrategy = order.AuctionStrategy;
                    childOrder.BlockOrder = order.BlockOrder;
                    childOrder.Tif = order.Tif;
                    // Each tag/value pair is rebuilt into a new list so the child never shares the
                    // routing list object with the source order.
                    if (order.SmartComboRoutingParams != null)
                    {
                        childOrder.SmartComboRoutingParams = new List<IBApi.TagValue>();
                        foreach (IBApi.TagValue p in order.SmartComboRoutingParams)
                        {
                            childOrder.SmartComboRoutingParams.Add(new IBApi.TagValue(p.Tag,p.Value));
                        }
                    }
                    // Only each combo leg's Price is carried over; each leg is a new object added
                    // to the child's own leg list.
                    foreach (IBApi.OrderComboLeg l in order.OrderComboLegs)
                    {
                        childOrder.OrderComboLegs.Add(new IBApi.OrderComboLeg() { Price = l.Price});
                    }
                    break;
                case "MTL":
                    //ASSIGN MARKET TO LIMIT ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.LmtPrice = order.LmtPrice;
                    childOrder.Tif = order.Tif;
                    break;
                case "MKT":
                    //ASSIGN MARKET ORDER PARAMETERS HERE
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.AuxPrice = order.AuxPrice;
                    childOrder.Tif = order.Tif;
                    // Same per-item copy of the routing parameters as the limit case, so the lists
                    // stay separate.
                    if (order.SmartComboRoutingParams != null)
                    {
                        childOrder.SmartComboRoutingParams = new List<IBApi.TagValue>();
                        foreach (IBApi.TagValue p in order.SmartComboRoutingParams)
                        {
                            childOrder.SmartComboRoutingParams.Add(new IBApi.TagValue(p.Tag, p.Value));
                        }
                    }
                    break;
                case "MIT":
                    //ASSIGN MARKET IF TOUCHED ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.AuxPrice = order.AuxPrice;
                    break;
                case "MOC":
                    //ASSIGN MARKET ON CLOSE ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    break;
                case "PEG MKT":
                    //ASSIGN PEG TO MARKET ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.AuxPrice = order.AuxPrice;
                    break;
                case "PEG STK":
                    //ASSIGN PEG TO STOCK ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.LmtPrice = order.LmtPrice;
                    childOrder.Delta = order.Delta;
                    childOrder.StartingPrice = order.StartingPrice;
                    break;
                case "REL":
                    //ASSIGN RELATIVE ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.LmtPrice = order.LmtPrice;
                    childOrder.AuxPrice = order.AuxPrice;

                    break;
                case "BOX TOP":
                    //ASSIGN BOX TOP ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    break;
                case "LIT":
                    //ASSIGN LIMIT IF TOUCHED ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.AuxPrice = order.AuxPrice;
                    childOrder.LmtPrice = order.LmtPrice;
                    break;
                case "LOC":
                    //ASSIGN LIMIT ON CLOSE ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.LmtPrice = order.LmtPrice;

                    break;
                case "PASSV REL":
                    //ASSIGN PASSIVE RELATIVE ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.AuxPrice = order.AuxPrice;
                    break;
                case "PEG MID":
                    //ASSIGN PEG TO MIDPOINT ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.AuxPrice = order.AuxPrice;
                    childOrder.LmtPrice = order.LmtPrice;

                    break;
                case "MKT PRT":
                    //ASSIGN MARKET WITH PROTECTION ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    break;
                case "STP":
                    //ASSIGN STOP ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.AuxPrice = order.AuxPrice;

                    break;
                case "STP LMT":
                    //ASSIGN STOP LIMIT ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.AuxPrice = order.AuxPrice;
                    childOrder.LmtPrice = order.LmtPrice;

                    break;
                case "STP PRT":
                    //ASSIGN PROTECTED STOP ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.AuxPrice = order.AuxPrice;

                    break;
                case "TRAIL":
                    //ASSIGN TRAILING STOP ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.TrailingPercent = order.TrailingPercent;
                    childOrder.TrailStopPrice = order.TrailStopPrice;

                    break;
                case "TRAIL LIMIT":
                    //ASSIGN TRAILING STOP LIMIT ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.TrailingPercent = order.TrailingPercent;
                    childOrder.TrailStopPrice = order.TrailStopPrice;
                    childOrder.AuxPrice = order.AuxPrice;

                    break;
                case "REL + LMT":
                    //ASSIGN RELATIVE + LIMIT ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.LmtPrice = order.LmtPrice;
                    if (order.SmartComboRoutingParams != null)
                    {
                        childOrder.SmartComboRoutingParams = new List<IBApi.TagValue>();
                        foreach (IBApi.TagValue p in order.SmartComboRoutingParams)
                        {
                            childOrder.SmartComboRoutingParams.Add(new IBApi.TagValue(p.Tag, p.Value));
                        }
                    }
                    break;
                case "REL + MKT":
                    //ASSIGN RELATIVE + MARKET ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    if (order.SmartComboRoutingParams != null)
                    {
                        childOrder.SmartComboRoutingParams = new List<IBApi.TagValue>();
                        foreach (IBApi.TagValue p in order.SmartComboRoutingParams)
                        {
                            childOrder.SmartComboRoutingParams.Add(new IBApi.TagValue(p.Tag, p.Value));
                        }
                    }
                    break;
                case "VOL":
                    //ASSIGN VOLATILITY ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.Volatility = order.Volatility;
                    childOrder.VolatilityType = order.VolatilityType;
                    break;
                case "PEG BENCH":
                    //ASSIGN PEG TO BENCHMARK ORDER PARAMETERS
                    childOrder.OrderType = order.OrderType;
                    childOrder.Action = order.Action;
                    childOrder.TotalQuantity = TotalQuantity;
                    childOrder.StartingPrice = order.StartingPrice;
                    childOrder.IsPeggedChangeAmountDecrease = order.IsPeggedChangeAmountDecrease;
                    childOrder.PeggedChangeAmount = order.PeggedChangeAmount;
                    childOrder.ReferenceChangeAmount = order.ReferenceChangeAmount;
                    childOrder.ReferenceContractId = order.ReferenceContractId;
                    childOrder.ReferenceExchange = order.ReferenceExchange;
                    childOrder.StockRefPrice = order.StockRefPrice;
                    childOrder.StockRangeLower = order.StockRangeLower;
                    childOrder.StockRangeUpper = order.StockRangeUpper;
                    break;
            }
            // Set after the switch for every type, so even an unlisted order type still gets the
            // target account and tracking reference.
            childOrder.Account = Account;
            childOrder.OrderRef = OrderRef;
            return childOrder;
        }
        /// <summary>
        /// Points at AppSettings.Allocations from the constructor onward.
        /// </summary>
        public ObservableCollection<AllocationInfo> Allocations { get; set; }

        /// <summary>
        /// Appends one timestamped line to the log box. Level 1 paints it red, 2 green, and any
        /// other value white. It goes through Dispatcher.Invoke because the workstation event
        /// handlers that call it may run off the UI thread, and the call waits until the line is
        /// written.
        /// </summary>
        private void LogMsg(string msg, int err = 0)
        {
            this.Dispatcher.Invoke(() =>
            {
                TextRange tr = new TextRange(LogBox.Document.ContentEnd, LogBox.Document.ContentEnd);
                tr.Text = System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.ffff ") + msg + "\r";
                if (err == 1)
                {
                    tr.ApplyPropertyValue(TextElement.BackgroundProperty, System.Windows.Media.Brushes.Red);
                }
                else if (err == 2)
                {
                    tr.ApplyPropertyValue(TextElement.BackgroundProperty, System.Windows.Media.Brushes.Green);
                }
                else
                {
                    tr.ApplyPropertyValue(TextElement.BackgroundProperty, System.Windows.Media.Brushes.White);
                }
                LogBox.ScrollToEnd();
            });
        }
        /// <summary>
        /// Linear search for the first workstation whose configured name matches exactly, returning
        /// null when there is none; used to resolve the workstation names stored in allocations.
        /// </summary>
        private WorkstationEntry FindWSByName(string WSName)
        {
            foreach (WorkstationEntry w in WorkEntrys)
            {
                if (w.workStationInfo.Name == WSName)
                    return w;
            }
            return null;
        }
        /// <summary>
        /// Drops parent entries whose child dictionary is empty. The keys are copied with ToList
        /// first, because removing from a Dictionary while enumerating it throws.
        /// </summary>
        private void RemoveEmptyParents()
        {
            foreach (int key in TrackingOrders.Where(porder => porder.Value.Count == 0).Select(porder => porder.Key).ToList())
            {
                TrackingOrders.Remove(key);
            }

        }
        /// <summary>
        /// Searches every parent's children for one with this PermId and returns the last match, or
        /// null. Entries created by PlaceNewOrder keep permId 0 until their own Submitted event
        /// fills it in.
        /// </summary>
        private TraceOrder FindChildOrderPerm(int permId)
        {
            return TrackingOrders.SelectMany(porder => porder.Value, (porder, order) => new { porder, order })
                .Where(e => e.order.Value.permId == permId)
                .Select(e => e.order.Value).LastOrDefault();
        }
        /// <summary>
        /// Removes the last child whose PermId matches from its parent's dictionary, then prunes
        /// parents left empty. It does nothing to the children when nothing matches.
        /// </summary>
        private void RemoveChildOrderPerm(int permId)
        {
            var res = TrackingOrders.SelectMany(porder => porder.Value, (porder, order) => new { porder, order })
                .Where(e => e.order.Value.permId == permId)
                .Select(e => new { e.porder.Value, e.order.Key }).LastOrDefault();
            if (res != null) res.Value.Remove(res.Key);
            RemoveEmptyParents();
        }

        /// <summary>
        /// Forgets every tracked child that belongs to the given workstation without cancelling it.
        /// Pairs are materialised with ToList before removal, so the nested dictionaries are not
        /// changed mid-enumeration. Parent entries emptied here stay in the map.
        /// </summary>
        private void ClearEntrysByWe(WorkstationEntry we)
        {
            //Removing already external and child orders
            foreach (var e in TrackingOrders.SelectMany(porder => porder.Value, (porder, order) => new { porder, order })
                                            .Where(e => e.order.Value.we == we)
                                            .Select(e => new { e.porder.Value, e.order.Key }).ToList())
            {
                e.Value.Remove(e.Key);
            }
        }

        /// <summary>
        /// Treats the key as a master PermId: asks each child's workstation to cancel that child by
        /// its order id, then drops the whole parent entry. It does nothing for an unknown key.
        /// </summary>
        private void RemoveChildOrders(int parentOrder)
        {
            if (TrackingOrders.ContainsKey(parentOrder))
            {
                foreach (KeyValuePair<int, TraceOrder> order in TrackingOrders[parentOrder])
                {
                    order.Value.we.CancelOrder(order.Key);
                }
                TrackingOrders.Remove(parentOrder);
            }
        }
        /// <summary>
        /// Marks every child of a changed master as ToChange and cancels it. The re-place happens
        /// later, in the OnStatus handler, when each child's "Cancelled" status arrives, so the
        /// child entries are left in place here.
        /// </summary>
        private void ChangeChildOrdersAsync(int parentOrder)
        {
            if (TrackingOrders.ContainsKey(parentOrder))
            {
                foreach (KeyValuePair<int, TraceOrder> order in TrackingOrders[parentOrder])
                {
                    order.Value.state = POrderState.ToChange;
                    order.Value.we.CancelOrder(order.Key);
                }
            }
        }
        /// <summary>
        /// Sends the order through the workstation and records the returned order id under the
        /// master PermId, creating the parent and child entries as needed. Both callers hold
        /// TraceLock around this. The entry starts as Unknown with permId 0 and is completed when
        /// the child's own Submitted event comes back.
        /// </summary>
        private void PlaceNewOrder(WorkstationEntry wse, IBApi.Contract contract, IBApi.Order order, int QuantityMult, int ParentPermId)
        {
            var OrderKey = wse.PlaceOrder(order, contract, 0);
            if (!TrackingOrders.ContainsKey(ParentPermId))
            {
                TrackingOrders.Add(ParentPermId, new Dictionary<int, TraceOrder>());
            }
            if (!TrackingOrders[ParentPermId].ContainsKey(OrderKey))
            {
                TrackingOrders[ParentPermId].Add(OrderKey, new TraceOrder());
            }

            TrackingOrders[ParentPermId][OrderKey].state = POrderState.Unknown;
            TrackingOrders[ParentPermId][OrderKey].QtyMult = QuantityMult;
            TrackingOrders[ParentPermId][OrderKey].AccountName = order.Account;
            TrackingOrders[ParentPermId][OrderKey].we = wse;
            LogMsg("ADD_ORDER_PLACE id:" + OrderKey.ToString()
                     + " Acc:" + order.Account + " we:" + wse.workStationInfo.Name + " Qty:" + order.TotalQuantity + " PermId:" + ParentPermId
                    , 0);

        }
        /// <summary>
        /// Registers a workstation and attaches the log, order, status and close handlers to it.
        /// Last() is the entry just added, so each handler's ws argument refers back to its own
        /// workstation.
        /// </summary>
        private void AddWorkstationList(WorkstationEntry we)
        {
            WorkEntrys.Add(we);
            WorkEntrys.Last().OnlogMessage += (msg, type) =>
            {
                LogMsg(msg, type);
            };
            // Handles each open-order event. A Submitted or PreSubmitted order goes through three
            // checks in order. It may be one of our tagged children, which is recorded. It may be
            // a tracked master that changed, whose children are then cancelled for re-placement.
            // Otherwise it may be a new order on the master workstation and account, which is then
            // allocated.
            WorkEntrys.Last().OnOrder += (ws, orderId, order, contract, state) =>
            {
                string s_msg = "OpenOrder. we: " + ws.workStationInfo.Name + " ID: " + orderId + ", " + contract.Symbol + ", " + contract.SecType + " @ " + contract.Exchange + ": " +
                    order.Action + ", " + order.OrderType + " " + order.TotalQuantity + ", " + state.Status + ", Ref: " + order.OrderRef + ", Wrn:" + state.WarningText;
                if (order.WhatIf)
                {
                    s_msg = s_msg + "What-If. ID: " + orderId;

                }
                LogMsg(s_msg, 0);

                // Only Submitted and PreSubmitted events drive tracking; any other status is just
                // logged.
                if (state.Status == "Submitted" | state.Status == "PreSubmitted")
                {
                    //Adding order by TM API Order reference as CHILD and Save PermId as PARENT if event goes from TWS
                    try
                    {
                        // A child tag looks like "TM:5001:3", with master PermId 5001 and
                        // multiplier 3. A null OrderRef, a tag with too few parts, or a part that
                        // isn't a number throws, and the catch below lets the event go on as a
                        // foreign order.
                        var parsedOrderRef = order.OrderRef.Split(new[] { ':' });
                        if (parsedOrderRef[0] == "TM")
                        {
                            // The master PermId from the tag is the parent key, the same key
                            // PlaceNewOrder used when it sent this child.
                            var masterOrderId = Convert.ToInt32(parsedOrderRef[1]);
                            lock (TraceLock)
                            {
                                if (!TrackingOrders.ContainsKey(masterOrderId))
                                {
                                    TrackingOrders.Add(masterOrderId, new Dictionary<int, TraceOrder>());
                                }
                                if (!TrackingOrders[masterOrderId].ContainsKey(order.OrderId))
                                {
                                    TrackingOrders[masterOrderId].Add(order.OrderId, new TraceOrder() { we = ws });
                                }
                                TrackingOrders[masterOrderId][order.OrderId].state = POrderState.Submitted;
                                // The multiplier is read back from the tag, so the child entry
                                // keeps its quantity ratio even if this event created it.
                                TrackingOrders[masterOrderId][order.OrderId].QtyMult = Convert.ToInt16(parsedOrderRef[2]);
                                // Storing the PermId here is what lets FindChildOrderPerm find
                                // this child when its status later turns to Cancelled.
                                TrackingOrders[masterOrderId][order.OrderId].permId = order.PermId;
                                TrackingOrders[masterOrderId][order.OrderId].AccountName = order.Account;
                                TrackingOrders[masterOrderId][order.OrderId].we = ws;
                            }
                            LogMsg("ADD_ORDER id:" + order.OrderId.ToString()
                                               + " Acc:" + order.Account + " we:" + ws.workStationInfo.Name + " Qty:" + TrackingOrders[masterOrderId][order.OrderId].QtyMult + " PermId:" + order.PermId
                                              , 0);
                            // Our own children stop here, so they are never treated as masters and
                            // allocated again.
                            return;
                        }
                    }
                    catch (Exception) { Console.WriteLine("ex"); } //not ours order

                    //Cancel related orders if external events for CHILD - (partial cancel or some resolve)
                    lock (TraceLock)
                    {
                        // The first event for a master order finds no entry, because its children
                        // are keyed under its PermId only after allocation. A later event for the
                        // same PermId therefore means the master changed, and its children are
                        // cancelled for re-placement.
                        if (TrackingOrders.ContainsKey(order.PermId))
                        {
                            // There is one slot for the pending change, holding the master's
                            // PermId, contract and order. A later change overwrites it before
                            // earlier cancels are processed. These values must be set before the
                            // cancels go out, since the status handler reads them.
                            cngMasterOrderId = order.PermId;
                            cngContract = contract;
                            cngOrder = order;
                            ChangeChildOrdersAsync(order.PermId);
                            return;
                        }
                    }
                    //Parent AutoResolve if needed
                    if (SelAllocation != null && (ws.workStationInfo.Name == SelAllocation.MasterWSName))
                    {
                        // Child quantities are this master quantity times each detail's amount.
                        // For example, 100 × 2 gives 200.
                        double TotalQuantity = order.TotalQuantity;
                        // The master PermId becomes the middle part of each child's "TM:" tag.
                        string OrderPreRef = order.PermId.ToString();
                        if (order.Account == SelAllocation.MasterAccName)
                        {
                            // Each master-account order counts cntr down from its initial 5. When
                            // it reaches zero the window is closed on the UI thread, and the
                            // allocation below still runs for this order.
                            cntr--;
                            if (cntr <= 0)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    this.Close();
                                });
                            }
                            // With confirmation on, a blocking Yes/No box is shown on the UI
                            // thread. The result starts as No, so the order is skipped unless the
                            // user answers Yes.
                            if (AppSettings.QuestionAsk == true)
                            {
                                System.Windows.MessageBoxResult mbr = MessageBoxResult.No;
                                this.Dispatcher.Invoke(() =>
                                {

                                    string s = contract.Symbol + ", " + contract.SecType + " @ " + contract.Exchange + ": " +
                                    order.Action + ", " + order.OrderType + " " + order.TotalQuantity;
                                    string s1 = Properties.Resources.willallocate + " " + Environment.NewLine + s
                                    + Environment.NewLine + Properties.Resources.Allocation + " " + SelAllocation.AllocationName + Environment.NewLine;
                                    Application.Current.MainWindow.Show();
                                    mbr = MessageBox.Show(Application.Current.MainWindow, s1, Properties.Resources.confirmcaption,
                                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                                });
                                if (mbr == MessageBoxResult.No) return;
                            }
                            // Проходим по всем терминалам для размещения ордера
                            foreach (WSAllocationInfo ai in SelAllocation.Allocations)
                            {
                                // Allocation entries whose workstation name matches no registered
                                // workstation are logged and skipped.
                                WorkstationEntry wse = FindWSByName(ai.WSName);
                                if (wse != null)
                                {
                                    // Проходим по всем аккаунтам размещения
                                    foreach (AllocationDetail ad in ai.Details)
                                    {
                                        // Details for the master account itself are skipped, so
                                        // the master order is not duplicated into its own account.
                                        if (ad.accountName != SelAllocation.MasterAccName)
                                        {
                                            lock (TraceLock)
                                            {
                                                // Each child is cloned and placed under the lock, so
                                                // its tracking entry exists before the same handler
                                                // can process its Submitted event.
                                                var childOrder = CloneOrder(order,
                                                    TotalQuantity * ad.amount,
                                                    ad.accountName, "TM:" + OrderPreRef + ":" + ad.amount);
                                                // Размещаем новый ордер
                                                PlaceNewOrder(wse, contract, childOrder, ad.amount, order.PermId);
                                            }
                                        }
                                    }
                                }
                                else
                                    LogMsg("Can`t find TWS name: " + ai.WSName, 0);
                            }
                            Console.Write("Master account");
                        }
                    }



                }

            };
            // Handles each status event. A Cancelled status for a tracked child either re-places
            // it at the pending changed size or simply forgets it. A Cancelled status for any
            // other PermId is treated as a master cancel and cancels all of that master's
            // children. The whole handler runs under TraceLock.
            WorkEntrys.Last().OnStatus += (ws, orderId, status, filled, remaining, avgFillPrice, permId, parentId, lastFillPrice, clientId, whyHeld) =>
            {
                string s_msg = "OrderStatus. we: " + ws.workStationInfo.Name + " ID: " + orderId + ", Status: " + status + ", Filled:" + filled + ", Remaining: " + remaining + ", AvgFillPrice: " + avgFillPrice + ", PermId: " + permId
                    + ", ParentId: " + parentId + ", LastFillPrice: " + lastFillPrice + ", ClientId: " + clientId + ", WhyHeld: " + whyHeld;
                LogMsg(s_msg, 0);
                lock (TraceLock)
                {
                    if (status == "Cancelled")
                    {
                        TraceOrder tOrder = FindChildOrderPerm(permId);
                        if (tOrder != null)
                        {
                            // A child cancelled by ChangeChildOrdersAsync is re-placed on the
                            // workstation that reported the cancel, at the changed master quantity
                            // times its multiplier. For example, a master changed to 150 with
                            // QtyMult 2 gives 300. The new order is tagged with the same master
                            // PermId.
                            if (tOrder.state == POrderState.ToChange)
                            {

                                LogMsg("PLACE " + cngOrder.Account + " Qty " + cngOrder.TotalQuantity);
                                var childOrder = CloneOrder(cngOrder,
                                                tOrder.QtyMult * cngOrder.TotalQuantity,
                                                tOrder.AccountName, "TM:" + cngMasterOrderId + ":" + tOrder.QtyMult);

                                PlaceNewOrder(ws, cngContract, childOrder, tOrder.QtyMult, cngMasterOrderId);
                            }
                            // The old child is removed by its PermId. The re-placed order still
                            // has permId 0, so the last-match lookup in RemoveChildOrderPerm does
                            // not pick it.
                            tOrder.state = POrderState.Cancelled;
                            RemoveChildOrderPerm(permId);
                        }
                        else
                        {
                            // No child has this PermId, so it is taken as a master being
                            // cancelled. RemoveChildOrders does nothing if no children are keyed
                            // under it.
                            RemoveChildOrders(permId);
                        }
                    }

                }
            };
            // When a workstation's client closes, its children are dropped from tracking so later
            // lookups don't reach a closed connection.
            WorkEntrys.Last().OnCloseClient += (ws) =>
              {
                  lock (TraceLock)
                  {
                      ClearEntrysByWe(ws);
                  }
              };
        }
        /// <summary>
        /// Workstations in the window. Their WorkStationInfo objects are written back to settings
        /// on close.
        /// </summary>
        public ObservableCollection<WorkstationEntry> WorkEntrys { get; set; } = new ObservableCollection<WorkstationEntry>();
        /// <summary>
        /// Replaced by the deserialized settings in the constructor when settings.json exists;
        /// otherwise these defaults are used and saved on close.
        /// </summary>
        public AppSettings AppSettings = new AppSettings();
        /// <summary>
        /// Cleared on close so the Deactivated handler stops re-showing the window during shutdown.
        /// </summary>
        Boolean notClosing = true;

        /// <summary>
        /// Guards TrackingOrders and the pending-change fields across workstation event callbacks.
        /// </summary>
        object TraceLock = new object();
        public string login="";
        public string pwd="";
        /// <summary>
        /// Countdown of master-account orders; the window closes when it reaches zero.
        /// </summary>
        public int cntr=5;
        /// <summary>
        /// Unknown is set when an order is placed, Submitted when its event comes back, ToChange
        /// when it is cancelled for re-placement, and Cancelled once its cancel is confirmed.
        /// </summary>
        enum POrderState { Unknown, Submitted, Cancelled, ToChange };
        /// <summary>
        /// Tracking record for one child order: its workstation, its state, its quantity
        /// multiplier, its PermId and its target account.
        /// </summary>
        class TraceOrder
        {
            public WorkstationEntry we;
            public POrderState state;
            /// <summary>
            /// Ratio of child to master quantity, taken from the allocation detail amount.
            /// </summary>
            public int QtyMult;
            /// <summary>
            /// Stays 0 until the child's Submitted event arrives, and lookups by PermId depend on
            /// it.
            /// </summary>
            public int permId;
            public string AccountName = "";
        };

        //Main keyped by Master PlaceOrder or ExternalOrderPermId - second Child orders from WS or PlaceOrder
        private Dictionary<int, Dictionary<int, TraceOrder>> TrackingOrders = new Dictionary<int, Dictionary<int, TraceOrder>>();
        /// <summary>
        /// Pending change (master PermId, order, contract), read when the ToChange children's
        /// cancels come back.
        /// </summary>
        int cngMasterOrderId;
        IBApi.Order cngOrder;
        IBApi.Contract cngContract;
        /// <summary>
        /// Settings are stored next to the executable, not in the user profile.
        /// </summary>
        string SettingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
        /// <summary>
        /// Loads saved settings if any, then builds a WorkstationEntry for each saved workstation
        /// with its handlers attached. The toggle states are restored last.
        /// </summary>
        public MainWindow()
        {
            if (File.Exists(SettingsFile))
                AppSettings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(SettingsFile));
            // Taken before InitializeComponent, so the property already holds the loaded
            // allocations when the window's content is created.
            Allocations = AppSettings.Allocations;
            InitializeComponent();
            foreach (WorkStationInfo info in AppSettings.workStationInfos)
            {
                AddWorkstationList(new WorkstationEntry(info));
            }
            TbPinned.IsChecked = AppSettings.AlwaysOnTop;
            TbQuestion.IsChecked = AppSettings.QuestionAsk;
        }
        /// <summary>
        /// Opens the add dialog modally. Any exception from it is written to the console and
        /// rethrown. An unnamed workstation is named "host:port apiId" from its own fields before
        /// it is registered.
        /// </summary>
        private void addButton_Click(object sender, RoutedEventArgs e)
        {

            AddWorkstation pw = new AddWorkstation();
            pw.Owner = this;
            Nullable<bool> dlgResult = false;
            try
            {
                dlgResult = pw.ShowDialog();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                throw;
            }
            if (dlgResult == true)
            {
                if (pw.workEntry.Name == "")
                {
                    pw.workEntry.Name = pw.workEntry.IPAddress + ":" + pw.workEntry.Port.ToString() + " " + pw.workEntry.ApiId.ToString();
                }
                AddWorkstationList(new WorkstationEntry(pw.workEntry));
            }
        }

        /// <summary>
        /// Opens the edit dialog on the selected workstation's own info object. On OK the
        /// workstation is disconnected, so the edited settings only matter for later connections.
        /// </summary>
        private void WSList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (WSList.SelectedItem != null)
            {
                AddWorkstation pw = new AddWorkstation(((WorkstationEntry)WSList.SelectedItem).workStationInfo);
                pw.Owner = this;
                Nullable<bool> dlgResult = false;
                try
                {
                    dlgResult = pw.ShowDialog();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    throw;
                }
                if (dlgResult == true)
                {
                    ((WorkstationEntry)WSList.SelectedItem).disconnect();
                }
            }
        }

        /// <summary>
        /// Disposes the selected workstation before removing it from the list; nothing happens when
        /// nothing is selected.
        /// </summary>
        private void delButton_Click(object sender, RoutedEventArgs e)
        {
            var selWE = WSList.SelectedItem;
            if (selWE == null) return;
            ((WorkstationEntry)WSList.SelectedItem).Dispose();
            WorkEntrys.Remove((WorkstationEntry)WSList.SelectedItem);
        }

        /// <summary>
        /// Saves on every close: the current workstation infos are copied into the settings, then
        /// the settings are serialized to settings.json.
        /// </summary>
        private void MainWindow1_Closing(object sender, CancelEventArgs e)
        {
            notClosing = false;
            AppSettings.workStationInfos = WorkEntrys.Select(we => we.workStationInfo).ToList();
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(AppSettings));
        }

        /// <summary>
        /// Clears the master flag on every workstation, then sets it on the selected one, so at
        /// most one holds it.
        /// </summary>
        private void masterButton_Click(object sender, RoutedEventArgs e)
        {
            if (WSList.SelectedItem != null)
            {
                foreach (WorkstationEntry we in WorkEntrys)
                {
                    we.setMaster(false);
                }
                ((WorkstationEntry)WSList.SelectedItem).setMaster(true);
            }
        }

        /// <summary>
        /// Opens the allocation manager modally over the live workstation list and the allocation
        /// collection, so its edits act on these objects directly.
        /// </summary>
        private void allocationButton_Click(object sender, RoutedEventArgs e)
        {
            var wndAlocMgr = new wndAllocationMgr(WorkEntrys, AppSettings.Allocations);
            wndAlocMgr.Owner = this;
            wndAlocMgr.ShowDialog();
        }
        private void AllocatList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection leaves the previous allocation in effect.
            if (AllocatList.SelectedItem != null)
            {
                SelAllocation = ((AllocationInfo)AllocatList.SelectedItem);
            }
        }

        /// <summary>
        /// In pinned mode, losing focus forces the window back on top and shows it again, unless
        /// the window is closing.
        /// </summary>
        private void MainWindow1_Deactivated(object sender, EventArgs e)
        {
            if (AppSettings.AlwaysOnTop && notClosing)
            {
                ((Window)sender).Topmost = true;
                Show();
            }
        }

        /// <summary>
        /// The pin state is kept in the settings, which are saved on close.
        /// </summary>
        private void TbPinned_Checked(object sender, RoutedEventArgs e)
        {
            this.Topmost = true;
            AppSettings.AlwaysOnTop = true;

        }

        private void TbPinned_Unchecked(object sender, RoutedEventArgs e)
        {
            this.Topmost = false;
            AppSettings.AlwaysOnTop = false;
        }

        /// <summary>
        /// Clears the whole log through the log box's dispatcher.
        /// </summary>
        private void clearLogn_Click(object sender, RoutedEventArgs e)
        {
            LogBox.Dispatcher.Invoke(() =>
            {
                LogBox.Document.Blocks.Clear();
                LogBox.ScrollToEnd();
            });
        }

        /// <summary>
        /// Read by the open-order handler before each master order is mirrored.
        /// </summary>
        private void TbQuestion_Checked(object sender, RoutedEventArgs e)
        {
            AppSettings.QuestionAsk = true;
        }

        private void TbQuestion_Unchecked(object sender, RoutedEventArgs e)
        {
            AppSettings.QuestionAsk = false;
        }
    }
}
