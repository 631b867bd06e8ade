/*
 * Drives the API's cloud sync endpoints against a RevenueCloudStandIn web app started for each
 * test, and checks both what the API answers and what the cloud ends up holding for the tenant and
 * store. Each test signs in and creates orders through the API with OrderAsync. It then points the
 * config at the cloud with ConfigureAsync and calls heartbeat, run or reset-resync. Sql writes
 * stock rows and reads dirty flags straight from the database. Saving the config rewrites the
 * API's settings file, so its text is captured when the test object is built and written back in
 * DisposeAsync.
 */
extern alias cloud;

using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using cloud::WelmeDex.Stubs.RevenueCloud;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Repositories;
using static WelmeDex.Mobile.Api.Tests.ApiFixture;

namespace WelmeDex.Mobile.Api.Tests;

/// <summary>
/// The cloud sync endpoints against the revenue cloud stand-in, on tables of their own in a second
/// zone. The settings file they write is put back afterwards.
/// </summary>
[Collection("api")]
public sealed class CloudSyncTests(ApiFixture fixture) : IAsyncLifetime
{
    /// <summary>
    /// Tenant and Store are sent by ConfigureAsync, used as the key for _cloud.For and signed
    /// inside the reset proof, so all three must agree.
    /// </summary>
    private const string Tenant = "tenant-1";
    private const string Store = "cua-hang-1";
    private const string SyncKey = "khoa-dong-bo";
    /// <summary>
    /// The cloud is built with SyncKey, so a config carrying SyncKey is accepted and one carrying
    /// any other key is refused.
    /// </summary>
    private readonly RevenueCloudStandIn _cloud = new(0, SyncKey);
    /// <summary>
    /// xUnit builds one instance per test, so each test takes this snapshot before it writes
    /// anything.
    /// </summary>
    private readonly string _settings = File.ReadAllText(Program.GetExistingAppSettingsPath());

    /// <summary>
    /// The cloud must be running before ConfigureAsync reads its single URL from App.Urls.
    /// </summary>
    public Task InitializeAsync() => _cloud.App.StartAsync();

    public async Task DisposeAsync()
    {
        await _cloud.App.DisposeAsync();
        await File.WriteAllTextAsync(Program.GetExistingAppSettingsPath(), _settings);
    }

