/*
 * Edits or cancels an already paid retail sales invoice inside one Firebird transaction. Saving
 * locks the order row and checks its status and paid flag. It then replaces the detail lines and
 * recomputes the discount from the newest stored discount snapshot. After that it rewrites order
 * totals, payment rows, a new discount snapshot, line variants, stock movements and any linked
 * receivable debt, and commits. Cancelling locks and checks the same row, cancels the linked debt,
 * deletes stock movements and soft-cancels the order through its status column. Table and column
 * names come from the schema resolver, so most SQL is assembled at runtime around them, while
 * values are passed as parameters.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using WelmeDex.Application.Data;
using WelmeDex.Application.Invoices;
using WelmeDex.Core.Discounts;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Coordinates invoice editing and cancelling across the order, detail, payment, discount,
/// stock-movement and debt tables. Every write for one call goes through a single connection and
/// transaction, and any failure rolls the whole set back.
/// </summary>
public sealed class RetailInvoiceEditService
{
    /// <summary>
    /// The factory supplies the connection. The resolver maps the actual column names of the order
    /// and detail tables. The three services own variant, stock-movement and debt rows and are
    /// given the same connection and transaction.
    /// </summary>
    private readonly DbConnectionFactory _factory;
    private readonly FirebirdSchemaResolver _schemaResolver;
    private readonly RetailInventoryVariantMovementService _movementService;
    private readonly RetailSalesDataService _salesDataService;
    private readonly RetailDebtDataService _debtDataService;

    public RetailInvoiceEditService(
        DbConnectionFactory factory,
        FirebirdSchemaResolver schemaResolver,
        RetailInventoryVariantMovementService movementService,
        RetailSalesDataService salesDataService,
        RetailDebtDataService debtDataService)
    {
        _factory = factory;
        _schemaResolver = schemaResolver;
        _movementService = movementService;
        _salesDataService = salesDataService;
        _debtDataService = debtDataService;
    }

    /// <summary>
    /// Runs synchronously and returns an already completed task. The steps must run in order: lock
    /// and validate, read the debt and the discount snapshot, swap the lines, price them, check the
    /// total against the prepaid amount, then rewrite everything derived from the total. A throw at
    /// any step leaves the database unchanged because of the rollback below.
    /// </summary>
    public Task<InvoiceEditResult> SaveInvoiceAsync(
        string orderId,
        IReadOnlyList<InvoiceEditLineRequest> lines,
        IReadOnlyList<RetailOrderLineVariantUpdate> variantUpdates,
        bool allowNegativeStock,
        CancellationToken cancellationToken = default)
    {
        // The token is checked only here. It is not passed on, so the database work that follows
        // cannot be cancelled part-way.
        cancellationToken.ThrowIfCancellationRequested();
        orderId = RequireText(orderId, nameof(orderId));
        // Lines with quantity zero or less are dropped during normalizing. A request made only of
        // such lines therefore fails the empty check that follows.
        var normalizedLines = NormalizeLines(lines);
        if (normalizedLines.Count == 0)
        {
            throw new InvalidOperationException("Hóa đơn phải có ít nhất một món.");
        }

        using var connection = _factory.CreateConnection();
        // Both tables are checked on the bare connection before the transaction starts, so a
        // missing table fails before anything is locked.
        EnsurePaymentTable(connection);
        EnsureDiscountSnapshotTable(connection);
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);
        try
        {
            // The order row is locked first and stays locked until commit or rollback. This keeps
            // the status and paid checks valid while the rest of the edit runs. Canceled, missing
            // or unpaid invoices throw here.
            var paidState = LockAndReadPaidInvoice(connection, transaction, orderSchema, orderId);
            // Returns the receivable debt raised by this sales order, or null when the sale had
            // none. Its prepaid amount later limits the new total and drives the payment rows.
            var debt = _debtDataService.GetBySource(connection, transaction, "RECEIVABLE", "SALES_ORDER", orderId);
            // An edit with no stored discount snapshot is refused. Recomputing without the
            // original discount terms could silently change the price.
            var discountSnapshot = ReadLatestDiscountSnapshot(connection, transaction, orderId)
                ?? throw new InvalidOperationException("Hóa đơn này chưa có lưu vết khuyến mãi. Không thể tự tính lại an toàn; vui lòng hủy hóa đơn hoặc xử lý thủ công.");

            // Old lines are cleared before the new set is inserted, so the order ends up with only
            // the submitted lines as active rows.
            DeactivateExistingLines(connection, transaction, detailSchema, orderId);
            foreach (var line in normalizedLines)
            {
                InsertLine(connection, transaction, orderSchema, detailSchema, orderId, paidState.UserExternalId, line);
            }

            var categoryKeys = ReadProductCategoryKeys(connection, transaction, normalizedLines);
            // The business date is used, falling back to the creation time, so a date-limited
            // category discount is judged as of the original sale rather than the moment of
            // editing.
            var pricing = CalculateDiscount(normalizedLines, categoryKeys, discountSnapshot, paidState.BusinessDate ?? paidState.CreatedAt);
            // A one-cent tolerance allows for rounding. With 100000 prepaid, a new total of
            // 99999.995 passes, while 99999 throws.
            if (debt is not null && pricing.Total + 0.01m < debt.InitialPaidAmount)
            {
                throw new InvalidOperationException("Tổng tiền hóa đơn mới không được nhỏ hơn số tiền khách đã trả trước.");
            }

            UpdateOrderTotals(connection, transaction, orderSchema, orderId, pricing);
            // With a debt, only the amount paid up front is recorded as payments and the rest
            // stays as debt. Without a debt, the full new total is recorded as paid.
            ReplacePaymentRows(connection, transaction, orderId, debt?.InitialPaidAmount ?? pricing.Total, paidState.PaymentMethod, DateTimeOffset.Now);
            // Each edit adds a new snapshot row rather than updating the old one.
            // ReadLatestDiscountSnapshot therefore picks this row up on the next edit.
            InsertDiscountSnapshot(connection, transaction, orderId, pricing, discountSnapshot, DateTimeOffset.Now);
            _salesDataService.ReplaceOrderLineVariants(
                connection,
                transaction,
                detailSchema,
                orderId,
                variantUpdates);
            // Stock movements are rebuilt from the variant updates, not from the normalized lines.
            // The two lists are passed separately, and this method does not check that they agree.
            _movementService.ReplaceSalesMovements(
                connection,
                transaction,
                orderId,
                variantUpdates.Select(line => new RetailVariantMovementInput(
                    line.ProductId,
                    line.Quantity,
                    line.UnitPrice,
                    line.VariantId)).ToList(),
                allowNegativeStock);

            // The debt is rewritten with the new total while its party, dates and prepaid amount
            // are kept. For example, a total of 150000 with 100000 prepaid leaves a debt of 50000,
            // and a total below the prepaid amount would give 0, but the earlier check stops that
            // case.
            if (debt is not null)
            {
                _debtDataService.UpsertSourceDebt(connection, transaction, new RetailDebtSourceRequest
                {
                    DebtType = debt.DebtType,
                    PartyType = debt.PartyType,
                    PartyId = debt.PartyId,
                    PartyCode = debt.PartyCode,
                    PartyName = debt.PartyName,
                    PartyPhone = debt.PartyPhone,
                    PartyAddress = debt.PartyAddress,
                    SourceType = debt.SourceType,
                    SourceId = debt.SourceId,
                    SourceNo = debt.SourceNo,
                    DocumentDate = debt.DocumentDate,
                    DueDate = debt.DueDate,
                    SourceTotalAmount = pricing.Total,
                    InitialPaidAmount = debt.InitialPaidAmount,
                    InitialPaymentMethod = debt.InitialPaymentMethod,
                    DebtAmount = Math.Max(0m, pricing.Total - debt.InitialPaidAmount),
                    Note = debt.Note,
                    CreatedBy = paidState.UserExternalId
                });
            }

            transaction.Commit();
            // The returned discount type is the one stored in the snapshot. The amounts all come
            // from the freshly computed pricing.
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
    /// Soft-cancels an invoice. The database must have an order status column, because the row is
    /// marked rather than deleted.
    /// </summary>
    public void CancelInvoice(string orderId, string? canceledBy)
    {
        orderId = RequireText(orderId, nameof(orderId));

        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        if (orderSchema.StatusColumn is null)
        {
            throw new InvalidOperationException("DB không có cột trạng thái hóa đơn để hủy mềm an toàn.");
        }
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);
        try
        {
            // Used only for its lock and checks. Only a paid invoice whose status is 30 can be
            // cancelled, so cancelling twice fails here.
            LockAndReadPaidInvoice(connection, transaction, orderSchema, orderId);
            // The debt is cancelled and the stock movements are removed before the order is
            // marked, all in the same transaction. A failure in the final update therefore undoes
            // the debt and stock changes too.
            _debtDataService.CancelSourceDebt(connection, transaction, "RECEIVABLE", "SALES_ORDER", orderId, canceledBy, "Hủy hóa đơn bán hàng");
            _movementService.DeleteSalesMovements(connection, transaction, orderId);
            MarkInvoiceCanceled(connection, transaction, orderSchema, orderId);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Returns an empty list for null or empty input. Product id and name are trimmed and required,
    /// so a blank value throws ArgumentException. Unit prices are rounded to whole units with
    /// midpoint away from zero and floored at zero: 1234.5 becomes 1235 and -5 becomes 0. Quantity
    /// is not rounded.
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
            var unitPrice = Math.Max(0m, Math.Round(line.UnitPrice, 0, MidpointRounding.AwayFromZero));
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
    /// Reads the order row under a row lock and checks that it can be changed. The accepted status
    /// is 30, and the accepted paid values are 1 or 30. A null paid value reads as 0 and is
    /// rejected.
    /// </summary>
    private static PaidInvoiceState LockAndReadPaidInvoice(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema schema, string orderId)
    {
        // When a column is missing from the schema, a constant or a typed NULL takes its place in
        // the select list. A missing status column therefore always reads as 30 and passes the
        // status check.
        var statusSql = schema.StatusColumn is null ? "30" : schema.StatusColumn;
        var userSql = schema.CreatedByColumn is null ? "CAST(NULL AS VARCHAR(100))" : $"CAST({schema.CreatedByColumn} AS VARCHAR(100))";
        var paymentSql = schema.PaymentMethodColumn is null ? "CAST(NULL AS INTEGER)" : schema.PaymentMethodColumn;
        var businessDateSql = schema.BusinessDateColumn is null ? "CAST(NULL AS TIMESTAMP)" : schema.BusinessDateColumn;
        // The id is compared as VARCHAR(100), so the same query works whether the id column is
        // numeric or text.
        using var command = CreateCommand(connection, transaction, $"""
SELECT {schema.PaidColumn}, {statusSql}, {schema.CreatedAtColumn}, {businessDateSql}, {userSql}, {paymentSql}
FROM TDONHANG
WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id
WITH LOCK
""");
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            throw new InvalidOperationException("Không tìm thấy hóa đơn cần sửa.");
        }
        var paid = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
        var status = reader.IsDBNull(1) ? 30 : Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
        if (status != 30)
        {
            throw new InvalidOperationException("Không thể sửa hóa đơn đã hủy hoặc không còn hiệu lực.");
        }
        if (paid != 1 && paid != 30)
        {
            throw new InvalidOperationException("Chỉ được sửa hóa đơn đã thanh toán.");
        }
        // A null creation time falls back to the current clock. That value can become the
        // effective date for discount rules when the business date is also null.
        var createdAt = reader.IsDBNull(2) ? DateTime.Now : reader.GetDateTime(2);
        DateTime? businessDate = reader.IsDBNull(3) ? null : reader.GetDateTime(3);
        var user = reader.IsDBNull(4) ? string.Empty : (Convert.ToString(reader.GetValue(4), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty);
        // A null payment method becomes Cash. An integer that is not a defined enum value also
        // becomes Cash, through ToPaymentMethod.
        var paymentMethod = reader.IsDBNull(5)
            ? PaymentMethod.Cash
            : ToPaymentMethod(Convert.ToInt32(reader.GetValue(5), CultureInfo.InvariantCulture));
        return new PaidInvoiceState(createdAt, businessDate, user, paymentMethod);
    }

    /// <summary>
    /// Returns the newest discount snapshot for the order, ordered by APPLIEDAT descending, or null
    /// when none exists. Null text reads as empty, null numbers as 0, a null type as NONE, and each
    /// apply flag is true only when it is non-null and nonzero.
    /// </summary>
    private static DiscountSnapshot? ReadLatestDiscountSnapshot(FbConnection connection, FbTransaction transaction, string orderId)
    {
        using var command = CreateCommand(connection, transaction, """
SELECT FIRST 1
    DISCOUNTTYPE, DISCOUNTPERCENT, DISCOUNTAMOUNT, SUBTOTAL, ELIGIBLESUBTOTAL,
    TOTALAFTERDISCOUNT, APPLY_FOOD, APPLY_DRINK, APPLY_OTHER, STARTDATE, ENDDATE, NOTE, SETTINGS_SNAPSHOT
FROM WELMEDEX_ORDER_DISCOUNT
WHERE ORDERID = @orderId
ORDER BY APPLIEDAT DESC
""");
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        // The type is trimmed and upper-cased so that the exact comparisons in CalculateDiscount
        // match whatever case was stored.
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
    /// Chooses among three pricing rules based on the stored type. CATEGORY rebuilds the discount
    /// settings from the snapshot. MANUAL reapplies the stored amount. Any other type, including
    /// NONE, gives no discount and an eligible subtotal of 0.
    /// </summary>
    private static DiscountBreakdown CalculateDiscount(
        IReadOnlyList<InvoiceEditLineRequest> lines,
        IReadOnlyDictionary<string, string> categoryKeys,
        DiscountSnapshot snapshot,
        DateTime effectiveTime)
    {
        var discountLines = lines.Select(line => new DiscountableLine(line.LineTotal, line.ProductType)).ToArray();
        // The subtotal sums line totals with negatives counted as zero, then rounds to whole
        // units. For example, lines of 50000 and -2000 give 50000.
        var subtotal = Math.Round(discountLines.Sum(line => Math.Max(0m, line.LineTotal)), 0, MidpointRounding.AwayFromZero);
        if (snapshot.DiscountType == "CATEGORY")
        {
            // Discounting is forced on with a 100 percent cap, so the stored percent is applied as
            // it was recorded. Stored start and end dates are cut to the day before the
            // calculators compare them with the effective time.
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
            // When the snapshot JSON carries per-category settings, lines are priced by each
            // product's category key, and a product with no key uses an empty string. Otherwise
            // the product-type calculator is used.
            if (TryReadCategoryDiscountSettings(snapshot.SettingsSnapshot, out var categorySettings))
            {
                var categoryLines = lines.Select(line => new RetailCategoryDiscountLine(
                    line.LineTotal,
                    categoryKeys.GetValueOrDefault(line.ProductId) ?? string.Empty));
                return RetailCategoryDiscountCalculator.Calculate(categoryLines, settings, categorySettings, now: effectiveTime);
            }
            return DiscountCalculator.Calculate(discountLines, settings, now: effectiveTime);
        }
        if (snapshot.DiscountType == "MANUAL")
        {
            // The stored amount is rounded and clamped to the new subtotal. For example, with a
            // subtotal of 200000 and 50000 stored, the result is 25.00 percent and a total of
            // 150000. If the subtotal drops to 30000, the discount becomes 30000, the total 0 and
            // the percent 100.
            var discount = Math.Clamp(Math.Round(snapshot.DiscountAmount, 0, MidpointRounding.AwayFromZero), 0m, subtotal);
            var percent = subtotal <= 0 ? 0m : Math.Round(discount * 100m / subtotal, 2, MidpointRounding.AwayFromZero);
            return new DiscountBreakdown(subtotal, subtotal, discount, Math.Max(0m, subtotal - discount), percent, false, true,
                discount > 0 ? "Áp dụng lại giảm giá thủ công đã lưu." : "Không có giảm giá.", snapshot.Note);
        }
        return new DiscountBreakdown(subtotal, 0m, 0m, subtotal, 0m, false, true, "Không có giảm giá.", string.Empty);
    }

    /// <summary>
    /// Maps each product id to a normalized category key. When the product table lacks a known id
    /// column or group column, it returns an empty map, and every line then falls back to an empty
    /// key.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadProductCategoryKeys(
        FbConnection connection,
        FbTransaction transaction,
        IEnumerable<InvoiceEditLineRequest> lines)
    {
        // Candidate column names are tried in the listed order, and the first one found in the
        // table is used.
        var idColumn = FirstExistingColumn(connection, transaction, "DMATHANG",
            "MAMATHANG", "AUTOID", "MAMON", "ID");
        var groupColumn = FirstExistingColumn(connection, transaction, "DMATHANG",
            "DNHOMMATHANGID", "MANHOMMATHANG", "MANHOM", "NHOMID", "DANHMUCID", "CATEGORYID");
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (idColumn is null || groupColumn is null)
        {
            return result;
        }
        // Ids are trimmed, blank ids are skipped, and duplicates are removed without regard to
        // case. Each remaining id costs one query.
        foreach (var productId in lines.Select(line => line.ProductId.Trim()).Where(id => id.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            using var command = CreateCommand(connection, transaction,
                $"SELECT FIRST 1 CAST({groupColumn} AS VARCHAR(100)) FROM DMATHANG WHERE CAST({idColumn} AS VARCHAR(100)) = @id");
            command.Parameters.Add("@id", FbDbType.VarChar).Value = productId;
            // Convert.ToString turns a missing row or a NULL group into an empty string before
            // NormalizeCategoryKey is applied.
            result[productId] = RetailCategoryDiscountSettings.NormalizeCategoryKey(Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture));
        }
        return result;
    }

    /// <summary>
    /// Searches snapshot JSON for per-category settings in this order: a root CategorySettings
    /// object, a root SettingsSnapshot string parsed as JSON, then a Source object's
    /// SettingsSnapshot string or the Source object itself. Depths 0 to 5 are searched, and
    /// anything deeper returns false. Invalid JSON or a non-object Source raises an exception,
    /// which is caught and gives false with default settings.
    /// </summary>
    private static bool TryReadCategoryDiscountSettings(string settingsSnapshot, out RetailCategoryDiscountSettings settings, int depth = 0)
    {
        settings = new RetailCategoryDiscountSettings();
        if (depth > 5 || string.IsNullOrWhiteSpace(settingsSnapshot))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(settingsSnapshot);
            if (document.RootElement.TryGetProperty("CategorySettings", out var categoryElement)
                && categoryElement.ValueKind == JsonValueKind.Object)
            {
                // A CategorySettings object that deserializes to null still counts as found, and
                // default settings are returned.
                settings = JsonSerializer.Deserialize<RetailCategoryDiscountSettings>(categoryElement.GetRawText())?.Normalize() ?? new RetailCategoryDiscountSettings();
                return true;
            }
            if (document.RootElement.TryGetProperty("SettingsSnapshot", out var nestedSettingsElement)
                && nestedSettingsElement.ValueKind == JsonValueKind.String
                && TryReadCategoryDiscountSettings(nestedSettingsElement.GetString()!, out settings, depth + 1))
            {
                return true;
            }
            if (document.RootElement.TryGetProperty("Source", out var sourceElement))
            {
                if (sourceElement.TryGetProperty("SettingsSnapshot", out var sourceSettingsElement)
                    && sourceSettingsElement.ValueKind == JsonValueKind.String
                    && TryReadCategoryDiscountSettings(sourceSettingsElement.GetString()!, out settings, depth + 1))
                {
                    return true;
                }
                return TryReadCategoryDiscountSettings(sourceElement.GetRawText(), out settings, depth + 1);
            }
            return false;
        }
        catch
        {
            settings = new RetailCategoryDiscountSettings();
            return false;
        }
    }

    /// <summary>
    /// Returns the shop settings held in the snapshot, or defaults when none can be read.
    /// </summary>
    private static ShopSettings ReadSettingsSnapshot(DiscountSnapshot snapshot)
    {
        return ReadSettingsSnapshotJson(snapshot.SettingsSnapshot);
    }

    /// <summary>
    /// Uses the same unwrapping order as TryReadCategoryDiscountSettings. A level is taken as
    /// ShopSettings when its root has either inventory property. Snapshots written by
    /// BuildEditSnapshot put those flags at the root, so they match on the first step.
    /// </summary>
    private static ShopSettings ReadSettingsSnapshotJson(string settingsSnapshot, int depth = 0)
    {
        if (depth > 5 || string.IsNullOrWhiteSpace(settingsSnapshot))
        {
            return new ShopSettings();
        }
        try
        {
            using var document = JsonDocument.Parse(settingsSnapshot);
            if (document.RootElement.TryGetProperty("InventoryManagementEnabled", out _) ||
                document.RootElement.TryGetProperty("AllowNegativeInventorySale", out _))
            {
                // The whole JSON text at this level is deserialized, so any root property whose
                // name matches a ShopSettings property is filled, not just the two that were
                // probed.
                return JsonSerializer.Deserialize<ShopSettings>(settingsSnapshot) ?? new ShopSettings();
            }
            if (document.RootElement.TryGetProperty("SettingsSnapshot", out var nestedSettingsElement)
                && nestedSettingsElement.ValueKind == JsonValueKind.String)
            {
                return ReadSettingsSnapshotJson(nestedSettingsElement.GetString()!, depth + 1);
            }
            if (document.RootElement.TryGetProperty("Source", out var sourceElement))
            {
                if (sourceElement.TryGetProperty("SettingsSnapshot", out var sourceSettingsElement)
                    && sourceSettingsElement.ValueKind == JsonValueKind.String)
                {
                    return ReadSettingsSnapshotJson(sourceSettingsElement.GetString()!, depth + 1);
                }
                return ReadSettingsSnapshotJson(sourceElement.GetRawText(), depth + 1);
            }
            return new ShopSettings();
        }
        catch
        {
            return new ShopSettings();
        }
    }

    /// <summary>
    /// With a status column, old lines are soft-disabled by setting it to 0 and stay in the table.
    /// Without one, they are deleted.
    /// </summary>
    private static void DeactivateExistingLines(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        string orderId)
    {
        if (schema.StatusColumn is not null)
        {
            using var update = CreateCommand(connection, transaction,
                $"UPDATE TDONHANGCHITIET SET {schema.StatusColumn} = 0 WHERE CAST({schema.OrderIdColumn} AS VARCHAR(100)) = @id");
            update.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
            update.ExecuteNonQuery();
            return;
        }

        using var delete = CreateCommand(connection, transaction,
            $"DELETE FROM TDONHANGCHITIET WHERE CAST({schema.OrderIdColumn} AS VARCHAR(100)) = @id");
        delete.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        delete.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts one detail row. Optional columns are added only when the resolved schema has them,
    /// so the same code fits several table layouts.
    /// </summary>
    private static void InsertLine(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema orderSchema,
        ResolvedOrderDetailSchema detailSchema,
        string orderId,
        string? userExternalId,
        InvoiceEditLineRequest line)
    {
        // Columns and value placeholders are appended in pairs, so index i in one list always
        // matches index i in the other. Any new optional column must be added to both lists and
        // given a parameter below.
        var columns = new List<string> { detailSchema.IdColumn, detailSchema.OrderIdColumn, detailSchema.ProductIdColumn, detailSchema.ProductNameColumn, detailSchema.QuantityColumn, detailSchema.UnitPriceColumn };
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
            // The status is written as the literal 30, so it needs no parameter.
            values.Add("30");
        }
        if (detailSchema.UserIdColumn is not null)
        {
            columns.Add(detailSchema.UserIdColumn);
            values.Add("@userId");
        }

        using var command = CreateCommand(connection, transaction,
            $"INSERT INTO TDONHANGCHITIET ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})");
        // Each line gets a new upper-case GUID as its row id, so inserting the same product twice
        // never reuses an id.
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
            // A blank note is stored as NULL rather than an empty string.
            command.Parameters.Add("@note", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(line.Note) ? DBNull.Value : line.Note.Trim();
        }
        if (detailSchema.UserIdColumn is not null)
        {
            // The user value is written as text or as an integer, depending on the column type. A
            // non-numeric value written to an integer column becomes 0.
            AddStringOrInt(command, "@userId", ResolveUserValue(userExternalId), detailSchema.UserIdIsText);
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes the new total and discount and the modification time, using only the columns the
    /// order table has. With none of them present, nothing is executed.
    /// </summary>
    private static void UpdateOrderTotals(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId,
        DiscountBreakdown pricing)
    {
        var assignments = new List<string>();
        if (schema.TotalColumn is not null) assignments.Add($"{schema.TotalColumn} = @total");
        if (schema.DiscountColumn is not null) assignments.Add($"{schema.DiscountColumn} = @discount");
        if (schema.ModifiedColumn is not null) assignments.Add($"{schema.ModifiedColumn} = CURRENT_TIMESTAMP");
        if (assignments.Count == 0) return;
        using var command = CreateCommand(connection, transaction,
            $"UPDATE TDONHANG SET {string.Join(", ", assignments)} WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id");
        if (schema.TotalColumn is not null) command.Parameters.Add("@total", FbDbType.Decimal).Value = pricing.Total;
        if (schema.DiscountColumn is not null) command.Parameters.Add("@discount", FbDbType.Decimal).Value = pricing.DiscountAmount;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks the order with status 0 and refreshes the modification time when that column exists.
    /// It expects a status column, which CancelInvoice checks before calling.
    /// </summary>
    private static void MarkInvoiceCanceled(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId)
    {
        var assignments = new List<string>
        {
            $"{schema.StatusColumn} = 0"
        };
        if (schema.ModifiedColumn is not null)
        {
            assignments.Add($"{schema.ModifiedColumn} = CURRENT_TIMESTAMP");
        }
        if (schema.NoteColumn is not null)
        {
            // When the existing note is NULL, the concatenation with a newline is NULL, and
            // COALESCE turns it into an empty string. The note then becomes just the cancel text.
            // Otherwise the cancel text goes on a new line after the existing note.
            assignments.Add($"{schema.NoteColumn} = COALESCE({schema.NoteColumn} || ASCII_CHAR(10), '') || @cancelNote");
        }

        using var command = CreateCommand(connection, transaction, $"""
UPDATE TDONHANG
SET {string.Join(", ", assignments)}
WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id
""");
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        if (schema.NoteColumn is not null)
        {
            command.Parameters.Add("@cancelNote", FbDbType.VarChar).Value = $"Hủy hóa đơn lúc {DateTime.Now:dd/MM/yyyy HH:mm}";
        }
        // Exactly one order row must change, or the method throws, which rolls back the debt and
        // stock changes made before it.
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("Không thể cập nhật trạng thái hóa đơn.");
        }
    }

    /// <summary>
    /// Replaces the payment rows so they sum to the given amount while keeping the existing split
    /// between methods. When no rows exist, one row with the fallback method is assumed. All old
    /// rows are deleted before the new ones are inserted.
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
        var allocations = AllocatePayments(existing, total);
        using (var delete = CreateCommand(connection, transaction, "DELETE FROM WELMEDEX_PAYMENT WHERE ORDERID = @orderId"))
        {
            delete.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            delete.ExecuteNonQuery();
        }
        foreach (var row in allocations)
        {
            using var insert = CreateCommand(connection, transaction, """
INSERT INTO WELMEDEX_PAYMENT (PAYMENTID, ORDERID, METHOD, AMOUNT, CREATEDAT)
VALUES (@paymentId, @orderId, @method, @amount, @createdAt)
""");
            insert.Parameters.Add("@paymentId", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
            insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            insert.Parameters.Add("@method", FbDbType.VarChar).Value = row.Method;
            insert.Parameters.Add("@amount", FbDbType.Decimal).Value = row.Amount;
            insert.Parameters.Add("@createdAt", FbDbType.TimeStamp).Value = modifiedAt.DateTime;
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads existing payments in creation order, with the id as a tie-break, so the last row,
    /// which absorbs any rounding, is predictable. A null method reads as cash and a null amount as
    /// 0.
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
    /// Splits the new total across the existing methods in proportion to their old amounts. For
    /// example, cash 60000 and card 40000 with a new total of 150000 give cash round(150000 × 60000
    /// / 100000) = 90000, and card, being last, gets the remaining 60000. With one row or a total
    /// of zero or less, a single row takes the whole total.
    /// </summary>
    private static IReadOnlyList<ExistingPayment> AllocatePayments(IReadOnlyList<ExistingPayment> existing, decimal total)
    {
        if (existing.Count <= 1 || total <= 0)
        {
            return new[] { new ExistingPayment(existing.FirstOrDefault()?.Method ?? "cash", total) };
        }
        // Negative old amounts count as zero in the base. Their share is computed as negative and
        // then clamped to 0 in the loop.
        var oldTotal = existing.Sum(row => Math.Max(0m, row.Amount));
        if (oldTotal <= 0)
        {
            return new[] { new ExistingPayment(existing[0].Method, total) };
        }
        var rows = new List<ExistingPayment>();
        var remaining = total;
        for (var i = 0; i < existing.Count; i++)
        {
            // The last row takes whatever is left, so rounding on earlier rows never makes the sum
            // differ from the total.
            var amount = i == existing.Count - 1
                ? remaining
                : Math.Round(total * existing[i].Amount / oldTotal, 0, MidpointRounding.AwayFromZero);
            amount = Math.Max(0m, amount);
            remaining -= amount;
            rows.Add(new ExistingPayment(existing[i].Method, amount));
        }
        return rows;
    }

    /// <summary>
    /// Records the recomputed pricing as a new discount row. The discount type, apply flags and
    /// dates are copied from the snapshot that was reused, with dates cut to the day. The note
    /// comes from the pricing result, and a blank note is stored as NULL.
    /// </summary>
    private static void InsertDiscountSnapshot(
        FbConnection connection,
        FbTransaction transaction,
        string orderId,
        DiscountBreakdown pricing,
        DiscountSnapshot source,
        DateTimeOffset appliedAt)
    {
        using var command = CreateCommand(connection, transaction, """
INSERT INTO WELMEDEX_ORDER_DISCOUNT (
    ID, ORDERID, DISCOUNTTYPE, DISCOUNTPERCENT, DISCOUNTAMOUNT, SUBTOTAL,
    ELIGIBLESUBTOTAL, TOTALAFTERDISCOUNT, APPLY_FOOD, APPLY_DRINK, APPLY_OTHER,
    STARTDATE, ENDDATE, NOTE, APPLIEDAT, SETTINGS_SNAPSHOT)
VALUES (
    @id, @orderId, @discountType, @discountPercent, @discountAmount, @subtotal,
    @eligibleSubtotal, @totalAfterDiscount, @applyFood, @applyDrink, @applyOther,
    @startDate, @endDate, @note, @appliedAt, @snapshot)
""");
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
        command.Parameters.Add("@startDate", FbDbType.TimeStamp).Value = source.StartDate is DateTime startDate ? startDate.Date : DBNull.Value;
        command.Parameters.Add("@endDate", FbDbType.TimeStamp).Value = source.EndDate is DateTime endDate ? endDate.Date : DBNull.Value;
        command.Parameters.Add("@note", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(pricing.DiscountNote) ? DBNull.Value : pricing.DiscountNote.Trim();
        command.Parameters.Add("@appliedAt", FbDbType.TimeStamp).Value = appliedAt.DateTime;
        command.Parameters.Add("@snapshot", FbDbType.VarChar).Value = BuildEditSnapshot(source, pricing);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds the JSON stored with the new snapshot row. The source snapshot is nested under Source
    /// with its own settings JSON blanked, so snapshots do not grow with each edit. Category
    /// settings and the inventory flags are lifted to the root, where both readers find them on
    /// their first check.
    /// </summary>
    private static string BuildEditSnapshot(DiscountSnapshot source, DiscountBreakdown pricing)
    {
        var settings = ReadSettingsSnapshot(source);
        var hasCategorySettings = TryReadCategoryDiscountSettings(source.SettingsSnapshot, out var categorySettings);
        var json = JsonSerializer.Serialize(new
        {
            Source = source with { SettingsSnapshot = string.Empty },
            CategorySettings = hasCategorySettings ? categorySettings : null,
            settings.InventoryManagementEnabled,
            settings.AllowNegativeInventorySale,
            pricing.Subtotal,
            pricing.EligibleSubtotal,
            pricing.DiscountAmount,
            pricing.Total,
            pricing.DiscountPercent,
            pricing.Status,
            EditedAt = DateTime.Now
        });
        // The JSON is cut to 4000 characters. A cut string is no longer valid JSON, so on a later
        // edit both readers hit a parse error and fall back to defaults.
        return json.Length <= 4000 ? json : json[..4000];
    }

    private static void EnsurePaymentTable(FbConnection connection)
    {
        if (!HasTable(connection, "WELMEDEX_PAYMENT"))
        {
            throw new InvalidOperationException("DB không đúng phiên bản: thiếu bảng WELMEDEX_PAYMENT.");
        }
    }

    private static void EnsureDiscountSnapshotTable(FbConnection connection)
    {
        if (!HasTable(connection, "WELMEDEX_ORDER_DISCOUNT"))
        {
            throw new InvalidOperationException("DB không đúng phiên bản: thiếu bảng WELMEDEX_ORDER_DISCOUNT.");
        }
    }

    /// <summary>
    /// Looks up a user table by its upper-cased name. The query runs on the connection without a
    /// transaction, and system tables are excluded by the flag check.
    /// </summary>
    private static bool HasTable(FbConnection connection, string table)
    {
        using var command = connection.CreateCommand();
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
    /// Returns the first candidate column that exists in the table, upper-cased, or null when none
    /// does. Firebird pads system names, so both sides are trimmed before comparing.
    /// </summary>
    private static string? FirstExistingColumn(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            using var command = CreateCommand(connection, transaction, """
SELECT FIRST 1 1
FROM RDB$RELATION_FIELDS
WHERE TRIM(RDB$RELATION_NAME) = @tableName
  AND TRIM(RDB$FIELD_NAME) = @columnName
""");
            command.Parameters.Add("@tableName", FbDbType.VarChar).Value = table.Trim().ToUpperInvariant();
            command.Parameters.Add("@columnName", FbDbType.VarChar).Value = candidate.Trim().ToUpperInvariant();
            if (command.ExecuteScalar() is not null)
            {
                return candidate.Trim().ToUpperInvariant();
            }
        }
        return null;
    }

    /// <summary>
    /// Checks the system index table for an index of the given name, matched upper-case.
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
    /// Adds the parameter as VARCHAR when the column is text. Otherwise it adds an INTEGER, using 0
    /// for any value that does not parse as an integer.
    /// </summary>
    private static void AddStringOrInt(FbCommand command, string name, string value, bool isText)
    {
        if (isText)
        {
            command.Parameters.Add(name, FbDbType.VarChar).Value = value;
            return;
        }
        command.Parameters.Add(name, FbDbType.Integer).Value = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
            ? number
            : 0;
    }

    /// <summary>
    /// Uses the trimmed user id when one is present. Otherwise it uses the empty GUID formatted
    /// upper-case.
    /// </summary>
    private static string ResolveUserValue(string? userExternalId)
    {
        return !string.IsNullOrWhiteSpace(userExternalId) ? userExternalId.Trim() : Guid.Empty.ToString("D").ToUpperInvariant();
    }

    private static PaymentMethod ToPaymentMethod(int value)
    {
        return Enum.IsDefined(typeof(PaymentMethod), value) ? (PaymentMethod)value : PaymentMethod.Cash;
    }

    /// <summary>
    /// Cash, card and transfer map to fixed lower-case codes. Any other enum member becomes its
    /// lower-cased name.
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
    /// Binds every command to the shared transaction, so its reads see and its writes join the same
    /// uncommitted work. The caller owns and disposes the command.
    /// </summary>
    private static FbCommand CreateCommand(FbConnection connection, FbTransaction transaction, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }

    /// <summary>
    /// Rejects null, empty or whitespace text with ArgumentException and returns the value trimmed.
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
    /// Holds the values read from the locked order row. Only the business date can be null, since
    /// the others get fallbacks while reading.
    /// </summary>
    private sealed record PaidInvoiceState(DateTime CreatedAt, DateTime? BusinessDate, string UserExternalId, PaymentMethod PaymentMethod);
    private sealed record ExistingPayment(string Method, decimal Amount);
    /// <summary>
    /// Mirrors one row of the discount table in the order it is selected. SettingsSnapshot is kept
    /// as raw JSON text and parsed only when needed.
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
