/*
 * Debts screen whose code-behind only loads its XAML content.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Management;

public partial class DebtsView : UserControl
{
    public DebtsView()
    {
        InitializeComponent();
    }
}
