/*
 * Only loads the sale settings page's markup; no added behaviour.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Settings;

public partial class SaleSettingsView : UserControl
{
    public SaleSettingsView()
    {
        InitializeComponent();
    }
}
