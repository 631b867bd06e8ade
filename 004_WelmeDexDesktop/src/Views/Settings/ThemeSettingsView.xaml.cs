/*
 * Code-behind for the theme settings page; only loads the XAML content.
 */
using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Settings
{
    public partial class ThemeSettingsView : UserControl
    {
        public ThemeSettingsView()
        {
            InitializeComponent();
        }
    }
}
