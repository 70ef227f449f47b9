/*
 * Dialog for adding or editing a workstation: its controls bind to the WorkStationInfo passed in,
 * or to a new default one. OK or Cancel sets DialogResult and closes, and the caller reads
 * workEntry afterwards.
 */
using System.Windows;
using System.Windows.Controls;

namespace TradeManager
{
    /// <summary>
    /// Interaction logic for AddWorkstation.xaml
    /// </summary>
    public partial class AddWorkstation : Window
    {
        public WorkStationInfo workEntry { get; set; } = new WorkStationInfo();
        public AddWorkstation(WorkStationInfo initEntry)
        {
            InitializeComponent();
            // The caller's own object becomes the binding source, so bound edits are written
            // straight into it rather than into a copy.
            workEntry = initEntry;
            this.DataContext = workEntry;
        }
        public AddWorkstation()
        {
            InitializeComponent();
            this.DataContext = workEntry;
        }

        private void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

    }
}
