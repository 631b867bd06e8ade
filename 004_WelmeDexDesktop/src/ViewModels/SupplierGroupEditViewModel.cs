/*
 * Backs a form that adds or edits a supplier group. The constructor copies an existing group's
 * name and note. Save trims both and sends them to the service, as an update when a group id
 * exists or as an add otherwise. Save is enabled only while Name contains non-whitespace text. A
 * failure becomes a prefixed ErrorMessage and Saved does not fire.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

public partial class SupplierGroupEditViewModel : ObservableObject
{
    private readonly SupplierDataService _service;
    private readonly string _groupId;

    /// <summary>
    /// Every change to Name re-raises CanSave and refreshes SaveCommand's enabled state, so the
    /// button follows the text as it is typed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _name = string.Empty;

    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public bool IsEdit => _groupId.Length > 0;
    public string Title => IsEdit ? "Sửa danh mục nhà cung cấp" : "Thêm danh mục nhà cung cấp";
    /// <summary>
    /// A name of only spaces counts as empty, for example "   " disables saving.
    /// </summary>
    public bool CanSave => !string.IsNullOrWhiteSpace(Name);
    public event Action? Saved;
    public event Action? Cancelled;

    public SupplierGroupEditViewModel(SupplierDataService service, SupplierGroupRecord? group = null)
    {
        _service = service;
        _groupId = group?.Id ?? string.Empty;
        Name = group?.Name ?? string.Empty;
        Note = group?.Note ?? string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            ErrorMessage = string.Empty;
            var record = new SupplierGroupRecord
            {
                Id = _groupId,
                Name = Name.Trim(),
                Note = Note.Trim()
            };

            // The choice depends only on whether an id came in through the constructor.
            if (IsEdit)
                _service.UpdateGroup(record);
            else
                _service.AddGroup(record);

            Saved?.Invoke();
        }
        catch (Exception exception)
        {
            // The form stays open with the service's message appended after a fixed prefix.
            ErrorMessage = "Lỗi lưu danh mục nhà cung cấp: " + exception.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
