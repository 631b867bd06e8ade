/*
 * Backs a login screen tied to the database path currently held in the session. On construction it
 * reads any saved entry for that path to prefill the username, stored password and auto-login
 * flag. The login command runs authentication on a background task. On success it saves the
 * current choices, records the user in the session and raises LoginSucceeded. Any failure is
 * reported through LoginFailed and not through ErrorMessage.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using WelmeDex.Core.Interfaces;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Desktop.Services;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.ViewModels
{
    public partial class LoginViewModel : ObservableObject
    {
        private readonly IUserRepository _userRepo;
        private readonly LoginSettingsStore _store;
        /// <summary>
        /// Set once in the constructor; when true, auto-login stays off even if the saved settings
        /// enable it.
        /// </summary>
        private readonly bool _skipAutoLogin;

        [ObservableProperty]
        private string _username = string.Empty;

        [ObservableProperty]
        private string _errorMessage = string.Empty;

        /// <summary>Mật khẩu đã lưu (đã giải mã).</summary>
        public string SavedPassword { get; private set; } = string.Empty;

        [ObservableProperty]
        private bool _isBusy;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShouldAutoLogin))]
        private bool _rememberUsername;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ShouldAutoLogin))]
        private bool _autoLogin;

        /// <summary>
        /// Unchecking username remembering also clears auto-login, so auto-login is never left on
        /// without remembering.
        /// </summary>
        partial void OnRememberUsernameChanged(bool value) { if (!value) AutoLogin = false; }

        /// <summary>Tự đăng nhập: có bật AutoLogin, không bị bỏ qua và đã có tên đăng nhập.</summary>
        public bool ShouldAutoLogin => AutoLogin && !_skipAutoLogin && !string.IsNullOrWhiteSpace(Username);

        /// <summary>Tên file DB đang kết nối.</summary>
        public string DbName => Path.GetFileName(UserSession.Instance.DatabasePath);

        /// <param name="skipAutoLogin">true để bỏ qua tự đăng nhập.</param>
        public LoginViewModel(IUserRepository userRepo, bool skipAutoLogin = false)
        {
            _userRepo = userRepo;
            _store = App.GetService<LoginSettingsStore>();
            _skipAutoLogin = skipAutoLogin;
            // Runs last in the constructor, after _skipAutoLogin is assigned, because loading
            // reads that flag.
            LoadSavedSettings();
        }

        private void LoadSavedSettings()
        {
            string? dbPath = UserSession.Instance.DatabasePath;
            // Without a database path no saved entry can be looked up, so every property keeps its
            // default.
            if (string.IsNullOrEmpty(dbPath)) return;

            LoginEntry? saved = _store.Get(dbPath);
            if (saved == null) return;

            RememberUsername = saved.RememberUsername;
            // Username, password and auto-login are restored only when remembering was on;
            // otherwise they stay empty or false.
            if (saved.RememberUsername)
            {
                Username = saved.Username;
                SavedPassword = saved.GetPlainPassword();
                AutoLogin = saved.AutoLogin && !_skipAutoLogin;
            }
        }

        /// <summary>
        /// Password lấy qua CommandParameter.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanLogin))]
        private async Task LoginAsync(string? password)
        {
            // Xoá lỗi cũ trước.
            ErrorMessage = string.Empty;
            IsBusy = true;

            try
            {
                // Task.Run moves the authentication call off the calling thread; a null result
                // means the credentials were rejected.
                AppUser? user = await Task.Run(() => _userRepo.Authenticate(Username, password));
                if (user == null)
                {
                    NotifyFailure("Tên đăng nhập hoặc mật khẩu không đúng.");
                    return;
                }

                // Settings are saved only after authentication succeeds and before the session
                // login. If saving throws, the catch block reports it as a failure and the user is
                // not logged in.
                PersistSettings(password);
                UserSession.Instance.Login(user);
                LoginSucceeded?.Invoke();
            }
            catch (Exception ex)
            {
                NotifyFailure(DatabaseErrorFormatter.ToUserMessage(ex));
            }
            finally
            {
                // IsBusy is reset on every path, including the early return and exceptions.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Báo lỗi hiển thị qua event thay vì ErrorMessage.
        /// </summary>
        private void NotifyFailure(string message)
        {
            // ErrorMessage is left empty and the message goes only to LoginFailed subscribers.
            ErrorMessage = string.Empty;
            LoginFailed?.Invoke(message);
        }

        private void PersistSettings(string? plainPassword)
        {
            string? dbPath = UserSession.Instance.DatabasePath;
            if (string.IsNullOrEmpty(dbPath)) return;

            var entry = new LoginEntry
            {
                Username = Username,
                RememberUsername = RememberUsername,
                AutoLogin = AutoLogin
            };

            // The password is stored only when remembering is on; otherwise the entry is still
            // saved with just the username and flags.
            if (RememberUsername)
                entry.SetPlainPassword(plainPassword!);

            _store.Save(dbPath, entry);
        }

        /// <summary>
        /// The command parameter is ignored; login is allowed only while not busy and with a
        /// non-blank username.
        /// </summary>
        private bool CanLogin(string? _) => !IsBusy && !string.IsNullOrWhiteSpace(Username);

        /// <summary>Báo đăng nhập thành công.</summary>
        public event Action? LoginSucceeded;

        /// <summary>Báo đăng nhập thất bại kèm thông báo.</summary>
        public event Action<string>? LoginFailed;
    }
}
