/*
 * Wraps LoginViewModel, whose events drive navigation: success opens MainView and closes this
 * window, failure shows a message box. On load it fills in the saved password and, when
 * ShouldAutoLogin is set, starts a login after a short delay unless the user has left. The data
 * source button returns to the chooser with auto-login turned off.
 */
using System.Windows;
using System.Windows.Media;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.ViewModels;
using MaterialDesignThemes.Wpf;

namespace WelmeDex.Desktop.Views;

public partial class LoginView : Window
{
    private readonly LoginViewModel _vm;
    /// <summary>
    /// Set before opening the chooser so a pending auto-login that finishes its delay afterwards
    /// does not fire.
    /// </summary>
    private bool _navigatingAway;

    public LoginView(IUserRepository userRepo, bool skipAutoLogin = false)
    {
        _vm = new LoginViewModel(userRepo, skipAutoLogin);
        _vm.LoginSucceeded += OnLoginSucceeded;
        _vm.LoginFailed    += OnLoginFailed;
        DataContext = _vm;
        InitializeComponent();
        ApplyRoundedClip(RootContent, 18);
        Loaded += Window_Loaded;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The password is copied in code because PasswordBox.Password cannot be bound.
        if (_vm.SavedPassword.Length > 0)
            PasswordBox.Password = _vm.SavedPassword;

        if (_vm.ShouldAutoLogin)
        {
            // Waits 150 ms, then re-checks that the window is still visible and not being left
            // before logging in.
            await System.Threading.Tasks.Task.Delay(150);
            if (_navigatingAway || !IsVisible) return;
            TriggerLogin();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void DataSourceButton_Click(object sender, RoutedEventArgs e)
    {
        _navigatingAway = true;
        var window = new DataSourceView(skipAutoLogin: true);
        window.Show();
        Close();
    }

    private void LoginButton_Click(object sender, RoutedEventArgs e) => TriggerLogin();

    private void TriggerLogin()
    {
        // The password goes in as the command parameter since the view model has no binding to the
        // box.
        _vm.LoginCommand.Execute(PasswordBox.Password);
    }

    private void OnLoginSucceeded()
    {
        var window = new MainView();
        window.Show();
        Close();
    }

    private void OnLoginFailed(string message)
    {
        MessageBox.Show(
            this,
            message,
            "WelmeDex - Không đăng nhập được",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Rebuilds the clip on every size change from the actual size, e.g. an 800×600 element gets an
    /// 800×600 rectangle with corners of radius 18.
    /// </summary>
    private static void ApplyRoundedClip(FrameworkElement element, double radius)
    {
        element.SizeChanged += (_, _) =>
        {
            element.Clip = new RectangleGeometry(
                new Rect(0, 0, element.ActualWidth, element.ActualHeight), radius, radius);
        };
    }
}
