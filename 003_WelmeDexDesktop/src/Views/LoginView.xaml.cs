/*
 * Login window. It restores a saved password, can log in automatically after a short delay, and on
 * success replaces itself with MainView. Switching data sources opens a picker with auto-login
 * turned off, so the same saved credentials do not log straight back in.
 */
using System.Windows;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.ViewModels;

namespace WelmeDex.Desktop.Views
{
    public partial class LoginView : Window
    {
        private readonly LoginViewModel _vm;
        /// <summary>
        /// Set when the user leaves for the data-source picker, so a pending auto-login is dropped.
        /// </summary>
        private bool _navigatingAway;

        public LoginView(IUserRepository userRepo, bool skipAutoLogin = false)
        {
            _vm = new LoginViewModel(userRepo, skipAutoLogin);
            _vm.LoginSucceeded += OnLoginSucceeded;
            _vm.LoginFailed += OnLoginFailed;
            DataContext = _vm;
            InitializeComponent();

            // The 18-pixel corner clip is attached here, and it is rebuilt whenever the content
            // changes size.
            ApplyRoundedClip(RootContent, 18);
            Loaded += Window_Loaded;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The saved password is copied in code because PasswordBox.Password is not a bindable
            // property.
            if (_vm.SavedPassword.Length > 0) PasswordBox.Password = _vm.SavedPassword;

            if (_vm.ShouldAutoLogin)
            {
                // After the 150 ms delay the window may have closed or be navigating away, so both
                // are checked before logging in.
                await System.Threading.Tasks.Task.Delay(150);
                if (!_navigatingAway && IsVisible)
                {
                    TriggerLogin();
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        private void DataSourceButton_Click(object sender, RoutedEventArgs e)
        {
            _navigatingAway = true;
            // skipAutoLogin: true is passed on through the picker to the next LoginView so it does
            // not log in automatically again.
            var window = new DataSourceView(skipAutoLogin: true);
            window.Show();
            Close();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e) => TriggerLogin();

        /// <summary>
        /// The password is passed as the command parameter because the view model does not see the
        /// PasswordBox itself.
        /// </summary>
        private void TriggerLogin() => _vm.LoginCommand.Execute(PasswordBox.Password);

        private void OnLoginSucceeded()
        {
            var window = new MainView();
            window.Show();
            Close();
        }

        private void OnLoginFailed(string message)
        {
            MessageBox.Show(this, message, "WelmeDex - Không đăng nhập được", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private static void ApplyRoundedClip(FrameworkElement element, double radius)
        {
            // The clip is rebuilt on every size change; for a 400×300 element it becomes a
            // rectangle from (0,0) to (400,300) with 18-pixel rounded corners.
            element.SizeChanged += (_, _) => element.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, element.ActualWidth, element.ActualHeight), radius, radius);
        }
    }
}
