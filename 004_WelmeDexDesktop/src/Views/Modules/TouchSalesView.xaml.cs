/*
 * Touch sales screen whose code-behind only loads its XAML-defined content.
 */
#nullable enable
namespace WelmeDex.Desktop.Views.Modules;

public partial class TouchSalesView : System.Windows.Controls.UserControl
{
    public TouchSalesView()
    {
        InitializeComponent();
    }
}