    [Fact]
    public async Task ConfigIsSavedAndReadBackWithoutTheKey()
    {
        using var api = fixture.CreateApi(licensed: false);
        var client = await SignInAsync(api);

        // This body has no storeId or syncKey, and its workerUrl isn't a URL, so the API must
        // refuse the whole config with a 400.
        var incomplete = await client.PostAsJsonAsync("/cloud-sync/config", new { enabled = true, tenantId = Tenant, workerUrl = "khong-phai-url" });
        var saved = await ConfigureAsync(client, SyncKey);
        var config = await ReadAsync(await client.GetAsync("/cloud-sync/config"));
        var status = await ReadAsync(await client.GetAsync("/cloud-sync/status"));

        Assert.Equal(HttpStatusCode.BadRequest, incomplete.StatusCode);
        Assert.Equal("invalid_cloud_sync_config", (await ReadAsync(incomplete)).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        // ConfigureAsync sends intervalSeconds 5 but 60 is expected back, so the saved interval is
        // not simply the value sent. hasSyncKey reports that a key is stored without returning it.
        Assert.Equal((true, Store, 60, true), (config.GetProperty("enabled").GetBoolean(), config.GetProperty("storeId").GetString(),
            config.GetProperty("intervalSeconds").GetInt32(), config.GetProperty("hasSyncKey").GetBoolean()));
        Assert.DoesNotContain(SyncKey, config.GetRawText());
        Assert.Equal((true, "idle"), (status.GetProperty("configured").GetBoolean(), status.GetProperty("state").GetString()));
    }

    [Fact]
    public async Task RunSendsPaidInvoicesOpenTablesAndStockAndAWrongKeyIsRefused()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = await SignInAsync(api);
        // Each order is two coffees at 25000, so the paid one totals 50000, while the open one
        // stays on its table and should arrive among the open tables.
        var paid = await OrderAsync(client, pay: true);
        var open = await OrderAsync(client, pay: false);
        var document = "N" + Guid.NewGuid().ToString("N")[..8];
        // A stock document dated yesterday, with one line of 7 coffees at 20000 each, gives the
        // run stock rows for the coffee.
        Sql("INSERT INTO TNHAPXUAT (ID, LAPHIEUNHAP, NGAYLAP) VALUES (@p0, 30, @p1)", document, DateTime.Now.AddDays(-1));
        Sql("INSERT INTO TNHAPXUATCHITIET (ID, TNHAPXUATID, DMATHANGID, SOLUONG, DONGIA) VALUES (@p0, @p1, @p2, 7, 20000)", document + "-1", document, fixture.Coffee.ExternalId);
        await ConfigureAsync(client, SyncKey);

        // The heartbeat is sent on its own, ahead of the run, and the cloud records its time in
        // LastHeartbeatAt.
        var heartbeat = await ReadAsync(await client.PostAsync("/cloud-sync/heartbeat", null));
        var run = await ReadAsync(await client.PostAsync("/cloud-sync/run", null));

        var held = _cloud.For(Tenant, Store);
        Assert.True(heartbeat.GetProperty("ok").GetBoolean());
        Assert.NotNull(held.LastHeartbeatAt);
        Assert.True(run.GetProperty("ok").GetBoolean(), run.GetRawText());
        Assert.Equal(50000m, held.Invoices[paid].GetProperty("total").GetDecimal());
        // Once the invoice is sent, the order's row in the sync version table is no longer marked
        // dirty.
        Assert.Equal(0, Convert.ToInt32(Sql("SELECT DIRTY FROM WELMEDEX_CLOUD_SYNC_VERSION WHERE ORDERID = @p0", paid)));
        Assert.Contains(held.OpenTables, table => table.GetProperty("sourceOrderRef").GetString() == open);
        // Stock is held per business date, and the run's answer names the date it sent.
        var stock = held.Inventory[run.GetProperty("inventory").GetProperty("businessDate").GetString()!];
        Assert.Contains(stock, row => row.GetProperty("productExternalId").GetString() == fixture.Coffee.ExternalId);
        Assert.Equal("ok", run.GetProperty("status").GetProperty("state").GetString());

        var unsent = await OrderAsync(client, pay: true);
        // Reconfiguring with another key makes the next run's signed requests fail at the cloud.
        await ConfigureAsync(client, "khoa-sai");
        var refused = await ReadAsync(await client.PostAsync("/cloud-sync/run", null));

        Assert.False(refused.GetProperty("ok").GetBoolean());
        // The invoice error is only the HTTP status line, while the open table error contains the
        // cloud's invalid_signature, so the two are checked differently.
        Assert.Equal("HTTP 401 Unauthorized", refused.GetProperty("invoices").GetProperty("error").GetString());
        Assert.Contains("invalid_signature", refused.GetProperty("openTables").GetProperty("error").GetString());
        Assert.Equal("error", refused.GetProperty("status").GetProperty("state").GetString());
        // The refused invoice never reaches the cloud, and its order stays marked dirty with 1.
        Assert.False(held.Invoices.ContainsKey(unsent));
        Assert.Equal(1, Convert.ToInt32(Sql("SELECT DIRTY FROM WELMEDEX_CLOUD_SYNC_VERSION WHERE ORDERID = @p0", unsent)));
    }

