/*
 * Editor window for allocations. The left list selects an AllocationInfo, and DetailView shows its
 * workstation groups and accounts. AccountsView shows the workstations' live accounts. Selection
 * handlers record the current allocation (ai), the workstation group that contains the selected
 * detail (wsai), and the workstation that owns the selected account (wse). The arrow and master
 * buttons then act on those fields: they add an account with amount 1, remove a detail or an
 * emptied group, or mark one detail as master. Add, delete and copy edit the shared AllocationList
 * passed in by the caller, so changes reach it directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TradeManager.Properties;

namespace TradeManager
{
    /// <summary>
    /// Interaction logic for wndAllocationMgr.xaml
    /// </summary>
    public partial class wndAllocationMgr : Window
    {
        /// <summary>
        /// ai follows the list box selection, wsai the parent group of the detail selected in
        /// DetailView, and wse the workstation parent of the account selected in AccountsView.
        /// </summary>
        private AllocationInfo ai = null;
        private WSAllocationInfo wsai = null;
        private WorkstationEntry wse = null;
        private static Action EmptyDelegate = delegate () { };
        public ObservableCollection<WorkstationEntry> WorkEntrys { get; set; }
        public ObservableCollection<AllocationInfo> AllocationList { get; set; }
        public wndAllocationMgr()
        {
            InitializeComponent();
        }
        public wndAllocationMgr(ObservableCollection<WorkstationEntry> Entrys, ObservableCollection<AllocationInfo> Allocations)
        {
            WorkEntrys = Entrys;
            AllocationList = Allocations;
            InitializeComponent();
            if (LBAllocations.Items.Count > 0)
            {
                LBAllocations.SelectedIndex = 0;
            }
        }
        private void addButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AllocationList.Add(new AllocationInfo { AllocationName = "New Allocation"});
            LBAllocations.SelectedIndex = LBAllocations.Items.Count - 1;
            LBAllocations.ScrollIntoView(LBAllocations.SelectedItem);
        }

        /// <summary>
        /// The index before the current one is taken before removal. Deleting at index 2 then
        /// selects index 1, while deleting index 0 leaves the selection as the list box sets it.
        /// Once the list is empty the buttons are disabled and the detail tree is emptied.
        /// </summary>
        private void delButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            int i = LBAllocations.SelectedIndex - 1;
            AllocationList.Remove(ai);
            if (i >= 0)
            { 
                LBAllocations.SelectedIndex = i;
            }
            
            if (LBAllocations.Items.Count == 0)
            { 
                delButton.IsEnabled = false;
                copyButton.IsEnabled = false;
                DetailView.ItemsSource = new List<string>();
            }

        }

        /// <summary>
        /// Appends a deep copy of the selected allocation; the selection stays where it was.
        /// </summary>
        private void copyButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            AllocationInfo nAllocation = (AllocationInfo)ai.Clone();
            AllocationList.Add(nAllocation);

        }

        private void LBAllocations_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            delButton.IsEnabled = true;
            copyButton.IsEnabled = true;
            if (LBAllocations.SelectedItem != null)
            {
                ai = (AllocationInfo)LBAllocations.SelectedItem;
                DetailView.ItemsSource =  ai.Allocations ;
            }
                
        }

        /// <summary>
        /// Inline rename: grid child 0 is the TextBlock and child 1 the TextBox. Focus is set
        /// later, at Render priority, because the TextBox has only just been made visible.
        /// </summary>
        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var grid = (sender as TextBlock).Parent as Grid;
            (grid.Children[1] as TextBox).Visibility = System.Windows.Visibility.Visible;
            (sender as TextBlock).Visibility = System.Windows.Visibility.Hidden;
            Dispatcher.BeginInvoke((Action)(() => {System.Windows.Input.Keyboard.Focus(grid.Children[1] as TextBox); }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Copies the edited text back into the TextBlock and swaps the two controls back.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var grid = (sender as TextBox).Parent as Grid;
            (grid.Children[0] as TextBlock).Text = (sender as TextBox).Text;
            (grid.Children[0] as TextBlock).Visibility = System.Windows.Visibility.Visible;
            (sender as TextBox).Visibility = System.Windows.Visibility.Hidden;
        }

        /// <summary>
        /// Removes the selected detail from its group. When it is the group's last detail, the
        /// whole group is removed from whichever allocation holds it instead, so no empty group is
        /// left behind.
        /// </summary>
        private void rightButton_Click(object sender, RoutedEventArgs e)
        {

            if (wsai.Details.Count == 1)
            { 
                foreach (AllocationInfo nai in AllocationList)
                {
                    foreach (WSAllocationInfo wsa in nai.Allocations)
                    { 
                        if (wsa == wsai)
                        {
                            nai.Allocations.Remove(wsai);
                            RightButton.IsEnabled = false;
                            return;
                        }
                    }
                }
            }
            wsai.Details.Remove((AllocationDetail)DetailView.SelectedItem);
        }

        private void DetailView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var source = sender as TreeView;
            if (source.SelectedItem!= null && source.SelectedItem.GetType() == typeof(AllocationDetail))
            {
                RightButton.IsEnabled = true;
                MasterButton.IsEnabled = true;
            }
        }

        private void DetailView_LostFocus(object sender, RoutedEventArgs e)
        {
            RightButton.IsEnabled = false;
            MasterButton.IsEnabled = false;
        }

        /// <summary>
        /// Selection events bubble up from the TreeViewItem, and the item's parent container header
        /// is the WSAllocationInfo that owns the selected detail.
        /// </summary>
        private void DetailView_Selected(object sender, RoutedEventArgs e)
        {
            var item = e.OriginalSource as TreeViewItem;
            if (item != null)
            {
                var parentItemsControl = ItemsControl.ItemsControlFromItemContainer(item);
                if (parentItemsControl != null)
                    if (parentItemsControl is TreeViewItem)
                    {
                        TreeViewItem ti = (TreeViewItem)parentItemsControl;
                        wsai = (WSAllocationInfo)ti.Header;
                    }
            }
        }

        /// <summary>
        /// Same pattern as DetailView_Selected: the parent item's header is the WorkstationEntry
        /// whose account was selected.
        /// </summary>
        private void AccountsView_Selected(object sender, RoutedEventArgs e)
        {
            var item = e.OriginalSource as TreeViewItem;
            if (item != null)
            {
                var parentItemsControl = ItemsControl.ItemsControlFromItemContainer(item);
                if (parentItemsControl != null)
                    if (parentItemsControl is TreeViewItem)
                    {
                        TreeViewItem ti = (TreeViewItem)parentItemsControl;
                        wse = (WorkstationEntry)ti.Header;
                    }
            }
        }

        /// <summary>
        /// Adds the selected account under the selected workstation's name with amount 1. Because
        /// AddAccountVal updates existing entries, re-adding an account resets its amount to 1.
        /// </summary>
        private void leftButton_Click(object sender, RoutedEventArgs e)
        {
            if (ai != null)
            {
                string wsname = wse.workStationInfo.Name;
                string acc = (string)AccountsView.SelectedItem;
                ai.AddAccountVal(wsname, acc, 1);
                leftButton.IsEnabled = false;
            }
        }

        private void AccountsView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var source = sender as TreeView;
            if (source.SelectedItem != null && source.SelectedItem.GetType() == typeof(string))
            {
                leftButton.IsEnabled = true;
            }
        }

        private void AccountsView_LostFocus(object sender, RoutedEventArgs e)
        {
            leftButton.IsEnabled = false;
        }

        /// <summary>
        /// Clearing every flag first leaves the chosen detail as the allocation's only master. The
        /// workstation and account names are stored alongside the flag.
        /// </summary>
        private void MasterButton_Click(object sender, RoutedEventArgs e)
        { 
            ai.ClearMasterFlag();
            ai.MasterWSName = wsai.WSName;
            ai.MasterAccName = ((AllocationDetail)DetailView.SelectedItem).accountName;
            ((AllocationDetail)DetailView.SelectedItem).mastercontract = true;
        }
    }
}
