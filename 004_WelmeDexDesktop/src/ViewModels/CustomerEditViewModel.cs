/*
 * Backs an add-or-edit dialog for a customer. The constructor copies the group list and, for an
 * existing customer, its fields, and selects the group whose Id matches. Save trims the text
 * fields into a CustomerRecord, hands it to CustomerDataService as an add or an update, then
 * raises Saved. Save is enabled only with a non-blank name and a selected group. Failures are
 * shown in ErrorMessage and the dialog stays open.
 */
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>ViewModel dialog Thêm/Sửa khách hàng — tên và nhóm bắt buộc, còn lại tùy chọn.</summary>
public partial class CustomerEditViewModel : ObservableObject
{
    private readonly CustomerDataService _service;
    /// <summary>
    /// Stays empty for a new customer, so the record passed to AddCustomer carries an empty Id.
    /// </summary>
    private readonly string _originalId = string.Empty;
    private readonly bool   _isNew;

    public ObservableCollection<CustomerGroupRecord> Groups { get; }

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSave))][NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _name = string.Empty;

    [ObservableProperty] private string _phone    = string.Empty;
    [ObservableProperty] private string _address  = string.Empty;
    [ObservableProperty] private string _note     = string.Empty;

    /// <summary>
    /// Changing the group re-raises CanSave and re-queries SaveCommand, as Name does, because a
    /// null group blocks saving.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSave))][NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private CustomerGroupRecord? _selectedGroup;

    [ObservableProperty] private string _errorMessage = string.Empty;

    public string Title => _isNew ? "Thêm khách hàng" : "Sửa khách hàng";
    public bool CanSave => !string.IsNullOrWhiteSpace(Name) && SelectedGroup != null;

    public event Action? Saved;
    public event Action? Cancelled;

    public CustomerEditViewModel(
        CustomerRecord? existing,
        IEnumerable<CustomerGroupRecord> groups,
        CustomerDataService service,
        CustomerGroupRecord? preferredGroup = null)
    {
        _service = service;
        _isNew   = existing == null;
        Groups   = new ObservableCollection<CustomerGroupRecord>(groups);

        if (existing == null)
        {
            // A new customer gets the preferred group matched by Id ignoring case, falling back to
            // the first group; with an empty list SelectedGroup is null and Save stays disabled.
            SelectedGroup = preferredGroup != null
                ? Groups.FirstOrDefault(group => string.Equals(
                      group.Id,
                      preferredGroup.Id,
                      StringComparison.OrdinalIgnoreCase))
                  ?? Groups.FirstOrDefault()
                : Groups.FirstOrDefault();
        }
        else
        {
            _originalId   = existing.Id;
            Name          = existing.Name;
            Phone         = existing.Phone;
            Address       = existing.Address;
            Note          = existing.Note;
            // If the stored GroupId matches no listed group, SelectedGroup is null and the user
            // must pick one before saving.
            SelectedGroup = Groups.FirstOrDefault(g => string.Equals(
                g.Id, existing.GroupId, StringComparison.OrdinalIgnoreCase));
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            ErrorMessage = string.Empty;
            // SelectedGroup is dereferenced without a check because CanExecute requires a selected
            // group before Save can run.
            var record = new CustomerRecord
            {
                Id        = _originalId,
                GroupId   = SelectedGroup!.Id,
                GroupName = SelectedGroup!.Name,
                Name      = Name.Trim(),
                Phone     = Phone.Trim(),
                Address   = Address.Trim(),
                Note      = Note.Trim()
            };

            if (_isNew) _service.AddCustomer(record);
            else         _service.UpdateCustomer(record);
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi lưu khách hàng: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
