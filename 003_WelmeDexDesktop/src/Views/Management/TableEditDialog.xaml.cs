/*
 * Hosts the table editor, closing with dialog result true when the view model raises Saved and
 * false when it raises Cancelled.
 */
using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class TableEditDialog : Window
{
    private readonly TableEditViewModel _vm;

    public TableEditDialog(TableEditViewModel vm)
    {
        _vm = vm;
        _vm.Saved += OnSaved;
        _vm.Cancelled += OnCancelled;
        DataContext = _vm;
        InitializeComponent();
    }

    private void OnSaved()
    {
        DialogResult = true;
        Close();
    }

    private void OnCancelled()
    {
        DialogResult = false;
        Close();
    }
}
