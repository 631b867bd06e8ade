/*
 * Wraps a supplier group edit view model in a modal window whose DialogResult follows the view
 * model: true on Saved, false on Cancelled. OnClosed unsubscribes both handlers, so the view model
 * holds no reference to the closed window.
 */
using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class SupplierGroupEditDialog : Window
{
    private readonly SupplierGroupEditViewModel _vm;

    public SupplierGroupEditDialog(SupplierGroupEditViewModel vm)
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

    protected override void OnClosed(EventArgs e)
    {
        _vm.Saved -= OnSaved;
        _vm.Cancelled -= OnCancelled;
        base.OnClosed(e);
    }
}
