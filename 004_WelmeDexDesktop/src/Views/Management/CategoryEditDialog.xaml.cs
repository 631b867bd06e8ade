/*
 * Modal category editor closed by its view model: Saved sets DialogResult true and Cancelled sets
 * it false, so the caller reads the outcome from ShowDialog.
 */
using System.Windows;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class CategoryEditDialog : Window
{
    private readonly CategoryEditViewModel _vm;

    public CategoryEditDialog(CategoryEditViewModel vm)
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
