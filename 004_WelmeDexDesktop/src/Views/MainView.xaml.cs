using System.Windows;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Desktop.Views.Sales;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Repositories;

namespace WelmeDex.Desktop.Views;

/// <summary>
/// The shell after login. A database without the retail schema makes MainViewModel throw; the user
/// is told why and taken back to the data-source chooser.
/// </summary>
public partial class MainView : Window
{
    public MainView()
    {
        InitializeComponent();
        MainViewModel vm;
        try
        {
            vm = new MainViewModel();
        }
        catch (Exception ex)
        {
            UserSession.Instance.Logout();
            MessageBox.Show(DatabaseErrorFormatter.ToUserMessage(ex), "WelmeDex - Không mở được dữ liệu", MessageBoxButton.OK, MessageBoxImage.Warning);
            new DataSourceView(skipAutoLogin: true).Show();
            // The login window shows this window before it closes itself; it closes again at once.
            Loaded += (_, _) => Close();
            return;
        }

        vm.LogoutRequested += OnLogoutRequested;
        vm.ChangeDataRequested += OnChangeDataRequested;
        // One sale view model serves both sale layouts, so its payment and variant windows open from here.
        vm.SalesDashboard.PaymentWindowRequested += payment => new PaymentWindow(payment) { Owner = this }.ShowDialog();
        vm.SalesDashboard.VariantSelectionRequested += (product, variants) => ProductVariantSelectionDialog.Choose(this, product, variants);
        DataContext = vm;
    }

    private void OnLogoutRequested()
    {
        var repo = new UserRepository(new DbConnectionFactory(UserSession.Instance.DatabasePath));
        new LoginView(repo, skipAutoLogin: true).Show();
        Close();
    }

    private void OnChangeDataRequested()
    {
        new DataSourceView(skipAutoLogin: true).Show();
        Close();
    }
}
