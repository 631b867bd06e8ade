using System.Windows;

namespace WelmeDex.Desktop.Views.Common;

/// <summary>Asks the user to confirm an action; DialogResult is true only for "Đồng ý".</summary>
public partial class ConfirmActionDialog : Window
{
    public ConfirmActionDialog(string title, string message)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
