/*
 * Keeps a list of product units loaded from the repository next to a form (Name,
 * AllowDecimalQuantity) that edits either a new unit or the selected one. Saving adds or updates
 * the unit, reloads the list and selects the saved unit again by name. Deleting removes the unit
 * by ExternalId, reloads the list and clears the form. The _isSelecting flag stops
 * OnSelectedUnitChanged from overwriting the form while the code itself changes the selection.
 * Done and Cancel both report a unit name through Saved.
 */
using System.Collections.ObjectModel;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class UnitEditViewModel : ObservableObject
{
    private readonly IProductRepository _repo;
    /// <summary>
    /// True only while the code assigns SelectedUnit, so OnSelectedUnitChanged leaves the form
    /// fields and messages alone; ReloadUnits copies the fields itself, which keeps the status
    /// message that SaveUnit just set.
    /// </summary>
    private bool _isSelecting;
    /// <summary>
    /// Name from the most recent add or update, cleared on delete; when the view closes it takes
    /// precedence over the current selection.
    /// </summary>
    private string _lastSavedUnitName = string.Empty;

    public string Title => "Quản lý đơn vị tính";
    public ObservableCollection<ProductUnit> Units { get; } = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanSaveUnit))] [NotifyCanExecuteChangedFor(nameof(SaveUnitCommand))]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _allowDecimalQuantity;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanDeleteUnit))] [NotifyCanExecuteChangedFor(nameof(DeleteUnitCommand))]
    private ProductUnit? _selectedUnit;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    public event Action<string>? Saved;

    /// <summary>
    /// For dialogs that tell a cancel apart. Cancel reports the selection through Saved, as Done does,
    /// because units saved before cancelling stay saved; so nothing here raises it.
    /// </summary>
    public event Action? Cancelled;

    /// <summary>
    /// With an existing unit, the list is reloaded and that unit is selected by a case-insensitive
    /// name match; if no unit matches, SelectedUnit stays null and the form stays empty.
    /// </summary>
    public UnitEditViewModel(IProductRepository repo, ProductUnit? existing = null)
    {
        _repo = repo;
        ReloadUnits(existing?.Name);
        if (existing is null) NewUnit();
    }

    [RelayCommand]
    private void NewUnit()
    {
        _isSelecting = true;
        SelectedUnit = null;
        _isSelecting = false;
        Name = string.Empty;
        AllowDecimalQuantity = false;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanSaveUnit))]
    private void SaveUnit()
    {
        try
        {
            ErrorMessage = string.Empty;
            StatusMessage = string.Empty;
            var trimmedName = Name.Trim();
            // Id and ExternalId are copied from the selection so UpdateUnit targets the stored
            // record; a new unit gets 0 and an empty ExternalId. CreatedByExternalId is empty when
            // no user is logged in.
            var unit = new ProductUnit
            {
                Id = SelectedUnit?.Id ?? 0,
                ExternalId = SelectedUnit?.ExternalId ?? string.Empty,
                Name = trimmedName,
                AllowDecimalQuantity = AllowDecimalQuantity,
                CreatedByExternalId = WelmeDex.Desktop.Services.UserSession.Instance.CurrentUser?.ExternalId ?? string.Empty
            };
            if (SelectedUnit is null)
            {
                _repo.AddUnit(unit);
                StatusMessage = $"Đã thêm đơn vị tính {trimmedName}.";
            }
            else
            {
                _repo.UpdateUnit(unit);
                StatusMessage = $"Đã cập nhật đơn vị tính {trimmedName}.";
            }

            // Reselecting by the trimmed name highlights the saved unit after the reload, e.g. "
            // Box " is stored and matched as "Box", in any letter case.
            _lastSavedUnitName = trimmedName;
            ReloadUnits(trimmedName);
        }
        catch (Exception ex)
        {
            // On failure the list, selection and form are left as they were, and the status
            // message was already cleared above.
            ErrorMessage = "Lỗi lưu đơn vị tính: " + ex.Message;
        }
    }

    public bool CanSaveUnit => !string.IsNullOrWhiteSpace(Name);

    [RelayCommand]
    private void DeleteUnit(ProductUnit? unit)
    {
        // A command parameter, such as a row's own delete button, takes precedence; without one
        // the current selection is deleted.
        unit ??= SelectedUnit;
        if (unit is null) return;

        try
        {
            ErrorMessage = string.Empty;
            StatusMessage = string.Empty;
            var deletedName = unit.Name;
            _repo.DeleteUnit(unit.ExternalId);
            StatusMessage = $"Đã xóa đơn vị tính {deletedName}.";
            // Cleared so that closing after a delete does not report the deleted name.
            _lastSavedUnitName = string.Empty;
            ReloadUnits();
            NewUnit();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi xóa đơn vị tính: " + ex.Message;
        }
    }

    public bool CanDeleteUnit => SelectedUnit is not null;

    [RelayCommand]
    private void Done()
    {
        CloseWithSelection();
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseWithSelection();
    }

    private void CloseWithSelection()
    {
        // Example: the user saves "Box" and then selects "Kg"; closing reports "Box", because the
        // last saved name wins. If nothing was saved, the selected name is reported, or an empty
        // string.
        var selectedName = string.IsNullOrWhiteSpace(_lastSavedUnitName) ? SelectedUnit?.Name ?? string.Empty : _lastSavedUnitName;
        Saved?.Invoke(selectedName);
    }

    private void ReloadUnits(string? selectName = null)
    {
        // The collection is cleared and refilled in place, so bound views keep the same instance.
        Units.Clear();
        foreach (var unit in _repo.GetUnits()) Units.Add(unit);

        _isSelecting = true;
        // A blank name, or a name with no match, leaves nothing selected; Name and
        // AllowDecimalQuantity then keep their current values.
        SelectedUnit = string.IsNullOrWhiteSpace(selectName)
            ? null
            : Units.FirstOrDefault(unit => string.Equals(unit.Name, selectName.Trim(), StringComparison.OrdinalIgnoreCase));
        _isSelecting = false;

        if (SelectedUnit is not null)
        {
            Name = SelectedUnit.Name;
            AllowDecimalQuantity = SelectedUnit.AllowDecimalQuantity;
        }
    }

    partial void OnSelectedUnitChanged(ProductUnit? value)
    {
        // A null selection or one made by the code only refreshes the delete command, leaving the
        // form to NewUnit or ReloadUnits.
        if (_isSelecting || value is null)
        {
            DeleteUnitCommand.NotifyCanExecuteChanged();
            return;
        }
        Name = value.Name;
        AllowDecimalQuantity = value.AllowDecimalQuantity;
        ErrorMessage = string.Empty;
        StatusMessage = string.Empty;
        DeleteUnitCommand.NotifyCanExecuteChanged();
    }
}
