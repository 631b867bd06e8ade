// Stand-in for the revenue cloud (CloudSync:WorkerUrl) that the Mobile API's cloud sync feeds with
// paid invoices, open tables and daily stock; the real service can't be had. It listens on
// 127.0.0.1 and checks each request as the API signs it (X-WELMEDEX-Tenant/Store/Timestamp/Nonce/
// Signature: lower-case hex HMAC-SHA256, keyed by the sync key, over "{timestamp}.{nonce}.{tenant}.
// {store}." and the body bytes); a bad signature, an old timestamp or a used nonce is refused with
// 401 {"ok":false,"error":...}. What it accepts is kept in memory per tenant and store, and each reply
// counts what this request brought, in the JSON the sync services read.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WelmeDex.Stubs.RevenueCloud;

/// <summary>What the cloud holds for one tenant and store.</summary>
public sealed class StoreData
{
    /// <summary>The latest version of each invoice, by invoice id.</summary>
    public Dictionary<string, JsonElement> Invoices { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The open tables of the last snapshot.</summary>
    public List<JsonElement> OpenTables { get; set; } = [];

    /// <summary>The stock rows of each business day (yyyy-MM-dd).</summary>
    public Dictionary<string, List<JsonElement>> Inventory { get; } = [];

    public DateTimeOffset? LastHeartbeatAt { get; set; }
}

public sealed class RevenueCloudStandIn
{
    private static readonly TimeSpan AllowedClockSkew = TimeSpan.FromMinutes(5);
    private readonly byte[] _syncKey;
    private readonly ConcurrentDictionary<string, byte> _usedNonces = new();
    private readonly ConcurrentDictionary<(string Tenant, string Store), StoreData> _stores = new();

    public RevenueCloudStandIn(int port, string syncKey)
    {
        _syncKey = Encoding.UTF8.GetBytes(syncKey);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        App = builder.Build();
        App.Run(HandleAsync);
    }

    public WebApplication App { get; }

    public StoreData For(string tenantId, string storeId) => _stores.GetOrAdd((tenantId, storeId), _ => new StoreData());

    private async Task HandleAsync(HttpContext context)
    {
        var path = context.Request.Path.Value ?? string.Empty;
        using var buffer = new MemoryStream();
        await context.Request.Body.CopyToAsync(buffer, context.RequestAborted);
        var body = buffer.ToArray();
        var headers = context.Request.Headers;
        string tenant = headers["X-WELMEDEX-Tenant"].ToString(), store = headers["X-WELMEDEX-Store"].ToString();

        object reply;
        var status = StatusCodes.Status200OK;
        if (!HttpMethods.IsPost(context.Request.Method) || path is not ("/sync/heartbeat" or "/sync/invoices/batch" or "/sync/open-tables/batch" or "/sync/inventory-daily" or "/sync/reset"))
        {
            (status, reply) = (StatusCodes.Status404NotFound, new { ok = false, error = "not_found" });
        }
        else if (CheckSignature(tenant, store, headers["X-WELMEDEX-Timestamp"].ToString(), headers["X-WELMEDEX-Nonce"].ToString(), headers["X-WELMEDEX-Signature"].ToString(), body) is { } refusal)
        {
            (status, reply) = (StatusCodes.Status401Unauthorized, new { ok = false, error = refusal });
        }
        else
        {
            try
            {
                using var document = JsonDocument.Parse(body);
                var data = For(tenant, store);
                lock (data)
                {
                    reply = Receive(path, document.RootElement, data);
                }
            }
            catch (JsonException)
            {
                reply = new Refusal("invalid_json");
            }

            if (reply is Refusal) status = StatusCodes.Status400BadRequest;
        }

        App.Logger.LogInformation("{Tenant}/{Store} {Path}: {Status} {Reply}", tenant, store, path, status, JsonSerializer.Serialize(reply));
        await Results.Json(reply, statusCode: status).ExecuteAsync(context);
    }

