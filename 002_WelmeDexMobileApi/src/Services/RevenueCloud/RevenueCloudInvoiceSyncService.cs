/*
 * Pushes paid sales invoices from the local Firebird database to a remote cloud endpoint as signed
 * JSON batches. SyncPendingAsync works in steps: it gives version rows to paid orders that lack
 * one, turns dirty versions into queued payloads, sends the oldest due queue entries in one batch,
 * then marks each entry synced or schedules a retry with backoff, based on the per-invoice errors
 * in the reply. SyncRangeAsync instead re-versions every paid order whose business date falls in a
 * date range, deletes their queued entries, and sends freshly built payloads chunk by chunk
 * without using the queue. Both entry points share one static lock, the version table and the
 * payload builder, and each run ensures the schema before any sync table is touched.
 */
using System.Data;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WelmeDex.Application.Data;
using WelmeDex.Mobile.Api.Options;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace WelmeDex.Mobile.Api.Services.RevenueCloud;

public sealed class RevenueCloudInvoiceSyncService
{
    /// <summary>
    /// Used as the error reason for an unparseable reply and stored against every entry of such a
    /// batch.
    /// </summary>
    private const string InvalidCloudResponse = "invalid_cloud_response";
    /// <summary>
    /// Web defaults give camelCase property names, so the payload records serialize with fields
    /// such as invoiceId and invoiceVersion.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Resolved once per process. ToIso uses it to attach an offset to database timestamps, which
    /// are read without zone information.
    /// </summary>
    private static readonly TimeZoneInfo BusinessTimeZone = ResolveBusinessTimeZone();
    /// <summary>
    /// Static, so one permit is shared by every instance of the service: a pending sync and a range
    /// sync never overlap, even across separately created instances.
    /// </summary>
    private static readonly SemaphoreSlim SyncLock = new(1, 1);

    private readonly DbConnectionFactory _db;
    private readonly FirebirdSchemaResolver _schemaResolver;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Each run reads CurrentValue afresh, so configuration changes apply on the next call.
    /// </summary>
    private readonly IOptionsMonitor<CloudSyncOptions> _options;
    /// <summary>
    /// Signs tenant, store, key and the exact body bytes; the bytes sent must be the same array
    /// that was signed.
    /// </summary>
    private readonly HmacRequestSigner _signer;
    /// <summary>
    /// EnsureSchema is called at the start of each run, before the version, queue and log tables
    /// are used.
    /// </summary>
    private readonly CloudSyncSchemaService _schema;

    public RevenueCloudInvoiceSyncService(
        DbConnectionFactory db,
        FirebirdSchemaResolver schemaResolver,
        IHttpClientFactory httpClientFactory,
        IOptionsMonitor<CloudSyncOptions> options,
        HmacRequestSigner signer,
        CloudSyncSchemaService schema)
    {
        _db = db;
        _schemaResolver = schemaResolver;
        _httpClientFactory = httpClientFactory;
        _options = options;
        _signer = signer;
        _schema = schema;
    }

    /// <summary>
    /// Runs one incremental pass. When another sync holds the lock it returns a skipped result
    /// instead of waiting.
    /// </summary>
    public async Task<RevenueCloudInvoiceSyncResult> SyncPendingAsync(CancellationToken cancellationToken = default)
    {
        // A zero timeout makes WaitAsync return false at once when the permit is taken. The early
        // return sits outside the try, so Release runs only when the permit was actually acquired.
        if (!await SyncLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return RevenueCloudInvoiceSyncResult.SkippedResult("invoice_sync_already_running");
        }

        try
        {
            return await SyncPendingCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            SyncLock.Release();
        }
    }

