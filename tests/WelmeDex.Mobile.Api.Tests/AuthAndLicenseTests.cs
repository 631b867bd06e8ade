using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using WelmeDex.Licensing;
using static WelmeDex.Mobile.Api.Tests.ApiFixture;

namespace WelmeDex.Mobile.Api.Tests;

[Collection("api")]
public sealed class AuthAndLicenseTests(ApiFixture fixture)
{
    [Fact]
    public async Task HealthAndInfoAreOpenAndEverythingElseNeedsASignIn()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = api.CreateClient();

        Assert.True((await ReadAsync(await client.GetAsync("/health"))).GetProperty("ok").GetBoolean());
        Assert.True((await ReadAsync(await client.GetAsync("/server/info"))).GetProperty("databaseConnected").GetBoolean());
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/zones")).StatusCode);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "not-a-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/license/status")).StatusCode);
    }

    [Fact]
    public async Task SignInRefreshAndLogout()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = api.CreateClient();

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/auth/login", new { username = "Admin", password = "sai" })).StatusCode);
        var login = await ReadAsync(await client.PostAsJsonAsync("/auth/login", new { username = "Admin", password = "" }));
        var refreshToken = login.GetProperty("refreshToken").GetString();
        var refreshed = await ReadAsync(await client.PostAsJsonAsync("/auth/refresh", new { refreshToken }));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", refreshed.GetProperty("accessToken").GetString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/zones")).StatusCode);

        await client.PostAsJsonAsync("/auth/logout", new { refreshToken });

        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/auth/refresh", new { refreshToken })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/zones")).StatusCode);
    }

    [Fact]
    public async Task FiveWrongPasswordsBlockTheClient()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = api.CreateClient();
        for (var i = 0; i < 5; i++) await client.PostAsJsonAsync("/auth/login", new { username = "Admin", password = "sai" });

        var blocked = await client.PostAsJsonAsync("/auth/login", new { username = "Admin", password = "" });

        Assert.Equal(HttpStatusCode.TooManyRequests, blocked.StatusCode);
        Assert.Equal("rate_limited", (await ReadAsync(blocked)).GetProperty("error").GetString());
    }

    [Fact]
    public async Task WithTheLicenseServerStandInTheLicenseIsRefusedAndBusinessAnswers403()
    {
        using var api = fixture.CreateApi(licensed: false);
        var client = await SignInAsync(api);

        var status = await ReadAsync(await client.GetAsync("/license/status"));
        var activate = await client.PostAsJsonAsync("/license/activate", new { licenseKey = "abc.def", hardwareId = "" });
        var claim = await client.PostAsJsonAsync("/license/claim", new { hardwareId = "" });
        var zones = await client.GetAsync("/zones");
        var open = await client.PostAsJsonAsync("/orders/open-table", new { tableId = fixture.TableIds[0], tableExternalId = "", note = "" });

        Assert.False(status.GetProperty("ok").GetBoolean());
        Assert.Equal("license_server_refused", status.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, activate.StatusCode);
        Assert.Equal("invalid", (await ReadAsync(activate)).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, claim.StatusCode);
        Assert.Equal("license_server_refused", (await ReadAsync(claim)).GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, zones.StatusCode);
        Assert.Equal("license_invalid", (await ReadAsync(zones)).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, open.StatusCode);
    }

    [Fact]
    public async Task WithNoStoredKeyAnAllowingLicenseServerIsNotEnoughUntilTheKeyIsActivated()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = await SignInAsync(api);
        var storage = new LicenseStorage(new HardwareIdProvider(null), null);
        storage.Save(string.Empty);
        try
        {
            var zones = await client.GetAsync("/zones");
            Assert.Equal(HttpStatusCode.Forbidden, zones.StatusCode);
            Assert.Equal("not_activated", (await ReadAsync(zones)).GetProperty("license").GetString());

            var activate = await client.PostAsJsonAsync("/license/activate", new { licenseKey = fixture.LicenseKey, hardwareId = "" });

            Assert.Equal(HttpStatusCode.OK, activate.StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/zones")).StatusCode);
        }
        finally
        {
            storage.Save(fixture.LicenseKey);
        }
    }
}
