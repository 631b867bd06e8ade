/*
 * Modal category editor bound to CategoryEditViewModel; the view model's Saved event closes it
 * with DialogResult true and Cancelled closes it with false.
 */
using System.Windows;
using System.Windows.Controls;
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