    /// <summary>
    /// Re-sends every matching paid invoice in an inclusive range of whole days.
    /// </summary>
    public async Task<RevenueCloudInvoiceRangeSyncResult> SyncRangeAsync(
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken = default)
    {
        if (!await SyncLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            // A busy lock is reported here as a failure with all counts zero, unlike the pending
            // path, which reports it as skipped.
            return RevenueCloudInvoiceRangeSyncResult.Failure("invoice_sync_already_running", 0, 0, 0, 0);
        }

        try
        {
            // Time-of-day parts are dropped here, so the core always works with midnight values.
            return await SyncRangeCoreAsync(fromDate.Date, toDate.Date, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            SyncLock.Release();
        }
    }

    /// <summary>
    /// The order of steps matters: seeding creates version rows, queuing turns dirty versions into
    /// payloads, and only then is the queue read and sent.
    /// </summary>
    private async Task<RevenueCloudInvoiceSyncResult> SyncPendingCoreAsync(CancellationToken cancellationToken = default)
    {
        var config = _options.CurrentValue;
        if (!config.Enabled)
        {
            return RevenueCloudInvoiceSyncResult.SkippedResult("disabled");
        }

        // Missing cloud settings are a failure, while a disabled feature is only a skip.
        if (!config.HasRequiredCloudSettings)
        {
            return RevenueCloudInvoiceSyncResult.Failed("cloud_sync_not_configured", 0, 0, 0);
        }

        var endpoint = BuildEndpoint(config, "/sync/invoices/batch");
        if (endpoint is null)
        {
            return RevenueCloudInvoiceSyncResult.Failed("invalid_worker_url", 0, 0, 0);
        }

        // Must run before the seed and queue steps, which read and write the sync version and
        // queue tables.
        _schema.EnsureSchema();
        // Seeding and queuing look at no fewer than 50 orders per run. A normalized batch size of
        // 20 gives 50 and 120 gives 120; the SQL later clamps the value to 1..500.
        var limit = Math.Max(config.NormalizedBatchSize, 50);
        // Returns the number of order ids selected for seeding, not the number of rows actually
        // inserted.
        var seededVersions = SeedPaidInvoicesWithoutVersion(limit);
        var queued = QueueDirtyVersions(limit);
        // The read uses the raw batch size, so the queue can hold more entries than one run sends;
        // the rest go out on later calls.
        var batch = ReadQueue(config.NormalizedBatchSize);
        if (batch.Count == 0)
        {
            // With nothing due, the run still counts as a success and reports the seeding and
            // queuing work.
            return RevenueCloudInvoiceSyncResult.Success(seededVersions, queued, 0, 0, 0);
        }

        // The stored payloads are already JSON objects, so they are joined into the array text
        // directly; two entries give {"invoices":[{...},{...}]}.
        var payloadJson = "{\"invoices\":[" + string.Join(",", batch.Select(item => item.Payload)) + "]}";
        var bodyBytes = Encoding.UTF8.GetBytes(payloadJson);
        // The signature covers these exact bytes, which is why the same array becomes the request
        // content below.
        var signed = _signer.Sign(config.TenantId, config.StoreId, config.SyncKey, bodyBytes);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);

        signed.ApplyTo(request);
        request.Content = new ByteArrayContent(bodyBytes);
        request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8");

        // Sends through the factory's client named RevenueCloud. A transport exception or
        // cancellation propagates from here, and no entry is marked failed or synced.
        using var response = await _httpClientFactory.CreateClient("RevenueCloud").SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Produces text such as "HTTP 503 Service Unavailable". Trim removes the trailing
            // space when the reason phrase is empty. Any non-success status fails every entry in
            // the batch.
            var error = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}".Trim();
            MarkBatchFailed(batch, error);
            return RevenueCloudInvoiceSyncResult.Failed(error, seededVersions, queued, batch.Count);
        }

        var parsed = ParseBatchResponse(body);
        // An unparseable body fails the whole batch, because no per-invoice result can be read
        // from it.
        if (parsed.Unreadable)
        {
            MarkBatchFailed(batch, InvalidCloudResponse);
            return RevenueCloudInvoiceSyncResult.Failed(InvalidCloudResponse, seededVersions, queued, batch.Count);
        }

        // Maps each invoice id to its first reported error, case-insensitively. Errors with blank
        // ids are dropped and so match no entry. Errors for "A12" and then "a12" keep only the
        // first message.
        var errorsByInvoice = parsed.Errors
            .Where(error => !string.IsNullOrWhiteSpace(error.InvoiceId))
            .GroupBy(error => error.InvoiceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First().Error, StringComparer.OrdinalIgnoreCase);

        var synced = 0;
        var failed = 0;
        foreach (var item in batch)
        {
            // An entry absent from the error map counts as synced, even when the reply says ok is
            // false.
            if (errorsByInvoice.TryGetValue(item.OrderId, out var error))
            {
                // Increments the entry's attempt count, sets its next retry time, and records the
                // error on the version row and in the log.
                MarkFailed(item, error);
                failed++;
            }
            else
            {
                // Clears the dirty flag of this exact version and deletes its queue entries.
                MarkSynced(item);
                synced++;
            }
        }

        // When ok is false the result is a failure whose text carries the reply's failed count and
        // whose count is the number failed locally; the per-entry marks made above stay as they
        // are.
        return parsed.Ok
            ? RevenueCloudInvoiceSyncResult.Success(seededVersions, queued, synced, parsed.Accepted, parsed.Ignored)
            : RevenueCloudInvoiceSyncResult.Failed($"failed={parsed.Failed}", seededVersions, queued, failed);
    }

    /// <summary>
    /// Sends without using the queue. Each version's payload is built now from current data, and
    /// the outcomes are written straight to the version table.
    /// </summary>
    private async Task<RevenueCloudInvoiceRangeSyncResult> SyncRangeCoreAsync(
        DateTime fromDate,
        DateTime toDate,
        CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        if (!options.Enabled)
        {
            return RevenueCloudInvoiceRangeSyncResult.Failure("disabled", 0, 0, 0, 0);
        }

        if (!options.HasRequiredCloudSettings)
        {
            return RevenueCloudInvoiceRangeSyncResult.Failure("cloud_sync_not_configured", 0, 0, 0, 0);
        }

        var endpoint = BuildEndpoint(options, "/sync/invoices/batch");
        if (endpoint is null)
        {
            return RevenueCloudInvoiceRangeSyncResult.Failure("invalid_worker_url", 0, 0, 0, 0);
        }

        // Checked after the dates are stripped, so from equal to to is a valid single day.
        if (toDate < fromDate)
        {
            return RevenueCloudInvoiceRangeSyncResult.Failure("invalid_date_range", 0, 0, 0, 0);
        }

        _schema.EnsureSchema();
        // This bumps or creates a version for every matching order before anything is sent.
        var versions = PrepareInvoiceVersionsForRange(fromDate, toDate);
        if (versions.Count == 0)
        {
            return RevenueCloudInvoiceRangeSyncResult.Success(0, 0, 0);
        }

        long accepted = 0;
        long ignored = 0;
        var sent = 0;
        var failed = 0;
        var lastError = string.Empty;
        var batchSize = options.NormalizedBatchSize;
        // One connection serves every chunk; payload building and result marking all go through
        // it.
        using var connection = _db.CreateConnection();

        // Chunk splits, for example, 230 versions with batch size 100 into chunks of 100, 100 and
        // 30.
        foreach (var batch in versions.Chunk(batchSize))
        {
            // Checked between chunks; chunks already sent keep their recorded results.
            cancellationToken.ThrowIfCancellationRequested();
            var payloads = new List<string>();
            var sentVersions = new List<CloudVersionRow>();
            foreach (var version in batch)
            {
                // A payload that cannot be built, such as one for an order row that is gone
                // (invoice_not_found), counts as failed and is left out of the chunk, so the other
                // versions still go out.
                try
                {
                    payloads.Add(BuildInvoicePayloadJson(connection, version));
                    sentVersions.Add(version);
                }
                catch (Exception ex)
                {
                    failed++;
                    lastError = ex.Message;
                    MarkVersionError(connection, version.OrderId, version.Version, ex.Message);
                }
            }

            // When every payload in a chunk failed to build, no request is made for that chunk.
            if (payloads.Count == 0)
            {
                continue;
            }

            var bodyBytes = Encoding.UTF8.GetBytes("{\"invoices\":[" + string.Join(",", payloads) + "]}");
            var signed = _signer.Sign(options.TenantId, options.StoreId, options.SyncKey, bodyBytes);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            signed.ApplyTo(request);
            request.Content = new ByteArrayContent(bodyBytes);
            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json; charset=utf-8");
            using var response = await _httpClientFactory.CreateClient("RevenueCloud").SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}".Trim();
                // Unlike the pending path, the error text here appends the reply body. TrimError
                // cuts it to 1000 characters when it is stored.
                lastError = string.IsNullOrWhiteSpace(body) ? error : error + ": " + body;
                foreach (var version in sentVersions)
                {
                    MarkVersionError(connection, version.OrderId, version.Version, lastError);
                }

                failed += sentVersions.Count;
                continue;
            }

            var parsed = ParseBatchResponse(body);
            if (parsed.Unreadable)
            {
                lastError = InvalidCloudResponse;
                foreach (var version in sentVersions)
                {
                    MarkVersionError(connection, version.OrderId, version.Version, lastError);
                }

                failed += sentVersions.Count;
                continue;
            }

            // Same mapping as the pending path: first error per invoice id, case-insensitive,
            // blank ids dropped.
            var errorsByInvoice = parsed.Errors
                .Where(error => !string.IsNullOrWhiteSpace(error.InvoiceId))
                .GroupBy(error => error.InvoiceId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First().Error, StringComparer.OrdinalIgnoreCase);

            foreach (var version in sentVersions)
            {
                if (errorsByInvoice.TryGetValue(version.OrderId, out var error))
                {
                    failed++;
                    lastError = error;
                    MarkVersionError(connection, version.OrderId, version.Version, error);
                    continue;
                }

                // Only versions the cloud did not list as errors are marked synced. The accepted
                // and ignored totals come from the reply, not from these local counts.
                MarkVersionSynced(connection, version.OrderId, version.Version);
                sent++;
            }

            accepted += parsed.Accepted;
            ignored += parsed.Ignored;
        }

        // A failure in any chunk makes the run a failure. The message is the last error seen, or
        // "failed=N" when no text was captured.
        return failed == 0
            ? RevenueCloudInvoiceRangeSyncResult.Success(versions.Count, sent, accepted)
            : RevenueCloudInvoiceRangeSyncResult.Failure(lastError.Length == 0 ? $"failed={failed}" : lastError, versions.Count, sent, accepted, failed);
    }

    /// <summary>
    /// Selects orders by business date, bumps or creates each one's version, clears their queued
    /// entries, then reads the versions back in the order of the id query.
    /// </summary>
    private IReadOnlyList<CloudVersionRow> PrepareInvoiceVersionsForRange(DateTime fromDate, DateTime toDate)
    {
        using var connection = _db.CreateConnection();
        var schema = _schemaResolver.ResolveOrder(connection);
        // The business date is the first non-null of the business-date, completed-at and
        // created-at columns. Without a completed-at column, created-at appears twice, which
        // COALESCE accepts.
        var businessExpression = schema.BusinessDateColumn is null
            ? $"COALESCE(dh.{schema.CompletedAtColumn ?? schema.CreatedAtColumn}, dh.{schema.CreatedAtColumn})"
            : $"COALESCE(dh.{schema.BusinessDateColumn}, dh.{schema.CompletedAtColumn ?? schema.CreatedAtColumn}, dh.{schema.CreatedAtColumn})";
        // A null status counts as the value 30. The whole clause is dropped when no status column
        // is resolved.
        var statusClause = schema.StatusColumn is null ? string.Empty : $" AND COALESCE(dh.{schema.StatusColumn}, 30) = 30";
        var orderIds = new List<string>();
        using (var idsCommand = connection.CreateCommand())
        {
            // Column names come from the resolved schema and are spliced into the SQL text; only
            // the dates are bound as parameters.
            idsCommand.CommandText = $@"SELECT CAST(dh.{schema.IdColumn} AS VARCHAR(144))
FROM TDONHANG dh
WHERE COALESCE(dh.{schema.PaidColumn}, 0) IN (1, 30)
  {statusClause}
  AND {businessExpression} >= @fromDate
  AND {businessExpression} < @toDate
ORDER BY {businessExpression}, dh.{schema.IdColumn}";
            idsCommand.Parameters.Add("@fromDate", FbDbType.TimeStamp).Value = fromDate.Date;
            // The upper bound is exclusive and one day past toDate, so the whole last day is
            // included. From and to on the same day cover midnight to the next midnight.
            idsCommand.Parameters.Add("@toDate", FbDbType.TimeStamp).Value = toDate.Date.AddDays(1);
            using var reader = idsCommand.ExecuteReader();
            while (reader.Read())
            {
                var orderId = ReadString(reader, 0);
                if (!string.IsNullOrWhiteSpace(orderId))
                {
                    orderIds.Add(orderId);
                }
            }
        }

        // Every matched order gets a new version, even if it was synced before. Its queued entries
        // are deleted so the pending path does not later send an older version of the same order.
        foreach (var orderId in orderIds)
        {
            UpsertRangeVersion(connection, orderId);
            DeleteQueuedOrder(connection, orderId);
        }

        var versions = new List<CloudVersionRow>();
        // One query per order. An order whose version row cannot be read back is skipped, so the
        // list can be shorter than orderIds.
        foreach (var orderId in orderIds)
        {
            using var versionCommand = connection.CreateCommand();
            versionCommand.CommandText = @"SELECT ORDERID, VERSION, STATUS
FROM WELMEDEX_CLOUD_SYNC_VERSION
WHERE ORDERID = @orderId";
            versionCommand.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            using var reader = versionCommand.ExecuteReader();
            if (reader.Read())
            {
                versions.Add(new CloudVersionRow(
                    ReadString(reader, 0),
                    ReadInt64(reader, 1, 1),
                    NormalizeInvoiceStatus(ReadString(reader, 2))));
            }
        }

        return versions;
    }

    /// <summary>
    /// Updates first and inserts only when no row changed. An existing row moves to VERSION+1 (3
    /// becomes 4), becomes dirty with status 'paid' and has its error cleared; a new row starts at
    /// version 1.
    /// </summary>
    private static void UpsertRangeVersion(FbConnection connection, string orderId)
    {
        using (var update = connection.CreateCommand())
        {
            update.CommandText = @"UPDATE WELMEDEX_CLOUD_SYNC_VERSION
SET VERSION = VERSION + 1,
    STATUS = 'paid',
    UPDATEDAT = CURRENT_TIMESTAMP,
    DIRTY = 1,
    LASTERROR = NULL
WHERE ORDERID = @orderId";
            update.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            if (update.ExecuteNonQuery() > 0)
            {
                return;
            }
        }

        using var insert = connection.CreateCommand();
        insert.CommandText = @"INSERT INTO WELMEDEX_CLOUD_SYNC_VERSION (ORDERID, VERSION, STATUS, UPDATEDAT, DIRTY)
VALUES (@orderId, 1, 'paid', CURRENT_TIMESTAMP, 1)";
        insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes every queued entry of the order, whatever its version.
    /// </summary>
    private static void DeleteQueuedOrder(FbConnection connection, string orderId)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"DELETE FROM WELMEDEX_CLOUD_SYNC_QUEUE WHERE ORDERID = @orderId";
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Matching on VERSION means a row bumped to a newer version after sending keeps DIRTY=1 and
    /// will be picked up again.
    /// </summary>
    private static void MarkVersionSynced(FbConnection connection, string orderId, long version)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE WELMEDEX_CLOUD_SYNC_VERSION
SET DIRTY = 0, LASTSYNCAT = CURRENT_TIMESTAMP, LASTERROR = NULL
WHERE ORDERID = @orderId AND VERSION = @version";
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        command.Parameters.Add("@version", FbDbType.BigInt).Value = version;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Gives version-1 rows to up to limit paid orders that have none, newest business date first,
    /// and returns how many ids were selected.
    /// </summary>
    private int SeedPaidInvoicesWithoutVersion(int limit)
    {
        using var connection = _db.CreateConnection();
        var schema = _schemaResolver.ResolveOrder(connection);
        var statusClause = schema.StatusColumn is null ? string.Empty : $" AND COALESCE(dh.{schema.StatusColumn}, 30) = 30";
        var businessExpression = schema.BusinessDateColumn is null
            ? $"COALESCE(dh.{schema.CompletedAtColumn ?? schema.CreatedAtColumn}, dh.{schema.CreatedAtColumn})"
            : $"COALESCE(dh.{schema.BusinessDateColumn}, dh.{schema.CompletedAtColumn ?? schema.CreatedAtColumn}, dh.{schema.CreatedAtColumn})";

        var orderIds = new List<string>();
        using (var selectCommand = connection.CreateCommand())
        {
            // FIRST takes the clamped limit, so values outside 1..500 are pulled into range; a
            // limit of 800 becomes 500.
            selectCommand.CommandText = $@"SELECT FIRST {Math.Clamp(limit, 1, 500)} CAST(dh.{schema.IdColumn} AS VARCHAR(144))
FROM TDONHANG dh
WHERE COALESCE(dh.{schema.PaidColumn}, 0) IN (1, 30)
  {statusClause}
  AND NOT EXISTS (
      SELECT FIRST 1 1
      FROM WELMEDEX_CLOUD_SYNC_VERSION v
      WHERE v.ORDERID = CAST(dh.{schema.IdColumn} AS VARCHAR(144))
  )
ORDER BY {businessExpression} DESC, dh.{schema.IdColumn} DESC";
            using var reader = selectCommand.ExecuteReader();
            while (reader.Read())
            {
                var orderId = ReadString(reader, 0);
                if (!string.IsNullOrWhiteSpace(orderId))
                {
                    orderIds.Add(orderId);
                }
            }
        }

        foreach (var orderId in orderIds)
        {
            // Insert errors, such as a row added meanwhile for the same order, are swallowed. The
            // returned count still includes those ids.
            try
            {
                using var insert = connection.CreateCommand();
                insert.CommandText = @"INSERT INTO WELMEDEX_CLOUD_SYNC_VERSION (ORDERID, VERSION, STATUS, UPDATEDAT, DIRTY)
VALUES (@orderId, 1, 'paid', CURRENT_TIMESTAMP, 1)";
                insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
                insert.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        return orderIds.Count;
    }

    /// <summary>
    /// Turns up to limit dirty version rows into queue entries with prebuilt payloads, newest
    /// business date first, and returns how many entries were inserted.
    /// </summary>
    private int QueueDirtyVersions(int limit)
    {
        using var connection = _db.CreateConnection();
        var schema = _schemaResolver.ResolveOrder(connection);
        var businessExpression = schema.BusinessDateColumn is null
            ? $"COALESCE(dh.{schema.CompletedAtColumn ?? schema.CreatedAtColumn}, dh.{schema.CreatedAtColumn})"
            : $"COALESCE(dh.{schema.BusinessDateColumn}, dh.{schema.CompletedAtColumn ?? schema.CreatedAtColumn}, dh.{schema.CreatedAtColumn})";

        var versions = new List<CloudVersionRow>();
        using (var command = connection.CreateCommand())
        {
            // The LEFT JOIN keeps version rows whose order row no longer exists. Building their
            // payload then fails, and the error is recorded instead of a queue entry.
            command.CommandText = $@"SELECT FIRST {Math.Clamp(limit, 1, 500)} v.ORDERID, v.VERSION, v.STATUS
FROM WELMEDEX_CLOUD_SYNC_VERSION v
LEFT JOIN TDONHANG dh ON CAST(dh.{schema.IdColumn} AS VARCHAR(144)) = v.ORDERID
WHERE v.DIRTY = 1
ORDER BY {businessExpression} DESC, v.UPDATEDAT DESC, v.ORDERID DESC";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                versions.Add(new CloudVersionRow(
                    ReadString(reader, 0),
                    ReadInt64(reader, 1, 1),
                    ReadString(reader, 2)));
            }
        }

        var queued = 0;
        foreach (var version in versions.Where(row => !string.IsNullOrWhiteSpace(row.OrderId)))
        {
            try
            {
                // A queue entry for the same order and version means this version is already
                // waiting, so no duplicate is added. The version row stays dirty until a send
                // marks it synced.
                if (QueueExists(connection, version.OrderId, version.Version))
                {
                    continue;
                }

                // The payload is captured now and later sent exactly as stored, so the queue entry
                // reflects the order as it is at this moment.
                var payload = BuildInvoicePayloadJson(connection, version);
                using var insert = connection.CreateCommand();
                insert.CommandText = @"INSERT INTO WELMEDEX_CLOUD_SYNC_QUEUE
    (ID, ORDERID, VERSION, STATUS, PAYLOAD, ATTEMPTCOUNT, NEXTRETRYAT, CREATEDAT, UPDATEDAT, LASTERROR)
VALUES
    (@id, @orderId, @version, @status, @payload, 0, NULL, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP, NULL)";
                // The queue id is a new GUID written in upper-case hyphenated form.
                insert.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
                insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = version.OrderId;
                insert.Parameters.Add("@version", FbDbType.BigInt).Value = version.Version;
                insert.Parameters.Add("@status", FbDbType.VarChar).Value = NormalizeInvoiceStatus(version.Status);
                insert.Parameters.Add("@payload", FbDbType.Text).Value = payload;
                insert.ExecuteNonQuery();
                queued++;
            }
            catch (Exception ex)
            {
                // A failure for one row records the message on its version and in the log table,
                // and the loop moves on to the next row.
                MarkVersionError(connection, version.OrderId, version.Version, ex.Message);
                InsertLocalLog(connection, "queue_error", version.OrderId + ": " + ex.Message);
            }
        }

        return queued;
    }

    /// <summary>
    /// Builds the JSON for one invoice version from the header, the discount snapshot, the items
    /// and the payments. Throws invoice_not_found when the order row is gone; both callers catch
    /// this.
    /// </summary>
    private string BuildInvoicePayloadJson(FbConnection connection, CloudVersionRow version)
    {
        var schema = _schemaResolver.ResolveOrder(connection);
        var header = ReadHeader(connection, schema, version.OrderId)
            ?? throw new InvalidOperationException("invoice_not_found");
        var discount = ReadDiscountSnapshot(connection, version.OrderId);
        var items = ReadItems(connection, version.OrderId);
        // A discount snapshot supplies subtotal, discount and total. Otherwise the subtotal is the
        // rounded sum of line totals, the discount comes from the header, and the total is the
        // header total when positive, else subtotal minus discount, floored at zero. Lines of
        // 50000 and 30000 with header discount 10000 and header total 0 give subtotal 80000 and
        // total 70000.
        var subtotal = discount?.Subtotal ?? RoundMoney(items.Sum(item => item.LineTotal));
        var discountAmount = discount?.DiscountAmount ?? header.Discount;
        var total = discount?.TotalAfterDiscount ?? (header.Total > 0 ? header.Total : Math.Max(0, subtotal - discountAmount));
        var payments = ReadPayments(connection, version.OrderId);

        // With no positive payment rows, one synthetic "fallback" payment for the full total is
        // added, stamped with the paid, modified or opened time, in that order. A zero total adds
        // none.
        if (payments.Count == 0 && total > 0)
        {
            payments.Add(new CloudPaymentPayload(
                "fallback",
                MapPaymentLineMethod(header.PaymentMethod),
                total,
                ToIso(header.PaidAt ?? header.ModifiedAt ?? header.OpenedAt)));
        }

        // The method is "split" for more than one payment, else the first payment's method. Only
        // with no payments at all (a zero total) is the header method mapped by
        // MapInvoicePaymentMethod. Paid time falls back to opened time, and the business date
        // falls back through paid, modified and opened times.
        var payload = new CloudInvoicePayload(
            version.OrderId,
            version.Version,
            NormalizeInvoiceStatus(version.Status),
            LookupTableName(connection, header.TableId),
            LookupUserName(connection, header.CashierId, header.CreatedById),
            ToIso(header.OpenedAt),
            ToIso(header.PaidAt ?? header.OpenedAt),
            ToBusinessDate(header.BusinessDate ?? header.PaidAt ?? header.ModifiedAt ?? header.OpenedAt),
            subtotal,
            discountAmount,
            total,
            payments.Count > 1 ? "split" : payments.FirstOrDefault()?.Method ?? MapInvoicePaymentMethod(header.PaymentMethod),
            discount?.Note ?? string.Empty,
            ToIso(header.ModifiedAt ?? header.PaidAt ?? header.OpenedAt),
            payments,
            items);

        return JsonSerializer.Serialize(payload, JsonOptions);
    }

    /// <summary>
    /// Returns null when no order row has this id. The id column is cast to text so that it
    /// compares with the string parameter.
    /// </summary>
    private CloudInvoiceHeader? ReadHeader(FbConnection connection, ResolvedOrderSchema schema, string orderId)
    {
        // Each optional column is replaced by a typed NULL or 0, so the select list always has 13
        // columns at the ordinals read below.
        var statusSelect = schema.StatusColumn is null ? "CAST(NULL AS INTEGER)" : $"dh.{schema.StatusColumn}";
        var totalSelect = schema.TotalColumn is null ? "0" : $"COALESCE(dh.{schema.TotalColumn}, 0)";
        var discountSelect = schema.DiscountColumn is null ? "0" : $"COALESCE(dh.{schema.DiscountColumn}, 0)";
        var paymentSelect = schema.PaymentMethodColumn is null ? "CAST(NULL AS VARCHAR(50))" : $"CAST(dh.{schema.PaymentMethodColumn} AS VARCHAR(50))";
        var paidAtSelect = schema.CompletedAtColumn is null ? "CAST(NULL AS TIMESTAMP)" : $"dh.{schema.CompletedAtColumn}";
        var businessSelect = schema.BusinessDateColumn is null ? "CAST(NULL AS TIMESTAMP)" : $"dh.{schema.BusinessDateColumn}";
        var modifiedSelect = schema.ModifiedColumn is null ? "CAST(NULL AS TIMESTAMP)" : $"dh.{schema.ModifiedColumn}";
        var cashierSelect = schema.CashierColumn is null ? "CAST(NULL AS VARCHAR(100))" : $"CAST(dh.{schema.CashierColumn} AS VARCHAR(100))";
        var createdBySelect = schema.CreatedByColumn is null ? "CAST(NULL AS VARCHAR(100))" : $"CAST(dh.{schema.CreatedByColumn} AS VARCHAR(100))";

        using var command = connection.CreateCommand();
        command.CommandText = $@"SELECT
    CAST(dh.{schema.IdColumn} AS VARCHAR(144)),
    dh.{schema.PaidColumn},
    {statusSelect},
    dh.{schema.CreatedAtColumn},
    {paidAtSelect},
    {businessSelect},
    {totalSelect},
    {discountSelect},
    {paymentSelect},
    {modifiedSelect},
    CAST(dh.{schema.TableFkColumn} AS VARCHAR(100)),
    {cashierSelect},
    {createdBySelect}
FROM TDONHANG dh
WHERE CAST(dh.{schema.IdColumn} AS VARCHAR(144)) = @orderId";
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // A null created-at becomes the current time via ReadDateTime, and a null paid flag reads
        // as 0.
        return new CloudInvoiceHeader(
            ReadString(reader, 0),
            ReadInt32(reader, 1, 0),
            ReadNullableInt32(reader, 2),
            ReadDateTime(reader, 3),
            ReadNullableDateTime(reader, 4),
            ReadNullableDateTime(reader, 5),
            ReadMoney(reader, 6),
            ReadMoney(reader, 7),
            ReadString(reader, 8),
            ReadNullableDateTime(reader, 9),
            ReadString(reader, 10),
            ReadString(reader, 11),
            ReadString(reader, 12));
    }

    /// <summary>
    /// Returns null when the discount table is missing or has no row for the order. With several
    /// rows, the latest by APPLIEDAT is used.
    /// </summary>
    private CloudDiscountSnapshot? ReadDiscountSnapshot(FbConnection connection, string orderId)
    {
        if (!HasTable(connection, "WELMEDEX_ORDER_DISCOUNT"))
        {
            return null;
        }

        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT FIRST 1 SUBTOTAL, DISCOUNTAMOUNT, TOTALAFTERDISCOUNT, NOTE
FROM WELMEDEX_ORDER_DISCOUNT
WHERE ORDERID = @orderId
ORDER BY APPLIEDAT DESC";
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new CloudDiscountSnapshot(ReadMoney(reader, 0), ReadMoney(reader, 1), ReadMoney(reader, 2), ReadString(reader, 3))
            : null;
    }

    /// <summary>
    /// Reads order lines, joining the product and unit catalog tables only when the needed tables
    /// and columns exist.
    /// </summary>
    private List<CloudInvoiceItemPayload> ReadItems(FbConnection connection, string orderId)
    {
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        // Each lookup returns the first candidate column present, or null when the table or all
        // the candidates are missing.
        var productIdColumn = FirstExistingColumn(connection, "DMATHANG", ["MAMATHANG", "AUTOID", "MAMON", "ID"]);
        var unitIdColumn = FirstExistingColumn(connection, "DMATHANG", ["DDONVITINHID", "DONVITINHID", "DVTID"]);
        var productTypeColumn = FirstExistingColumn(connection, "DMATHANG", ["LOAISANPHAM", "PRODUCTTYPE", "LOAI"]);
        var unitKeyColumn = FirstExistingColumn(connection, "DDONVITINH", ["ID", "MADONVITINH", "AUTOID"]);
        var unitNameColumn = FirstExistingColumn(connection, "DDONVITINH", ["NAME", "TENDONVITINH", "TEN"]);
        var joinMenu = productIdColumn is not null && HasTable(connection, "DMATHANG");
        // The unit join refers to the product alias mh, so it is added only together with the
        // product join.
        var joinUnit = joinMenu && unitIdColumn is not null && unitKeyColumn is not null && unitNameColumn is not null && HasTable(connection, "DDONVITINH");
        var menuJoin = joinMenu
            ? $"LEFT JOIN DMATHANG mh ON CAST(mh.{productIdColumn} AS VARCHAR(100)) = CAST(ct.{detailSchema.ProductIdColumn} AS VARCHAR(100))"
            : string.Empty;
        var unitJoin = joinUnit
            ? $"LEFT JOIN DDONVITINH dvt ON CAST(dvt.{unitKeyColumn} AS VARCHAR(100)) = CAST(mh.{unitIdColumn} AS VARCHAR(100))"
            : string.Empty;
        var unitSelect = joinUnit ? "COALESCE(dvt." + unitNameColumn + ", '')" : "''";
        // Without product-type data every line gets 1, which MapProductType turns into "drink".
        var productTypeSelect = joinMenu && productTypeColumn is not null ? "COALESCE(mh." + productTypeColumn + ", 1)" : "1";
        var noteSelect = detailSchema.NoteColumn is null ? "''" : "COALESCE(ct." + detailSchema.NoteColumn + ", '')";
        // Without a stored line total, the SQL computes quantity times unit price, treating nulls
        // as 0.
        var lineTotalSelect = detailSchema.LineTotalColumn is null
            ? $"COALESCE(ct.{detailSchema.QuantityColumn}, 0) * COALESCE(ct.{detailSchema.UnitPriceColumn}, 0)"
            : "COALESCE(ct." + detailSchema.LineTotalColumn + ", 0)";
        // A null line status counts as 30. The filter is dropped when no status column exists.
        var statusClause = detailSchema.StatusColumn is null ? string.Empty : $"AND COALESCE(ct.{detailSchema.StatusColumn}, 30) = 30";

        using var command = connection.CreateCommand();
        command.CommandText = $@"SELECT
    CAST(ct.{detailSchema.IdColumn} AS VARCHAR(144)),
    CAST(ct.{detailSchema.ProductIdColumn} AS VARCHAR(100)),
    ct.{detailSchema.ProductNameColumn},
    {productTypeSelect},
    {unitSelect},
    COALESCE(ct.{detailSchema.QuantityColumn}, 0),
    COALESCE(ct.{detailSchema.UnitPriceColumn}, 0),
    {lineTotalSelect},
    {noteSelect}
FROM TDONHANGCHITIET ct
{menuJoin}
{unitJoin}
WHERE CAST(ct.{detailSchema.OrderIdColumn} AS VARCHAR(144)) = @orderId
  {statusClause}
ORDER BY ct.{detailSchema.IdColumn}";
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        var items = new List<CloudInvoiceItemPayload>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Quantity keeps its decimals while the unit price is rounded to whole units. A null
            // line total falls back to rounded quantity times price; 1.5 × 25000 gives 37500.
            var quantity = ReadDecimal(reader, 5);
            var unitPrice = ReadMoney(reader, 6);
            items.Add(new CloudInvoiceItemPayload(
                ReadString(reader, 0),
                ReadString(reader, 1),
                ReadString(reader, 2),
                MapProductType(reader.GetValue(3)),
                ReadString(reader, 4),
                quantity,
                unitPrice,
                ReadMoney(reader, 7, RoundMoney(quantity * unitPrice)),
                ReadString(reader, 8)));
        }

        return items;
    }

    /// <summary>
    /// Returns an empty list when the payment table is absent. Rows whose amount rounds to zero or
    /// below are skipped.
    /// </summary>
    private List<CloudPaymentPayload> ReadPayments(FbConnection connection, string orderId)
    {
        var payments = new List<CloudPaymentPayload>();
        if (!HasTable(connection, "WELMEDEX_PAYMENT"))
        {
            return payments;
        }

        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT PAYMENTID, METHOD, AMOUNT, CREATEDAT
FROM WELMEDEX_PAYMENT
WHERE ORDERID = @orderId
ORDER BY CREATEDAT, PAYMENTID";
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var amount = ReadMoney(reader, 2);
            if (amount <= 0)
            {
                continue;
            }

            // A missing CREATEDAT is stamped with the current local time.
            payments.Add(new CloudPaymentPayload(
                ReadString(reader, 0),
                MapPaymentLineMethod(ReadString(reader, 1)),
                amount,
                ToIso(ReadNullableDateTime(reader, 3) ?? DateTime.Now)));
        }

        return payments;
    }

    /// <summary>
    /// Reads due queue entries oldest first, skipping empty payloads and later duplicates of the
    /// same order and version.
    /// </summary>
    private List<QueueEnvelope> ReadQueue(int limit)
    {
        using var connection = _db.CreateConnection();
        using var command = connection.CreateCommand();
        // Over-fetches to leave room for skipped rows: a limit of 20 reads up to 80 rows, and a
        // limit of 250 reads up to 800.
        var fetchLimit = Math.Clamp(limit * 4, limit, 800);
        // An entry is due when it has never failed (NEXTRETRYAT null) or when its retry time has
        // passed by the database clock.
        command.CommandText = $@"SELECT FIRST {fetchLimit} ID, ORDERID, VERSION, PAYLOAD, ATTEMPTCOUNT
FROM WELMEDEX_CLOUD_SYNC_QUEUE
WHERE NEXTRETRYAT IS NULL OR NEXTRETRYAT <= CURRENT_TIMESTAMP
ORDER BY CREATEDAT, ID";
        var rows = new List<QueueEnvelope>();
        var seenVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var payload = ReadString(reader, 3);
            if (string.IsNullOrWhiteSpace(payload))
            {
                continue;
            }

            var orderId = ReadString(reader, 1);
            var version = ReadInt64(reader, 2, 1);
            // The key is compared case-insensitively, so "a1|2" and "A1|2" count as the same
            // version.
            var key = $"{orderId}|{version}";
            if (!seenVersions.Add(key))
            {
                continue;
            }

            rows.Add(new QueueEnvelope(
                ReadString(reader, 0),
                orderId,
                version,
                payload,
                ReadInt32(reader, 4, 0)));

            // The result is capped at 200 entries even when limit is larger; a limit of 250 still
            // returns at most 200.
            if (rows.Count >= Math.Clamp(limit, 1, 200))
            {
                break;
            }
        }

        return rows;
    }

    /// <summary>
    /// Matches any queue row for this order and version, whether or not it is due.
    /// </summary>
    private bool QueueExists(FbConnection connection, string orderId, long version)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT FIRST 1 1