    [Fact]
    public async Task ResetResyncNeedsTheProofAndSendsTheRangeAgain()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = await SignInAsync(api);
        var paid = await OrderAsync(client, pay: true);
        await ConfigureAsync(client, SyncKey);
        await client.PostAsync("/cloud-sync/run", null);
        // This is the invoice version the cloud holds after the first run; the reset and resend
        // must raise it by exactly one.
        var version = _cloud.For(Tenant, Store).Invoices[paid].GetProperty("invoiceVersion").GetInt64();
        var (from, to) = (DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));

        // A proof built with the wrong key is refused with a 400 and reset_not_authorized.
        var refused = await client.PostAsJsonAsync("/cloud-sync/reset-resync", new { fromDate = from, toDate = to, resetProof = Proof("khoa-sai", from, to) });
        var reset = await ReadAsync(await client.PostAsJsonAsync("/cloud-sync/reset-resync", new { fromDate = from, toDate = to, resetProof = Proof(SyncKey, from, to) }));

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal("reset_not_authorized", (await ReadAsync(refused)).GetProperty("error").GetString());
        Assert.True(reset.GetProperty("ok").GetBoolean(), reset.GetRawText());
        // The paid invoice from the first run falls inside the range, so at least one record is
        // expected to be deleted.
        Assert.True(reset.GetProperty("reset").GetProperty("totalDeleted").GetInt64() >= 1);
        var held = _cloud.For(Tenant, Store);
        Assert.Equal(version + 1, held.Invoices[paid].GetProperty("invoiceVersion").GetInt64());
        // Stock is sent again for every day of the three-day range, and each day is held under its
        // yyyy-MM-dd key.
        Assert.All(new[] { from, DateTime.Today, to }, day => Assert.True(held.Inventory.ContainsKey(day.ToString("yyyy-MM-dd"))));
    }

    /// <summary>
    /// Sends a full config that points workerUrl at the cloud's one URL with a trailing slash; the
    /// key is the only value that differs between callers.
    /// </summary>
    private Task<HttpResponseMessage> ConfigureAsync(HttpClient client, string syncKey) =>
        client.PostAsJsonAsync("/cloud-sync/config", new
        {
            enabled = true,
            tenantId = Tenant,
            storeId = Store,
            syncKey,
            workerUrl = _cloud.App.Urls.Single() + "/",
            intervalSeconds = 5,
            batchSize = 0
        });

    /// <summary>
    /// The proof is an HMAC-SHA256, keyed with the UTF-8 bytes of the key, over reset, tenant,
    /// store, from and to joined by colons, with both dates as yyyy-MM-dd. It is written as
    /// lowercase hex, so the 32-byte hash gives 64 characters.
    /// </summary>
    private static string Proof(string key, DateTime from, DateTime to) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes($"reset:{Tenant}:{Store}:{from:yyyy-MM-dd}:{to:yyyy-MM-dd}")));

    /// <summary>An order of two coffees on a new table, paid or left open; returns its id.</summary>
    private async Task<string> OrderAsync(HttpClient client, bool pay)
    {
        var zones = new ZoneRepository(fixture.Db.Factory);
        // The zone is added only when no zone of that name exists yet, then looked up by name for
        // its Id and ExternalId.
        if (zones.GetAll().All(zone => zone.Name != "Tầng 2")) zones.AddZone(new Zone { Name = "Tầng 2" });
        var zone = zones.GetAll().Single(zone => zone.Name == "Tầng 2");
        var tables = new TableRepository(fixture.Db.Factory);
        // A random table name lets Single find exactly the table just added and gives every order
        // a free table.
        var name = "Bàn " + Guid.NewGuid().ToString("N")[..8];
        tables.AddTable(new Table { Name = name, ZoneId = zone.Id });
        var table = tables.GetSummariesByZone(zone.ExternalId).Single(summary => summary.TableName == name).TableExternalId;

        var opened = await ReadAsync(await client.PostAsJsonAsync("/orders/open-table", new { tableId = "", tableExternalId = table, note = "" }));
        var orderId = opened.GetProperty("orderId").GetString()!;
        var coffee = fixture.Coffee;
        await client.PostAsJsonAsync($"/orders/{orderId}/lines", new { productId = coffee.ExternalId, productName = coffee.Name, quantity = 2, unitPrice = coffee.Price, note = "" });
        if (pay)
        {
            // Two coffees at 25000 are paid with exactly 50000 in cash, under an idempotency key
            // unique to the order.
            var paid = await client.PostAsJsonAsync($"/orders/{orderId}/pay", new { payments = new[] { new { method = "cash", amount = 50000m } }, idempotencyKey = "pay-" + orderId });
            Assert.Equal(HttpStatusCode.OK, paid.StatusCode);
        }

        return orderId;
    }

    private object? Sql(string sql, params object[] values)
    {
        using var connection = fixture.Db.Factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Values bind by position: the first is @p0, the next @p1, and so on.
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        // ExecuteScalar returns the first column of the first row, which is how the DIRTY flag is
        // read.
        return command.ExecuteScalar();
    }
}
