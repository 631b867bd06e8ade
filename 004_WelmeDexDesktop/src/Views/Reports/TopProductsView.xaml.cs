/*
 * Code-behind for the top products report; only loads the XAML content.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Reports
{
    public partial class TopProductsView : UserControl
    {
        public TopProductsView()
        {
            InitializeComponent();
        }
    }
}
