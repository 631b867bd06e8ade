/*
 * Rewrites the line items of an already paid invoice and recomputes its money figures from the
 * discount recorded earlier, all inside one Firebird transaction. SaveInvoiceAsync first
 * normalizes the requested lines, checks that the payment and discount tables exist, and resolves
 * the actual column layout of the order and detail tables. It then locks the order row, replaces
 * the detail lines, and recalculates the discount from the newest snapshot row. After that it
 * updates the order totals, redistributes the payment rows, appends a new snapshot, optionally
 * resyncs inventory sale movements, and bumps a cloud sync version. The static helpers share
 * nothing but the connection, transaction and schema objects passed to them, and any exception
 * rolls the whole edit back.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using WelmeDex.Application.Data;
using WelmeDex.Core.Discounts;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Repositories;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Application.Invoices;

/// <summary>
/// Holds only its two injected collaborators; every helper is static and receives the connection
/// and transaction explicitly, so an instance carries no per-call state.
/// </summary>
public sealed class InvoiceEditService
{
    /// <summary>
    /// Supplies a fresh connection for each save; the connection is disposed when SaveInvoiceAsync
    /// returns.
    /// </summary>
    private readonly DbConnectionFactory _factory;
    /// <summary>
    /// Maps logical columns to the names actually present in TDONHANG and TDONHANGCHITIET; optional
    /// columns come back null and are then skipped or replaced by literals in the SQL built here.
    /// </summary>
    private readonly FirebirdSchemaResolver _schemaResolver;

    public InvoiceEditService(DbConnectionFactory factory, FirebirdSchemaResolver schemaResolver)
    {
        _factory = factory;
        _schemaResolver = schemaResolver;
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task; the token is checked only once, at
    /// entry. Throws ArgumentException for a blank order id and InvalidOperationException when no
    /// line survives normalization.
    /// </summary>
    public Task<InvoiceEditResult> SaveInvoiceAsync(
        string orderId,
        IReadOnlyList<InvoiceEditLineRequest> lines,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        orderId = RequireText(orderId, nameof(orderId));
        // Lines with zero or negative quantity are dropped here, so a request made only of such
        // lines fails the count check below.
        var normalizedLines = NormalizeLines(lines);
        if (normalizedLines.Count == 0)
        {
            throw new InvalidOperationException("Hóa đơn phải có ít nhất một món.");
        }

        // The table checks and schema resolution run on the bare connection, before the
        // transaction begins.
        using var connection = _factory.CreateConnection();
        EnsurePaymentTable(connection);
        EnsureDiscountSnapshotTable(connection);
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        // Every write from here on uses this transaction; the catch rolls it back and rethrows, so
        // the detail, total, payment, snapshot and sync changes commit together or not at all.
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);
        try
        {
            // Taken first so the order row is locked before any detail or payment row is touched;
            // this also rejects orders that are missing, cancelled or unpaid.
            var existing = LockAndReadPaidInvoice(connection, transaction, orderSchema, orderId);
            var hasSales = InventorySalesMovementService.HasSaleMovements(connection, transaction, orderId);
            // Without a stored snapshot the discount cannot be reproduced, so the edit stops
            // instead of guessing.
            var discountSnapshot =
                ReadLatestDiscountSnapshot(connection, transaction, orderId)
                ?? throw new InvalidOperationException("Hóa đơn này chưa có lưu vết khuyến mãi. Không thể tự tính lại an toàn; vui lòng hủy hóa đơn hoặc xử lý thủ công.");
            var originalSettings = ReadSettingsSnapshot(discountSnapshot);
            // Inventory is resynced if the order already has sale movements, even when the saved
            // settings say inventory management was off, so earlier movements are not left out of
            // step with the new lines.
            var inventoryEnabled = hasSales || originalSettings.InventoryManagementEnabled;

            // Old lines are retired before the new ones are inserted; each new line gets a fresh
            // id, so no request line is matched to an existing row.
            DeactivateExistingLines(connection, transaction, detailSchema, orderId);
            foreach (var line in normalizedLines)
            {
                InsertLine(connection, transaction, orderSchema, detailSchema, orderId, existing.UserExternalId, line);
            }

            // The business date is preferred over the creation time as the moment at which a
            // date-windowed category discount is judged.
            var pricing = CalculateDiscount(normalizedLines, discountSnapshot, existing.BusinessDate ?? existing.CreatedAt);
            UpdateOrderTotals(connection, transaction, orderSchema, orderId, pricing);
            // The payment split is rebuilt against the recalculated total, keeping the order's
            // stored method as the fallback when no payment rows exist.
            ReplacePaymentRows(
                connection,
                transaction,
                orderId,
                pricing.Total,
                existing.PaymentMethod,
                DateTimeOffset.Now);
            // Appended, not updated; because snapshots are read newest APPLIEDAT first, this row
            // is the one the next edit of the same order will start from.
            InsertDiscountSnapshot(connection, transaction, orderId, pricing, discountSnapshot, DateTimeOffset.Now);
            if (inventoryEnabled)
            {
                // Negative stock is allowed or refused according to the settings saved with the
                // snapshot, not the shop's current settings.
                InventorySalesMovementService.SyncSaleMovements(
                    connection,
                    transaction,
                    orderId,
                    originalSettings.AllowNegativeInventorySale);
            }

            // Runs in the same transaction, so a rollback also undoes the version bump.
            TryUpsertCloudSyncVersion(connection, transaction, orderId, "edited");
            transaction.Commit();

            return Task.FromResult(new InvoiceEditResult(
                orderId,
                pricing.Subtotal,
                pricing.DiscountAmount,
                pricing.Total,
                pricing.EligibleSubtotal,
                pricing.DiscountPercent,
                discountSnapshot.DiscountType,
                pricing.DiscountNote,
                DateTimeOffset.Now));
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns an empty list for null or empty input. Each kept line has trimmed id, name and unit,
    /// a blank note turned to null, and a normalized product type. Lines are not merged, so
    /// duplicate products stay as separate rows. A blank product id or name throws
    /// ArgumentException naming that field.
    /// </summary>
    private static IReadOnlyList<InvoiceEditLineRequest> NormalizeLines(IReadOnlyList<InvoiceEditLineRequest>? lines)
    {
        if (lines is null || lines.Count == 0)
        {
            return Array.Empty<InvoiceEditLineRequest>();
        }

        var normalized = new List<InvoiceEditLineRequest>();
        foreach (var line in lines)
        {
            if (line.Quantity <= 0)
            {
                continue;
            }

            var productId = RequireText(line.ProductId, nameof(line.ProductId));
            var productName = RequireText(line.ProductName, nameof(line.ProductName));
            // Unit price is rounded to whole units, halves away from zero, then floored at zero:
            // 12345.5 becomes 12346 and -10 becomes 0. Quantity is left as given.
            var unitPrice = Math.Max(0, decimal.Round(line.UnitPrice, 0, MidpointRounding.AwayFromZero));
            // The record copy keeps every other property, such as Quantity, unchanged.
            normalized.Add(line with
            {
                ProductId = productId,
                ProductName = productName,
                UnitName = (line.UnitName ?? string.Empty).Trim(),
                UnitPrice = unitPrice,
                ProductType = ProductTypes.Normalize(line.ProductType),
                Note = string.IsNullOrWhiteSpace(line.Note) ? null : line.Note.Trim()
            });
        }

        return normalized;
    }

    /// <summary>
    /// Reads and locks one order row. Optional columns are replaced by typed NULL literals, so the
    /// six result ordinals stay fixed whatever the schema has.
    /// </summary>
    private static PaidInvoiceState LockAndReadPaidInvoice(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId)
    {
        // When the table has no status column, the literal 30 is selected, which always passes the
        // status check below.
        var statusExpression = schema.StatusColumn is null ? "30" : schema.StatusColumn;
        var userExpression = schema.CreatedByColumn is null
            ? "CAST(NULL AS VARCHAR(100))"
            : "CAST(" + schema.CreatedByColumn + " AS VARCHAR(100))";
        var methodExpression = schema.PaymentMethodColumn is null ? "CAST(NULL AS INTEGER)" : schema.PaymentMethodColumn;
        var dateExpression = schema.BusinessDateColumn is null ? "CAST(NULL AS TIMESTAMP)" : schema.BusinessDateColumn;
        var sql = $"""
SELECT {schema.PaidColumn}, {statusExpression}, {schema.CreatedAtColumn}, {dateExpression}, {userExpression}, {methodExpression}
FROM TDONHANG
WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id
WITH LOCK
""";
        using var command = CreateCommand(connection, transaction, sql);
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("Không tìm thấy hóa đơn cần sửa.");
        }

        // A null paid value becomes 0 and fails the paid check; a null status becomes 30 and
        // passes the status check.
        var paid = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
        var status = reader.IsDBNull(1) ? 30 : Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
        // Status is checked before payment, so an order that fails both reports the status error.
        if (status != 30)
        {
            throw new InvalidOperationException("Không thể sửa hóa đơn đã hủy hoặc không còn hiệu lực.");
        }

        if (paid != 1 && paid != 30)
        {
            throw new InvalidOperationException("Chỉ được sửa hóa đơn đã thanh toán.");
        }

        // A missing creation time falls back to the current local time, which then becomes the
        // effective discount time when the business date is also null.
        var createdAt = reader.IsDBNull(2) ? DateTime.Now : reader.GetDateTime(2);
        DateTime? businessDate = reader.IsDBNull(3) ? null : reader.GetDateTime(3);
        var userExternalId = reader.IsDBNull(4) ? string.Empty : (Convert.ToString(reader.GetValue(4), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty);
        // Null or undefined method numbers both map to Cash.
        var paymentMethod = reader.IsDBNull(5) ? PaymentMethod.Cash : ToPaymentMethod(Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture));
        return new PaidInvoiceState(createdAt, businessDate, userExternalId, paymentMethod);
    }

    /// <summary>
    /// Returns null when the order has no snapshot row; otherwise the newest one. The discount type
    /// is trimmed and upper-cased, with null read as "NONE". Null numbers read as 0 and null text
    /// as empty; an apply flag is true only when the value is non-null and non-zero.
    /// </summary>
    private static DiscountSnapshot? ReadLatestDiscountSnapshot(FbConnection connection, FbTransaction transaction, string orderId)
    {
        const string sql = """
SELECT FIRST 1
    DISCOUNTTYPE, DISCOUNTPERCENT, DISCOUNTAMOUNT, SUBTOTAL, ELIGIBLESUBTOTAL,
    TOTALAFTERDISCOUNT, APPLY_FOOD, APPLY_DRINK, APPLY_OTHER, STARTDATE, ENDDATE, NOTE, SETTINGS_SNAPSHOT
FROM WELMEDEX_ORDER_DISCOUNT
WHERE ORDERID = @orderId
ORDER BY APPLIEDAT DESC
""";
        using var command = CreateCommand(connection, transaction, sql);
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        return new DiscountSnapshot(
            reader.IsDBNull(0) ? "NONE" : reader.GetString(0).Trim().ToUpperInvariant(),
            reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture),
            reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
            reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
            reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture),
            reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture),
            !reader.IsDBNull(6) && Convert.ToInt32(reader.GetValue(6), CultureInfo.InvariantCulture) != 0,
            !reader.IsDBNull(7) && Convert.ToInt32(reader.GetValue(7), CultureInfo.InvariantCulture) != 0,
            !reader.IsDBNull(8) && Convert.ToInt32(reader.GetValue(8), CultureInfo.InvariantCulture) != 0,
            reader.IsDBNull(9) ? null : reader.GetDateTime(9),
            reader.IsDBNull(10) ? null : reader.GetDateTime(10),
            reader.IsDBNull(11) ? string.Empty : reader.GetString(11).Trim(),
            reader.IsDBNull(12) ? string.Empty : reader.GetString(12).Trim());
    }

    /// <summary>
    /// Subtotal sums line totals with negatives counted as 0, then rounds to whole units. CATEGORY
    /// rebuilds shop settings from the snapshot and hands the work to DiscountCalculator, MANUAL
    /// reapplies the stored amount, and any other type yields no discount.
    /// </summary>
    private static DiscountBreakdown CalculateDiscount(IReadOnlyList<InvoiceEditLineRequest> lines, DiscountSnapshot snapshot, DateTime effectiveTime)
    {
        var discountableLines = lines
            .Select(line => new DiscountableLine(line.LineTotal, line.ProductType))
            .ToArray();
        var subtotal = decimal.Round(
            discountableLines.Sum(line => Math.Max(0m, line.LineTotal)),
            0,
            MidpointRounding.AwayFromZero);

        if (snapshot.DiscountType == "CATEGORY")
        {
            // Discounting is forced on with a 100 percent cap, so the stored category percent is
            // reused as saved rather than limited by current shop settings; the window dates are
            // truncated to whole days.
            var settings = new ShopSettings
            {
                AllowDiscount = true,
                MaxDiscountPercent = 100m,
                CategoryDiscountEnabled = true,
                CategoryDiscountPercent = snapshot.DiscountPercent,
                CategoryDiscountFood = snapshot.ApplyFood,
                CategoryDiscountDrink = snapshot.ApplyDrink,
                CategoryDiscountOther = snapshot.ApplyOther,
                CategoryDiscountStartDate = snapshot.StartDate?.Date,
                CategoryDiscountEndDate = snapshot.EndDate?.Date,
                CategoryDiscountNote = snapshot.Note
            };
            return DiscountCalculator.Calculate(discountableLines, settings, 0m, effectiveTime);
        }

        if (snapshot.DiscountType == "MANUAL")
        {
            // The stored amount is clamped to the new subtotal. With 50000 stored and a subtotal
            // of 40000, the amount is 40000, the percent 100 and the total 0; with 10000 stored
            // and 30000, the percent is 33.33 and the total 20000.
            var amount = Math.Clamp(decimal.Round(snapshot.DiscountAmount, 0, MidpointRounding.AwayFromZero), 0m, subtotal);
            // The zero-subtotal guard avoids dividing by zero and reports 0 percent.
            var percent = subtotal <= 0 ? 0m : decimal.Round(amount * 100m / subtotal, 2, MidpointRounding.AwayFromZero);
            var total = Math.Max(0m, subtotal - amount);
            return new DiscountBreakdown(
                subtotal,
                subtotal,
                amount,
                total,
                percent,
                false,
                true,
                amount > 0 ? "Áp dụng lại giảm giá thủ công đã lưu." : "Không có giảm giá.",
                snapshot.Note);
        }

        return new DiscountBreakdown(subtotal, 0m, 0m, subtotal, 0m, false, true, "Không có giảm giá.", "");
    }

    private static ShopSettings ReadSettingsSnapshot(DiscountSnapshot snapshot)
    {
        // The edit's inventory flags come from the settings JSON stored with the snapshot,
        // possibly nested by earlier edits.
        return ReadSettingsSnapshotJson(snapshot.SettingsSnapshot, 0);
    }

    /// <summary>
    /// Walks the layouts that BuildEditSnapshot produces. A root holding either inventory flag is
    /// deserialized directly; otherwise the method follows a string SettingsSnapshot property, or a
    /// Source property (its SettingsSnapshot string, or the Source object itself). Depths 0 to 5
    /// are parsed, so at most six levels. Blank input, deeper nesting or an unmatched shape yields
    /// default settings.
    /// </summary>
    private static ShopSettings ReadSettingsSnapshotJson(string? settingsSnapshot, int depth = 0)
    {
        if (depth > 5 || string.IsNullOrWhiteSpace(settingsSnapshot))
        {
            return new ShopSettings();
        }

        // Invalid JSON, and a root or Source that is not an object (TryGetProperty then throws),
        // all land in the catch and yield default settings.
        try
        {
            using var document = JsonDocument.Parse(settingsSnapshot);
            if (document.RootElement.TryGetProperty("InventoryManagementEnabled", out _) ||
                document.RootElement.TryGetProperty("AllowNegativeInventorySale", out _))
            {
                return JsonSerializer.Deserialize<ShopSettings>(settingsSnapshot) ?? new ShopSettings();
            }

            if (document.RootElement.TryGetProperty("SettingsSnapshot", out var nested) && nested.ValueKind == JsonValueKind.String)
            {
                return ReadSettingsSnapshotJson(nested.GetString(), depth + 1);
            }

            if (document.RootElement.TryGetProperty("Source", out var source))
            {
                if (source.TryGetProperty("SettingsSnapshot", out var sourceSnapshot) && sourceSnapshot.ValueKind == JsonValueKind.String)
                {
                    return ReadSettingsSnapshotJson(sourceSnapshot.GetString(), depth + 1);
                }

                return ReadSettingsSnapshotJson(source.GetRawText(), depth + 1);
            }

            return new ShopSettings();
        }
        catch
        {
            return new ShopSettings();
        }
    }

    /// <summary>
    /// When a status column exists, lines are soft-retired by setting it to 0 while new lines are
    /// inserted with 30; otherwise they are deleted. Either way every current line of the order is
    /// affected, not only those being changed.
    /// </summary>
    private static void DeactivateExistingLines(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        string orderId)
    {
        if (schema.StatusColumn is not null)
        {
            var sql = $"UPDATE TDONHANGCHITIET SET {schema.StatusColumn} = 0 WHERE CAST({schema.OrderIdColumn} AS VARCHAR(100)) = @id";
            using var command = CreateCommand(connection, transaction, sql);
            command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
            command.ExecuteNonQuery();
            return;
        }

        using var delete = CreateCommand(connection, transaction,
            "DELETE FROM TDONHANGCHITIET WHERE CAST(" + schema.OrderIdColumn + " AS VARCHAR(100)) = @id");
        delete.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        delete.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds the column list and a parallel value list, adding optional columns only when the
    /// schema has them, so the placeholders always line up with the parameters added below.
    /// </summary>
    private static void InsertLine(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema orderSchema,
        ResolvedOrderDetailSchema detailSchema,
        string orderId,
        string userExternalId,
        InvoiceEditLineRequest line)
    {
        var columns = new List<string>
        {
            detailSchema.IdColumn,
            detailSchema.OrderIdColumn,
            detailSchema.ProductIdColumn,
            detailSchema.ProductNameColumn,
            detailSchema.QuantityColumn,
            detailSchema.UnitPriceColumn
        };
        var values = new List<string> { "@id", "@orderId", "@productId", "@name", "@qty", "@price" };
        if (detailSchema.LineTotalColumn is not null)
        {
            columns.Add(detailSchema.LineTotalColumn);
            values.Add("@total");
        }

        if (detailSchema.NoteColumn is not null)
        {
            columns.Add(detailSchema.NoteColumn);
            values.Add("@note");
        }

        if (detailSchema.StatusColumn is not null)
        {
            columns.Add(detailSchema.StatusColumn);
            // The status value is inlined as a literal, so no parameter is added for it.
            values.Add("30");
        }

        if (detailSchema.UserIdColumn is not null)
        {
            columns.Add(detailSchema.UserIdColumn);
            values.Add("@userId");
        }

        var sql = $"INSERT INTO TDONHANGCHITIET ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
        using var command = CreateCommand(connection, transaction, sql);
        // Line ids are new upper-case GUID strings, so inserted rows never collide with retired
        // ones still present under soft delete.
        command.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = line.ProductId;
        command.Parameters.Add("@name", FbDbType.VarChar).Value = line.ProductName;
        command.Parameters.Add("@qty", FbDbType.Decimal).Value = line.Quantity;
        command.Parameters.Add("@price", FbDbType.Decimal).Value = line.UnitPrice;
        if (detailSchema.LineTotalColumn is not null)
        {
            command.Parameters.Add("@total", FbDbType.Decimal).Value = line.LineTotal;
        }

        if (detailSchema.NoteColumn is not null)
        {
            command.Parameters.Add("@note", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(line.Note) ? DBNull.Value : line.Note.Trim();
        }

        if (detailSchema.UserIdColumn is not null)
        {
            // The line is credited to the order's original creator, not to whoever performs the
            // edit.
            AddStringOrInt(command, "@userId", ResolveUserValue(userExternalId), detailSchema.UserIdIsText);
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets only the total, discount and modified columns that exist; if none exist, no statement
    /// runs. The modified time comes from the server's CURRENT_TIMESTAMP, and parameters are added
    /// only for the placeholders actually used.
    /// </summary>
    private static void UpdateOrderTotals(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId,
        DiscountBreakdown pricing)
    {
        var assignments = new List<string>();
        if (schema.TotalColumn is not null)
        {
            assignments.Add(schema.TotalColumn + " = @total");
        }

        if (schema.DiscountColumn is not null)
        {
            assignments.Add(schema.DiscountColumn + " = @discount");
        }

        if (schema.ModifiedColumn is not null)
        {
            assignments.Add(schema.ModifiedColumn + " = CURRENT_TIMESTAMP");
        }

        if (assignments.Count == 0)
        {
            return;
        }

        var sql = $"UPDATE TDONHANG SET {string.Join(", ", assignments)} WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id";
        using var command = CreateCommand(connection, transaction, sql);
        if (schema.TotalColumn is not null)
        {
            command.Parameters.Add("@total", FbDbType.Decimal).Value = pricing.Total;
        }

        if (schema.DiscountColumn is not null)
        {
            command.Parameters.Add("@discount", FbDbType.Decimal).Value = pricing.DiscountAmount;
        }

        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reads the current split, falls back to one row in the order's method when there is none, and
    /// reallocates the new total. It then deletes every payment row of the order and reinserts the
    /// result with new ids and the same timestamp.
    /// </summary>
    private static void ReplacePaymentRows(
        FbConnection connection,
        FbTransaction transaction,
        string orderId,
        decimal total,
        PaymentMethod fallbackMethod,
        DateTimeOffset modifiedAt)
    {
        var existing = ReadPaymentRows(connection, transaction, orderId);
        if (existing.Count == 0)
        {
            existing.Add(new ExistingPayment(ToPaymentMethodCode(fallbackMethod), total));
        }

        var allocated = AllocatePayments(existing, total);
        using (var delete = CreateCommand(connection, transaction, "DELETE FROM WELMEDEX_PAYMENT WHERE ORDERID = @orderId"))
        {
            delete.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            delete.ExecuteNonQuery();
        }

        foreach (var payment in allocated)
        {
            using var command = CreateCommand(connection, transaction, """
INSERT INTO WELMEDEX_PAYMENT (PAYMENTID, ORDERID, METHOD, AMOUNT, CREATEDAT)
VALUES (@paymentId, @orderId, @method, @amount, @createdAt)
""");
            command.Parameters.Add("@paymentId", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            command.Parameters.Add("@method", FbDbType.VarChar).Value = payment.Method;
            command.Parameters.Add("@amount", FbDbType.Decimal).Value = payment.Amount;
            command.Parameters.Add("@createdAt", FbDbType.TimeStamp).Value = modifiedAt.DateTime;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Rows are read in creation order, then by id, so the last row, which takes the rounding
    /// remainder during allocation, is stable between edits. A null method reads as "cash" and a
    /// null amount as 0.
    /// </summary>
    private static List<ExistingPayment> ReadPaymentRows(FbConnection connection, FbTransaction transaction, string orderId)
    {
        var rows = new List<ExistingPayment>();
        using var command = CreateCommand(connection, transaction, "SELECT METHOD, AMOUNT FROM WELMEDEX_PAYMENT WHERE ORDERID = @orderId ORDER BY CREATEDAT, PAYMENTID");
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new ExistingPayment(
                reader.IsDBNull(0) ? "cash" : reader.GetString(0).Trim(),
                reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    /// <summary>
    /// A single row or a non-positive total collapses to one row holding the whole total in the
    /// first method, or "cash". Otherwise each row but the last is scaled by its share and rounded
    /// to whole units, and the last takes what remains. For cash 60000 and card 40000 with a new
    /// total of 75000, the result is 45000 and 30000; three equal rows with a total of 100 give 33,
    /// 33 and 34.
    /// </summary>
    private static IReadOnlyList<ExistingPayment> AllocatePayments(IReadOnlyList<ExistingPayment> existing, decimal total)
    {
        if (existing.Count <= 1 || total <= 0)
        {
            return new[] { new ExistingPayment(existing.FirstOrDefault()?.Method ?? "cash", total) };
        }

        var sum = existing.Sum(row => Math.Max(0m, row.Amount));
        // When every stored amount is zero or negative there is no share to scale by, so the first
        // row's method takes the whole total.
        if (sum <= 0)
        {
            return new[] { new ExistingPayment(existing[0].Method, total) };
        }

        var result = new List<ExistingPayment>();
        var remaining = total;
        for (var i = 0; i < existing.Count; i++)
        {
            var isLast = i == existing.Count - 1;
            var amount = isLast
                ? remaining
                : decimal.Round(total * existing[i].Amount / sum, 0, MidpointRounding.AwayFromZero);
            amount = Math.Max(0m, amount);
            remaining -= amount;
            result.Add(new ExistingPayment(existing[i].Method, amount));
        }

        return result;
    }

    /// <summary>
    /// Writes a new history row: the discount type, apply flags and window dates are copied from
    /// the source snapshot, while the percent, amounts and note come from the recalculated pricing.
    /// Dates are stored truncated to the day, and a blank note is stored as NULL.
    /// </summary>
    private static void InsertDiscountSnapshot(
        FbConnection connection,
        FbTransaction transaction,
        string orderId,
        DiscountBreakdown pricing,
        DiscountSnapshot source,
        DateTimeOffset appliedAt)
    {
        const string sql = """
INSERT INTO WELMEDEX_ORDER_DISCOUNT (
    ID, ORDERID, DISCOUNTTYPE, DISCOUNTPERCENT, DISCOUNTAMOUNT, SUBTOTAL,
    ELIGIBLESUBTOTAL, TOTALAFTERDISCOUNT, APPLY_FOOD, APPLY_DRINK, APPLY_OTHER,
    STARTDATE, ENDDATE, NOTE, APPLIEDAT, SETTINGS_SNAPSHOT)
VALUES (
    @id, @orderId, @discountType, @discountPercent, @discountAmount, @subtotal,
    @eligibleSubtotal, @totalAfterDiscount, @applyFood, @applyDrink, @applyOther,
    @startDate, @endDate, @note, @appliedAt, @snapshot)
""";
        using var command = CreateCommand(connection, transaction, sql);
        command.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        command.Parameters.Add("@discountType", FbDbType.VarChar).Value = source.DiscountType;
        command.Parameters.Add("@discountPercent", FbDbType.Decimal).Value = pricing.DiscountPercent;
        command.Parameters.Add("@discountAmount", FbDbType.Decimal).Value = pricing.DiscountAmount;
        command.Parameters.Add("@subtotal", FbDbType.Decimal).Value = pricing.Subtotal;
        command.Parameters.Add("@eligibleSubtotal", FbDbType.Decimal).Value = pricing.EligibleSubtotal;
        command.Parameters.Add("@totalAfterDiscount", FbDbType.Decimal).Value = pricing.Total;
        command.Parameters.Add("@applyFood", FbDbType.Integer).Value = source.ApplyFood ? 1 : 0;
        command.Parameters.Add("@applyDrink", FbDbType.Integer).Value = source.ApplyDrink ? 1 : 0;
        command.Parameters.Add("@applyOther", FbDbType.Integer).Value = source.ApplyOther ? 1 : 0;
        command.Parameters.Add("@startDate", FbDbType.TimeStamp).Value = source.StartDate?.Date ?? (object)DBNull.Value;
        command.Parameters.Add("@endDate", FbDbType.TimeStamp).Value = source.EndDate?.Date ?? (object)DBNull.Value;
        command.Parameters.Add("@note", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(pricing.DiscountNote) ? DBNull.Value : pricing.DiscountNote.Trim();
        command.Parameters.Add("@appliedAt", FbDbType.TimeStamp).Value = appliedAt.DateTime;
        command.Parameters.Add("@snapshot", FbDbType.VarChar).Value = BuildEditSnapshot(source, pricing);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The snapshot nests the source record, without its own saved settings, and copies the
    /// inventory flags to the root, so a later edit finds them directly.
    /// </summary>
    private static string BuildEditSnapshot(DiscountSnapshot source, DiscountBreakdown pricing)
    {
        // Inventory flags are copied forward from the source on every edit, so
        // ReadSettingsSnapshotJson finds them at the root without walking the whole chain.
        var settings = ReadSettingsSnapshot(source);
        var snapshot = new
        {
            Source = source with { SettingsSnapshot = string.Empty },
            settings.InventoryManagementEnabled,
            settings.AllowNegativeInventorySale,
            CurrentSubtotal = pricing.Subtotal,
            CurrentEligibleSubtotal = pricing.EligibleSubtotal,
            CurrentDiscountAmount = pricing.DiscountAmount,
            CurrentTotalAfterDiscount = pricing.Total,
            CurrentDiscountPercent = pricing.DiscountPercent,
            CurrentStatus = pricing.Status,
            SavedAt = DateTime.Now
        };
        // Property names are serialized as declared, which matches the names
        // ReadSettingsSnapshotJson looks up.
        var json = JsonSerializer.Serialize(snapshot);
        // Output longer than 4000 characters is cut to its first 4000.
        return json.Length <= 4000 ? json : json[..4000];
    }

    /// <summary>
    /// Called before the transaction starts, so a database without this table fails before anything
    /// is read or written.
    /// </summary>
    private static void EnsurePaymentTable(FbConnection connection)
    {
        if (!HasTable(connection, "WELMEDEX_PAYMENT"))
        {
            throw new InvalidOperationException("DB không đúng phiên bản: thiếu bảng WELMEDEX_PAYMENT.");
        }
    }

    /// <summary>
    /// Same pre-transaction check for the discount history table, which SaveInvoiceAsync both reads
    /// and appends to.
    /// </summary>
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
    /// Looks for a non-system relation in the Firebird catalog. The name is upper-cased because
    /// unquoted identifiers are stored that way, and sent as CHAR to match the fixed-width catalog
    /// column. A null transaction runs the query outside any explicit transaction.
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
    /// Skips silently when the sync table does not exist. Otherwise it updates the existing row
    /// (version plus one, marked dirty, last error cleared) and inserts a version-1 dirty row only
    /// if the update touched nothing.
    /// </summary>
    private static void TryUpsertCloudSyncVersion(FbConnection connection, FbTransaction transaction, string orderId, string status)
    {
        if (!HasTable(connection, transaction, "WELMEDEX_CLOUD_SYNC_VERSION"))
        {
            return;
        }

        using (var update = CreateCommand(connection, transaction, """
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
            if (update.ExecuteNonQuery() > 0)
            {
                return;
            }
        }

        using var insert = CreateCommand(connection, transaction, """
INSERT INTO WELMEDEX_CLOUD_SYNC_VERSION (ORDERID, VERSION, STATUS, UPDATEDAT, DIRTY)
VALUES (@orderId, 1, @status, CURRENT_TIMESTAMP, 1)
""");
        insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        insert.Parameters.Add("@status", FbDbType.VarChar).Value = status;
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Same catalog lookup as HasTable, against RDB$INDICES and always without a transaction.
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

    /// <summary>
    /// Text columns receive the value as given; for an integer column, a value that does not parse
    /// as an invariant-culture integer is written as 0.
    /// </summary>
    private static void AddStringOrInt(FbCommand command, string name, string value, bool isText)
    {
        if (isText)
        {
            command.Parameters.Add(name, FbDbType.VarChar).Value = value;
            return;
        }

        command.Parameters.Add(name, FbDbType.Integer).Value = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : 0;
    }

    /// <summary>
    /// A blank creator id is replaced by a fixed GUID-format placeholder; any other value is
    /// trimmed.
    /// </summary>
    private static string ResolveUserValue(string userExternalId)
    {
        return string.IsNullOrWhiteSpace(userExternalId) ? Guid.Empty.ToString("D").ToUpperInvariant() : userExternalId.Trim();
    }

    /// <summary>
    /// Numbers outside the defined enum values map to Cash, so a column holding an unknown code
    /// never throws here.
    /// </summary>
    private static PaymentMethod ToPaymentMethod(int value)
    {
        return Enum.IsDefined(typeof(PaymentMethod), value) ? (PaymentMethod)value : PaymentMethod.Cash;
    }

    /// <summary>
    /// Produces lower-case method codes for new payment rows; enum members without an explicit case
    /// fall back to their lower-cased name.
    /// </summary>
    private static string ToPaymentMethodCode(PaymentMethod method)
    {
        return method switch
        {
            PaymentMethod.Cash => "cash",
            PaymentMethod.Card => "card",
            PaymentMethod.Transfer => "transfer",
            _ => method.ToString().ToLowerInvariant()
        };
    }

    /// <summary>
    /// Binds the command to the given transaction; the caller owns disposal, which every caller
    /// here does with using.
    /// </summary>
    private static FbCommand CreateCommand(FbConnection connection, FbTransaction transaction, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }

    /// <summary>
    /// Throws ArgumentException carrying the given parameter name when the value is null, empty or
    /// whitespace; otherwise returns it trimmed.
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
    /// The order facts the edit needs after the lock: the effective discount time, the creator for
    /// new lines, and the fallback payment method.
    /// </summary>
    private sealed record PaidInvoiceState(DateTime CreatedAt, DateTime? BusinessDate, string UserExternalId, PaymentMethod PaymentMethod);

    /// <summary>
    /// A method code and amount, used both for rows read from WELMEDEX_PAYMENT and for rows being
    /// written back.
    /// </summary>
    private sealed record ExistingPayment(string Method, decimal Amount);

    /// <summary>
    /// Positional fields follow the column order of the SELECT in ReadLatestDiscountSnapshot, so
    /// the two must change together.
    /// </summary>
    private sealed record DiscountSnapshot(
        string DiscountType,
        decimal DiscountPercent,
        decimal DiscountAmount,
        decimal Subtotal,
        decimal EligibleSubtotal,
        decimal TotalAfterDiscount,
        bool ApplyFood,
        bool ApplyDrink,
        bool ApplyOther,
        DateTime? StartDate,
        DateTime? EndDate,
        string Note,
        string SettingsSnapshot);
}
