/*
 * Runs startup as a chain of gates: culture setup, runtime and integrity guards, and a
 * single-instance lock. A loading window then stays up while services are built, the revocation
 * list and license are refreshed and the trial is checked. Startup ends by opening either the
 * login window for an auto-connect database or the data source chooser. Services live in a static
 * type-keyed dictionary filled once by ConfigureServices, so GetService can only succeed after
 * that fill. ShutdownMode stays OnExplicitShutdown while windows are swapped and becomes
 * OnLastWindowClose once the next window is shown. Global handlers append failures to
 * logs/crash.log, and OnExit releases the instance mutex only if this process acquired it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LiveChartsCore.SkiaSharpView;

namespace WelmeDex.Desktop
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Passed to both HardwareIdProvider and LicenseStorage so the two are built with the same
        /// scope string.
        /// </summary>
        private const string RetailLicenseScope = "WelmeDex.Retail";

        /// <summary>
        /// Set while the fatal-error message box is open, so a second fatal error in that time is
        /// logged but shows no second box.
        /// </summary>
        private static bool _isShowingFatalError;
        private static System.Threading.Mutex? _instanceMutex;
        /// <summary>
        /// OnExit checks this before ReleaseMutex, because releasing a mutex this thread does not
        /// own throws ApplicationException.
        /// </summary>
        private static bool _ownsInstanceMutex;

        /// <summary>
        /// One instance per type key, written only inside ConfigureServices; registering the same
        /// key again overwrites the earlier instance.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Type, object> Services =
            new System.Collections.Generic.Dictionary<Type, object>();

        /// <summary>
        /// Lookup is by the exact registered key, so RetailPrintService must be requested as
        /// IPrintService; a missing key or a value of another type throws
        /// InvalidOperationException.
        /// </summary>
        public static T GetService<T>() where T : class
        {
            return Services.TryGetValue(typeof(T), out var service) && service is T typed
                ? typed
                : throw new InvalidOperationException($"Service {typeof(T).Name} is not registered.");
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Ép format Việt Nam toàn cục (VND, ngày, số) cho mọi ô hiển thị tiền.
            // Phải chạy trước MỌI lần bind/format để từng TextBlock/CurrencyTextBox
            // mặc định dùng vi-VN, thay vì deadline render vào thời điểm XAML nạp.
            WelmeDex.Core.Formatting.MoneyFormatter.ApplyDefaultCulture();
            // Sets the default Language of every FrameworkElement to the display culture's IETF
            // tag so bindings format numbers and dates with it; must run before any window is
            // created.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
                    WelmeDex.Core.Formatting.MoneyFormatter.DisplayCulture.IetfLanguageTag)));

            // Chống debugger/decompiler trước khi kích hoạt bản quyền hoặc mở dữ liệu.
            if (Security.RuntimeGuard.ShouldBlockStartup())
            {
                // Each early exit calls Shutdown before any service is registered or window
                // created.
                Shutdown(); return;
            }
            // Kiểm tra toàn vẹn file (phát hiện giả mạo bằng dnSpy/patch).
            if (!Security.IntegrityGuard.VerifyExecutableIntegrity())
            {
                MessageBox.Show(
                    "Tệp ứng dụng đã thay đổi hoặc không vượt qua kiểm tra toàn vẹn.",
                    "WelmeDex - Bảo vệ ứng dụng",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown(); return;
            }
            // A false result means another instance holds the lock, or the mutex could not be
            // created or waited on.
            if (!TryAcquireSingleInstanceLock())
            {
                MessageBox.Show(
                    "Ứng dụng WelmeDex đang mở ở cửa sổ khác.",
                    "WelmeDex đang chạy",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Shutdown(); return;
            }

            // Registered only after the guards and the lock pass, so an instance that exits early
            // installs no handlers.
            RegisterGlobalExceptionHandlers();
            base.OnStartup(e);
            // Set after base.OnStartup; keeps the app alive while the loading window is closed and
            // dialogs come and go before the real main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var loading = new WelmeDex.Desktop.Views.Common.StartupLoadingWindow();
            // Made MainWindow so CloseStartupLoading can detach it later without leaving
            // MainWindow pointing at a closed window.
            MainWindow = loading;
            loading.Show();
            await SetLoadingStatusAsync(loading, "Đang khởi động WelmeDex...");

            try
            {
                LiveChartsCore.LiveCharts.Configure(config =>
                    config.AddSkiaSharp());

                await SetLoadingStatusAsync(loading, "Đang kiểm tra thông tin máy...");
                // ConfigureServices runs on a worker thread to keep the loading window responsive;
                // ConfigureAwait(true) resumes on the UI thread, which the following WPF calls
                // need.
                await Task.Run(ConfigureServices).ConfigureAwait(true);
                GetService<Services.AppThemeService>().ApplySavedTheme();

                await SetLoadingStatusAsync(loading, "Đang kiểm tra bản quyền Cloudflare...");
                // Cập nhật blacklist trước khi xác thực bản quyền.
                await GetService<Services.RevocationService>().RefreshOnlineAsync();

                var license = GetService<Licensing.LicenseManager>();
                Licensing.Models.LicenseValidationResult licenseState = license.Refresh();
                await SetLoadingStatusAsync(loading, "Đang kiểm tra thời gian dùng thử...");
                var trial = GetService<Services.TrialService>();
                trial.CheckAndUpdate();

                // If the recovery dialog returns false it has already called Shutdown, so
                // returning is enough; on true startup continues to the trial check.
                if (licenseState.IsRevoked)
                {
                    loading = CloseStartupLoading(loading);
                    // Khóa phần mềm nhưng cho mở cửa sổ khôi phục / reset trên máy.
                    if (!ShowRevokedRecoveryDialog())
                        return;
                }

                // Only an unactivated install with an expired trial is stopped; the dialog must
                // report success, which itself requires a valid license after Refresh.
                if (!license.IsActivated && trial.IsExpired)
                {
                    loading = CloseStartupLoading(loading);
                    if (!ShowTrialExpiredActivationDialog())
                    {
                        Shutdown();
                        return;
                    }
                }

                // Bản quyền hợp lệ -> lấy blacklist + kiểm tra đảo chiều trong nền.
                _ = RefreshRevocationAndRevalidateAsync();

                // Runs while the background revocation refresh started just above is still
                // pending; that task is not awaited here.
                await SetLoadingStatusAsync(loading, "Đang mở dữ liệu...");
                // CreateDirectory does nothing when the DB folder already exists.
                Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "DB"));
                var store = GetService<Services.DatabaseProfileStore>();

                Window nextWindow;
                // With an auto-connect path the login window opens directly on that database,
                // which is marked used and set on the session; otherwise the user must pick one.
                if (store.GetAutoConnectPath() is { } dbPath)
                {
                    store.MarkUsed(dbPath);
                    WelmeDex.Desktop.Services.UserSession.Instance.SetDatabase(dbPath);

                    var repo = new Infrastructure.Repositories.UserRepository(
                        new Infrastructure.Data.DbConnectionFactory(dbPath));
                    nextWindow = new Views.LoginView(repo, skipAutoLogin: false);
                }
                else
                {
                    nextWindow = new Views.DataSourceView();
                }

                // The new window is shown and made MainWindow before switching to
                // OnLastWindowClose and closing the loading window, so the app never sees zero
                // open windows under that mode.
                MainWindow = nextWindow;
                nextWindow.Show();
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                loading = CloseStartupLoading(loading);
            }
            catch (Exception ex)
            {
                // Closes the loading window, logs the failure and ends the app.
                CloseStartupLoading(loading);
                HandleFatalException("Startup", ex);
                Shutdown();
            }
        }

        /// <summary>
        /// Sets the text and then awaits an empty dispatcher operation at ApplicationIdle, which
        /// yields until higher-priority work such as rendering has run, so the new status is
        /// painted before the next step; a null window makes this a no-op.
        /// </summary>
        private static async Task SetLoadingStatusAsync(
            WelmeDex.Desktop.Views.Common.StartupLoadingWindow? loading,
            string status)
        {
            if (loading is null) return;
            loading.SetStatus(status);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(static () => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Always returns null so callers can write loading = CloseStartupLoading(loading) and
        /// later calls become no-ops; it clears MainWindow first if it still points at this window.
        /// </summary>
        private static WelmeDex.Desktop.Views.Common.StartupLoadingWindow? CloseStartupLoading(
            WelmeDex.Desktop.Views.Common.StartupLoadingWindow? loading)
        {
            if (loading is null) return null;
            try
            {
                if (System.Windows.Application.Current.MainWindow == loading)
                    System.Windows.Application.Current.MainWindow = null;
                if (loading.IsVisible)
                    loading.Close();
            }
            catch
            {
                // Startup window may already be closed.
            }
            return null;
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (_ownsInstanceMutex)
            {
                try { _instanceMutex?.ReleaseMutex(); }
                catch (ApplicationException) { }
            }
            // Disposed whether or not it was owned; Dispose is skipped only when creation never
            // happened.
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }

        private static bool TryAcquireSingleInstanceLock()
        {
            // The Global\ prefix makes the name visible across logon sessions, not only the
            // current one.
            const string mutexName = @"Global\{3F9A2B1C-D4E7-4891-A2B1-C3D4E5F67890}";
            try
            {
                // With TimeSpan.Zero the wait returns at once. An AbandonedMutexException means
                // the previous owner ended without releasing, and ownership still passes to this
                // thread, so it counts as acquired. Any other failure leaves the flag false, which
                // makes the method return false.
                _instanceMutex = new System.Threading.Mutex(false, mutexName);
                // Timeout.Zero: chỉ check xem ai đang giữ mutex hay không, không đợi
                try { _ownsInstanceMutex = _instanceMutex.WaitOne(TimeSpan.Zero, false); }
                catch (AbandonedMutexException) { _ownsInstanceMutex = true; }
            }
            catch
            {
                // If mutex creation fails for any reason, keep app usable.
                _ownsInstanceMutex = false;
            }

            // Even with the mutex held, a same-named process in this session makes the method
            // release it and report another instance.
            if (!_ownsInstanceMutex) return false; // không acquire được → có instance khác
            // Double-check: another process of this app in the current logon session.
            if (!HasAnotherInstanceInCurrentSession()) return true;
            // Đã acquire mutex nhưng phát hiện có instance khác → release lại và trả false
            try { _instanceMutex?.ReleaseMutex(); }
            catch (ApplicationException) { }
            // Cleared so OnExit does not try to release the mutex a second time.
            _ownsInstanceMutex = false;
            return false;
        }

        /// <summary>
        /// Matches on process name only, skipping this process and processes in other sessions;
        /// e.g. same-named processes in sessions 1 and 2 while this one runs in session 1 give true
        /// only because of the session-1 one. Each Process is disposed in the finally, including
        /// the one that returns true.
        /// </summary>
        private static bool HasAnotherInstanceInCurrentSession()
        {
            using var current = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(current.ProcessName))
            {
                try
                {
                    if (p.Id == current.Id) continue;
                    if (p.SessionId != current.SessionId) continue;
                    return true;
                }
                finally
                {
                    p.Dispose();
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on a worker thread from OnStartup; the LicenseManager receives the same provider,
        /// storage, validator, revocation and activation instances that are registered, so lookups
        /// of those types share state with it.
        /// </summary>
        private static void ConfigureServices()
        {
            // Khởi tạo singleton services một lần tại startup, register vào Services dictionary
            // View gọi App.GetService<T>() để lấy — không tạo mới mỗi lần navigate
            var printerStore = new Infrastructure.Printing.PrinterProfileStore();
            Services[typeof(Infrastructure.Printing.PrinterProfileStore)] = printerStore;
            Services[typeof(Core.Interfaces.IPrintService)] = new Services.RetailPrintService();
            Services[typeof(Services.ShopSettingsStore)] = new Services.ShopSettingsStore();
            Services[typeof(Services.RetailCategoryDiscountSettingsStore)] = new Services.RetailCategoryDiscountSettingsStore();
            var themeStore = new Services.ThemeSettingsStore();
            Services[typeof(Services.ThemeSettingsStore)] = themeStore;
            Services[typeof(Services.AppThemeService)] = new Services.AppThemeService(themeStore);
            var hardwareIdProvider = new Licensing.HardwareIdProvider(RetailLicenseScope);
            var licenseStorage = new Licensing.LicenseStorage(hardwareIdProvider, RetailLicenseScope);
            var licenseValidator = new Licensing.LicenseValidator();
            var revocationService = new Services.RevocationService();
            var activationService = new Services.LicenseActivationService();
            Services[typeof(Licensing.HardwareIdProvider)] = hardwareIdProvider;
            Services[typeof(Licensing.LicenseStorage)] = licenseStorage;
            Services[typeof(Licensing.LicenseValidator)] = licenseValidator;
            Services[typeof(Services.RevocationService)] = revocationService;
            Services[typeof(Services.LicenseActivationService)] = activationService;
            // LicenseManager nhận revocation checker + reporter qua các interface
            // (không phụ thuộc trực tiếp RevocationService/LicenseActivationService).
            Services[typeof(Licensing.LicenseManager)] = new Licensing.LicenseManager(
                hardwareIdProvider,
                licenseStorage,
                licenseValidator,
                revocationService,
                activationService);
            var storeDbProfiles = new Services.DatabaseProfileStore();
            Services[typeof(Services.DatabaseProfileStore)] = storeDbProfiles;
            Services[typeof(Services.TrialService)] = new Services.TrialService();
            Services[typeof(Services.LoginSettingsStore)] = new Services.LoginSettingsStore();
        }

        /// <summary>
        /// Lấy blacklist mới nhất (best-effort). Nếu bản quyền đang mở bị thu hồi
        /// → mở cửa sổ khôi phục.
        /// </summary>
        private static async Task RefreshRevocationAndRevalidateAsync()
        {
            try
            {
                // ConfigureAwait(false) may continue on a pool thread, so the license refresh and
                // any dialog are marshalled back to the UI thread; every exception, including from
                // the dialog, is swallowed.
                await GetService<Services.RevocationService>().RefreshInBackgroundAsync().ConfigureAwait(false);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var state = GetService<Licensing.LicenseManager>().Refresh();
                    if (state.IsRevoked)
                        _ = ShowRevokedRecoveryDialog();
                    // Chỉ bị cấm khi IsRevoked = true.
                });
            }
            catch
            {
                // Best-effort.
            }
        }

        /// <summary>Khóa app khi bản quyền bị sập (blacklist) - mở cửa sổ khôi phục.</summary>
        public static void ShowRevokedAndShutdown() => ShowRevokedRecoveryDialog();

        /// <summary>
        /// Returns true only when the dialog reports activation and a fresh Refresh confirms a
        /// valid license; closing the dialog gives false.
        /// </summary>
        private static bool ShowTrialExpiredActivationDialog()
        {
            var licenseManager = GetService<Licensing.LicenseManager>();
            var licenseViewModel = new ViewModels.LicenseViewModel(
                licenseManager,
                GetService<Services.LicenseActivationService>(),
                GetService<Services.ShopSettingsStore>())
            {
                Message = "Thời gian dùng thử đã hết. Vui lòng kích hoạt bản quyền để tiếp tục sử dụng WelmeDex Retail."
            };

            var dialog = new Views.LicenseActivationDialog(licenseViewModel);
            var dialogResult = dialog.ShowDialog();
            return dialogResult.GetValueOrDefault() && licenseManager.Refresh().IsValid;
        }

        /// <summary>Hiển thị RevokedLicenseDialog (khôi phục không-kích hoạt lại).</summary>
        public static bool ShowRevokedRecoveryDialog()
        {
            // Falls back to an empty hardware id when no provider is registered.
            string hardwareId = Services.TryGetValue(typeof(Licensing.HardwareIdProvider), out var hp) && hp is Licensing.HardwareIdProvider p
                ? p.GetHardwareId() : string.Empty;
            var dialog = new Views.Common.RevokedLicenseDialog(
                GetService<Licensing.LicenseManager>(), hardwareId);
            // During startup the loading window has already been closed and MainWindow cleared, so
            // the dialog then opens without an owner.
            if (System.Windows.Application.Current.MainWindow is { IsVisible: true } owner)
            {
                dialog.Owner = owner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dialog.ShowInTaskbar = false;
            }
            // Any result but true, including null from closing the window, shuts the app down
            // before returning false.
            bool ready = dialog.ShowDialog() == true;
            if (!ready)
                System.Windows.Application.Current.Shutdown();
            return ready;
        }

        private static void RegisterGlobalExceptionHandlers()
        {
            Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var exception = args.ExceptionObject is Exception ex
                    ? ex
                    : new Exception(args.ExceptionObject?.ToString() ?? "Unknown unhandled exception.");
                HandleFatalException("UnhandledException", exception);
            };
            // SetObserved marks the task exception as handled after logging it.
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                HandleFatalException("UnobservedTaskException", args.Exception);
                args.SetObserved();
            };
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs args)
        {
            HandleFatalException("DispatcherUnhandledException", args.Exception);
            // Handled = true keeps the dispatcher running after the error is logged and shown.
            args.Handled = true;
        }

        /// <summary>
        /// Appends a block with a separator, local time, source and the full exception text; any
        /// logging failure is swallowed. The message box is skipped while another is already
        /// showing, and the flag is reset in finally even if the box throws.
        /// </summary>
        private static void HandleFatalException(string source, Exception exception)
        {
            try
            {
                var logsDir = Path.Combine(AppContext.BaseDirectory, "logs");
                Directory.CreateDirectory(logsDir);
                var crashLogPath = Path.Combine(logsDir, "crash.log");
                var block = new StringBuilder()
                    .AppendLine("============================================================")
                    .AppendLine($"Time   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
                    .AppendLine($"Source : {source}")
                    .AppendLine(exception.ToString())
                    .AppendLine()
                    .ToString();
                File.AppendAllText(crashLogPath, block, Encoding.UTF8);
            }
            catch
            {
                // Never throw while handling fatal exceptions.
            }

            if (_isShowingFatalError) return;
            _isShowingFatalError = true;
            try
            {
                MessageBox.Show(
                    "Đã xảy ra lỗi không mong muốn. Vui lòng chụp màn hình và gửi file logs/crash.log để kiểm tra.",
                    "WelmeDex - Lỗi hệ thống",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally { _isShowingFatalError = false; }
        }
    }
}
