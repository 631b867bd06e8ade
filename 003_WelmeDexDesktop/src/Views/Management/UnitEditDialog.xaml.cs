/*
 * Hosts the unit editor, closing with dialog result true on Saved and false on Cancelled. The
 * string that Saved carries is not used.
 */
using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class UnitEditDialog : Window
{
    private readonly UnitEditViewModel _vm;

    public UnitEditDialog(UnitEditViewModel vm)
    {
        _vm = vm;
        _vm.Saved += OnSaved;
        _vm.Cancelled += OnCancelled;
        DataContext = _vm;
        InitializeComponent();
    }

    private void OnSaved(string _)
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