    /// <summary>Null when the request is signed with the sync key, fresh and not seen before; else the reason.</summary>
    private string? CheckSignature(string tenant, string store, string timestamp, string nonce, string signature, byte[] body)
    {
        if (new[] { tenant, store, timestamp, nonce, signature }.Any(string.IsNullOrWhiteSpace)) return "missing_signature";
        if (!long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            || (DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(seconds)).Duration() > AllowedClockSkew)
        {
            return "stale_timestamp";
        }

        using var hmac = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, _syncKey);
        hmac.AppendData(Encoding.UTF8.GetBytes($"{timestamp}.{nonce}.{tenant}.{store}."));
        hmac.AppendData(body);
        var expected = Encoding.ASCII.GetBytes(Convert.ToHexStringLower(hmac.GetHashAndReset()));
        if (!CryptographicOperations.FixedTimeEquals(expected, Encoding.ASCII.GetBytes(signature))) return "invalid_signature";
        return _usedNonces.TryAdd(nonce, 0) ? null : "nonce_reused";
    }

    private static object Receive(string path, JsonElement root, StoreData data)
    {
        switch (path)
        {
            case "/sync/heartbeat":
                data.LastHeartbeatAt = DateTimeOffset.UtcNow;
                return new { ok = true };

            case "/sync/invoices/batch":
            {
                if (Items(root, "invoices") is not { } invoices) return new Refusal("invalid_payload");
                long accepted = 0, ignored = 0;
                var errors = new List<object>();
                foreach (var invoice in invoices)
                {
                    var id = Text(invoice, "invoiceId");
                    if (id is null || Date(invoice, "businessDate") is null)
                    {
                        errors.Add(new { invoiceId = id ?? string.Empty, error = "invalid_invoice" });
                    }
                    else if (data.Invoices.TryGetValue(id, out var held) && Version(held) >= Version(invoice))
                    {
                        ignored++;
                    }
                    else
                    {
                        data.Invoices[id] = invoice.Clone();
                        accepted++;
                    }
                }

                return new { ok = errors.Count == 0, accepted, ignored, failed = errors.Count, errors };
            }

            case "/sync/open-tables/batch":
            {
                if (Items(root, "openTables") is not { } tables) return new Refusal("invalid_payload");
                data.OpenTables = tables.Where(table => Text(table, "sourceTableRef") is not null).Select(table => table.Clone()).ToList();
                return new { ok = data.OpenTables.Count == tables.Count, accepted = data.OpenTables.Count, failed = tables.Count - data.OpenTables.Count };
            }

            case "/sync/inventory-daily":
            {
                if (Date(root, "businessDate") is not { } date || Items(root, "items") is not { } items) return new Refusal("invalid_payload");
                var rows = items.Where(item => Text(item, "productExternalId") is not null).Select(item => item.Clone()).ToList();
                data.Inventory[date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)] = rows;
                return new { ok = rows.Count == items.Count, accepted = rows.Count, failed = items.Count - rows.Count };
            }

            default:
            {
                if (Date(root, "fromDate") is not { } from || Date(root, "toDate") is not { } to || to < from) return new Refusal("invalid_date_range");
                bool InRange(DateOnly day) => day >= from && day <= to;
                long deleted = 0;
                foreach (var (id, invoice) in data.Invoices.ToList())
                {
                    if (InRange(Date(invoice, "businessDate")!.Value) && data.Invoices.Remove(id)) deleted++;
                }

                foreach (var (day, rows) in data.Inventory.ToList())
                {
                    if (InRange(DateOnly.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture)) && data.Inventory.Remove(day)) deleted += rows.Count;
                }

                return new { ok = true, totalDeleted = deleted };
            }
        }
    }

    private static List<JsonElement>? Items(JsonElement root, string name) =>
        root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var items) && items.ValueKind == JsonValueKind.Array
            ? items.EnumerateArray().ToList()
            : null;

    private static string? Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;

    private static DateOnly? Date(JsonElement item, string name) =>
        DateOnly.TryParseExact(Text(item, name), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;

    private static long Version(JsonElement invoice) =>
        invoice.TryGetProperty("invoiceVersion", out var version) && version.TryGetInt64(out var number) ? number : 0;

    /// <summary>A request the cloud refuses (400): the error the sync services put in their failure message.</summary>
    private sealed record Refusal(string Error)
    {
        public bool Ok => false;
    }
}
