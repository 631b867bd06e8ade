/*
 * Boots the desktop application. It fixes the display culture, runs the startup guards, takes a
 * single-instance lock and installs crash handlers. It then shows a loading window while services
 * are built on a worker thread and licence and trial state are checked. A static dictionary keyed
 * by type holds the shared services: ConfigureServices fills it once and everything else reads it
 * through GetService, so no service can be resolved before that step finishes. Licence problems go
 * through one activation dialog that shuts the app down when it is not confirmed. Startup ends by
 * opening the login window for an auto-connect database or the data-source picker.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Desktop.Views;
using WelmeDex.Desktop.Views.Common;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Infrastructure.Repositories;
using WelmeDex.Licensing;
using WelmeDex.Licensing.Models;

namespace WelmeDex.Desktop
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// One instance per registered type, keyed by the exact type used at registration, so an
        /// interface and its implementation are separate keys.
        /// </summary>
        private static readonly Dictionary<Type, object> Services = new();
        /// <summary>
        /// Re-entrancy flag so that a crash raised while the error box is open is logged but does
        /// not open a second box.
        /// </summary>
        private static bool _isShowingFatalError;
        /// <summary>
        /// Kept in a static field for the whole process lifetime so the named mutex stays alive
        /// until OnExit disposes it.
        /// </summary>
        private static Mutex? _instanceMutex;
        /// <summary>
        /// True only while this process holds the mutex; OnExit uses it to decide whether
        /// ReleaseMutex may be called.
        /// </summary>
        private static bool _ownsInstanceMutex;

        /// <summary>
        /// Resolves by exact key: PrintService is registered only as Core.Interfaces.IPrintService,
        /// so GetService&lt;PrintService&gt;() throws while GetService&lt;IPrintService&gt;()
        /// succeeds. Any call before ConfigureServices completes also throws.
        /// </summary>
        public static T GetService<T>() where T : class
        {
            return Services.TryGetValue(typeof(T), out var service) && service is T typed
                ? typed
                : throw new InvalidOperationException($"Service {typeof(T).Name} is not registered.");
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            // Culture and the WPF Language metadata are set before any window exists, because the
            // metadata override only affects elements created after it.
            WelmeDex.Core.Formatting.MoneyFormatter.ApplyDefaultCulture();
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(
                    Core.Formatting.MoneyFormatter.DisplayCulture.IetfLanguageTag)));

            // Each guard exits before the mutex is taken, so a blocked or failed start leaves no
            // lock for OnExit to release.
            if (Security.RuntimeGuard.ShouldBlockStartup())
            {
                Shutdown();
                return;
            }

            if (!Security.IntegrityGuard.VerifyExecutableIntegrity())
            {
                MessageBox.Show(
                    "Tệp ứng dụng đã thay đổi hoặc không vượt qua kiểm tra toàn vẹn.",
                    "WelmeDex - Bảo vệ ứng dụng",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
                return;
            }

            if (!TryAcquireSingleInstanceLock())
            {
                MessageBox.Show(
                    "Ứng dụng WelmeDex đang mở ở cửa sổ khác.",
                    "WelmeDex đang chạy",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            // Handlers are installed only after the single-instance check, so a second instance
            // that quits early never writes to the shared crash log.
            RegisterGlobalExceptionHandlers();

            base.OnStartup(e);

            // Chặn cho đến khi mở được cửa sổ: OnStartup là async, nếu method này kết thúc
            // mà chưa đặt MainWindow thì OnLastWindowClose có thể đóng ứng dụng sớm.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The loading window is made MainWindow at once so there is a main window while the
            // awaits below yield back to the dispatcher.
            var loading = new StartupLoadingWindow();
            MainWindow = loading;
            loading.Show();
            await SetLoadingStatusAsync(loading, "Đang khởi động WelmeDex...");

            try
            {
                // Work from here to the catch runs in one try block, so an exception from service
                // setup, licence checks or database migration closes the loading window, is logged
                // and ends the app.
                LiveCharts.Configure(config => config.AddSkiaSharp());
                await SetLoadingStatusAsync(loading, "Đang kiểm tra thông tin máy...");
                // Service construction runs on the thread pool; ConfigureAwait(true) returns to
                // the UI thread, which the window and dialog code below requires.
                await Task.Run(ConfigureServices).ConfigureAwait(true);

                // ---------- Cloudflare: Kiểm tra blacklist trước tất cả ----------
                await SetLoadingStatusAsync(loading, "Đang kiểm tra bản quyền Cloudflare...");
                // The online revocation refresh is awaited before LicenseManager.Refresh so the
                // licence check sees the latest revocation data.
                await GetService<RevocationService>().RefreshOnlineAsync();
                var license = GetService<LicenseManager>();
                var licenseState = license.Refresh();

                await SetLoadingStatusAsync(loading, "Đang kiểm tra thời gian dùng thử...");
                var trialService = GetService<TrialService>();
                trialService.CheckAndUpdate();

                // Chặn kích hoạt GUID cũ hoặc thiết bị đã bị thu hồi. Trial hết hạn được hiển thị
                // lại đúng dialog kích hoạt thay vì để app rơi vào trạng thái khó hiểu.
                if (licenseState.IsRevoked)
                {
                    // CloseStartupLoading always returns null, so later SetLoadingStatusAsync
                    // calls become no-ops and the dialog opens without an owner.
                    loading = CloseStartupLoading(loading);
                    LogLicenseStartupState("Revoked", licenseState);
                    // A false result means the dialog has already called Shutdown, so returning is
                    // all that is left to do.
                    if (!ShowRevokedRecoveryDialog())
                    {
                        return;
                    }
                }
                // IsActivated is read after the revoked dialog, so a licence activated there skips
                // the trial-expired prompt even when the trial has ended.
                if (!license.IsActivated && trialService.IsExpired)
                {
                    loading = CloseStartupLoading(loading);
                    LogLicenseStartupState("TrialExpired", licenseState);
                    if (!ShowLicenseActivationDialog(LicenseRecoveryReason.TrialExpired))
                    {
                        return;
                    }
                }

                // Chỉ kiểm tra runtime revoke khi revalidate
                _ = RefreshRevocationAndRevalidateAsync();
                // When a licence dialog was shown, loading is null here and this status line is
                // skipped.
                await SetLoadingStatusAsync(loading, "Đang mở dữ liệu...");

                var dbDir = System.IO.Path.Combine(AppContext.BaseDirectory, "DB");
                System.IO.Directory.CreateDirectory(dbDir);

                // With a saved auto-connect path the database is migrated and bound to the session
                // before the login window is built on it; otherwise the user picks a source first.
                var autoConnectPath = GetService<DatabaseProfileStore>().GetAutoConnectPath();
                Window firstWindow;
                if (autoConnectPath is not null)
                {
                    DatabaseRuntimeMigrator.Ensure(autoConnectPath, DesktopFeatureFlags.AttendanceEnabled);
                    UserSession.Instance.SetDatabase(autoConnectPath);
                    firstWindow = new LoginView(new UserRepository(new DbConnectionFactory(autoConnectPath)));
                }
                else
                {
                    firstWindow = new DataSourceView();
                }

                MainWindow = firstWindow;
                firstWindow.Show();
                // The first real window is shown before the mode switches back and before the
                // loading window closes, so at least one window stays open and the app keeps
                // running.
                ShutdownMode = ShutdownMode.OnLastWindowClose;
                loading = CloseStartupLoading(loading);
            }
            catch (Exception ex)
            {
                // The return value is ignored because the method ends with Shutdown anyway.
                CloseStartupLoading(loading);
                HandleFatalException("Startup", ex);
                Shutdown();
            }
        }

        /// <summary>
        /// Sets the text, then awaits an empty ApplicationIdle dispatcher job so the window can
        /// render the new status before the next step starts.
        /// </summary>
        private static async Task SetLoadingStatusAsync(StartupLoadingWindow? loading, string status)
        {
            if (loading is null)
            {
                return;
            }

            loading.SetStatus(status);
            await Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Always returns null so callers can write loading = CloseStartupLoading(loading) and
        /// never close the same window twice.
        /// </summary>
        private static StartupLoadingWindow? CloseStartupLoading(StartupLoadingWindow? loading)
        {
            if (loading is null)
            {
                return null;
            }

            try
            {
                // MainWindow is cleared first so later checks such as the dialog-owner test do not
                // pick up a closed loading window.
                if (Current.MainWindow == loading)
                {
                    Current.MainWindow = null;
                }

                if (loading.IsVisible)
                {
                    loading.Close();
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The mutex is released only when this process owns it; ReleaseMutex throws
        /// ApplicationException otherwise, and that exception is ignored.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            if (_ownsInstanceMutex)
            {
                try { _instanceMutex?.ReleaseMutex(); }
                catch (ApplicationException) { }
            }
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// Returns true only when this process owns the mutex and no other process with the same
        /// name runs in this session. The Global\ prefix makes the name visible across sessions.
        /// </summary>
        private static bool TryAcquireSingleInstanceLock()
        {
            const string mutexName = @"Global\{3F9A2B1C-D4E7-4891-A2B1-C3D4E5F67890}";

            try
            {
                _instanceMutex = new Mutex(false, mutexName);
                try
                {
                    // A zero timeout makes the wait a non-blocking test: true if the mutex was
                    // free, false if another process holds it.
                    _ownsInstanceMutex = _instanceMutex.WaitOne(TimeSpan.Zero, false);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means its last owner ended without releasing it, and the
                    // wait still grants ownership to this thread.
                    _ownsInstanceMutex = true;
                }
            }
            catch
            {
                // Any other failure to create or wait on the mutex is treated as "another instance
                // is running".
                _ownsInstanceMutex = false;
            }

            if (!_ownsInstanceMutex)
            {
                return false;
            }

            if (!HasAnotherInstanceInCurrentSession())
            {
                return true;
            }

            // Ownership is given back when a duplicate process is found, so OnExit will not try to
            // release it again.
            try { _instanceMutex?.ReleaseMutex(); }
            catch (ApplicationException) { }
            _ownsInstanceMutex = false;
            return false;
        }

        /// <summary>
        /// Matches on process name alone: a different process id in the same session counts as a
        /// running instance, and processes in other sessions are ignored.
        /// </summary>
        private static bool HasAnotherInstanceInCurrentSession()
        {
            using var current = System.Diagnostics.Process.GetCurrentProcess();
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
            {
                try
                {
                    if (process.Id != current.Id && process.SessionId == current.SessionId)
                    {
                        return true;
                    }
                }
                finally
                {
                    process.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Runs on a worker thread. LicenseManager is built from the same hardware, storage,
        /// validator, revocation and activation objects that are registered on their own, so every
        /// caller shares one instance of each.
        /// </summary>
        private static void ConfigureServices()
        {
            var printerProfileStore = new PrinterProfileStore();
            Services[typeof(PrinterProfileStore)] = printerProfileStore;
            Services[typeof(Core.Interfaces.IPrintService)] = new PrintService();
            Services[typeof(ShopSettingsStore)] = new ShopSettingsStore();
            var hardware = new HardwareIdProvider(null);
            var storage = new LicenseStorage(hardware, null);
            var validator = new LicenseValidator();
            var revocation = new RevocationService();
            var activation = new LicenseActivationService();
            Services[typeof(HardwareIdProvider)] = hardware;
            Services[typeof(LicenseStorage)] = storage;
            Services[typeof(LicenseValidator)] = validator;
            Services[typeof(RevocationService)] = revocation;
            Services[typeof(LicenseActivationService)] = activation;
            Services[typeof(LicenseManager)] = new LicenseManager(hardware, storage, validator, revocation, activation);
            var databaseProfiles = new DatabaseProfileStore();
            Services[typeof(DatabaseProfileStore)] = databaseProfiles;
            Services[typeof(TrialService)] = new TrialService();
            Services[typeof(LoginSettingsStore)] = new LoginSettingsStore();
        }

        /// <summary>
        /// Started without being awaited. After the background refresh, control is sent back to the
        /// UI thread because Refresh may lead to a dialog.
        /// </summary>
        private static async Task RefreshRevocationAndRevalidateAsync()
        {
            try
            {
                // ConfigureAwait(false) means the code after this await may run off the UI thread,
                // which is why the next step goes through Dispatcher.InvokeAsync.
                await GetService<RevocationService>().RefreshInBackgroundAsync().ConfigureAwait(false);
                await Current.Dispatcher.InvokeAsync(() =>
                {
                    var validation = GetService<LicenseManager>().Refresh();
                    if (validation.IsRevoked)
                    {
                        ShowRevokedRecoveryDialog();
                    }
                });
            }
            catch
            {
                // Offline hoặc lỗi mạng/remote: bỏ qua, không k/xử lý
            }
        }

        /// <summary>
        /// The app shuts down only when the dialog is not confirmed; a successful reactivation
        /// leaves it running.
        /// </summary>
        public static void ShowRevokedAndShutdown()
        {
            ShowRevokedRecoveryDialog();
        }

        public static bool ShowRevokedRecoveryDialog()
        {
            return ShowLicenseActivationDialog(LicenseRecoveryReason.Revoked);
        }

        /// <summary>
        /// Returns true only when ShowDialog returns true; a false or null result calls
        /// Current.Shutdown before returning false, so callers must stop their own work.
        /// </summary>
        private static bool ShowLicenseActivationDialog(LicenseRecoveryReason reason)
        {
            // When no HardwareIdProvider is registered, the dialog receives an empty hardware id
            // instead of failing.
            var hardwareId = Services.TryGetValue(typeof(HardwareIdProvider), out var provider) &&
                             provider is HardwareIdProvider hardwareProvider
                                 ? hardwareProvider.GetHardwareId()
                                 : string.Empty;
            var dialog = new RevokedLicenseDialog(GetService<LicenseManager>(), hardwareId, reason);

            // An owner is set only when a visible main window exists; at startup MainWindow has
            // been cleared, so the dialog stands alone and keeps its taskbar entry.
            if (Current.MainWindow is not null && Current.MainWindow.IsVisible)
            {
                dialog.Owner = Current.MainWindow;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dialog.ShowInTaskbar = false;
            }

            var activated = dialog.ShowDialog() == true;
            if (!activated)
            {
                Current.Shutdown();
            }

            return activated;
        }

        /// <summary>
        /// Appends one block to logs/license-startup.log. Hardware sources are written as
        /// present/absent flags, not values, and a missing provider gives empty ids and false
        /// flags.
        /// </summary>
        private static void LogLicenseStartupState(string stage, LicenseValidationResult result)
        {
            try
            {
                var logsDirectory = System.IO.Path.Combine(AppContext.BaseDirectory, "logs");
                System.IO.Directory.CreateDirectory(logsDirectory);

                var hardwareInfo = Services.TryGetValue(typeof(HardwareIdProvider), out var provider) &&
                                   provider is HardwareIdProvider hardwareProvider
                                       ? hardwareProvider.GetHardwareInfo()
                                       : null;

                var log = new System.Text.StringBuilder()
                    .AppendLine("============================================================")
                    .AppendLine($"Time   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
                    .AppendLine($"Source : LicenseStartup:{stage}")
                    .AppendLine($"HardwareId : {hardwareInfo?.HardwareId ?? string.Empty}")
                    .AppendLine($"LegacyHardwareId : {hardwareInfo?.LegacyHardwareId ?? string.Empty}")
                    .AppendLine($"HardwareAliases : {string.Join(",", (IEnumerable<string>?)hardwareInfo?.HardwareIdAliases ?? new List<string>())}")
                    .AppendLine($"UsedCachedIdentity : {hardwareInfo?.UsedCachedIdentity ?? false}")
                    .AppendLine($"LicenseId  : {result.Info?.LicenseId ?? string.Empty}")
                    .AppendLine($"LicensedHardwareId : {result.Info?.HardwareId ?? string.Empty}")
                    .AppendLine($"IsValid    : {result.IsValid}")
                    .AppendLine($"IsRevoked  : {result.IsRevoked}")
                    .AppendLine($"Message    : {result.Message}")
                    .AppendLine($"CpuPresent : {!string.IsNullOrWhiteSpace(hardwareInfo?.CpuId)}")
                    .AppendLine($"MainboardPresent : {!string.IsNullOrWhiteSpace(hardwareInfo?.MainboardSerial)}")
                    .AppendLine($"BiosPresent : {!string.IsNullOrWhiteSpace(hardwareInfo?.BiosSerial)}")
                    .AppendLine($"SystemUuidPresent : {!string.IsNullOrWhiteSpace(hardwareInfo?.SystemUuid)}")
                    .AppendLine($"DiskPresent : {!string.IsNullOrWhiteSpace(hardwareInfo?.DiskSerial)}")
                    .AppendLine($"MachineGuidPresent : {!string.IsNullOrWhiteSpace(hardwareInfo?.MachineGuid)}")
                    .AppendLine()
                    .ToString();

                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(logsDirectory, "license-startup.log"),
                    log,
                    System.Text.Encoding.UTF8);
            }
            catch
            {
                // Không chặn luồng chính nếu ghi log thất bại.
            }
        }

        /// <summary>
        /// Covers three sources: the UI dispatcher, other threads in the AppDomain, and faulted
        /// tasks whose exceptions were never observed.
        /// </summary>
        private static void RegisterGlobalExceptionHandlers()
        {
            Current.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // ExceptionObject may be something other than an Exception, so it is wrapped to
                // give the logger a usable value.
                var ex = args.ExceptionObject as Exception
                         ?? new Exception(args.ExceptionObject?.ToString() ?? "Unknown unhandled exception.");
                HandleFatalException("UnhandledException", ex);
            };
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                HandleFatalException("UnobservedTaskException", args.Exception);
                // SetObserved marks the exception as handled so the runtime does not escalate it.
                args.SetObserved();
            };
        }

        private static void OnDispatcherUnhandledException(
            object sender,
            System.Windows.Threading.DispatcherUnhandledExceptionEventArgs args)
        {
            HandleFatalException("DispatcherUnhandledException", args.Exception);
            // Handled = true keeps the UI running after the exception has been logged and shown.
            args.Handled = true;
        }

        /// <summary>
        /// The log is written before the re-entrancy check, so every call is recorded even when no
        /// message box is shown.
        /// </summary>
        private static void HandleFatalException(string source, Exception exception)
        {
            try
            {
                var logsDirectory = System.IO.Path.Combine(AppContext.BaseDirectory, "logs");
                System.IO.Directory.CreateDirectory(logsDirectory);
                var crashFile = System.IO.Path.Combine(logsDirectory, "crash.log");
                var log = new System.Text.StringBuilder()
                    .AppendLine("============================================================")
                    .AppendLine($"Time   : {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
                    .AppendLine($"Source : {source}")
                    .AppendLine(exception.ToString())
                    .AppendLine()
                    .ToString();
                System.IO.File.AppendAllText(crashFile, log, System.Text.Encoding.UTF8);
            }
            catch
            {
                // Không chặn UI chính nếu ghi log file thất bại.
            }

            if (_isShowingFatalError)
            {
                return;
            }

            // MessageBox runs a nested message loop, so a dispatcher exception raised while it is
            // open comes back here and stops at the flag check.
            _isShowingFatalError = true;
            try
            {
                MessageBox.Show(
                    "Đã xảy ra lỗi không mong muốn. Vui lòng chụp màn hình và gửi file logs/crash.log để kiểm tra.",
                    "WelmeDex - Lỗi hệ thống",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                _isShowingFatalError = false;
            }
        }
    }
}
