using System.Windows;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views.Management;

public partial class ProductEditDialog : Window
{
    private readonly ProductEditViewModel _vm;

    /// <summary>
    /// Saved and Cancelled close the dialog with true or false; unit edits and the variant builder
    /// open nested modals owned by this dialog, and validation failures are shown in a message box.
    /// </summary>
    public ProductEditDialog(ProductEditViewModel vm)
    {
        _vm = vm;
        _vm.Saved += OnSaved;
        _vm.Cancelled += OnCancelled;
        _vm.UnitEditRequested += OnUnitEditRequested;
        _vm.VariantBuilderRequested += OnVariantBuilderRequested;
        _vm.ValidationFailed += OnValidationFailed;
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

    private void OnUnitEditRequested(UnitEditViewModel vm)
    {
        var dialog = new UnitEditDialog(vm) { Owner = this };
        dialog.ShowDialog();
    }

    private void OnVariantBuilderRequested(ProductVariantBuilderViewModel vm)
    {
        var dialog = new ProductVariantBuilderDialog(vm) { Owner = this };
        dialog.ShowDialog();
    }

    private void OnValidationFailed(string message)
    {
        MessageBox.Show(this, message, "Thông tin sản phẩm", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    protected override void OnClosed(EventArgs e)
    {
        _vm.Saved -= OnSaved;
        _vm.Cancelled -= OnCancelled;
        _vm.UnitEditRequested -= OnUnitEditRequested;
        _vm.VariantBuilderRequested -= OnVariantBuilderRequested;
        _vm.ValidationFailed -= OnValidationFailed;
        base.OnClosed(e);
    }
}
