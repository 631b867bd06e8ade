/*
 * Code-behind for a user control that only loads its markup layout.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Modules;

public partial class HrView : UserControl
{
    public HrView()
    {
        InitializeComponent();
    }
}
