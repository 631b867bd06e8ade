/*
 * Runs the customer screen: a list of groups with per-group customer counts, and beside it the
 * customers of the selected group, narrowed by a search box. Load reads groups and customers from
 * the service, rebuilds both collections and reselects the previous group by Id. A change to the
 * selection or to the search text re-filters the cached customers without calling the service
 * again. Add and edit commands create editor view models, subscribe Load to their Saved event and
 * hand them to the view through GroupEditRequested or CustomerEditRequested. Deletes and reorders
 * call the service directly.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class CustomerManagementViewModel : ObservableObject
{
    private readonly CustomerDataService _service;
    [ObservableProperty]
    private CustomerGroupNodeViewModel? _selectedGroupNode;
    /// <summary>
    /// Full customer list from the last Load; RefreshVisibleCustomers filters this cache instead of
    /// querying the service.
    /// </summary>
    private readonly ObservableCollection<CustomerRecord> _allCustomers = [];

    public ObservableCollection<CustomerGroupNodeViewModel> GroupNodes { get; } = [];
    public ObservableCollection<CustomerRecord> VisibleCustomers { get; } = [];
    [ObservableProperty]
    private string _searchText = string.Empty;
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public bool CanModifySelectedGroup => SelectedGroupNode is not null;
    public bool HasSelectedGroup => SelectedGroupNode is not null;
    public CustomerGroupRecord? SelectedGroup => SelectedGroupNode?.Group;

    public event Action<CustomerGroupEditViewModel>? GroupEditRequested;
    public event Action<CustomerEditViewModel>? CustomerEditRequested;

    public CustomerManagementViewModel(CustomerDataService service)
    {
        _service = service;
    }

    [RelayCommand]
    public void Load()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Read before the rebuild because the new nodes are new objects, so the previous
            // selection can only be found again by matching its Id.
            var selectedGroupId = SelectedGroup?.Id;
            IReadOnlyList<CustomerGroupRecord> groups = _service.GetGroups();
            IReadOnlyList<CustomerRecord> customers = _service.GetCustomers();
            _allCustomers.Clear();
            foreach (var customer in customers)
            {
                _allCustomers.Add(customer);
            }
            GroupNodes.Clear();
            CustomerGroupNodeViewModel? selectedNode = null;
            foreach (var group in groups)
            {
                // Group Ids are matched case-insensitively, the same rule RefreshVisibleCustomers
                // uses, so the count agrees with the list shown for that group.
                var count = customers.Count(customer => string.Equals(customer.GroupId, group.Id, StringComparison.OrdinalIgnoreCase));
                var node = new CustomerGroupNodeViewModel(group, count);
                GroupNodes.Add(node);
                if (!string.IsNullOrWhiteSpace(selectedGroupId) &&
                    string.Equals(selectedGroupId, group.Id, StringComparison.OrdinalIgnoreCase))
                {
                    selectedNode = node;
                }
            }
            // Falls back to the first group when the previous one no longer exists, for example
            // just after it was deleted, and to null when there are no groups.
            SelectedGroupNode = selectedNode ?? GroupNodes.FirstOrDefault();
            // Makes the visible list match the freshly loaded customers even when setting the
            // selection raises no change.
            RefreshVisibleCustomers();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải danh sách khách hàng: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs after every selection change. SelectedGroup, CanModifySelectedGroup and
    /// HasSelectedGroup are computed from SelectedGroupNode and raise no change of their own, so
    /// they are raised here and every dependent command re-checks whether it can run.
    /// </summary>
    partial void OnSelectedGroupNodeChanged(CustomerGroupNodeViewModel? value)
    {
        OnPropertyChanged(nameof(SelectedGroup));
        OnPropertyChanged(nameof(CanModifySelectedGroup));
        OnPropertyChanged(nameof(HasSelectedGroup));
        EditSelectedGroupCommand.NotifyCanExecuteChanged();
        DeleteSelectedGroupCommand.NotifyCanExecuteChanged();
        MoveGroupUpCommand.NotifyCanExecuteChanged();
        MoveGroupDownCommand.NotifyCanExecuteChanged();
        AddCustomerCommand.NotifyCanExecuteChanged();
        RefreshVisibleCustomers();
    }

    partial void OnSearchTextChanged(string value)
    {
        RefreshVisibleCustomers();
    }

    private void RefreshVisibleCustomers()
    {
        // With no selected group the list stays empty, whatever the search text is.
        VisibleCustomers.Clear();
        if (SelectedGroup is null)
        {
            return;
        }
        // A filter that is empty after trimming shows every customer in the group; otherwise a
        // customer is kept when its Name, Phone or Address matches.
        var filter = SearchText.Trim();
        foreach (var customer in _allCustomers
            .Where(customer => string.Equals(customer.GroupId, SelectedGroup.Id, StringComparison.OrdinalIgnoreCase))
            .Where(customer => filter.Length == 0 ||
                ContainsSearchText(customer.Name, filter) ||
                ContainsSearchText(customer.Phone, filter) ||
                ContainsSearchText(customer.Address, filter))
            .OrderBy(customer => customer.Name, NaturalStringComparer.CurrentCultureIgnoreCase))
        {
            VisibleCustomers.Add(customer);
        }
    }

    [RelayCommand]
    private void AddGroup()
    {
        var vm = new CustomerGroupEditViewModel(null, _service);
        // Load refreshes the groups and counts after a successful save; if nothing handles
        // GroupEditRequested, no editor is shown.
        vm.Saved += Load;
        GroupEditRequested?.Invoke(vm);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedGroup))]
    private void EditSelectedGroup()
    {
        if (SelectedGroup is null)
        {
            return;
        }
        var vm = new CustomerGroupEditViewModel(SelectedGroup, _service);
        vm.Saved += Load;
        GroupEditRequested?.Invoke(vm);
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedGroup))]
    private void DeleteSelectedGroup()
    {
        if (SelectedGroup is null)
        {
            return;
        }
        try
        {
            ErrorMessage = string.Empty;
            // Asks the service instead of reading the node's cached CustomerCount, which dates
            // from the last Load.
            if (_service.GroupHasCustomers(SelectedGroup.Id))
            {
                ErrorMessage = "Nhóm khách hàng còn khách hàng, không thể xóa.";
                return;
            }
            _service.DeleteGroup(SelectedGroup.Id);
            Load();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xóa nhóm khách hàng: " + ex.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedGroup))]
    private void MoveGroupUp()
    {
        if (SelectedGroupNode is null)
        {
            return;
        }
        // Example: with groups [A, B, C] and B selected, index 1 moves to 0, which gives [B, A,
        // C], and the whole new order is saved. Index 0 means the group is already first, and -1
        // means the node is not in the list; both return without saving.
        var index = GroupNodes.IndexOf(SelectedGroupNode);
        if (index <= 0)
        {
            return;
        }
        GroupNodes.Move(index, index - 1);
        PersistGroupOrder();
    }

    [RelayCommand(CanExecute = nameof(CanModifySelectedGroup))]
    private void MoveGroupDown()
    {
        if (SelectedGroupNode is null)
        {
            return;
        }
        var index = GroupNodes.IndexOf(SelectedGroupNode);
        // The last node, at index Count - 1, or a node not in the list leaves the order unchanged.
        if (index < 0 || index >= GroupNodes.Count - 1)
        {
            return;
        }
        GroupNodes.Move(index, index + 1);
        PersistGroupOrder();
    }

    [RelayCommand(CanExecute = nameof(HasSelectedGroup))]
    private void AddCustomer()
    {
        // Only this path passes the selected group as the last argument; EditCustomer passes null
        // there.
        var vm = new CustomerEditViewModel(null, _service.GetGroups(), _service, SelectedGroup);
        vm.Saved += Load;
        CustomerEditRequested?.Invoke(vm);
    }

    [RelayCommand]
    private void EditCustomer(CustomerRecord? customer)
    {
        if (customer is null)
        {
            return;
        }
        var vm = new CustomerEditViewModel(customer, _service.GetGroups(), _service, null);
        vm.Saved += Load;
        CustomerEditRequested?.Invoke(vm);
    }

    [RelayCommand]
    private void DeleteCustomer(CustomerRecord? customer)
    {
        if (customer is null)
        {
            return;
        }
        try
        {
            ErrorMessage = string.Empty;
            _service.DeleteCustomer(customer.Id);
            Load();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xóa khách hàng: " + ex.Message;
        }
    }

    private void PersistGroupOrder()
    {
        try
        {
            // Sends the complete list of group Ids in display order, not only the two groups that
            // swapped places.
            _service.SaveGroupOrder(GroupNodes.Select(node => node.Group.Id).ToList());
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi lưu thứ tự nhóm khách hàng: " + ex.Message;
        }
    }

    /// <summary>
    /// Matches in two steps. First it tries a current-culture, case-insensitive Contains. If that
    /// fails, it strips accents from both strings and compares them ordinally, so "da nang" finds
    /// "Đà Nẵng". A blank source or filter never matches.
    /// </summary>
    private static bool ContainsSearchText(string? source, string filter)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(filter))
        {
            return false;
        }
        if (source.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
        {
            return true;
        }
        return NormalizeSearchText(source).Contains(NormalizeSearchText(filter), StringComparison.Ordinal);
    }

    private static string NormalizeSearchText(string value)
    {
        // Lowercasing first turns 'Đ' into 'đ' before the replacement below. FormD splits accented
        // letters into a base letter plus combining marks, for example 'ẵ' into 'a', breve and
        // tilde.
        var normalized = value.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            // 'đ' is its own letter, not 'd' plus a combining mark, so decomposition leaves it
            // whole and it has to be replaced here by hand.
            builder.Append(character == 'đ' ? 'd' : character);
        }
        return builder.ToString().Normalize(NormalizationForm.FormC);
    }
}

/// <summary>
/// Pairs a group with the customer count taken at Load. The count is fixed for the node's lifetime,
/// so updated counts need a new Load, which builds new nodes.
/// </summary>
public sealed class CustomerGroupNodeViewModel
{
    public CustomerGroupNodeViewModel(CustomerGroupRecord group, int customerCount)
    {
        Group = group;
        CustomerCount = customerCount;
    }

    public CustomerGroupRecord Group { get; }
    public string DisplayName => Group.Name;
    public int CustomerCount { get; }
}
