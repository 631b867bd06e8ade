/*
 * Creates or edits an AppUser. The constructor copies the existing user's identity fields and
 * builds one option per catalog permission; a new user starts from the cashier defaults. Passwords
 * arrive through setter methods rather than bound properties and feed CanSave. The built-in
 * account (username "admin", any case) keeps its username and admin flag. Admin users have every
 * option ticked, and Save stores permissions only for non-admins. The host learns the outcome
 * through Saved or Cancelled.
 */
using System.Collections.ObjectModel;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class UserEditViewModel : ObservableObject
{
    private readonly IUserRepository _repo;
    /// <summary>
    /// Fixed at construction; it chooses AddUser or UpdateUser and decides whether a password is
    /// required.
    /// </summary>
    private readonly bool _isNew;
    private readonly string _originalExternalId = string.Empty;
    private readonly int _originalId;
    /// <summary>
    /// IsBuiltInAdmin reads this stored name rather than Username, so editing the username field
    /// cannot change whether the account counts as built-in.
    /// </summary>
    private readonly string _originalUsername = string.Empty;
    private string _newPassword = string.Empty;
    private string _confirmPassword = string.Empty;

    public bool IsNew => _isNew;
    public string Title => _isNew ? "Thêm tài khoản" : "Sửa tài khoản";
    public bool IsBuiltInAdmin => !_isNew && string.Equals(_originalUsername, "admin", StringComparison.OrdinalIgnoreCase);
    public bool IsUsernameEditable => _isNew || !IsBuiltInAdmin;
    public bool IsAdminEditable => !IsBuiltInAdmin;
    /// <summary>
    /// Locked for admins, because ApplyAdminPermissionState ticks every option for them and Save
    /// stores no permission keys for admins.
    /// </summary>
    public bool CanEditPermissions => !IsAdmin && !IsBuiltInAdmin;

    public ObservableCollection<UserPermissionOptionViewModel> PermissionOptions { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _username = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanSave))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _displayName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyPropertyChangedFor(nameof(CanEditPermissions))]
    private bool _isAdmin;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public event Action? Saved;
    public event Action? Cancelled;

    public UserEditViewModel(AppUser? existing, IUserRepository repo)
    {
        _repo = repo;
        _isNew = existing is null;
        if (existing is null)
        {
            BuildPermissionOptions(UserPermissionCatalog.CashierDefaults);
            return;
        }

        _originalId = existing.Id;
        _originalExternalId = existing.ExternalId;
        _originalUsername = existing.Username;
        Username = existing.Username;
        DisplayName = existing.DisplayName;
        IsAdmin = existing.IsAdmin;
        // An existing user with no stored permissions is shown the cashier defaults, and saving
        // then stores those defaults.
        BuildPermissionOptions(existing.Permissions.Count > 0 ? existing.Permissions : UserPermissionCatalog.CashierDefaults);
        // Setting IsAdmin above ran OnIsAdminChanged before any options existed, so the options
        // were built from AllKeys; the line before this rebuilt them from the stored keys, and
        // this call ticks them all again for an admin.
        ApplyAdminPermissionState();
    }

    /// <summary>
    /// The password is held in a plain field, so CanSave and the save command are notified here by
    /// hand.
    /// </summary>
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

    public bool CanSave
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(DisplayName)) return false;
            // Example: a new user with "abc" fails the length check (3 < 4), while "abcd" entered
            // twice passes. An existing user needs no password, and UpdateUser receives none.
            if (_isNew) return _newPassword.Length >= 4 && _newPassword == _confirmPassword;
            return true;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        try
        {
            ErrorMessage = string.Empty;
            var user = new AppUser
            {
                Id = _isNew ? 0 : _originalId,
                ExternalId = _isNew ? string.Empty : _originalExternalId,
                Username = IsBuiltInAdmin ? _originalUsername : Username.Trim(),
                DisplayName = DisplayName.Trim(),
                IsAdmin = IsBuiltInAdmin || IsAdmin
            };
            // Admins are saved with an empty permission set; other users get the keys of every
            // ticked option.
            if (!user.IsAdmin)
            {
                user.Permissions.UnionWith(PermissionOptions.Where(option => option.IsAllowed).Select(option => option.Key));
            }
            if (_isNew)
                _repo.AddUser(user, _newPassword);
            else
                _repo.UpdateUser(user);
            // Raised only after the repository call returns; on an exception the error is shown
            // and the dialog stays open.
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi lưu tài khoản: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => Cancelled?.Invoke();

    private void BuildPermissionOptions(IEnumerable<string> selectedKeys)
    {
        PermissionOptions.Clear();
        // Keys are matched ignoring case; stored keys missing from the catalog are dropped, and
        // options follow the order of UserPermissionCatalog.All.
        var selected = selectedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var definition in UserPermissionCatalog.All)
        {
            PermissionOptions.Add(new UserPermissionOptionViewModel(definition, selected.Contains(definition.Key)));
        }
    }

    private void ApplyAdminPermissionState()
    {
        if (!IsAdmin) return;
        if (PermissionOptions.Count == 0) BuildPermissionOptions(UserPermissionCatalog.AllKeys);
        foreach (var option in PermissionOptions)
        {
            option.IsAllowed = true;
        }
    }

    partial void OnIsAdminChanged(bool value)
    {
        // The built-in account cannot be demoted: the nested assignment runs this handler again
        // with true, which ticks every option again.
        if (IsBuiltInAdmin && !value)
        {
            IsAdmin = true;
            return;
        }

        OnPropertyChanged(nameof(CanEditPermissions));
        // Clearing IsAdmin leaves every option ticked, because ApplyAdminPermissionState returns
        // early for non-admins.
        ApplyAdminPermissionState();
    }
}
