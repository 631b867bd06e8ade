using System.Windows;

namespace WelmeDex.Desktop.Views.Common;

/// <summary>The window shown while the start-up checks run, with the step under way.</summary>
public partial class StartupLoadingWindow : Window
{
    public StartupLoadingWindow()
    {
        InitializeComponent();
    }

    public void SetStatus(string status) => StatusText.Text = status;
}
