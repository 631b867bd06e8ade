/*
 * Backs a form that creates or edits a supplier. The constructor fills the editable properties
 * from an existing record, or from defaults for a new one: a fresh code from the service, active
 * status and a group from the service's list. Save packs the properties back into a new record and
 * hands it to the service. An empty id marks a new supplier and drives IsEdit and Title. On
 * success the returned record is stored in SavedSupplier before Saved fires. Any exception instead
 * ends up in ErrorMessage and no event fires.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

public partial class SupplierEditViewModel : ObservableObject
{
    private readonly SupplierDataService _service;
    /// <summary>
    /// Empty when creating. It is passed unchanged to the service on every save, so it is the only
    /// link between this form and a stored record.
    /// </summary>
    private readonly string _supplierId;

    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _contactName = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _taxCode = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private SupplierGroupRecord? _selectedGroup;

    public ObservableCollection<SupplierGroupRecord> Groups { get; }
    public bool IsEdit => _supplierId.Length > 0;
    public string Title => IsEdit ? "Chỉnh sửa nhà cung cấp" : "Thêm nhà cung cấp";
    public SupplierRecord? SavedSupplier { get; private set; }
    public event Action? Saved;
    public event Action? Cancelled;

    public SupplierEditViewModel(
        SupplierDataService service,
        SupplierRecord? supplier = null,
        SupplierGroupRecord? preferredGroup = null)
    {
        _service = service;
        _supplierId = supplier?.Id ?? string.Empty;
        Groups = new ObservableCollection<SupplierGroupRecord>(service.GetGroups());
        // Three attempts in order: the supplier's own group, then the caller's preferred group,
        // then the first group, matching ids without regard to case. If the list is empty the
        // selection stays null and Save sends an empty GroupId.
        SelectedGroup = Groups.FirstOrDefault(group => string.Equals(group.Id, supplier?.GroupId, StringComparison.OrdinalIgnoreCase))
            ?? Groups.FirstOrDefault(group => string.Equals(group.Id, preferredGroup?.Id, StringComparison.OrdinalIgnoreCase))
            ?? Groups.FirstOrDefault();

        // The service is asked for a new code only when no supplier is given or its code is null.
        Code = supplier?.Code ?? service.GetNextCode();
        Name = supplier?.Name ?? string.Empty;
        ContactName = supplier?.ContactName ?? string.Empty;
        Phone = supplier?.Phone ?? string.Empty;
        Email = supplier?.Email ?? string.Empty;
        TaxCode = supplier?.TaxCode ?? string.Empty;
        Address = supplier?.Address ?? string.Empty;
        Note = supplier?.Note ?? string.Empty;
        IsActive = supplier?.IsActive ?? true;
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            // Cleared first so a message from an earlier failed attempt does not stay visible
            // after a successful save.
            ErrorMessage = string.Empty;
            SavedSupplier = _service.Save(new SupplierRecord
            {
                Id = _supplierId,
                GroupId = SelectedGroup?.Id ?? string.Empty,
                Code = Code,
                Name = Name,
                ContactName = ContactName,
                Phone = Phone,
                Email = Email,
                TaxCode = TaxCode,
                Address = Address,
                Note = Note,
                IsActive = IsActive
            });
            // Reached only when the service call did not throw, so subscribers can already read
            // SavedSupplier.
            Saved?.Invoke();
        }
        catch (Exception exception)
        {
            ErrorMessage = exception.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
