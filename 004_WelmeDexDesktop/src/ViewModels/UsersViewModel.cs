/*
 * Backs a user-account list: Load pulls all users from IUserRepository, filters them in memory by
 * SearchText against Username and DisplayName, and refills Items. The add, edit and
 * change-password commands build dialog view models, subscribe Load to their Saved event and pass
 * them out through EditRequested or ChangePasswordRequested for the view to show. Delete removes a
 * user directly and reloads. Repository errors are caught and shown through ErrorMessage instead
 * of being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels
{
    public partial class UsersViewModel : ObservableObject
    {
        private readonly IUserRepository _repo;

        [ObservableProperty] private AppUser? _selectedItem = default!;
        [ObservableProperty] private string _searchText = string.Empty;
        [ObservableProperty] private string _errorMessage = string.Empty;

        public ObservableCollection<AppUser> Items { get; } = new();

        public event Action<UserEditViewModel>? EditRequested;
        public event Action<ChangePasswordViewModel>? ChangePasswordRequested;

        public UsersViewModel(IUserRepository repo)
        {
            _repo = repo;
            // Loads once at construction, so a repository failure here shows in ErrorMessage
            // instead of failing the constructor.
            Load();
        }

        [RelayCommand]
        private void Load()
        {
            try
            {
                ErrorMessage = string.Empty;
                // Items is cleared before the query, so if GetAll throws the list stays empty and
                // only ErrorMessage is shown.
                Items.Clear();
                // Example: "  an " trims to "an", matching "Lan" or "ANH" case-insensitively; an
                // empty or whitespace filter keeps every user.
                var filter = SearchText.Trim();
                foreach (var item in _repo.GetAll().Where(u =>
                             filter.Length == 0
                             || u.Username.Contains(filter, StringComparison.OrdinalIgnoreCase)
                             || u.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)))
                {
                    Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Lỗi tải danh sách tài khoản: {ex.Message}";
            }
        }

        [RelayCommand]
        private void AddNew()
        {
            var vm = new UserEditViewModel(null, _repo);
            // Load is subscribed before the view model is handed out, so the list refreshes after
            // any save; if no one handles EditRequested, nothing opens.
            vm.Saved += Load;
            EditRequested?.Invoke(vm);
        }

        [RelayCommand]
        private void Edit(AppUser? item)
        {
            // A null parameter from the command binding makes this a no-op.
            if (item == null) return;
            var vm = new UserEditViewModel(item, _repo);
            vm.Saved += Load;
            EditRequested?.Invoke(vm);
        }

        [RelayCommand]
        private void ChangePassword(AppUser? item)
        {
            if (item == null) return;
            var vm = new ChangePasswordViewModel(item, _repo);
            vm.Saved += Load;
            ChangePasswordRequested?.Invoke(vm);
        }

        [RelayCommand]
        private void Delete(AppUser? item)
        {
            if (item == null) return;
            try
            {
                ErrorMessage = string.Empty;
                // Blocks deleting the logged-in account; with no current user the comparison is
                // false and the delete goes ahead.
                if (UserSession.Instance.CurrentUser?.Id == item.Id)
                {
                    ErrorMessage = "Không thể xóa tài khoản đang đăng nhập.";
                    return;
                }

                _repo.DeleteUser(item.Id);
                Load();
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Lỗi xóa tài khoản: {ex.Message}";
            }
        }

        /// <summary>
        /// Every change of SearchText reloads from the repository, so each update of the binding
        /// calls GetAll again.
        /// </summary>
        partial void OnSearchTextChanged(string value) => Load();
    }
}
