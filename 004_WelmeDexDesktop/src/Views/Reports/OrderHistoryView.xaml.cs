/*
 * Code-behind for the order history report; only loads the XAML content.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Reports
{
    public partial class OrderHistoryView : UserControl
    {
        public OrderHistoryView()
        {
            InitializeComponent();
        }
    }
}
