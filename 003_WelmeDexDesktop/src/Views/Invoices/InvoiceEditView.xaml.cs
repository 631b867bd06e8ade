/*
 * Hosts the invoice editor, closing when its view model raises Saved (dialog result true) or
 * Cancelled (false), so the caller's ShowDialog reports which one happened.
 */
using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Invoices;

public partial class InvoiceEditView : Window
{
    private readonly InvoiceEditViewModel _vm;

    public InvoiceEditView(InvoiceEditViewModel vm)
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