FROM WELMEDEX_CLOUD_SYNC_QUEUE
WHERE ORDERID = @orderId AND VERSION = @version";
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        command.Parameters.Add("@version", FbDbType.BigInt).Value = version;
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Opens its own connection and runs the version update and the queue delete as two separate
    /// commands.
    /// </summary>
    private void MarkSynced(QueueEnvelope item)
    {
        using var connection = _db.CreateConnection();
        using (var update = connection.CreateCommand())
        {
            update.CommandText = @"UPDATE WELMEDEX_CLOUD_SYNC_VERSION
SET DIRTY = 0, LASTSYNCAT = CURRENT_TIMESTAMP, LASTERROR = NULL
WHERE ORDERID = @orderId AND VERSION = @version";
            update.Parameters.Add("@orderId", FbDbType.VarChar).Value = item.OrderId;
            update.Parameters.Add("@version", FbDbType.BigInt).Value = item.Version;
            update.ExecuteNonQuery();
        }

        using var delete = connection.CreateCommand();
        // Deletes every queue row for this order and version, including duplicates that ReadQueue
        // skipped.
        delete.CommandText = @"DELETE FROM WELMEDEX_CLOUD_SYNC_QUEUE WHERE ORDERID = @orderId AND VERSION = @version";
        delete.Parameters.Add("@orderId", FbDbType.VarChar).Value = item.OrderId;
        delete.Parameters.Add("@version", FbDbType.BigInt).Value = item.Version;
        delete.ExecuteNonQuery();
    }

    private void MarkBatchFailed(IReadOnlyList<QueueEnvelope> batch, string error)
    {
        foreach (var item in batch)
        {
            MarkFailed(item, error);
        }
    }

    private void MarkFailed(QueueEnvelope item, string error)
    {
        var trimmed = TrimError(error);
        using var connection = _db.CreateConnection();
        // Backoff doubles from 60 seconds using the attempt count read before this increment, with
        // the exponent capped at 5: attempts 0, 1 and 2 give 60, 120 and 240 seconds, and 5 or
        // more give 1920.
        var delaySeconds = Math.Min(3600, 60 * Math.Pow(2, Math.Min(item.AttemptCount, 5)));
        using (var update = connection.CreateCommand())
        {
            update.CommandText = @"UPDATE WELMEDEX_CLOUD_SYNC_QUEUE
SET ATTEMPTCOUNT = ATTEMPTCOUNT + 1,
    NEXTRETRYAT = @nextRetryAt,
    UPDATEDAT = CURRENT_TIMESTAMP,
    LASTERROR = @error
WHERE ID = @id";
            // The retry time comes from this process's local clock, and ReadQueue compares it with
            // the database's CURRENT_TIMESTAMP.
            update.Parameters.Add("@nextRetryAt", FbDbType.TimeStamp).Value = DateTime.Now.AddSeconds(delaySeconds);
            update.Parameters.Add("@error", FbDbType.VarChar).Value = trimmed;
            update.Parameters.Add("@id", FbDbType.VarChar).Value = item.QueueId;
            update.ExecuteNonQuery();
        }

        // The same trimmed error also goes onto the version row and into a sync_error log line.
        MarkVersionError(connection, item.OrderId, item.Version, trimmed);
        InsertLocalLog(connection, "sync_error", item.OrderId + ": " + trimmed);
    }

    /// <summary>
    /// Sets the error only on the matching version; the dirty flag is left untouched.
    /// </summary>
    private static void MarkVersionError(FbConnection connection, string orderId, long version, string error)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"UPDATE WELMEDEX_CLOUD_SYNC_VERSION
