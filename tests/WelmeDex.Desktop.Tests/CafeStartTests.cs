/*
 * Checks the café start on a unique temp config folder that the static constructor puts in
 * WELMEDEX_CONFIG_DIR for the whole run; Dispose deletes that folder after each test. One test
 * saves an auto-connect database profile and signs in a remembered admin, then checks new
 * LoginViewModels. The other writes agent-config.json with a free port and starts the Mobile API
 * in-process on Kestrel. It then checks MobileServerStartupService against a running API with a
 * real database, one with a missing file, and none.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Mvc.Testing;
using WelmeDex.Desktop;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Repositories;
using WelmeDex.Mobile.Api.Options;
using WelmeDex.Tests;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelmeDex.Desktop.Tests;

/// <summary>The café start: data source and login on a new database, and the shell's Mobile API check.</summary>
public sealed class CafeStartTests : IDisposable
{
    /// <summary>
    /// The N-format Guid gives each run its own folder name.
    /// </summary>
    private static readonly string ConfigDirectory = Path.Combine(Path.GetTempPath(), "welmedex-tests", "cafe-config-" + Guid.NewGuid().ToString("N"));

    static CafeStartTests()
    {
        // The stores read the config folder once, so the whole run shares this one.
        Environment.SetEnvironmentVariable("WELMEDEX_CONFIG_DIR", ConfigDirectory);
        App.Services[typeof(LoginSettingsStore)] = new LoginSettingsStore();
    }

    public void Dispose()
    {
        if (Directory.Exists(ConfigDirectory)) Directory.Delete(ConfigDirectory, true);
    }

    [Fact]
    public async Task ChosenDatabaseAutoConnectsAndItsRememberedAdminSignsInAgainOnlyAtStart()
    {
        using var db = new ScratchDatabase();
        var store = new DatabaseProfileStore();
        store.Save([new DatabaseProfile { Name = "Quán cà phê", FilePath = db.DatabasePath }]);

        // Chosen with auto-connect, the next start opens it without the chooser.
        var dataSource = new DataSourceViewModel(store) { AutoConnect = true };
        // The only saved profile is selected.
        Assert.Equal(db.DatabasePath, dataSource.SelectedProfile!.FilePath);
        Assert.Equal(db.DatabasePath, dataSource.GetChosenPath());
        Assert.Equal(db.DatabasePath, store.GetAutoConnectPath());

        UserSession.Instance.SetDatabase(db.DatabasePath);
        var repo = new UserRepository(db.Factory);
        var login = new LoginViewModel(repo) { Username = "admin", RememberUsername = true, AutoLogin = true };
        await login.LoginCommand.ExecuteAsync(string.Empty);
        Assert.True(UserSession.Instance.CurrentUser!.IsAdmin);
        UserSession.Instance.Logout();

        // The start's login signs in by itself; one opened from the chooser does not.
        Assert.True(new LoginViewModel(repo).ShouldAutoLogin);
        var fromChooser = new LoginViewModel(repo, skipAutoLogin: true);
        Assert.Equal("admin", fromChooser.Username);
        Assert.False(fromChooser.ShouldAutoLogin);
    }

    [Fact]
    public async Task MobileServerCheckTellsARunningApiItsDatabaseStateAndAStoppedOne()
    {
        using var db = new ScratchDatabase();
        var port = FreePort();
        // The address the API and the desktop both read.
        Directory.CreateDirectory(ConfigDirectory);
        // The $$ raw string keeps single braces literal and interpolates {{port}}.
        File.WriteAllText(Path.Combine(ConfigDirectory, "agent-config.json"), $$"""{ "bindIp": "127.0.0.1", "apiPort": {{port}} }""");
        var check = new MobileServerStartupService();

        // await using stops the server before the next block starts another on the same port.
        await using (StartApi(db.DatabasePath))
        {
            var result = await check.EnsureRunningAsync();
            // Details is used as the failure message.
            Assert.True(result.IsReachable && result.DbConnected, result.Details);
            Assert.Contains(Path.GetFileName(db.DatabasePath), result.Details);
        }

        // The file does not exist, so the API answers but reports no database connection.
        await using (StartApi(Path.Combine(Path.GetTempPath(), "welmedex-tests", "khong-co.fdb")))
        {
            var result = await check.EnsureRunningAsync();
            Assert.True(result.IsReachable);
            Assert.False(result.DbConnected);
        }

        // Both servers are disposed, so nothing listens on the port.
        Assert.False((await check.EnsureRunningAsync()).IsReachable);
    }

    /// <summary>The Mobile API's own start, listening on a real port.</summary>
    private static WebApplicationFactory<WelmeDexApiOptions> StartApi(string databasePath)
    {
        // The double underscore maps to the configuration key WelmeDexApi:DatabasePath, and it
        // must be set before the factory builds the host.
        Environment.SetEnvironmentVariable("WelmeDexApi__DatabasePath", databasePath);
        var api = new WebApplicationFactory<WelmeDexApiOptions>();
        // Listens on a real socket rather than the in-memory test server, and StartServer starts
        // it immediately.
        api.UseKestrel();
        api.StartServer();
        return api;
    }

    private static int FreePort()
    {
        // Binds port 0 to get a free port, then releases it when the listener is disposed on
        // return.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
