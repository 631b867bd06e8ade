/*
 * Settings view code-behind that only loads its XAML.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Modules;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
