/*
 * Only loads the discount settings page's markup; no added behaviour.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Settings;

public partial class DiscountSettingsView : UserControl
{
    public DiscountSettingsView()
    {
        InitializeComponent();
    }
}
