/*
 * xUnit checks of AllocationInfo. Each test builds its data only through AddAccountVal, which
 * groups account amounts under workstation entries in first-seen order. They pin down three
 * behaviours: a repeated workstation-and-account pair replaces its amount instead of adding a row,
 * ClearMasterFlag reaches the accounts under every workstation, and Clone gives a copy that can
 * change without touching the source.
 */
using System.Linq;
using Xunit;

namespace TradeManager.Tests
{
    public class AllocationInfoTests
    {
        [Fact]
        public void AddAccountValAddsWorkstationsAndAccountsAndReplacesAmounts()
        {
            var ai = new AllocationInfo { AllocationName = "A" };
            ai.AddAccountVal("ws1", "U1", 1);
            ai.AddAccountVal("ws1", "U2", 2);
            ai.AddAccountVal("ws2", "U3", 3);
            // This repeats ws1/U1, so the expected result is U1 at 5, not a third ws1 row and not
            // 1+5=6.
            ai.AddAccountVal("ws1", "U1", 5);

            Assert.Equal(new[] { "ws1", "ws2" }, ai.Allocations.Select(w => w.WSName));
            Assert.Equal(new[] { "U1:5", "U2:2" }, ai.Allocations[0].Details.Select(d => d.accountName + ":" + d.amount));
            Assert.Equal(new[] { "U3:3" }, ai.Allocations[1].Details.Select(d => d.accountName + ":" + d.amount));
        }

        [Fact]
        public void ClearMasterFlagClearsEveryAccount()
        {
            var ai = new AllocationInfo();
            ai.AddAccountVal("ws1", "U1", 1);
            ai.AddAccountVal("ws2", "U2", 1);
            ai.Allocations[0].Details[0].mastercontract = true;
            ai.Allocations[1].Details[0].mastercontract = true;

            ai.ClearMasterFlag();

            Assert.DoesNotContain(ai.Allocations.SelectMany(w => w.Details), d => d.mastercontract);
        }

        [Fact]
        public void CloneIsANamedCopySharingNoObjects()
        {
            var ai = new AllocationInfo { AllocationName = "A", MasterWSName = "ws1", MasterAccName = "U1" };
            ai.AddAccountVal("ws1", "U1", 1);
            ai.AddAccountVal("ws1", "U2", 3);
            ai.Allocations[0].Details[0].mastercontract = true;

            // Only the copy is edited below. The closing assertions check that the source keeps U2
            // at 3 and a single workstation, so Clone must build new workstation and detail lists
            // instead of sharing them.
            var copy = (AllocationInfo)ai.Clone();
            copy.AddAccountVal("ws1", "U2", 7);
            copy.AddAccountVal("ws2", "U3", 1);

            // Clone puts a fixed prefix before the original name but keeps the master workstation,
            // the master account and the mastercontract flag.
            Assert.Equal("Копия A", copy.AllocationName);
            Assert.Equal("ws1", copy.MasterWSName);
            Assert.Equal("U1", copy.MasterAccName);
            Assert.True(copy.Allocations[0].Details[0].mastercontract);
            Assert.Equal(new[] { "U1:1", "U2:7" }, copy.Allocations[0].Details.Select(d => d.accountName + ":" + d.amount));
            Assert.Equal(new[] { "U1:1", "U2:3" }, ai.Allocations[0].Details.Select(d => d.accountName + ":" + d.amount));
            Assert.Single(ai.Allocations);
        }
    }
}
