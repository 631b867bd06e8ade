/*
 * Pushes a snapshot of every occupied table to the revenue cloud in one signed POST. SyncAsync
 * checks the current options, builds the batch endpoint and turns each table summary that has an
 * order into a payload, pulling that order's lines through the order repository. It then
 * serializes the batch as UTF-8 JSON, signs those exact bytes and sends them through the named
 * HTTP client. The reply is parsed into a small accepted/failed record and mapped to a result, and
 * the table count is reported on both success and failure.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Mobile.Api.Options;
using Microsoft.Extensions.Options;

namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

public sealed class RevenueCloudOpenTableSyncService
{
    /// <summary>
    /// Web defaults give the anonymous payloads camelCase names and make reading the reply
    /// case-insensitive.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ITableRepository _tables;
    private readonly IOrderRepository _orders;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IOptionsMonitor<CloudSyncOptions> _options;
    private readonly HmacRequestSigner _signer;

    public RevenueCloudOpenTableSyncService(
        ITableRepository tables,
        IOrderRepository orders,
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<CloudSyncOptions> options,
        HmacRequestSigner signer)
    {
        _tables = tables;
        _orders = orders;
        _httpClientFactory = httpClientFactory;
        _options = options;
        _signer = signer;
    }

    public async Task<RevenueCloudOpenTableSyncResult> SyncAsync(CancellationToken cancellationToken = default)
    {
        // CurrentValue is read once, so every check and the signature below use the same settings
        // even if they change during the call.
        var options = _options.CurrentValue;
        if (!options.Enabled)
            return RevenueCloudOpenTableSyncResult.SkippedResult("disabled");
        if (!options.HasRequiredCloudSettings)
            return RevenueCloudOpenTableSyncResult.Failure("cloud_sync_not_configured");

        var endpoint = BuildEndpoint(options, "/sync/open-tables/batch");
        if (endpoint is null)
            return RevenueCloudOpenTableSyncResult.Failure("invalid_worker_url");

        // Tables whose OrderId is null or whitespace count as free and are left out; an empty list
        // is still sent as an empty openTables array.
        var openTables = _tables.GetSummariesByZone()
            .Where(table => !string.IsNullOrWhiteSpace(table.OrderId))
            .Select(ToPayload)
            .ToList();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { openTables }, JsonOptions);
        // The signature covers the same byte array that becomes the body below, so the body must
        // not be re-serialized after signing.
        var signed = _signer.Sign(options.TenantId, options.StoreId, options.SyncKey, bytes);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        signed.ApplyTo(request);
        request.Content = new ByteArrayContent(bytes);
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8");
        using var response = await _httpClientFactory.CreateClient("RevenueCloud")
            .SendAsync(request, cancellationToken)
            .ConfigureAwait(false);
        // The body is read before the status check so its text can be appended to the error
        // message.
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Trim drops the trailing space when ReasonPhrase is null, so "502 " becomes "502".
            var error = $"{(int)response.StatusCode} {response.ReasonPhrase}".Trim();
            return RevenueCloudOpenTableSyncResult.Failure(string.IsNullOrWhiteSpace(raw) ? error : $"{error}: {raw}", openTables.Count);
        }

        var payload = JsonSerializer.Deserialize<OpenTableBatchResponse>(raw, JsonOptions);
        // A reply with Ok false reports its failed count, and a JSON null body deserializes to
        // null and gives invalid_open_table_sync_response.
        return payload?.Ok == true
            ? RevenueCloudOpenTableSyncResult.Success(openTables.Count, payload.Accepted, payload.Failed)
            : RevenueCloudOpenTableSyncResult.Failure(payload is null ? "invalid_open_table_sync_response" : $"failed={payload.Failed}", openTables.Count);
    }

    private object ToPayload(TableSummary table)
    {
        // Without an external id, the numeric TableId formatted in invariant culture serves as the
        // reference, and it also stands in for a blank table name.
        var sourceTableRef = string.IsNullOrWhiteSpace(table.TableExternalId)
            ? table.TableId.ToString(CultureInfo.InvariantCulture)
            : table.TableExternalId.Trim();
        string orderId = table.OrderId ?? string.Empty;
        // Money is rounded to whole units with halves away from zero and clamped at zero, so
        // 12345.5 becomes 12346 and -3 becomes 0.
        return new
        {
            sourceTableRef,
            sourceTableName = string.IsNullOrWhiteSpace(table.TableName) ? sourceTableRef : table.TableName.Trim(),
            sourceZoneRef = string.IsNullOrWhiteSpace(table.ZoneExternalId) ? table.ZoneId.ToString(CultureInfo.InvariantCulture) : table.ZoneExternalId.Trim(),
            sourceZoneName = string.Empty,
            sourceOrderRef = orderId,
            occupiedAt = ToVietnamOffset(table.OccupiedAt),
            runningTotal = decimal.Max(0m, decimal.Round(table.Total, 0, MidpointRounding.AwayFromZero)),
            items = string.IsNullOrWhiteSpace(orderId) ? Array.Empty<object>() : _orders.GetLines(orderId).Select(ToItemPayload).ToArray(),
            snapshotAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Item amounts use the same rounding and clamping as the table total, and a null note becomes
    /// an empty string.
    /// </summary>
    private static object ToItemPayload(OrderLine line) => new
    {
        sourceLineId = line.Id,
        sourceProductRef = line.ProductId,
        productName = line.ProductName,
        productType = MapProductType(line.ProductType),
        direction = string.Empty,
        qty = line.Quantity,
        unitPrice = decimal.Max(0m, decimal.Round(line.UnitPrice, 0, MidpointRounding.AwayFromZero)),
        lineTotal = decimal.Max(0m, decimal.Round(line.LineTotal, 0, MidpointRounding.AwayFromZero)),
        note = line.Note ?? string.Empty
    };

    /// <summary>
    /// Accepts either the numeric or the textual form of the type, in any case, so 1 or "Drink"
    /// both map to "drink"; anything unrecognized, including null, falls back to "drink".
    /// </summary>
    private static string MapProductType(object value)
    {
        var raw = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() ?? string.Empty;
        return raw switch
        {
            "0" or "food" => "food",
            "1" or "drink" => "drink",
            "2" or "other" => "other",
            _ => "drink"
        };
    }

    /// <summary>
    /// Treats the stored time as wall-clock time in UTC+7: the kind is cleared and the offset is
    /// looked up by that zone id, and if the lookup throws for any reason, a fixed +07:00 is used,
    /// so 19:30 becomes 19:30+07:00.
    /// </summary>
    private static DateTimeOffset? ToVietnamOffset(DateTime? value)
    {
        if (value is null) return null;
        var local = DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified);
        try
        {
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById("SE Asia Standard Time");
            return new DateTimeOffset(local, timeZone.GetUtcOffset(local));
        }
        catch
        {
            return new DateTimeOffset(local, TimeSpan.FromHours(7));
        }
    }

    /// <summary>
    /// Trailing slashes are stripped so the base joins the path with a single slash; a result that
    /// does not parse as an absolute URI returns null, which SyncAsync reports as
    /// invalid_worker_url.
    /// </summary>
    private static Uri? BuildEndpoint(CloudSyncOptions options, string path)
    {
        var baseUrl = options.WorkerUrl?.Trim().TrimEnd('/');
        return Uri.TryCreate(baseUrl + path, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// Only these three fields of the reply are read, and any other fields are ignored.
    /// </summary>
    private sealed record OpenTableBatchResponse(bool Ok, long Accepted, long Failed);
}
