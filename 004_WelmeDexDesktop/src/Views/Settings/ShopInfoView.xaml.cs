/*
 * Only loads the shop information page's markup; no added behaviour.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Settings;

public partial class ShopInfoView : UserControl
{
    public ShopInfoView()
    {
        InitializeComponent();
    }
}
