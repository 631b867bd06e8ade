/*
 * Settles payment for one order in a Firebird database. ProcessPaymentAsync first checks an
 * idempotency cache. It then takes a per-order lock and does all its work in one transaction: it
 * row-locks the order, confirms it is unpaid, reprices its current detail lines through
 * DiscountCalculator, validates the payment split, marks the order paid, optionally syncs
 * inventory movements, rewrites payment and discount snapshot rows, and bumps a cloud sync version
 * before committing. Any failure inside the transaction rolls everything back and rethrows. Which
 * columns the SQL touches is decided at run time from system-table probes and
 * FirebirdSchemaResolver results, and RecordIncome uses the same probing to insert an income row
 * with only the columns that exist.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using WelmeDex.Application.Caching;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Core.Discounts;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Repositories;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Application.Payments;

public sealed class PaymentService
{
    /// <summary>
    /// Written to the order's paid column by CompleteOrder and to STATUS in RecordIncome;
    /// EnsureOrderIsOpen treats any nonzero value in that column as already paid, so after a commit
    /// a second attempt on the same order fails there.
    /// </summary>
    private const int PaidStatusValue = 30;
    private readonly DbConnectionFactory _factory;
    private readonly OrderLockService _lockService;
    private readonly FirebirdSchemaResolver _schemaResolver;
    private readonly IdempotencyService _idempotencyService;

    public PaymentService(DbConnectionFactory factory, OrderLockService lockService, FirebirdSchemaResolver schemaResolver, IdempotencyService idempotencyService)
    {
        _factory = factory;
        _lockService = lockService;
        _schemaResolver = schemaResolver;
        _idempotencyService = idempotencyService;
    }

    public static void ValidateSplitPayments(IReadOnlyList<PaymentLine> payments, decimal expectedTotal)
    {
        if (expectedTotal <= 0m)
        {
            if (payments.Any(payment => payment.Amount != 0m))
            {
                throw new InvalidOperationException($"Payment total mismatch. Expected {expectedTotal}, actual {payments.Sum(payment => payment.Amount)}.");
            }

            return;
        }

        if (payments.Count == 0)
        {
            throw new ArgumentException("At least one payment is required.", nameof(payments));
        }

        // A zero or negative line is rejected even when the other lines make the sum match.
        if (payments.Any(payment => payment.Amount <= 0m))
        {
            throw new ArgumentException("Each payment amount must be greater than zero.", nameof(payments));
        }

        var total = payments.Sum(payment => payment.Amount);
        // The tolerance is symmetric, so both overpayment and underpayment of up to 1 are
        // accepted.
        if (Math.Abs(total - expectedTotal) > 1m)
        {
            throw new InvalidOperationException($"Payment total mismatch. Expected {expectedTotal}, actual {total}.");
        }
    }

    /// <summary>
    /// Runs the whole payment pipeline and returns the result that is also cached under the
    /// idempotency key when one is given. Validation and database errors surface as exceptions
    /// after the transaction is rolled back.
    /// </summary>
    public async Task<PaymentResult> ProcessPaymentAsync(ProcessPaymentRequest request, CancellationToken cancellationToken = default)
    {
        // The id is trimmed here, and a blank id throws before any cache lookup, lock or
        // connection.
        var orderId = RequireText(request.OrderId, nameof(request.OrderId));
        // The cache is checked before the lock, so a repeated request with the same key gets the
        // stored result without touching the database.
        if (!string.IsNullOrWhiteSpace(request.IdempotencyKey) && _idempotencyService.TryGet<PaymentResult>(request.IdempotencyKey, out var cached) && cached is not null)
        {
            return cached;
        }

        // The order lock is released only when the method exits, so it covers the commit and the
        // cache store below.
        await using var _ = await _lockService.AcquireAsync(orderId, cancellationToken).ConfigureAwait(false);

        // The table checks and schema resolution run on the bare connection before the transaction
        // starts, and they throw if either payment table is missing.
        using var connection = _factory.CreateConnection();
        EnsurePaymentTable(connection);
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        // Every write below runs in this one transaction, so the commit publishes them together
        // and the catch undoes them together.
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            // Locking the row comes before any read, so a concurrent session working on the same
            // order conflicts here rather than after repricing.
            LockOrderRow(connection, transaction, orderSchema, orderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, orderId);
            // Prices come from the lines currently stored for the order, not from the request;
            // only the discount settings and manual amount come from the caller, and the local
            // clock is passed in.
            var lines = ReadCurrentLines(connection, transaction, orderSchema, detailSchema, orderId);
            var pricing = DiscountCalculator.Calculate(
                lines.Select(line => new DiscountableLine(line.LineTotal, line.ProductType)),
                request.DiscountSettings,
                request.DiscountAmount,
                DateTime.Now);
            // This writes the pre-discount subtotal. CompleteOrder later sets the same column to
            // the discounted total within the same transaction.
            UpdateOpenOrderSubtotal(connection, transaction, orderSchema, orderId, pricing.Subtotal);
            var finalTotal = pricing.Total;
            // Normalizing happens before validation, so a single full-price line can be accepted
            // once a discount lowers the total.
            var payments = NormalizePayments(request.Payments, pricing);
            ValidateSplitPayments(payments, finalTotal);

            // A missing or negative cash amount becomes 0. Change is never negative: total 85,000
            // with cash 100,000 gives 15,000, and cash 50,000 gives 0.
            var cashReceived = Math.Max(0m, request.CashReceived ?? 0m);
            var changeAmount = cashReceived > 0m
                ? Math.Max(0m, cashReceived - finalTotal)
                : 0m;
            // The order row stores one method only, taken from the first line; an empty list, as
            // for a zero total, falls back to Cash.
            var firstMethod = ResolveFirstPaymentMethod(payments);
            // One timestamp is shared by the order row, the payment rows, the discount snapshot
            // and the returned result.
            var paidAt = DateTimeOffset.Now;
            CompleteOrder(connection, transaction, orderSchema, orderId, finalTotal, firstMethod, pricing.DiscountAmount, cashReceived, changeAmount, paidAt);
            // Inventory movements are synced only when settings are supplied and have inventory
            // management switched on; null settings skip this step.
            if (request.DiscountSettings?.InventoryManagementEnabled == true)
            {
                InventorySalesMovementService.SyncSaleMovements(
                    connection,
                    transaction,
                    orderId,
                    request.DiscountSettings.AllowNegativeInventorySale);
            }
            ReplacePaymentRows(connection, transaction, orderId, payments, paidAt);
            ReplaceDiscountSnapshotRow(connection, transaction, orderId, pricing, request.DiscountSettings, paidAt);
            TryUpsertCloudSyncVersion(connection, transaction, orderId, "paid");
            // Committing before the cache store means a rolled-back payment is never cached.
            transaction.Commit();

            // The amount paid is the sum of the normalized lines, which may differ from finalTotal
            // by up to 1.
            var result = new PaymentResult(
                orderId,
                pricing.Subtotal,
                finalTotal,
                pricing.DiscountAmount,
                pricing.EligibleSubtotal,
                pricing.DiscountPercent,
                payments.Sum(payment => payment.Amount),
                payments.ToArray(),
                paidAt,
                cashReceived,
                changeAmount,
                pricing.DiscountNote);

            if (!string.IsNullOrWhiteSpace(request.IdempotencyKey))
            {
                _idempotencyService.Store(request.IdempotencyKey, result);
            }

            return result;
        }
        catch
        {
            // The rollback runs for any exception, including validation failures, and the original
            // exception is rethrown unchanged.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Inserts an income row into TTHUCHI on its own connection, with no transaction and no link to
    /// ProcessPaymentAsync. If MATHUCHI or SOTIEN is missing, it returns silently and inserts
    /// nothing. Each other column is included only when it exists. The same description text goes
    /// into both NOIDUNG and DIENGIAI when they exist.
    /// </summary>
    public void RecordIncome(string description, decimal amount, int userId)
    {
        using var connection = _factory.CreateConnection();

        if (!HasColumn(connection, "TTHUCHI", "SOTIEN"))
        {
            return;
        }

        if (!HasColumn(connection, "TTHUCHI", "MATHUCHI"))
        {
            return;
        }

        var hasContent = HasColumn(connection, "TTHUCHI", "NOIDUNG");
        var hasDescription = HasColumn(connection, "TTHUCHI", "DIENGIAI");
        var hasLoai = HasColumn(connection, "TTHUCHI", "LOAI");
        var hasLapHieuThu = HasColumn(connection, "TTHUCHI", "LAPHIEUTHU");
        var hasNgayThu = HasColumn(connection, "TTHUCHI", "NGAYTHU");
        var hasNgay = HasColumn(connection, "TTHUCHI", "NGAY");
        var hasUserId = HasColumn(connection, "TTHUCHI", "MANGUOIDUNG");
        var hasStatus = HasColumn(connection, "TTHUCHI", "STATUS");

        // The two lists stay index-aligned, because each column is paired with the value at the
        // same position in the INSERT.
        var columns = new List<string> { "MATHUCHI", "SOTIEN" };
        var values = new List<string> { "@id", "@amount" };

        if (hasContent)
        {
            columns.Add("NOIDUNG");
            values.Add("@content");
        }

        if (hasDescription)
        {
            columns.Add("DIENGIAI");
            values.Add("@description");
        }

        if (hasLoai)
        {
            columns.Add("LOAI");
            // LOAI, LAPHIEUTHU and STATUS get literals inlined in the SQL, so no parameters are
            // added for them further down.
            values.Add("1");
        }

        if (hasLapHieuThu)
        {
            columns.Add("LAPHIEUTHU");
            values.Add("1");
        }

        if (hasNgayThu)
        {
            columns.Add("NGAYTHU");
            values.Add("@now");
        }

        if (hasNgay)
        {
            columns.Add("NGAY");
            values.Add("@businessDate");
        }

        if (hasUserId)
        {
            columns.Add("MANGUOIDUNG");
            values.Add("@userId");
        }

        if (hasStatus)
        {
            columns.Add("STATUS");
            // The invariant culture keeps the literal as plain digits whatever the machine's
            // locale.
            values.Add(PaidStatusValue.ToString(CultureInfo.InvariantCulture));
        }

        using var command = connection.CreateCommand();
        // With only NOIDUNG and NGAY present, this builds INSERT INTO TTHUCHI (MATHUCHI, SOTIEN,
        // NOIDUNG, NGAY) VALUES (@id, @amount, @content, @businessDate).
        command.CommandText = $"INSERT INTO TTHUCHI ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        command.Parameters.Add("@amount", FbDbType.Decimal).Value = amount;

        // Each parameter is added under the same flag that added its placeholder, so the parameter
        // set always matches the SQL text.
        if (hasContent)
        {
            command.Parameters.Add("@content", FbDbType.VarChar).Value = description;
        }

        if (hasDescription)
        {
            command.Parameters.Add("@description", FbDbType.VarChar).Value = description;
        }

        if (hasNgayThu)
        {
            command.Parameters.Add("@now", FbDbType.TimeStamp).Value = DateTime.Now;
        }

        if (hasNgay)
        {
            // NGAY receives today's date at midnight, while NGAYTHU above receives the full
            // current time.
            command.Parameters.Add("@businessDate", FbDbType.TimeStamp).Value = DateTime.Today;
        }

        if (hasUserId)
        {
            command.Parameters.Add("@userId", FbDbType.Integer).Value = userId;
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adjusts the caller's payment lines to the priced total. A zero or negative total yields an
    /// empty list, which ValidateSplitPayments accepts. A single line close to the undiscounted
    /// subtotal is rewritten to the discounted total. Example: subtotal 200,000 with a 20,000
    /// discount gives total 180,000, and one card line of 200,000 becomes one card line of 180,000.
    /// Split payments are returned unchanged, so they must already match the discounted total.
    /// </summary>
    private static IReadOnlyList<PaymentLine> NormalizePayments(IReadOnlyList<PaymentLine> payments, DiscountBreakdown pricing)
    {
        if (pricing.Total <= 0m)
        {
            return Array.Empty<PaymentLine>();
        }

        if (payments.Count == 1 &&
            pricing.DiscountAmount > 0m &&
            Math.Abs(payments[0].Amount - pricing.Subtotal) <= 1m)
        {
            return [new PaymentLine(payments[0].Method, pricing.Total)];
        }

        return payments;
    }

    private static PaymentMethod ResolveFirstPaymentMethod(IReadOnlyList<PaymentLine> payments)
    {
        return payments.FirstOrDefault()?.Method ?? PaymentMethod.Cash;
    }

    /// <summary>
    /// Both payment tables must exist; the message is thrown as an InvalidOperationException and
    /// stops the payment before any transaction is opened.
    /// </summary>
    private static void EnsurePaymentTable(FbConnection connection)
    {
        if (!HasTable(connection, "WELMEDEX_PAYMENT"))
        {
            throw new InvalidOperationException("DB không đúng phiên bản: thiếu bảng WELMEDEX_PAYMENT.");
        }

        EnsureDiscountSnapshotTable(connection);
    }

    private static void EnsureDiscountSnapshotTable(FbConnection connection)
    {
        if (!HasTable(connection, "WELMEDEX_ORDER_DISCOUNT"))
        {
            throw new InvalidOperationException("DB không đúng phiên bản: thiếu bảng WELMEDEX_ORDER_DISCOUNT.");
        }
    }

    private static bool HasTable(FbConnection connection, string table)
    {
        return HasTable(connection, null, table);
    }

    /// <summary>
    /// Looks the name up in RDB$RELATIONS, ignoring rows whose system flag is nonzero, and
    /// uppercases it to match how unquoted identifiers are stored. The transaction overload lets
    /// the check run inside the payment transaction.
    /// </summary>
    private static bool HasTable(FbConnection connection, FbTransaction? transaction, string table)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$RELATIONS
            WHERE RDB$RELATION_NAME = @table
              AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0
            """;
        command.Parameters.Add("@table", FbDbType.Char).Value = table.ToUpperInvariant();
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Marks the order for cloud sync when the tracking table exists, and does nothing otherwise.
    /// An existing row has its version raised by one, for example 4 to 5, is flagged dirty and has
    /// its last error cleared. With no row, a new one starts at version 1. Running inside the
    /// payment transaction means a rollback also undoes this step.
    /// </summary>
    private static void TryUpsertCloudSyncVersion(FbConnection connection, FbTransaction transaction, string orderId, string status)
    {
        if (!HasTable(connection, transaction, "WELMEDEX_CLOUD_SYNC_VERSION"))
        {
            return;
        }

        using (var update = CreateCommand(
                   connection,
                   transaction,
                   """
                   UPDATE WELMEDEX_CLOUD_SYNC_VERSION
                   SET VERSION = VERSION + 1,
                       STATUS = @status,
                       UPDATEDAT = CURRENT_TIMESTAMP,
                       DIRTY = 1,
                       LASTERROR = NULL
                   WHERE ORDERID = @orderId
                   """))
        {
            update.Parameters.Add("@status", FbDbType.VarChar).Value = status;
            update.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            // A positive affected-row count means the row existed, so the insert is skipped.
            if (update.ExecuteNonQuery() > 0)
            {
                return;
            }
        }

        using var insert = CreateCommand(
            connection,
            transaction,
            """
            INSERT INTO WELMEDEX_CLOUD_SYNC_VERSION (ORDERID, VERSION, STATUS, UPDATEDAT, DIRTY)
            VALUES (@orderId, 1, @status, CURRENT_TIMESTAMP, 1)
            """);
        insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        insert.Parameters.Add("@status", FbDbType.VarChar).Value = status;
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Checks RDB$INDICES for the uppercased index name on the bare connection, with no
    /// transaction.
    /// </summary>
    private static bool HasIndex(FbConnection connection, string index)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$INDICES
            WHERE RDB$INDEX_NAME = @index
            """;
        command.Parameters.Add("@index", FbDbType.Char).Value = index.ToUpperInvariant();
        return command.ExecuteScalar() is not null;
    }

    private static bool HasColumn(FbConnection connection, string table, string column)
    {
        return HasColumn(connection, null, table, column);
    }

    /// <summary>
    /// Looks for the column in RDB$RELATION_FIELDS with both names uppercased; a non-null scalar
    /// means the column exists.
    /// </summary>
    private static bool HasColumn(FbConnection connection, FbTransaction? transaction, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            SELECT FIRST 1 1
            FROM RDB$RELATION_FIELDS
            WHERE RDB$RELATION_NAME = @table
              AND RDB$FIELD_NAME    = @column
            """;
        command.Parameters.Add("@table", FbDbType.Char).Value = table.ToUpperInvariant();
        command.Parameters.Add("@column", FbDbType.Char).Value = column.ToUpperInvariant();
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Probes the candidates in the order given and stops at the first one present, returning null
    /// when none exists; earlier candidates therefore take priority.
    /// </summary>
    private static string? FirstExistingColumn(FbConnection connection, FbTransaction transaction, string table, params string[] columnCandidates)
    {
        return columnCandidates.FirstOrDefault(column => HasColumn(connection, transaction, table, column));
    }

    /// <summary>
    /// The id column is cast to VARCHAR(100) so a text id matches whatever type the column has.
    /// WITH LOCK holds the row until the transaction ends. A missing order throws.
    /// </summary>
    private static void LockOrderRow(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema schema, string orderId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            $"SELECT {schema.IdColumn} FROM TDONHANG WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id WITH LOCK");
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        var exists = command.ExecuteScalar() is not null;
        if (!exists)
        {
            throw new InvalidOperationException("Order not found: " + orderId);
        }
    }

    /// <summary>
    /// A NULL paid value is reported as not found, the same as a missing row. Any nonzero value,
    /// such as PaidStatusValue written by an earlier payment, is reported as already paid.
    /// </summary>
    private static void EnsureOrderIsOpen(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema schema, string orderId)
    {
        using var statusCommand = CreateCommand(
            connection,
            transaction,
            $"SELECT {schema.PaidColumn} FROM TDONHANG WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id");
        statusCommand.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        var status = statusCommand.ExecuteScalar();
        if (status is null || status is DBNull)
        {
            throw new InvalidOperationException("Order not found: " + orderId);
        }

        if (Convert.ToInt32(status, CultureInfo.InvariantCulture) != 0)
        {
            throw new InvalidOperationException("Order is already paid: " + orderId);
        }
    }

    /// <summary>
    /// Reads each detail line of the order as a line total and product type, and these feed
    /// DiscountCalculator. Product metadata comes from DMATHANG through a left join on whichever id
    /// column exists. The line total comes from a stored total column, or from quantity times unit
    /// price when there is none: 2 at 35,000 gives 70,000. A NULL total counts as 0.
    /// </summary>
    private static IReadOnlyList<PaymentOrderLine> ReadCurrentLines(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema orderSchema,
        ResolvedOrderDetailSchema detailSchema,
        string orderId)
    {
        var productIdColumn = FirstExistingColumn(
            connection,
            transaction,
            "DMATHANG",
            "MAMATHANG",
            "AUTOID",
            "MAMON",
            "ID");
        var productTypeColumn = FirstExistingColumn(
            connection,
            transaction,
            "DMATHANG",
            "LOAISANPHAM",
            "PRODUCTTYPE",
            "LOAI");
        // Without both a product id column and a type column, every line is priced as type 1.
        var productTypeExpression = productIdColumn is not null && productTypeColumn is not null
            ? $"COALESCE(m.{productTypeColumn}, 1)"
            : "1";
        // The join is still added when only the id column exists; it simply contributes nothing to
        // the SELECT in that case.
        var productJoin = productIdColumn is null
            ? string.Empty
            : $"LEFT JOIN DMATHANG m ON CAST(m.{productIdColumn} AS VARCHAR(100)) = CAST(ct.{detailSchema.ProductIdColumn} AS VARCHAR(100))";
        var lineTotalExpression = detailSchema.LineTotalColumn is not null
            ? "ct." + detailSchema.LineTotalColumn
            : "ct." + detailSchema.QuantityColumn + " * ct." + detailSchema.UnitPriceColumn;
        // When a status column exists, only lines whose status equals 30 are counted; without one,
        // every line of the order is counted.
        var activeStatusFilter = detailSchema.StatusColumn is null
            ? string.Empty
            : "AND ct." + detailSchema.StatusColumn + " = 30";

        using var command = CreateCommand(
            connection,
            transaction,
            $"""
            SELECT
                COALESCE({lineTotalExpression}, 0),
                {productTypeExpression}
            FROM TDONHANGCHITIET ct
            {productJoin}
            WHERE CAST(ct.{detailSchema.OrderIdColumn} AS VARCHAR(100)) = @id
              {activeStatusFilter}
            """);
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;

        var lines = new List<PaymentOrderLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var lineTotal = reader.IsDBNull(0) ? 0m : Convert.ToDecimal(reader.GetValue(0), CultureInfo.InvariantCulture);
            // A NULL type falls back to 1. Other values pass through ProductTypes.Normalize before
            // pricing.
            var productType = reader.IsDBNull(1)
                ? 1
                : Core.Models.ProductTypes.Normalize(Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture));
            lines.Add(new PaymentOrderLine(lineTotal, productType));
        }

        return lines;
    }

    /// <summary>
    /// Skipped entirely when the resolved schema has no total column.
    /// </summary>
    private static void UpdateOpenOrderSubtotal(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema orderSchema,
        string orderId,
        decimal subtotal)
    {
        if (orderSchema.TotalColumn is null)
        {
            return;
        }

        using var command = CreateCommand(
            connection,
            transaction,
            $"UPDATE TDONHANG SET {orderSchema.TotalColumn} = @total WHERE CAST({orderSchema.IdColumn} AS VARCHAR(100)) = @id");
        command.Parameters.Add("@total", FbDbType.Decimal).Value = subtotal;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks the order paid in a single UPDATE whose SET list is built from the resolved schema.
    /// Only the paid column is always set. KHACHDUA and TRALAI are probed on every call inside the
    /// transaction. Each optional parameter below is added under the same condition as its clause,
    /// and the two must stay in step.
    /// </summary>
    private static void CompleteOrder(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId,
        decimal finalTotal,
        PaymentMethod firstMethod,
        decimal discountAmount,
        decimal cashReceived,
        decimal changeAmount,
        DateTimeOffset paidAt)
    {
        var setClauses = new List<string> { schema.PaidColumn + " = @status" };

        if (schema.TotalColumn is not null)
        {
            setClauses.Add(schema.TotalColumn + " = @total");
        }

        if (schema.PaymentMethodColumn is not null)
        {
            setClauses.Add(schema.PaymentMethodColumn + " = @method");
        }

        if (schema.DiscountColumn is not null)
        {
            setClauses.Add(schema.DiscountColumn + " = @discount");
        }

        if (schema.CompletedAtColumn is not null)
        {
            setClauses.Add(schema.CompletedAtColumn + " = @completedAt");
        }

        if (schema.BusinessDateColumn is not null)
        {
            setClauses.Add(schema.BusinessDateColumn + " = @businessDate");
        }

        var hasKhachDua = HasColumn(connection, transaction, "TDONHANG", "KHACHDUA");
        var hasTraLai = HasColumn(connection, transaction, "TDONHANG", "TRALAI");
        var cashReceivedColumn = hasKhachDua ? "KHACHDUA" : null;
        var changeAmountColumn = hasTraLai ? "TRALAI" : null;

        if (cashReceivedColumn is not null)
        {
            setClauses.Add(cashReceivedColumn + " = @cashReceived");
        }

        if (changeAmountColumn is not null)
        {
            setClauses.Add(changeAmountColumn + " = @changeAmount");
        }

        if (schema.ModifiedColumn is not null)
        {
            setClauses.Add(schema.ModifiedColumn + " = CURRENT_TIMESTAMP");
        }

        if (schema.CashierColumn is not null && schema.CreatedByColumn is not null)
        {
            // Keeps a non-empty cashier value; NULLIF turns an empty string into NULL, so COALESCE
            // then copies the creator column.
            setClauses.Add($"{schema.CashierColumn} = COALESCE(NULLIF({schema.CashierColumn}, ''), {schema.CreatedByColumn})");
        }

        using var command = CreateCommand(
            connection,
            transaction,
            $"UPDATE TDONHANG SET {string.Join(", ", setClauses)} WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id");

        command.Parameters.Add("@status", FbDbType.Integer).Value = PaidStatusValue;
        if (schema.TotalColumn is not null)
        {
            command.Parameters.Add("@total", FbDbType.Decimal).Value = finalTotal;
        }

        if (schema.PaymentMethodColumn is not null)
        {
            command.Parameters.Add("@method", FbDbType.Integer).Value = (int)firstMethod;
        }

        if (schema.DiscountColumn is not null)
        {
            command.Parameters.Add("@discount", FbDbType.Decimal).Value = discountAmount;
        }

        if (schema.CompletedAtColumn is not null)
        {
            // The stored completion time is the clock time of paidAt without its offset, and the
            // business date is that day at midnight.
            command.Parameters.Add("@completedAt", FbDbType.TimeStamp).Value = paidAt.DateTime;
        }

        if (schema.BusinessDateColumn is not null)
        {
            command.Parameters.Add("@businessDate", FbDbType.TimeStamp).Value = paidAt.Date;
        }

        if (cashReceivedColumn is not null)
        {
            command.Parameters.Add("@cashReceived", FbDbType.Decimal).Value = cashReceived;
        }

        if (changeAmountColumn is not null)
        {
            command.Parameters.Add("@changeAmount", FbDbType.Decimal).Value = changeAmount;
        }

        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes any existing payment rows for the order, then inserts one row per line with a fresh
    /// uppercase GUID id and a text method code. The rows therefore reflect only this payment, and
    /// an empty list leaves none.
    /// </summary>
    private static void ReplacePaymentRows(
        FbConnection connection,
        FbTransaction transaction,
        string orderId,
        IReadOnlyList<PaymentLine> payments,
        DateTimeOffset paidAt)
    {
        using (var delete = CreateCommand(connection, transaction, "DELETE FROM WELMEDEX_PAYMENT WHERE ORDERID = @orderId"))
        {
            delete.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            delete.ExecuteNonQuery();
        }

        foreach (var payment in payments)
        {
            using var insert = CreateCommand(
                connection,
                transaction,
                """
                INSERT INTO WELMEDEX_PAYMENT (PAYMENTID, ORDERID, METHOD, AMOUNT, CREATEDAT)
                VALUES (@paymentId, @orderId, @method, @amount, @createdAt)
                """);
            insert.Parameters.Add("@paymentId", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
            insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            insert.Parameters.Add("@method", FbDbType.VarChar).Value = ToPaymentMethodCode(payment.Method);
            insert.Parameters.Add("@amount", FbDbType.Decimal).Value = payment.Amount;
            insert.Parameters.Add("@createdAt", FbDbType.TimeStamp).Value = paidAt.DateTime;
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Replaces the order's discount snapshot with exactly one row. Null settings are replaced by a
    /// default ShopSettings, so the category flags and dates come from its defaults. Start and end
    /// dates are cut to the day, or stored as NULL when absent. A blank note becomes NULL, and any
    /// other note is trimmed.
    /// </summary>
    private static void ReplaceDiscountSnapshotRow(
        FbConnection connection,
        FbTransaction transaction,
        string orderId,
        DiscountBreakdown pricing,
        ShopSettings? settings,
        DateTimeOffset appliedAt)
    {
        settings ??= new ShopSettings();
        using (var delete = CreateCommand(connection, transaction, "DELETE FROM WELMEDEX_ORDER_DISCOUNT WHERE ORDERID = @orderId"))
        {
            delete.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            delete.ExecuteNonQuery();
        }

        using var insert = CreateCommand(
            connection,
            transaction,
            """
            INSERT INTO WELMEDEX_ORDER_DISCOUNT (
                ID, ORDERID, DISCOUNTTYPE, DISCOUNTPERCENT, DISCOUNTAMOUNT, SUBTOTAL,
                ELIGIBLESUBTOTAL, TOTALAFTERDISCOUNT, APPLY_FOOD, APPLY_DRINK, APPLY_OTHER,
                STARTDATE, ENDDATE, NOTE, APPLIEDAT, SETTINGS_SNAPSHOT)
            VALUES (
                @id, @orderId, @discountType, @discountPercent, @discountAmount, @subtotal,
                @eligibleSubtotal, @totalAfterDiscount, @applyFood, @applyDrink, @applyOther,
                @startDate, @endDate, @note, @appliedAt, @snapshot)
            """);
        insert.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        insert.Parameters.Add("@discountType", FbDbType.VarChar).Value = ResolveDiscountType(pricing, settings);
        insert.Parameters.Add("@discountPercent", FbDbType.Decimal).Value = pricing.DiscountPercent;
        insert.Parameters.Add("@discountAmount", FbDbType.Decimal).Value = pricing.DiscountAmount;
        insert.Parameters.Add("@subtotal", FbDbType.Decimal).Value = pricing.Subtotal;
        insert.Parameters.Add("@eligibleSubtotal", FbDbType.Decimal).Value = pricing.EligibleSubtotal;
        insert.Parameters.Add("@totalAfterDiscount", FbDbType.Decimal).Value = pricing.Total;
        insert.Parameters.Add("@applyFood", FbDbType.Integer).Value = settings.CategoryDiscountFood ? 1 : 0;
        insert.Parameters.Add("@applyDrink", FbDbType.Integer).Value = settings.CategoryDiscountDrink ? 1 : 0;
        insert.Parameters.Add("@applyOther", FbDbType.Integer).Value = settings.CategoryDiscountOther ? 1 : 0;
        insert.Parameters.Add("@startDate", FbDbType.TimeStamp).Value = settings.CategoryDiscountStartDate?.Date is { } startDate ? startDate : DBNull.Value;
        insert.Parameters.Add("@endDate", FbDbType.TimeStamp).Value = settings.CategoryDiscountEndDate?.Date is { } endDate ? endDate : DBNull.Value;
        insert.Parameters.Add("@note", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(pricing.DiscountNote) ? DBNull.Value : pricing.DiscountNote.Trim();
        insert.Parameters.Add("@appliedAt", FbDbType.TimeStamp).Value = appliedAt.DateTime;
        insert.Parameters.Add("@snapshot", FbDbType.VarChar).Value = BuildSettingsSnapshot(settings, pricing);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Category wins whenever the calculator reports an automatic category discount or category
    /// discounts are enabled in settings, even when the amount is 0. Otherwise the type is MANUAL
    /// for a positive amount and NONE for zero.
    /// </summary>
    private static string ResolveDiscountType(DiscountBreakdown pricing, ShopSettings settings)
    {
        if (pricing.IsAutomaticCategoryDiscount || settings.CategoryDiscountEnabled)
        {
            return "CATEGORY";
        }

        return pricing.DiscountAmount > 0m ? "MANUAL" : "NONE";
    }

    /// <summary>
    /// Serializes the settings and pricing into one JSON object using the property names shown. The
    /// result is cut at 4000 characters, so a longer snapshot is stored truncated at that point.
    /// </summary>
    private static string BuildSettingsSnapshot(ShopSettings settings, DiscountBreakdown pricing)
    {
        var snapshot = JsonSerializer.Serialize(new
        {
            settings.AllowDiscount,
            settings.DefaultDiscountPercent,
            settings.MaxDiscountPercent,
            settings.InventoryManagementEnabled,
            settings.AllowNegativeInventorySale,
            settings.CategoryDiscountEnabled,
            settings.CategoryDiscountPercent,
            settings.CategoryDiscountFood,
            settings.CategoryDiscountDrink,
            settings.CategoryDiscountOther,
            CategoryDiscountStartDate = settings.CategoryDiscountStartDate?.Date,
            CategoryDiscountEndDate = settings.CategoryDiscountEndDate?.Date,
            settings.CategoryDiscountNote,
            pricing.Subtotal,
            pricing.EligibleSubtotal,
            pricing.DiscountAmount,
            pricing.Total,
            pricing.DiscountPercent,
            pricing.IsAutomaticCategoryDiscount,
            pricing.Status,
            pricing.DiscountNote
        });

        return snapshot.Length <= 4000 ? snapshot : snapshot[..4000];
    }

    /// <summary>
    /// The three known methods map to fixed lowercase codes; any other enum member is stored as its
    /// own name lowercased.
    /// </summary>
    private static string ToPaymentMethodCode(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "cash",
        PaymentMethod.Card => "card",
        PaymentMethod.Transfer => "transfer",
        _ => method.ToString().ToLowerInvariant(),
    };

    /// <summary>
    /// Binds the command to the payment transaction so it is undone by a rollback. The caller owns
    /// the returned command and disposes it.
    /// </summary>
    private static FbCommand CreateCommand(FbConnection connection, FbTransaction transaction, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }

    /// <summary>
    /// Returns the trimmed value; null, empty or whitespace-only input throws an ArgumentException
    /// naming the parameter.
    /// </summary>
    private static string RequireText(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", parameterName);
        }

        return value.Trim();
    }

    /// <summary>
    /// One priced detail line as read by ReadCurrentLines: its total and its product type,
    /// converted to a DiscountableLine before pricing.
    /// </summary>
    private sealed record PaymentOrderLine(decimal LineTotal, int ProductType);
}
