/*
 * Lets the user choose a database from the profiles in DatabaseProfileStore through the view
 * model. On a choice it sets the session database, opens LoginView with a repository for that path
 * and closes itself. The skipAutoLogin value it was created with is passed on to that LoginView.
 */
using System.Windows;
using System.Windows.Controls;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Repositories;

namespace WelmeDex.Desktop.Views;

public partial class DataSourceView : Window
{
    private readonly DataSourceViewModel _vm;

    // skipAutoLogin=true: user nhấn Back từ LoginView → không auto-login lần 2
    private readonly bool _skipAutoLogin;

    public DataSourceView(bool skipAutoLogin = false)
    {
        _skipAutoLogin = skipAutoLogin;
        _vm = new DataSourceViewModel(App.GetService<DatabaseProfileStore>());
        DataContext = _vm;
        InitializeComponent();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void ChooseButton_Click(object sender, RoutedEventArgs e)
    {
        var selected = _vm.GetChosenPath();
        // A null choice leaves the window open with nothing changed.
        if (selected is null) return;

        UserSession.Instance.SetDatabase(selected);
        var repo = new UserRepository(new Infrastructure.Data.DbConnectionFactory(selected));
        var window = new LoginView(repo, skipAutoLogin: _skipAutoLogin);
        window.Show();
        Close();
    }
}
