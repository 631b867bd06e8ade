/*
 * Backs a change-password dialog for one user. The view pushes both entries in through
 * SetNewPassword and SetConfirmPassword. SaveCommand is enabled only when the new password has at
 * least four characters and the two entries match exactly.
 */
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>ViewModel dialog đổi mật khẩu.</summary>
public partial class ChangePasswordViewModel : ObservableObject
{
    private readonly IUserRepository _repo;
    private readonly int _userId;

    public string Title { get; }

    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>
    /// These are plain fields, not observable properties, so each setter below has to raise CanSave
    /// and re-query SaveCommand itself.
    /// </summary>
    private string _newPassword    = string.Empty;
    private string _confirmPassword = string.Empty;

    public bool CanSave => _newPassword.Length >= 4 && _newPassword == _confirmPassword;

    public event Action? Saved;
    public event Action? Cancelled;

    public ChangePasswordViewModel(AppUser user, IUserRepository repo)
    {
        _repo   = repo;
        _userId = user.Id;
        Title   = $"Đổi mật khẩu - {user.Username}";
    }

    public void SetNewPassword(string password)
    {
        _newPassword = password;
        OnPropertyChanged(nameof(CanSave));
        SaveCommand.NotifyCanExecuteChanged();
    }

    public void SetConfirmPassword(string password)
    {
        _confirmPassword = password;
        OnPropertyChanged(nameof(CanSave));
        SaveCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            ErrorMessage = string.Empty;
            // Only the user Id captured at construction is sent. On failure the message lands in
            // ErrorMessage and Saved is not raised.
            _repo.ChangePassword(_userId, _newPassword);
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Lỗi đổi mật khẩu: {ex.Message}";
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();
}
