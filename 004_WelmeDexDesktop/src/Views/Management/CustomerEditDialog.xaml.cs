/*
 * Modal customer editor ended by its view model: Saved gives DialogResult true, Cancelled gives
 * false.
 */
using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class CustomerEditDialog : Window
{
    private readonly CustomerEditViewModel _vm;

    public CustomerEditDialog(CustomerEditViewModel vm)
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

    /// <summary>
    /// Unhooks both handlers once the window closes, so later Saved or Cancelled events from a
    /// reused view model cannot act on this finished window.
    /// </summary>
    protected override void OnClosed(System.EventArgs e)
    {
        _vm.Saved -= OnSaved;
        _vm.Cancelled -= OnCancelled;
        base.OnClosed(e);
    }
}
