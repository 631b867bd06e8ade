/*
 * Modal product editor bound to ProductEditViewModel: Saved and Cancelled close it with
 * DialogResult true or false, and UnitEditRequested opens a nested UnitEditDialog.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class ProductEditDialog : Window
{
    private readonly ProductEditViewModel _vm;

    public ProductEditDialog(ProductEditViewModel vm)
    {
        _vm = vm;
        _vm.Saved += OnSaved;
        _vm.Cancelled += OnCancelled;
        _vm.UnitEditRequested += OnUnitEditRequested;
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
    /// The owner is this dialog, so the unit editor stays above the product editor and blocks it
    /// until closed.
    /// </summary>
    private void OnUnitEditRequested(UnitEditViewModel vm)
    {
        var dialog = new UnitEditDialog(vm) { Owner = this };
        dialog.ShowDialog();
    }
}
