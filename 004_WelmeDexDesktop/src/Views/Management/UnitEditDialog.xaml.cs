using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

/// <summary>
/// The unit manager closes on Saved only: both Done and Cancel raise it with the unit to select.
/// </summary>
public partial class UnitEditDialog : Window
{
    private readonly UnitEditViewModel _vm;

    public UnitEditDialog(UnitEditViewModel vm)
    {
        _vm = vm;
        _vm.Saved += OnSaved;
        DataContext = _vm;
        InitializeComponent();
    }

    private void OnSaved(string _)
    {
        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _vm.Saved -= OnSaved;
        base.OnClosed(e);
    }
}
