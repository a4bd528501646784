using System.Windows.Forms;

namespace CommonSiteAnalyzers
{
    /// <summary>
    /// The Home tab: the network health doughnut, four histograms (device and network error rates and latencies) and the
    /// error list. The owning form fills the charts and sets listViewErrors.VirtualListSize.
    /// </summary>
    public partial class UserControlHome : UserControl
    {
        public UserControlHome()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Placeholder rows, until the error list is fed from the analysis.
        /// </summary>
        private void listViewErrors_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
        {
            // Virtual mode asks for each row on demand; ItemIndex is zero-based, so the # column
            // counts from 1.
            e.Item = new ListViewItem(new string[] { (e.ItemIndex + 1).ToString(), "-", "No errors recorded yet" });
        }
    }
}
