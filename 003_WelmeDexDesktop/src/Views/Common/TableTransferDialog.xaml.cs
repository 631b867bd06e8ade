using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Common;

/// <summary>Picks the target table of a move, split or merge; read SelectedOption after DialogResult true.</summary>
public partial class TableTransferDialog : Window
{
    public TableTransferDialog(string title, string message, IReadOnlyList<TableTransferTargetOption> options)
    {
        InitializeComponent();
        Title = title;
        MessageText.Text = message;
        OptionList.ItemsSource = options;
    }

    public TableTransferTargetOption? SelectedOption { get; private set; }

    private void Choose_Click(object sender, RoutedEventArgs e)
    {
        if (OptionList.SelectedItem is not TableTransferTargetOption option) return;
        SelectedOption = option;
        DialogResult = true;
    }
}
