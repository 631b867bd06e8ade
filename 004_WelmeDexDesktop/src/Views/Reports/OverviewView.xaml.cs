/*
 * Code-behind for the overview report; only loads the XAML content.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Reports
{
    public partial class OverviewView : UserControl
    {
        public OverviewView()
        {
            InitializeComponent();
        }
    }
}
