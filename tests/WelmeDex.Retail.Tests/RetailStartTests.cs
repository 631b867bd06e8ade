using System.Windows;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Win32;
using WelmeDex.Desktop;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Repositories;
using WelmeDex.Licensing;
using WelmeDex.Stubs.LicenseServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelmeDex.Retail.Tests;

/// <summary>The retail start: licence and trial gates, data source and login, on the edition's own classes.</summary>
public sealed class RetailStartTests
{
    private static readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "welmedex-tests", "retail-config-" + Guid.NewGuid().ToString("N"));

    static RetailStartTests()
    {
        // The stores read the config folder once, so the whole run shares this one.
        Environment.SetEnvironmentVariable("WELMEDEX_CONFIG_DIR", ConfigDirectory);
        // Created after the variable is set, so the store uses this run's config folder.
        App.Services[typeof(LoginSettingsStore)] = new LoginSettingsStore();
    }

    [Fact]
    public async Task DatabaseCreatedFromDataSourceTakesTheAdminLogin()
    {
        // The server writes the file itself, so the DB folder beside the program points at a folder
        // its account can write.
        var serverFolder = Path.Combine(Path.GetTempPath(), "welmedex-tests", "retail-db-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(serverFolder);
        // Sets the folder's Unix permission bits so the database server's account can create the
        // file there.
        File.SetUnixFileMode(serverFolder, (UnixFileMode)0x1FF);
        var dbFolder = Path.Combine(AppContext.BaseDirectory, "DB");
        // Clears a DB entry left in the program folder so the symbolic link can be made in its
        // place.
        if (Directory.Exists(dbFolder)) Directory.Delete(dbFolder);
        Directory.CreateSymbolicLink(dbFolder, serverFolder);
        var path = Path.Combine(dbFolder, "CuaHang.fdb");
        try
        {
            var dataSource = new DataSourceViewModel(new DatabaseProfileStore()) { AutoConnect = true };
            FileDialogStandIn.NextFileName = path;
            dataSource.CreateNewDatabaseCommand.Execute(null);

            // No message box means the creation went through without an error.
            Assert.Empty(MessageBox.Shown);
            Assert.Equal(path, dataSource.GetChosenPath());
            Assert.Equal(path, new DatabaseProfileStore().GetAutoConnectPath());

            UserSession.Instance.SetDatabase(path);
            var login = new LoginViewModel(new UserRepository(new DbConnectionFactory(path))) { Username = "admin" };
            var failures = new List<string>();
            login.LoginFailed += failures.Add;
            // The password is passed as the command parameter; a wrong one raises one failure and
            // leaves no one logged in.
            await login.LoginCommand.ExecuteAsync("sai mật khẩu");
            Assert.Equal(["Tên đăng nhập hoặc mật khẩu không đúng."], failures);
            Assert.Null(UserSession.Instance.CurrentUser);

            // The empty password succeeds, so the failure list keeps its single entry and the
            // admin user is signed in.
            await login.LoginCommand.ExecuteAsync(string.Empty);
            Assert.Single(failures);
            Assert.True(UserSession.Instance.CurrentUser!.IsAdmin);
        }
        finally
        {
            FbConnection.ClearAllPools();
            if (File.Exists(path)) FbConnection.DropDatabase(new FbConnectionStringBuilder { DataSource = "localhost", Database = path, UserID = "SYSDBA", Password = Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_PASSWORD") ?? "masterkey" }.ToString());
            Directory.Delete(dbFolder);
        }
    }

    [Fact]
    public void TrialExpiresAfterThirtyDaysAndAClockSetBackGainsNothing()
    {
        var now = new DateTime(2026, 3, 1, 9, 0, 0);
        // The clock is injected, so moving now shifts the time the trial sees.
        var trial = new TrialService(() => now);
        trial.CheckAndUpdate();
        Assert.Equal(TrialService.TrialDays, trial.RemainingDays);

        // 29 days into the trial leaves one day; a day later it has expired.
        now = now.AddDays(29);
        Assert.Equal(1, trial.RemainingDays);
        now = now.AddDays(1);
        Assert.True(trial.IsExpired);

        // Records the expired state, then sets the clock back 20 days; a new TrialService must
        // still report the trial as expired.
        trial.CheckAndUpdate();
        now = now.AddDays(-20);
        Assert.True(new TrialService(() => now).IsExpired);
    }

    [Fact]
    public async Task RefusingLicenseServerLeavesTheStartOnItsTrial()
    {
        // Port 0 lets the server take a free port, read back from its URLs.
        await using var server = RefusingLicenseServer.Create(0);
        await server.StartAsync();
        var client = new LicenseServerClient(server.Urls.Single());
        var revocation = new RevocationService(client);
        var activation = new LicenseActivationService(client);
        var hardware = new HardwareIdProvider("WelmeDex.Retail");
        // The manager gets the same client through its revocation and activation services, so
        // every call reaches the refusing server.
        var manager = new LicenseManager(hardware, new LicenseStorage(hardware, "WelmeDex.Retail"), new LicenseValidator(), revocation, activation);

        await revocation.RefreshOnlineAsync();
        var state = manager.Refresh();
        var request = await activation.SubmitLicenseRequestAsync(new LicenseRequestSubmitPayload { HardwareId = hardware.GetHardwareId(), ProductType = "Retail" });
        var status = await activation.GetLicenseRequestStatusAsync("REQ-1", "secret");

        // Refusals leave no valid licence, no revocation and no activation, so the start stays on
        // its trial.
        Assert.False(state.IsValid || state.IsRevoked || manager.IsActivated);
        Assert.False(request.IsTransportSuccess);
        Assert.Equal("Máy chủ bản quyền từ chối yêu cầu.", request.Error);
        Assert.Null(status.License);
    }
}
