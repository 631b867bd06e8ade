/*
 * Lets the user pick a database: the chosen path is migrated, set on the user session and handed
 * to a new login window, which replaces this one. The skipAutoLogin flag is passed through
 * unchanged.
 */
using System.Windows;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Repositories;

namespace WelmeDex.Desktop.Views
{
    public partial class DataSourceView : Window
    {
        private readonly DataSourceViewModel _vm;
        private readonly bool _skipAutoLogin;

        public DataSourceView(bool skipAutoLogin = false)
        {
            _skipAutoLogin = skipAutoLogin;
            _vm = new DataSourceViewModel(App.GetService<Services.DatabaseProfileStore>());
            // DataContext is set before InitializeComponent so the XAML bindings resolve against
            // the view model when they are created.
            DataContext = _vm;
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ChooseButton_Click(object sender, RoutedEventArgs e)
        {
            // A null path means nothing usable was chosen, and the window stays open.
            var db = _vm.GetChosenPath();
            if (db is null)
            {
                return;
            }

            WelmeDex.Infrastructure.Data.DatabaseRuntimeMigrator.Ensure(
                db,
                Services.DesktopFeatureFlags.AttendanceEnabled);
            Services.UserSession.Instance.SetDatabase(db);

            var login = new LoginView(
                new UserRepository(new DbConnectionFactory(db)),
                _skipAutoLogin);
            // The login window is shown before this one closes, so the app never has zero open
            // windows.
            login.Show();
            Close();
        }
    }
}
