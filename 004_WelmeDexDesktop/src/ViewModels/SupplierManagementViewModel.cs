/*
 * Keeps a list of supplier groups, and the suppliers in the selected group, in step with a data
 * service so a view can bind to them. Load reads all groups and suppliers into a private cache,
 * rebuilds the group nodes with per-group counts, and reselects the previous group by id. After
 * that, a change of selection or search text only re-filters the cache and does not call the
 * service. Editing is handed to the view through events that carry an editor view model, whose
 * Saved callback runs Load again. Deletes and reorders call the service directly and report
 * failures in ErrorMessage instead of throwing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

public partial class SupplierManagementViewModel : ObservableObject
{
    private readonly SupplierDataService _service;
    /// <summary>
    /// Holds the full supplier set from the last Load. RefreshVisibleSuppliers filters this cache,
    /// so typing in the search box never queries the service.
    /// </summary>
    private readonly ObservableCollection<SupplierRecord> _allSuppliers = new();
    [ObservableProperty] private SupplierGroupNodeViewModel? _selectedGroupNode;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;

    public ObservableCollection<SupplierGroupNodeViewModel> GroupNodes { get; } = new();
    public ObservableCollection<SupplierRecord> VisibleSuppliers { get; } = new();
    public SupplierGroupRecord? SelectedGroup => SelectedGroupNode?.Group;
    /// <summary>
    /// Uses the same test as HasSelectedGroup. OnSelectedGroupNodeChanged raises change
    /// notifications for both.
    /// </summary>
    public bool CanModifySelectedGroup => SelectedGroupNode != null;
    public bool HasSelectedGroup => SelectedGroupNode != null;

    public event Action<SupplierGroupEditViewModel>? GroupEditRequested;
    public event Action<SupplierEditViewModel>? EditRequested;

    public SupplierManagementViewModel(SupplierDataService service)
    {
        _service = service;
    }

    [RelayCommand]
    public void Load()
    {
        try
        {
            ErrorMessage = string.Empty;
            // The id is captured before the nodes are rebuilt, so the same group can be found
            // again among the new node objects. The match ignores case.
            string? selectedGroupId = SelectedGroup?.Id;
            IReadOnlyList<SupplierGroupRecord> groups = _service.GetGroups();
            IReadOnlyList<SupplierRecord> suppliers = _service.GetSuppliers(false);
            _allSuppliers.Clear();
            foreach (SupplierRecord supplier in suppliers) _allSuppliers.Add(supplier);

            GroupNodes.Clear();
            SupplierGroupNodeViewModel? selectedNode = null;
            foreach (SupplierGroupRecord group in groups)
            {
                // Counts come from the unfiltered list, so a group's count does not change with
                // SearchText. Each group scans every supplier.
                int count = suppliers.Count(supplier =>
                    string.Equals(supplier.GroupId, group.Id, StringComparison.OrdinalIgnoreCase));
                var node = new SupplierGroupNodeViewModel(group, count);
                GroupNodes.Add(node);
                if (string.Equals(selectedGroupId, group.Id, StringComparison.OrdinalIgnoreCase)) selectedNode = node;
            }
            // If the previous group is gone, for example just after it was deleted, the first
            // group is selected instead. With no groups at all, the selection is null.
            SelectedGroupNode = selectedNode ?? GroupNodes.FirstOrDefault();
            // This is called explicitly because the generated setter skips
            // OnSelectedGroupNodeChanged when the value is unchanged, as when it goes from null to
            // null with no groups.
            RefreshVisibleSuppliers();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải danh sách nhà cung cấp: " + ex.Message;
        }
    }

    [RelayCommand]
    private void AddGroup()
    {
        var viewModel = new SupplierGroupEditViewModel(_service, null);
        // Subscribing Load means the group list and counts reload after the editor saves.
        viewModel.Saved += Load;
        GroupEditRequested?.Invoke(viewModel);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedGroup))]
    private void EditSelectedGroup()
    {
        if (SelectedGroup == null) return;
        var viewModel = new SupplierGroupEditViewModel(_service, SelectedGroup);
        viewModel.Saved += Load;
        GroupEditRequested?.Invoke(viewModel);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedGroup))]
    private void DeleteSelectedGroup()
    {
        if (SelectedGroup == null) return;
        try
        {
            ErrorMessage = string.Empty;
            _service.DeleteGroup(SelectedGroup.Id);
            // Load catches its own errors into ErrorMessage, so StatusMessage is still set even if
            // the reload fails.
            Load();
            StatusMessage = "Đã xóa danh mục nhà cung cấp.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Không thể xóa danh mục nhà cung cấp: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedGroup))]
    private void MoveGroupUp()
    {
        if (SelectedGroupNode == null) return;
        int index = GroupNodes.IndexOf(SelectedGroupNode);
        // An index of 0 means the node is already first; -1 means it was not found.
        if (index <= 0) return;
        // Move changes only the in-memory order. PersistGroupOrder then writes the whole id
        // sequence. If that write fails, the screen keeps the new order until the next Load.
        GroupNodes.Move(index, index - 1);
        PersistGroupOrder();
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedGroup))]
    private void MoveGroupDown()
    {
        if (SelectedGroupNode == null) return;
        int index = GroupNodes.IndexOf(SelectedGroupNode);
        // For example, with three nodes, index 2 is the last one, so nothing moves.
        if (index < 0 || index >= GroupNodes.Count - 1) return;
        GroupNodes.Move(index, index + 1);
        PersistGroupOrder();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedGroup))]
    private void AddSupplier()
    {
        // A new supplier is opened with a null record and the current group preselected.
        // EditSupplier passes the existing record and a null group instead.
        var viewModel = new SupplierEditViewModel(_service, null, SelectedGroup);
        viewModel.Saved += () =>
        {
            Load();
            StatusMessage = "Đã thêm nhà cung cấp.";
        };
        EditRequested?.Invoke(viewModel);
    }

    [RelayCommand]
    private void EditSupplier(SupplierRecord supplier)
    {
        if (supplier == null) return;
        var viewModel = new SupplierEditViewModel(_service, supplier, null);
        viewModel.Saved += () =>
        {
            Load();
            StatusMessage = "Đã cập nhật nhà cung cấp.";
        };
        EditRequested?.Invoke(viewModel);
    }

    [RelayCommand]
    private void DeleteSupplier(SupplierRecord supplier)
    {
        if (supplier == null) return;
        try
        {
            ErrorMessage = string.Empty;
            _service.Deactivate(supplier.Id);
            Load();
            StatusMessage = "Đã ngừng sử dụng nhà cung cấp.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Không thể cập nhật nhà cung cấp: " + ex.Message;
        }
    }

    /// <summary>
    /// Recomputes every property and command state that depends on the selection, because the
    /// derived properties and CanExecute checks are not tracked automatically.
    /// </summary>
    partial void OnSelectedGroupNodeChanged(SupplierGroupNodeViewModel? value)
    {
        OnPropertyChanged(nameof(SelectedGroup));
        OnPropertyChanged(nameof(CanModifySelectedGroup));
        OnPropertyChanged(nameof(HasSelectedGroup));
        EditSelectedGroupCommand.NotifyCanExecuteChanged();
        DeleteSelectedGroupCommand.NotifyCanExecuteChanged();
        MoveGroupUpCommand.NotifyCanExecuteChanged();
        MoveGroupDownCommand.NotifyCanExecuteChanged();
        AddSupplierCommand.NotifyCanExecuteChanged();
        RefreshVisibleSuppliers();
    }

    partial void OnSearchTextChanged(string value) => RefreshVisibleSuppliers();

    private void RefreshVisibleSuppliers()
    {
        VisibleSuppliers.Clear();
        // With no group selected, the list stays empty whatever the search text is.
        if (SelectedGroup == null) return;
        string filter = Normalize(SearchText);
        foreach (SupplierRecord supplier in _allSuppliers
                     .Where(supplier => string.Equals(supplier.GroupId, SelectedGroup.Id, StringComparison.OrdinalIgnoreCase))
                     .Where(supplier => filter.Length == 0 || Matches(supplier, filter))
                     .OrderBy(supplier => supplier.Name, WelmeDex.Desktop.Utilities.NaturalStringComparer.CurrentCultureIgnoreCase))
            VisibleSuppliers.Add(supplier);
    }

    private void PersistGroupOrder()
    {
        try
        {
            _service.SaveGroupOrder(GroupNodes.Select(node => node.Group.Id).ToList());
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi lưu thứ tự danh mục nhà cung cấp: " + ex.Message;
        }
    }

    /// <summary>
    /// Each field is normalized the same way as the filter before an ordinal substring test, so
    /// matching ignores case and accents.
    /// </summary>
    private static bool Matches(SupplierRecord supplier, string filter) =>
        Normalize(supplier.Code).Contains(filter, StringComparison.Ordinal) ||
        Normalize(supplier.Name).Contains(filter, StringComparison.Ordinal) ||
        Normalize(supplier.Phone).Contains(filter, StringComparison.Ordinal) ||
        Normalize(supplier.TaxCode).Contains(filter, StringComparison.Ordinal) ||
        Normalize(supplier.Address).Contains(filter, StringComparison.Ordinal);

    /// <summary>
    /// Trims, lowercases, then decomposes to FormD so accented letters split into a base letter
    /// plus combining marks, which are dropped. The letter đ has no decomposition, so it is mapped
    /// to d by hand. For example, "Đức " becomes "đức", then "duc".
    /// </summary>
    private static string Normalize(string? value)
    {
        string decomposed = (value ?? string.Empty).Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var builder = new System.Text.StringBuilder(decomposed.Length);
        foreach (char ch in decomposed)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) ==
                System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            builder.Append(ch == '\u0111' ? 'd' : ch);
        }

        // Recomposes anything left, such as marks of other categories that were kept.
        return builder.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }
}

/// <summary>
/// One row in the group list: a group record with the supplier count taken when Load built it. The
/// count never updates, so Load rebuilds the nodes to refresh it.
/// </summary>
public sealed class SupplierGroupNodeViewModel
{
    public SupplierGroupNodeViewModel(SupplierGroupRecord group, int supplierCount)
    {
        Group = group;
        SupplierCount = supplierCount;
    }

    public SupplierGroupRecord Group { get; }
    public string DisplayName => Group.Name;
    public int SupplierCount { get; }
}
