/*
 * Code-behind for the revenue report; only loads the XAML content.
 */
using System.Windows.Controls;
using System.Windows;

namespace WelmeDex.Desktop.Views.Reports
{
    public partial class RevenueView : UserControl
    {
        public RevenueView()
        {
            InitializeComponent();
        }
    }
}
