/*
 * Holds the data model that is saved in AppSettings and shown in the allocation editor.
 * WorkStationInfo describes one API endpoint. An AllocationInfo groups accounts by workstation
 * name through WSAllocationInfo, and each AllocationDetail holds an account, an amount and a
 * master flag. AllocationDetail raises change notifications so that bound views follow edits to
 * the amount and the master flag. AddAccountVal creates or updates entries. Clone makes a deep
 * copy, and ClearMasterFlag with a caller-set flag keeps one master detail per allocation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace TradeManager
{
    public class WorkStationInfo
    {
        /// <summary>
        /// The defaults give a local, unnamed endpoint with port 0 and API id 0 that is not the
        /// master.
        /// </summary>
        public WorkStationInfo()
        { 
            IPAddress = "127.0.0.1";
            Name = "";
            Port = 0;
            ApiId = 0;
            master = false;
        }

        public string IPAddress { get; set; }
        public string Name { get; set; }
        public int Port { get; set; }
        public int ApiId { get; set; }
        public bool master { get; set; }
    }
    public class AllocationDetail : INotifyPropertyChanged
    {
        /// <summary>
        /// This property raises no change event, unlike the two properties below, so renaming an
        /// account is not pushed to bindings.
        /// </summary>
        public string accountName { get; set; }
        private bool  _mastercontract;
        public bool mastercontract { 
            get
            { return _mastercontract; }
            set 
            { 
                _mastercontract = value;
                NotifyPropertyChanged("mastercontract");
            } 
        }

        private int _amount;
        public int amount { 
            get {return _amount; }
            set { _amount = value;  NotifyPropertyChanged("amount"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class WSAllocationInfo
    {
        public string WSName { get; set; }
        public ObservableCollection<AllocationDetail> Details { get; set; } = new ObservableCollection<AllocationDetail>();
    }
    public class AllocationInfo : ICloneable
    {
        public string AllocationName { get; set; }
        public string MasterWSName { get; set; }
        public string MasterAccName { get;set; }
        public ObservableCollection<WSAllocationInfo> Allocations { get; set; } = new ObservableCollection<WSAllocationInfo>();

        /// <summary>
        /// Clears the flag on every detail in every workstation group; callers then set exactly one
        /// detail as master.
        /// </summary>
        public void ClearMasterFlag()
        { 
            foreach(WSAllocationInfo wsa in Allocations)
            {
                foreach(AllocationDetail ad in wsa.Details)
                { 
                    ad.mastercontract = false;
                }
            }
        }

        /// <summary>
        /// Updates or inserts an entry. If the group and account both exist, only the amount is
        /// overwritten. If the group exists, a detail is appended. Otherwise a new group holding
        /// that one detail is added. Example: with group "A" holding account "x",
        /// AddAccountVal("A","y",1) appends y to A, while AddAccountVal("B","x",1) creates group B.
        /// </summary>
        public void AddAccountVal(string wsname, string accountName, int val)
        { 
            bool wsfound = false;
            foreach(WSAllocationInfo wsa in Allocations)
            { 
                if (wsa.WSName == wsname)
                { 
                    bool accfound = false;
                    foreach(AllocationDetail ad in wsa.Details)
                    { 
                        if (ad.accountName == accountName)
                        {
                            ad.amount = val;
                            accfound = true;
                            break;
                        }
                    }
                    if (!accfound)
                        wsa.Details.Add(new AllocationDetail { accountName = accountName, amount = val});
                    wsfound = true;
                    break;
                }
            }
            if (!wsfound)
            { 
                var newWsa = new WSAllocationInfo { WSName = wsname };
                newWsa.Details.Add(new AllocationDetail { accountName = accountName, amount = val });
                Allocations.Add(newWsa);
            }
        }

        /// <summary>
        /// Copies groups and details into new objects, so editing the copy leaves the source
        /// untouched. The name gets a fixed prefix, and the master names and flags are kept as they
        /// are.
        /// </summary>
        public object Clone()
        {
            var newAllocation = new AllocationInfo { AllocationName = "Копия " + AllocationName };
            newAllocation.MasterAccName = MasterAccName;
            newAllocation.MasterWSName = MasterWSName;
            foreach (WSAllocationInfo wsa in Allocations)
            {
                var newwsa = new WSAllocationInfo() { WSName = wsa.WSName };
                foreach(AllocationDetail ad in wsa.Details)
                { 
                    var newad = new AllocationDetail() { accountName = ad.accountName, amount = ad.amount, mastercontract = ad.mastercontract };
                    newwsa.Details.Add(newad);
                }
                newAllocation.Allocations.Add(newwsa);
            }
            return newAllocation;
        }

    }
    /// <summary>
    /// Root of the persisted settings: the workstation list, the allocations, and two window
    /// options that both default to true.
    /// </summary>
    public class AppSettings
    {
        public List<WorkStationInfo> workStationInfos = new List<WorkStationInfo>();
        public ObservableCollection<AllocationInfo> Allocations = new ObservableCollection<AllocationInfo>();
        public bool AlwaysOnTop = true;
        public bool QuestionAsk = true;
    }
}
