/*
 * Connects a ManagementViewModel to modal dialogs and delete confirmations for the catalog, zones
 * and tables. Each time the DataContext changes, handlers move from the previous view model to the
 * new one. Edit and import requests then open dialogs owned by the hosting window, and
 * price-column visibility follows the ShowPrice2Column to ShowPrice4Column flags. Tree selection
 * is pushed into SelectedCatalogNode, and a restore request re-selects a node once the dispatcher
 * is idle. Delete buttons ask Yes/No first and only then run the view model's delete commands.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.Helpers;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Desktop.Views.Management;

namespace WelmeDex.Desktop.Views.Modules;

/// <summary>View quản lý danh mục: Tree 3 cấp + Grid tồn kho + Form Danh mục/Hàng hóa/Khu vực/Bàn.</summary>
public partial class ManagementView : UserControl
{
    public ManagementView()
    {
        InitializeComponent();
        // The view model is assigned after construction, so every subscription to it is made from
        // the DataContextChanged handler.
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching from the outgoing view model stops it from opening dialogs through this view.
        // It also stops its events from holding a reference to this control.
        if (e.OldValue is ManagementViewModel oldVm)
        {
            oldVm.Categories.EditRequested -= OnCategoryEditRequested;
            oldVm.Products.EditRequested -= OnProductEditRequested;
            oldVm.Zones.EditRequested -= OnZoneEditRequested;
            oldVm.Tables.EditRequested -= OnTableEditRequested;
            oldVm.RestoreTreeSelectionRequested -= OnRestoreTreeSelection;
            oldVm.ProductImportRequested -= OnProductImportRequested;
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        }
        if (e.NewValue is ManagementViewModel newVm)
        {
            newVm.Categories.EditRequested += OnCategoryEditRequested;
            newVm.Products.EditRequested += OnProductEditRequested;
            newVm.Zones.EditRequested += OnZoneEditRequested;
            newVm.Tables.EditRequested += OnTableEditRequested;
            newVm.RestoreTreeSelectionRequested += OnRestoreTreeSelection;
            newVm.ProductImportRequested += OnProductImportRequested;
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            
            // PropertyChanged reports only later changes, so the current flags are applied once
            // here. Otherwise a freshly attached view model's settings would not show until a flag
            // changed.
            UpdatePriceColumnVisibility(newVm);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not ManagementViewModel vm) return;

        // Only the three price-flag notifications refresh the columns. All other property changes
        // are ignored.
        if (e.PropertyName is nameof(ManagementViewModel.ShowPrice2Column)
            or nameof(ManagementViewModel.ShowPrice3Column)
            or nameof(ManagementViewModel.ShowPrice4Column))
        {
            UpdatePriceColumnVisibility(vm);
        }
    }

    private void UpdatePriceColumnVisibility(ManagementViewModel vm)
    {
        // For example, if ShowPrice3Column is false, Price3Column is collapsed and takes no width,
        // while Price2Column and Price4Column keep their own settings.
        Price2Column.Visibility = vm.ShowPrice2Column ? Visibility.Visible : Visibility.Collapsed;
        Price3Column.Visibility = vm.ShowPrice3Column ? Visibility.Visible : Visibility.Collapsed;
        Price4Column.Visibility = vm.ShowPrice4Column ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRestoreTreeSelection(CatalogCategoryNodeViewModel? node)
    {
        // Selection is deferred to ContextIdle so that pending layout and container work runs
        // first.
        Dispatcher.BeginInvoke(() =>
        {
            // ContainerFromItem on the tree's own generator finds containers only for top-level
            // items whose containers already exist. When none is found the pattern fails and no
            // selection is made.
            if (CatalogTree.ItemContainerGenerator.ContainerFromItem(node!) is TreeViewItem tvi)
                tvi.IsSelected = true;
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void OnCategoryEditRequested(CategoryEditViewModel vm)
    {
        // Setting Owner keeps the modal dialog tied to the window hosting this control. ShowDialog
        // blocks until the dialog closes, and its result is not used here.
        var dialog = new CategoryEditDialog(vm) { Owner = System.Windows.Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void OnProductEditRequested(ProductEditViewModel vm)
    {
        var dialog = new ProductEditDialog(vm) { Owner = System.Windows.Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void OnProductImportRequested(ProductImportPreviewViewModel vm)
    {
        // The import preview is shown modally in the same way, and its dialog result is not used.
        var dialog = new Views.Management.ProductImportPreviewDialog(vm)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        dialog.ShowDialog();
    }

    private void CatalogTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (DataContext is ManagementViewModel vm)
        {
            // The raw selected object, which may be any node type the tree shows, is passed to the
            // view model unchanged.
            vm.SelectedCatalogNode = e.NewValue;
        }
    }

    private void DeleteSelectedCatalogItem_Click(object sender, RoutedEventArgs e)
    {
        // With no view model, or with CanModifySelectedCatalogItem false, the method returns
        // without prompting.
        if (DataContext is not ManagementViewModel vm || !vm.CanModifySelectedCatalogItem)
            return;

        // The command runs only when the answer is Yes. Any other answer leaves the data
        // untouched.
        if (MessageBox.Show("Bạn có chắc muốn xóa danh mục đang chọn?", "Xác nhận xóa",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteSelectedCatalogItemCommand.Execute(null);
        }
    }

    private void DeleteProduct_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ManagementViewModel vm) return;
        
        // The clicked element's Tag carries the row's product node. A missing or different Tag
        // makes the click do nothing.
        if ((sender as FrameworkElement)?.Tag is not CatalogProductNodeViewModel p)
            return;

        if (MessageBox.Show($"Bạn có chắc muốn xóa sản phẩm \"{p.DisplayName}\"?", "Xác nhận xóa",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // The node is passed as the command parameter, so the product from that row is the one
            // deleted, not the tree selection.
            vm.DeleteProductCommand.Execute(p);
        }
    }

    private void OnZoneEditRequested(ZoneEditViewModel vm)
    {
        var dialog = new ZoneEditDialog(vm) { Owner = System.Windows.Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void OnTableEditRequested(TableEditViewModel vm)
    {
        var dialog = new TableEditDialog(vm) { Owner = System.Windows.Window.GetWindow(this) };
        dialog.ShowDialog();
    }

    private void DeleteSelectedZone_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ManagementViewModel vm || !vm.CanModifySelectedZone)
            return;

        // If SelectedZone is null, the name is interpolated as empty text.
        if (MessageBox.Show($"Bạn có chắc muốn xóa khu vực \"{vm.SelectedZone?.Name}\"?", "Xác nhận xóa",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteSelectedZoneCommand.Execute(null);
        }
    }

    private void DeleteTable_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ManagementViewModel vm) return;

        // The table row is taken from the button's Tag, as in product deletion.
        if ((sender as FrameworkElement)?.Tag is not TableItemViewModel t)
            return;

        if (MessageBox.Show($"Bạn có chắc muốn xóa bàn \"{t.Name}\"?", "Xác nhận xóa",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            vm.DeleteTableCommand.Execute(t);
        }
    }
}
