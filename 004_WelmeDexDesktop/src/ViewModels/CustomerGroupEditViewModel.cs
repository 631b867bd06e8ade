/*
 * Edits one customer group from a form. The constructor fills Name and Note from an existing
 * record, or leaves them blank when given null for a new group. Save builds a record with trimmed
 * values, sends it to the service as an add or an update, and then raises Saved. Cancel only
 * raises Cancelled. A failing service call is caught and shown through ErrorMessage, and in that
 * case Saved is not raised.
 */
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class CustomerGroupEditViewModel : ObservableObject
{
    private readonly CustomerDataService _service;
    /// <summary>
    /// True when the constructor received null; it picks the Title text and decides whether Save
    /// calls AddGroup or UpdateGroup.
    /// </summary>
    private readonly bool _isNew;
    /// <summary>
    /// Keeps the edited record's Id so Save can update that same record even though the form never
    /// shows or changes it.
    /// </summary>
    private readonly string _originalId = string.Empty;
    /// <summary>
    /// Each change to Name re-evaluates CanSave and the Save command's enabled state, so an empty
    /// or whitespace-only name keeps Save disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _name = string.Empty;
    [ObservableProperty]
    private string _note = string.Empty;
    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public string Title => _isNew ? "Thêm nhóm khách hàng" : "Sửa nhóm khách hàng";
    public bool CanSave => !string.IsNullOrWhiteSpace(Name);
    public event Action? Saved;
    public event Action? Cancelled;

    public CustomerGroupEditViewModel(CustomerGroupRecord? existing, CustomerDataService service)
    {
        _service = service;
        _isNew = existing is null;
        if (existing is not null)
        {
            _originalId = existing.Id;
            Name = existing.Name;
            Note = existing.Note;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            // Cleared first so an error from an earlier failed attempt does not stay on screen
            // after a retry.
            ErrorMessage = string.Empty;
            var group = new CustomerGroupRecord
            {
                Id = _originalId,
                Name = Name.Trim(),
                Note = Note.Trim()
            };
            if (_isNew)
            {
                _service.AddGroup(group);
            }
            else
            {
                _service.UpdateGroup(group);
            }
            // Reached only when the add or update returned without throwing; the management view
            // model subscribes Load here to refresh its lists.
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi lưu nhóm khách hàng: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        Cancelled?.Invoke();
    }
}
