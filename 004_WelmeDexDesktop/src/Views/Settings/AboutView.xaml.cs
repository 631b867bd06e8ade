/*
 * Only loads the about page's markup; no other logic here.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Settings;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
