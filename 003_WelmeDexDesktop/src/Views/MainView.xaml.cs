using System.Windows;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Repositories;

namespace WelmeDex.Desktop.Views;

/// <summary>
/// The shell after login. Logging out returns to the login of the same database, changing data to
/// the data-source chooser; once shown, the Mobile API check starts when phone ordering is on.
/// </summary>
public partial class MainView : Window
{
    public MainView()
    {
        InitializeComponent();
        var vm = new MainViewModel();
        vm.LogoutRequested += OnLogoutRequested;
        vm.ChangeDataRequested += OnChangeDataRequested;
        DataContext = vm;
        Loaded += (_, _) => vm.StartMobileServerAutoCheck();
    }

    private void OnLogoutRequested()
    {
        new LoginView(new UserRepository(new DbConnectionFactory(UserSession.Instance.DatabasePath)), skipAutoLogin: true).Show();
        Close();
    }

    private void OnChangeDataRequested()
    {
        new DataSourceView(skipAutoLogin: true).Show();
        Close();
    }
}