SET LASTERROR = @error
WHERE ORDERID = @orderId AND VERSION = @version";
        command.Parameters.Add("@error", FbDbType.VarChar).Value = TrimError(error);
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        command.Parameters.Add("@version", FbDbType.BigInt).Value = version;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Each log row gets its own upper-case GUID id, and the message is cut to 1000 characters.
    /// </summary>
    private static void InsertLocalLog(FbConnection connection, string eventType, string message)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"INSERT INTO WELMEDEX_CLOUD_SYNC_LOG (ID, EVENTTYPE, MESSAGE, CREATEDAT)
VALUES (@id, @eventType, @message, CURRENT_TIMESTAMP)";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        command.Parameters.Add("@eventType", FbDbType.VarChar).Value = eventType;
        command.Parameters.Add("@message", FbDbType.VarChar).Value = TrimError(message);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Parses the cloud reply. Any parse or type error yields an Unreadable response instead of
    /// throwing.
    /// </summary>
    private static CloudBatchResponse ParseBatchResponse(string json)
    {
        try
        {
            // A blank body parses as {}, which gives ok false and zero counts without being
            // Unreadable.
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            var root = document.RootElement;
            var errors = new List<CloudBatchError>();
            if (root.TryGetProperty("errors", out var errorsElement) && errorsElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var error in errorsElement.EnumerateArray())
                {
                    errors.Add(new CloudBatchError(
                        error.TryGetProperty("invoiceId", out var id) ? id.GetString() ?? string.Empty : string.Empty,
                        error.TryGetProperty("error", out var message) ? message.GetString() ?? string.Empty : string.Empty));
                }
            }

            // A missing ok means false. An ok that is a string or number makes GetBoolean throw,
            // and the reply becomes Unreadable. The same happens when the root or an errors entry
            // is not an object, or when an id or message is not a string.
            return new CloudBatchResponse(
                root.TryGetProperty("ok", out var ok) && ok.GetBoolean(),
                ReadJsonInt(root, "accepted"),
                ReadJsonInt(root, "ignored"),
                ReadJsonInt(root, "failed"),
                errors);
        }
        catch (Exception)
        {
            // This error has no invoiceId, so it matches no item; the callers see Unreadable and
            // mark the whole batch as failed.
            return new CloudBatchResponse(false, 0, 0, 1, [new CloudBatchError(string.Empty, InvalidCloudResponse)], Unreadable: true);
        }
    }

    /// <summary>
    /// Returns empty when the id is blank or the DBAN table is missing; otherwise the name columns
    /// come from the table schema resolver.
    /// </summary>
    private string LookupTableName(FbConnection connection, string tableId)
    {
        if (string.IsNullOrWhiteSpace(tableId) || !HasTable(connection, "DBAN"))
        {
            return string.Empty;
        }

        var schema = _schemaResolver.ResolveTable(connection);
        return LookupName(connection, "DBAN", schema.IdColumn, schema.NameColumn, tableId);
    }

    private string LookupUserName(FbConnection connection, string cashierId, string createdById)
    {
        // The cashier id is preferred; the creator id is used when the cashier id is blank.
        var userId = string.IsNullOrWhiteSpace(cashierId) ? createdById : cashierId;
        if (string.IsNullOrWhiteSpace(userId) || !HasTable(connection, "SUSER"))
        {
            return string.Empty;
        }

        var idColumn = FirstExistingColumn(connection, "SUSER", ["ID", "MANHANVIEN", "MANGUOIDUNG", "AUTOID"]);
        var nameColumn = FirstExistingColumn(connection, "SUSER", ["NAME", "HOTEN", "TENGUOIDUNG", "TENNHANVIEN", "USERNAME"]);
        return idColumn is null || nameColumn is null ? string.Empty : LookupName(connection, "SUSER", idColumn, nameColumn, userId);
    }

    /// <summary>
    /// Table and column names are spliced into the SQL, and only the trimmed id is bound. A missing
    /// row or a null name gives an empty string.
    /// </summary>
    private static string LookupName(FbConnection connection, string table, string idColumn, string nameColumn, string id)
    {
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT FIRST 1 {nameColumn} FROM {table} WHERE CAST({idColumn} AS VARCHAR(100)) = @id";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = id.Trim();
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
    }

    private string? FirstExistingColumn(FbConnection connection, string table, params string[] candidates)
        => HasTable(connection, table) ? _schemaResolver.FirstExistingColumn(connection, table, candidates) : null;

    /// <summary>
    /// Checks user tables only (system flag 0). The name is upper-cased because unquoted Firebird
    /// identifiers are stored in upper case.
    /// </summary>
    private static bool HasTable(FbConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = @"SELECT FIRST 1 1
FROM RDB$RELATIONS
WHERE RDB$RELATION_NAME = @table
  AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0";
        command.Parameters.Add("@table", FbDbType.Char).Value = table.ToUpperInvariant();
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Trailing slashes are removed so that a base URL ending in "/" does not produce "//sync".
    /// Returns null when the result is not an absolute URI, and callers then report
    /// invalid_worker_url.
    /// </summary>
    private static Uri? BuildEndpoint(CloudSyncOptions options, string path)
        => Uri.TryCreate(options.WorkerUrl?.Trim().TrimEnd('/') + path, UriKind.Absolute, out var endpoint) ? endpoint : null;

    /// <summary>
    /// Any value other than paid, edited or cancelled, including an empty one, becomes "paid"; "
    /// Edited " becomes "edited".
    /// </summary>
    private static string NormalizeInvoiceStatus(string status)
    {
        var normalized = (status ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "paid" or "edited" or "cancelled" ? normalized : "paid";
    }

    /// <summary>
    /// Numeric codes and names share one mapping, so "2" and "CARD" both give card. Split and
    /// unknown values go to other for a single payment line.
    /// </summary>
    private static string MapPaymentLineMethod(object value)
    {
        var method = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() ?? string.Empty;
        return method switch
        {
            "cash" or "1" => "cash",
            "card" or "2" => "card",
            "transfer" or "3" => "transfer",
            "split" => "other",
            "other" => "other",
            _ => "other"
        };
    }

    /// <summary>
    /// Uses the same codes as the payment-line mapping, except that split is kept as the
    /// invoice-level method.
    /// </summary>
    private static string MapInvoicePaymentMethod(object value)
    {
        var method = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim().ToLowerInvariant() ?? string.Empty;
        return method switch
        {
            "cash" or "1" => "cash",
            "card" or "2" => "card",
            "transfer" or "3" => "transfer",
            "split" => "split",
            _ => "other"
        };
    }

    /// <summary>
    /// Unknown or blank values map to drink, which matches the SQL default of 1.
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
    /// Writes the date only in invariant yyyy-MM-dd form; the time part and any zone are ignored.
    /// </summary>
    private static string ToBusinessDate(DateTime value)
        => value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Treats the stored value as wall-clock time in the business zone and writes it in round-trip
    /// "O" form with that zone's offset at that moment. Null stays null.
    /// </summary>
    private static string? ToIso(DateTime? value)
    {
        if (value is null)
        {
            return null;
        }

        var local = DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, BusinessTimeZone.GetUtcOffset(local)).ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Tries the Windows id first, then IANA ids for other systems, and falls back to the machine's
    /// local zone when none is found.
    /// </summary>
    private static TimeZoneInfo ResolveBusinessTimeZone()
    {
        foreach (var id in new[] { "SE Asia Standard Time", "Asia/Bangkok", "Asia/Ho_Chi_Minh" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch
            {
                // Try next zone id on this OS.
            }
        }

        return TimeZoneInfo.Local;
    }

    /// <summary>
    /// A missing value, a non-number, or a number that does not fit a 64-bit integer reads as 0.
    /// </summary>
    private static long ReadJsonInt(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.TryGetInt64(out var parsed) ? parsed : 0L;

    /// <summary>
    /// A database null becomes an empty string; any other value is converted to invariant text and
    /// trimmed.
    /// </summary>
    private static string ReadString(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? string.Empty : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    private static int ReadInt32(FbDataReader reader, int ordinal, int fallback)
        => reader.IsDBNull(ordinal) ? fallback : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static int? ReadNullableInt32(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static long ReadInt64(FbDataReader reader, int ordinal, long fallback)
        => reader.IsDBNull(ordinal) ? fallback : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static decimal ReadDecimal(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// The fallback is used only for a database null and is returned without rounding; other values
    /// go through RoundMoney.
    /// </summary>
    private static decimal ReadMoney(FbDataReader reader, int ordinal, decimal fallback = 0m)
        => reader.IsDBNull(ordinal) ? fallback : RoundMoney(Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture));

    /// <summary>
    /// Negative values become 0, and the rest rounds to a whole unit with halves away from zero:
    /// 12.5 gives 13, 12.4 gives 12, and -3 gives 0.
    /// </summary>
    private static decimal RoundMoney(decimal value)
        => decimal.Round(Math.Max(0m, value), 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A database null is read as the current local time, not as an error.
    /// </summary>
    private static DateTime ReadDateTime(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? DateTime.Now : Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static DateTime? ReadNullableDateTime(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// A blank message becomes "unknown_error"; a message longer than 1000 characters keeps only
    /// its first 1000.
    /// </summary>
    private static string TrimError(string value)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? "unknown_error" : value.Trim();
        return trimmed.Length <= 1000 ? trimmed : trimmed[..1000];
    }

    /// <summary>
    /// Identifies one version of one order. Status holds raw text until NormalizeInvoiceStatus is
    /// applied.
    /// </summary>
    private sealed record CloudVersionRow(string OrderId, long Version, string Status);

    /// <summary>
    /// AttemptCount is the count before the current send, which MarkFailed uses to pick the
    /// backoff.
    /// </summary>
    private sealed record QueueEnvelope(string QueueId, string OrderId, long Version, string Payload, int AttemptCount);

    /// <summary>
    /// The field order matches select ordinals 0 to 12 in ReadHeader.
    /// </summary>
    private sealed record CloudInvoiceHeader(
        string OrderId,
        int Paid,
        int? Status,
        DateTime OpenedAt,
        DateTime? PaidAt,
        DateTime? BusinessDate,
        decimal Total,
        decimal Discount,
        string PaymentMethod,
        DateTime? ModifiedAt,
        string TableId,
        string CashierId,
        string CreatedById);

    private sealed record CloudDiscountSnapshot(decimal Subtotal, decimal DiscountAmount, decimal TotalAfterDiscount, string Note);

    /// <summary>
    /// Serialized with camelCase names, so InvoiceVersion becomes invoiceVersion in the JSON sent
    /// to the cloud.
    /// </summary>
    private sealed record CloudInvoicePayload(
        string InvoiceId,
        long InvoiceVersion,
        string Status,
        string TableName,
        string Cashier,
        string OpenedAt,
        string PaidAt,
        string BusinessDate,
        decimal Subtotal,
        decimal Discount,
        decimal Total,
        string PaymentMethod,
        string DiscountNote,
        string ModifiedAt,
        IReadOnlyList<CloudPaymentPayload> Payments,
        IReadOnlyList<CloudInvoiceItemPayload> Items);

    private sealed record CloudPaymentPayload(string PaymentId, string Method, decimal Amount, string CreatedAt);

    private sealed record CloudInvoiceItemPayload(
        string LineId,
        string ProductId,
        string ProductName,
        string ProductType,
        string UnitName,
        decimal Quantity,
        decimal UnitPrice,
        decimal LineTotal,
        string Note);

    /// <summary>
    /// Unreadable is set only by the catch path in ParseBatchResponse.
    /// </summary>
    private sealed record CloudBatchResponse(bool Ok, long Accepted, long Ignored, long Failed, IReadOnlyList<CloudBatchError> Errors, bool Unreadable = false);

    private sealed record CloudBatchError(string InvoiceId, string Error);
}
