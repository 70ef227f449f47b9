// Replaces the IB API, which no registry here serves: the order, contract and order state that
// TradeManager reads and sets, with only the members it uses.
using System.Collections.Generic;

namespace IBApi
{
    public class Contract
    {
        public string Symbol { get; set; }
        public string SecType { get; set; }
        public string Exchange { get; set; }
    }

    public class OrderState
    {
        public string Status { get; set; }
        public string WarningText { get; set; }
    }

    public class TagValue
    {
        public TagValue(string tag, string value)
        {
            Tag = tag;
            Value = value;
        }
        public string Tag { get; set; }
        public string Value { get; set; }
    }

    public class OrderComboLeg
    {
        public double Price { get; set; }
    }

    public class Order
    {
        public int OrderId { get; set; }
        public int PermId { get; set; }
        public string Account { get; set; }
        public string Action { get; set; }
        public string OrderType { get; set; }
        public double TotalQuantity { get; set; }
        /// <summary>
        /// LmtPrice and AuxPrice start at 0 when unset in this stub, whereas the IB API's Order
        /// starts them at double.MaxValue to mean unset.
        /// </summary>
        public double LmtPrice { get; set; }
        public double AuxPrice { get; set; }
        public string Tif { get; set; }
        public string OrderRef { get; set; }
        public bool WhatIf { get; set; }
        public double DiscretionaryAmt { get; set; }
        public bool SweepToFill { get; set; }
        public int AuctionStrategy { get; set; }
        public bool BlockOrder { get; set; }
        public double Delta { get; set; }
        public double StartingPrice { get; set; }
        public double TrailingPercent { get; set; }
        public double TrailStopPrice { get; set; }
        public double Volatility { get; set; }
        public int VolatilityType { get; set; }
        public bool IsPeggedChangeAmountDecrease { get; set; }
        public double PeggedChangeAmount { get; set; }
        public double ReferenceChangeAmount { get; set; }
        public int ReferenceContractId { get; set; }
        public string ReferenceExchange { get; set; }
        public double StockRefPrice { get; set; }
        public double StockRangeLower { get; set; }
        public double StockRangeUpper { get; set; }
        public List<TagValue> SmartComboRoutingParams { get; set; }
        public List<OrderComboLeg> OrderComboLegs { get; set; } = new List<OrderComboLeg>();
    }
}
