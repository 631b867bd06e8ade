/*
 * Settles a retail POS order by recomputing its price from the stored detail lines, checking the
 * paid amount against that total, and then writing stock movements, the order's completed state, a
 * payment row, a discount snapshot and, for debt sales, a receivable. CompleteSale opens one
 * Firebird transaction and passes it to every helper and to the movement and debt services, so all
 * of these writes commit together or roll back together. The order row is locked before anything
 * is read, and the amount and customer checks run before the first write. Column names are probed
 * or resolved at runtime, so the same SQL works across different TDONHANG and DMATHANG layouts.
 */
using System.Globalization;
using System.Text.Json;
using WelmeDex.Application.Data;
using WelmeDex.Application.Payments;
using WelmeDex.Core.Discounts;
using WelmeDex.Core.Models;
using WelmeDex.Core.Enums;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Atomic completion path for the local Retail desktop POS.
/// Stock movement, order status, payment rows and debt are written in one transaction.
/// </summary>
public sealed class RetailSaleSettlementService
{
    /// <summary>
    /// Value written into the order's paid column on completion. LockOpenOrder accepts only orders
    /// whose paid column is 0, so once this is committed the same order is rejected on a second
    /// settlement.
    /// </summary>
    private const int CompletedStatus = 30;
    /// <summary>
    /// Checked with EnsureTable before the transaction opens; ReadCustomerSnapshot spells the same
    /// table name inline in its SQL.
    /// </summary>
    private const string OrderInfoTable = "WELMEDEX_RETAIL_ORDER_INFO";

    private readonly DbConnectionFactory _factory;
    private readonly FirebirdSchemaResolver _schemaResolver;
    private readonly RetailInventoryVariantMovementService _movementService;
    private readonly RetailDebtDataService _debtService;

    public RetailSaleSettlementService(
        DbConnectionFactory factory,
        FirebirdSchemaResolver schemaResolver,
        RetailInventoryVariantMovementService movementService,
        RetailDebtDataService debtService)
    {
        _factory = factory;
        _schemaResolver = schemaResolver;
        _movementService = movementService;
        _debtService = debtService;
    }

    /// <summary>
    /// The token is checked once before scheduling. Task.Run only uses it to skip starting the
    /// work, so cancelling after CompleteSale has begun does not stop the database writes.
    /// </summary>
    public Task<PaymentResult> CompleteSaleAsync(
        RetailSaleSettlementRequest request,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => CompleteSale(request), cancellationToken);
    }

    public PaymentResult CompleteSale(RetailSaleSettlementRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The trimmed id is the one used in every query and stored in every written row, so
        // surrounding spaces in the request never reach the database.
        string orderId = RequireText(request.OrderId, "Mã đơn hàng");
        // Both services prepare their schema before this connection opens, so the settlement
        // transaction below contains only data changes.
        _movementService.EnsureSchema();
        _debtService.EnsureSchema();

        using FbConnection connection = _factory.CreateConnection();
        // All three tables are required before the transaction starts, because later steps delete
        // from and insert into them without checking that they exist.
        EnsureTable(connection, "WELMEDEX_PAYMENT");
        EnsureTable(connection, "WELMEDEX_ORDER_DISCOUNT");
        EnsureTable(connection, OrderInfoTable);
        // Resolved outside the transaction; the returned column names are spliced directly into
        // the SQL text of LockOpenOrder, ReadPricingLines and CompleteOrder.
        ResolvedOrderSchema orderSchema = _schemaResolver.ResolveOrder(connection);
        ResolvedOrderDetailSchema detailSchema = _schemaResolver.ResolveOrderDetail(connection);

        using FbTransaction transaction = connection.BeginTransaction();
        try
        {
            // The lock comes first, so the price, status and customer reads below see the order
            // row as this transaction holds it.
            LockOpenOrder(connection, transaction, orderSchema, orderId);
            List<RetailPricingLine> pricingLines = ReadPricingLines(connection, transaction, detailSchema, orderId);
            // Rejects an order with no counted lines before any pricing, and so before any write.
            if (pricingLines.Count == 0)
            {
                throw new InvalidOperationException("Đơn hàng chưa có sản phẩm.");
            }

            // The price is rebuilt from the stored lines rather than trusted from the caller; only
            // the discount settings and the manual discount amount come from the request.
            DiscountBreakdown pricing = RetailCategoryDiscountCalculator.Calculate(
                pricingLines.Select(line => new RetailCategoryDiscountLine(line.LineTotal, line.CategoryKey)),
                request.DiscountSettings,
                request.CategoryDiscountSettings,
                request.DiscountAmount,
                DateTime.Now);

            decimal total = pricing.Total;
            // A negative paid amount is treated as 0. With a total of 100.00, paid 100.01 passes
            // this check and 100.02 is rejected; the 0.01 tolerance absorbs rounding.
            decimal paid = Math.Max(0m, request.PaidAmount);
            if (paid > total + 0.01m)
            {
                throw new InvalidOperationException("Số tiền khách thanh toán trước không được vượt quá tổng hóa đơn.");
            }

            // A full-payment sale must match the total within 0.01, so with a total of 100.00,
            // paid 99.99 passes and 99.98 is rejected.
            if (!request.IsDebtSale && Math.Abs(paid - total) > 0.01m)
            {
                throw new InvalidOperationException("Hóa đơn thanh toán đủ phải thu đúng tổng tiền.");
            }

            // Only debt sales carry a remainder: total 500 with paid 200 gives a debt of 300, and
            // a non-debt sale always gets 0.
            decimal debtAmount = request.IsDebtSale ? Math.Max(0m, total - paid) : 0m;
            RetailCustomerSnapshot customer = ReadCustomerSnapshot(connection, transaction, orderId);
            // A debt larger than the tolerance needs a customer id. ReadCustomerSnapshot returns
            // empty fields when no info row exists, and that also triggers this error.
            if (debtAmount > 0.01m && string.IsNullOrWhiteSpace(customer.Id))
            {
                throw new InvalidOperationException("Bán công nợ bắt buộc phải chọn hoặc tạo khách hàng.");
            }

            // Stock is moved from request.InventoryLines, not from the detail rows read above. The
            // caller's AllowNegativeStock flag is passed through unchanged.
            _movementService.ReplaceSalesMovements(
                connection,
                transaction,
                orderId,
                request.InventoryLines,
                request.AllowNegativeStock);

            // Change is the cash handed over minus the amount applied to the order, floored at 0.
            // For example, cash 250 against paid 200 gives 50, and on a debt sale with paid 0 the
            // whole cash amount counts as change.
            CompleteOrder(
                connection,
                transaction,
                orderSchema,
                orderId,
                total,
                request.PaymentMethod,
                pricing.DiscountAmount,
                request.CashReceived,
                Math.Max(0m, request.CashReceived - paid),
                DateTime.Now);
            // Each step reads DateTime.Now on its own, so the timestamps on the order, payment and
            // discount rows can differ slightly.
            ReplacePayments(connection, transaction, orderId, request.PaymentMethod, paid, DateTime.Now);
            // The pricing that was just used for the order total is stored, so the snapshot and
            // the order row describe the same computation.
            ReplaceDiscountSnapshot(
                connection,
                transaction,
                orderId,
                pricing,
                request.DiscountSettings,
                request.CategoryDiscountSettings,
                DateTime.Now);

            // The receivable is written only when a real remainder exists. Any amount paid up
            // front is passed as the initial payment, with a method code only when it exceeds
            // 0.01.
            if (debtAmount > 0.01m)
            {
                _debtService.UpsertSourceDebt(connection, transaction, new RetailDebtSourceRequest
                {
                    DebtType = "RECEIVABLE",
                    PartyType = "CUSTOMER",
                    PartyId = customer.Id,
                    PartyName = customer.Name,
                    PartyPhone = customer.Phone,
                    PartyAddress = customer.Address,
                    SourceType = "SALES_ORDER",
                    SourceId = orderId,
                    SourceNo = orderId,
                    DocumentDate = DateTime.Now,
                    DueDate = request.DueDate,
                    DebtAmount = debtAmount,
                    SourceTotalAmount = total,
                    InitialPaidAmount = paid,
                    InitialPaymentMethod = paid > 0.01m
                        ? RetailDebtDataService.ToPaymentMethodCode(request.PaymentMethod)
                        : string.Empty,
                    Note = request.DebtNote,
                    CreatedBy = request.CreatedBy
                });
            }

            // Commit happens only after every write has succeeded; the result below is built from
            // values already computed, with no further database access.
            transaction.Commit();
            DateTimeOffset completedOffset = DateTimeOffset.Now;
            // Matches ReplacePayments: at most one payment line, and none when the amount paid is
            // within the tolerance of zero.
            PaymentLine[] paymentLines = paid > 0.01m
                ? [new PaymentLine(request.PaymentMethod, paid)]
                : [];
            return new PaymentResult(
                orderId,
                pricing.Subtotal,
                total,
                pricing.DiscountAmount,
                pricing.EligibleSubtotal,
                pricing.DiscountPercent,
                paid,
                paymentLines,
                completedOffset,
                request.CashReceived,
                Math.Max(0m, request.CashReceived - paid),
                pricing.DiscountNote);
        }
        catch
        {
            // Any failure, including the validation exceptions above, undoes every write made in
            // this transaction before the exception is rethrown to the caller.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Rejects unknown orders and orders already settled. WITH LOCK locks the selected row inside
    /// the transaction before CompleteOrder updates it.
    /// </summary>
    private static void LockOpenOrder(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId)
    {
        using FbCommand command = CreateCommand(
            connection,
            transaction,
            $"SELECT {schema.PaidColumn} FROM TDONHANG WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id WITH LOCK");
        // The id column is cast to VARCHAR(100) so the text order id matches whether the column is
        // numeric or character.
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        object? status = command.ExecuteScalar();
        // No row, or a NULL paid value, is reported as order not found.
        if (status is null or DBNull)
        {
            throw new InvalidOperationException("Không tìm thấy đơn hàng.");
        }

        // Any value other than 0, not only CompletedStatus, is treated as already completed.
        if (Convert.ToInt32(status, CultureInfo.InvariantCulture) != 0)
        {
            throw new InvalidOperationException("Đơn hàng đã được hoàn tất trước đó.");
        }
    }

    private static List<RetailPricingLine> ReadPricingLines(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        string orderId)
    {
        // Candidates are tried in the listed order and the first column that exists wins; null
        // means DMATHANG has none of them.
        string? productKeyColumn = FirstExistingColumn(connection, transaction, "DMATHANG",
            "MAMATHANG", "AUTOID", "MAMON", "ID");
        string? categoryColumn = FirstExistingColumn(connection, transaction, "DMATHANG",
            "DNHOMMATHANGID", "MANHOMMATHANG", "MANHOM", "NHOMID", "DANHMUCID", "CATEGORYID");
        // Without both a product key and a category column, every line gets an empty category key
        // instead of failing the query.
        string categoryExpression = productKeyColumn is null || categoryColumn is null
            ? "CAST('' AS VARCHAR(100))"
            : $"CAST(m.{categoryColumn} AS VARCHAR(100))";
        // A LEFT JOIN keeps detail lines whose product is missing from DMATHANG; their category
        // comes back NULL and ReadText turns it into an empty string.
        string productJoin = productKeyColumn is null
            ? string.Empty
            : $"LEFT JOIN DMATHANG m ON CAST(m.{productKeyColumn} AS VARCHAR(100)) = CAST(ct.{schema.ProductIdColumn} AS VARCHAR(100))";
        // Without a stored line total, the total is derived as quantity times unit price, for
        // example 3 × 12.50 = 37.50.
        string lineTotalExpression = schema.LineTotalColumn is null
            ? $"ct.{schema.QuantityColumn} * ct.{schema.UnitPriceColumn}"
            : $"ct.{schema.LineTotalColumn}";
        // When the detail table has a status column, only lines with status 30 are priced; without
        // that column, every line of the order counts.
        string statusPredicate = schema.StatusColumn is null ? string.Empty :
            $"AND ct.{schema.StatusColumn} = 30";

        using FbCommand command = CreateCommand(
            connection,
            transaction,
            $"""
            SELECT COALESCE({lineTotalExpression}, 0), {categoryExpression}
            FROM TDONHANGCHITIET ct
            {productJoin}
            WHERE CAST(ct.{schema.OrderIdColumn} AS VARCHAR(100)) = @id
              {statusPredicate}
            """);
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        var result = new List<RetailPricingLine>();
        using FbDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            // A NULL line total, for example from a NULL quantity in the product expression, is
            // already turned into 0 by COALESCE; the IsDBNull check repeats that guard.
            result.Add(new RetailPricingLine(
                reader.IsDBNull(0) ? 0m : Convert.ToDecimal(reader.GetValue(0), CultureInfo.InvariantCulture),
                ReadText(reader, 1)));
        }
        return result;
    }

    private static RetailCustomerSnapshot ReadCustomerSnapshot(
        FbConnection connection,
        FbTransaction transaction,
        string orderId)
    {
        using FbCommand command = CreateCommand(
            connection,
            transaction,
            """
            SELECT CUSTOMER_ID, CUSTOMER_NAME, CUSTOMER_PHONE, CUSTOMER_ADDRESS
            FROM WELMEDEX_RETAIL_ORDER_INFO
            WHERE ORDER_ID = @orderId
            """);
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        using FbDataReader reader = command.ExecuteReader();
        // Only the first matching row is used. When no row exists, an all-empty snapshot is
        // returned instead of throwing, and CompleteSale decides whether that is acceptable.
        return reader.Read()
            ? new RetailCustomerSnapshot(
                ReadText(reader, 0),
                ReadText(reader, 1),
                ReadText(reader, 2),
                ReadText(reader, 3))
            : new RetailCustomerSnapshot(string.Empty, string.Empty, string.Empty, string.Empty);
    }

    private static void CompleteOrder(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId,
        decimal total,
        PaymentMethod paymentMethod,
        decimal discount,
        decimal cashReceived,
        decimal change,
        DateTime completedAt)
    {
        // The paid column is always set. Every other assignment below is added only when its
        // column exists, and the parameter for it is added under the same condition, so the two
        // lists must be kept in step.
        var assignments = new List<string>
        {
            $"{schema.PaidColumn} = @status"
        };
        if (schema.TotalColumn is not null) assignments.Add($"{schema.TotalColumn} = @total");
        if (schema.PaymentMethodColumn is not null) assignments.Add($"{schema.PaymentMethodColumn} = @method");
        if (schema.DiscountColumn is not null) assignments.Add($"{schema.DiscountColumn} = @discount");
        if (schema.CompletedAtColumn is not null) assignments.Add($"{schema.CompletedAtColumn} = @completedAt");
        if (schema.BusinessDateColumn is not null) assignments.Add($"{schema.BusinessDateColumn} = @businessDate");
        // KHACHDUA and TRALAI are looked up in the system tables on each call instead of coming
        // from the resolved schema.
        string? cashReceivedColumn = HasColumn(connection, transaction, "TDONHANG", "KHACHDUA")
            ? "KHACHDUA"
            : null;
        string? changeColumn = HasColumn(connection, transaction, "TDONHANG", "TRALAI")
            ? "TRALAI"
            : null;
        if (cashReceivedColumn is not null) assignments.Add($"{cashReceivedColumn} = @cashReceived");
        if (changeColumn is not null) assignments.Add($"{changeColumn} = @change");
        if (schema.ModifiedColumn is not null) assignments.Add($"{schema.ModifiedColumn} = CURRENT_TIMESTAMP");
        // Keeps a cashier value that is already non-empty; a NULL or empty cashier is filled from
        // the created-by column of the same row.
        if (schema.CashierColumn is not null && schema.CreatedByColumn is not null)
            assignments.Add($"{schema.CashierColumn} = COALESCE(NULLIF({schema.CashierColumn}, ''), {schema.CreatedByColumn})");

        using FbCommand command = CreateCommand(
            connection,
            transaction,
            $"UPDATE TDONHANG SET {string.Join(", ", assignments)} WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @id");
        // Parameters are matched by name, so adding @id last does not matter. No affected-row
        // check is made, because LockOpenOrder has already confirmed that the row exists.
        command.Parameters.Add("@status", FbDbType.Integer).Value = CompletedStatus;
        if (schema.TotalColumn is not null) command.Parameters.Add("@total", FbDbType.Numeric).Value = total;
        if (schema.PaymentMethodColumn is not null) command.Parameters.Add("@method", FbDbType.Integer).Value = (int)paymentMethod;
        if (schema.DiscountColumn is not null) command.Parameters.Add("@discount", FbDbType.Numeric).Value = discount;
        if (schema.CompletedAtColumn is not null) command.Parameters.Add("@completedAt", FbDbType.TimeStamp).Value = completedAt;
        if (schema.BusinessDateColumn is not null) command.Parameters.Add("@businessDate", FbDbType.TimeStamp).Value = completedAt.Date;
        if (cashReceivedColumn is not null) command.Parameters.Add("@cashReceived", FbDbType.Numeric).Value = cashReceived;
        if (changeColumn is not null) command.Parameters.Add("@change", FbDbType.Numeric).Value = change;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        command.ExecuteNonQuery();
    }

    private static void ReplacePayments(
        FbConnection connection,
        FbTransaction transaction,
        string orderId,
        PaymentMethod method,
        decimal amount,
        DateTime createdAt)
    {
        // Existing payments for the order are deleted first, so the order ends with at most the
        // single row inserted below.
        using (FbCommand delete = CreateCommand(
            connection,
            transaction,
            "DELETE FROM WELMEDEX_PAYMENT WHERE ORDERID = @orderId"))
        {
            delete.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            delete.ExecuteNonQuery();
        }

        // An amount of 0.01 or less leaves the order with no payment rows at all, as happens on a
        // debt sale with nothing paid up front.
        if (amount <= 0.01m)
        {
            return;
        }

        using FbCommand insert = CreateCommand(
            connection,
            transaction,
            """
            INSERT INTO WELMEDEX_PAYMENT (PAYMENTID, ORDERID, METHOD, AMOUNT, CREATEDAT)
            VALUES (@id, @orderId, @method, @amount, @createdAt)
            """);
        // The new id is an upper-case hyphenated GUID string.
        insert.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        insert.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        insert.Parameters.Add("@method", FbDbType.VarChar).Value = RetailDebtDataService.ToPaymentMethodCode(method);
        insert.Parameters.Add("@amount", FbDbType.Numeric).Value = amount;
        insert.Parameters.Add("@createdAt", FbDbType.TimeStamp).Value = createdAt;
        insert.ExecuteNonQuery();
    }

    private static void ReplaceDiscountSnapshot(
        FbConnection connection,
        FbTransaction transaction,
        string orderId,
        DiscountBreakdown pricing,
        ShopSettings settings,
        RetailCategoryDiscountSettings categorySettings,
        DateTime appliedAt)
    {
        // Null settings fall back to defaults, and the category settings are normalized before
        // they are serialized into the snapshot.
        settings ??= new ShopSettings();
        categorySettings = (categorySettings ?? new RetailCategoryDiscountSettings()).Normalize();
        using (FbCommand delete = CreateCommand(
            connection,
            transaction,
            "DELETE FROM WELMEDEX_ORDER_DISCOUNT WHERE ORDERID = @orderId"))
        {
            delete.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            delete.ExecuteNonQuery();
        }

        using FbCommand insert = CreateCommand(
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
        // CATEGORY is chosen whenever an automatic category discount applied or category
        // discounting is enabled, even if the amount is 0. Otherwise, any positive amount is
        // MANUAL and zero is NONE.
        insert.Parameters.Add("@discountType", FbDbType.VarChar).Value =
            pricing.IsAutomaticCategoryDiscount || settings.CategoryDiscountEnabled
                ? "CATEGORY"
                : pricing.DiscountAmount > 0m ? "MANUAL" : "NONE";
        insert.Parameters.Add("@discountPercent", FbDbType.Numeric).Value = pricing.DiscountPercent;
        insert.Parameters.Add("@discountAmount", FbDbType.Numeric).Value = pricing.DiscountAmount;
        insert.Parameters.Add("@subtotal", FbDbType.Numeric).Value = pricing.Subtotal;
        insert.Parameters.Add("@eligibleSubtotal", FbDbType.Numeric).Value = pricing.EligibleSubtotal;
        insert.Parameters.Add("@totalAfterDiscount", FbDbType.Numeric).Value = pricing.Total;
        // The three apply flags are always written as 0.
        insert.Parameters.Add("@applyFood", FbDbType.Integer).Value = 0;
        insert.Parameters.Add("@applyDrink", FbDbType.Integer).Value = 0;
        insert.Parameters.Add("@applyOther", FbDbType.Integer).Value = 0;
        // Only the date part of each configured bound is stored; an unset bound becomes NULL.
        insert.Parameters.Add("@startDate", FbDbType.TimeStamp).Value =
            settings.CategoryDiscountStartDate?.Date ?? (object)DBNull.Value;
        insert.Parameters.Add("@endDate", FbDbType.TimeStamp).Value =
            settings.CategoryDiscountEndDate?.Date ?? (object)DBNull.Value;
        // A blank note is stored as NULL and a non-blank note is trimmed.
        insert.Parameters.Add("@note", FbDbType.VarChar).Value =
            !string.IsNullOrWhiteSpace(pricing.DiscountNote) ? pricing.DiscountNote.Trim() : DBNull.Value;
        insert.Parameters.Add("@appliedAt", FbDbType.TimeStamp).Value = appliedAt;
        // Captures the settings in effect and the resulting amounts, so the discount can be
        // inspected later even if the shop settings change.
        string snapshot = JsonSerializer.Serialize(new
        {
            settings.AllowDiscount,
            settings.DefaultDiscountPercent,
            settings.MaxDiscountPercent,
            settings.CategoryDiscountEnabled,
            settings.CategoryDiscountPercent,
            settings.CategoryDiscountStartDate,
            settings.CategoryDiscountEndDate,
            settings.CategoryDiscountNote,
            CategorySettings = categorySettings,
            pricing.Subtotal,
            pricing.DiscountAmount,
            pricing.Total
        });
        // Serialized text longer than 4000 characters is cut to its first 4000 characters before
        // it is stored.
        insert.Parameters.Add("@snapshot", FbDbType.VarChar).Value = snapshot.Length <= 4000
            ? snapshot
            : snapshot[..4000];
        insert.ExecuteNonQuery();
    }

    private static void EnsureTable(FbConnection connection, string table)
        => RetailSchemaUpdateGuard.RequireTable(connection, table);

    private static string? FirstExistingColumn(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        params string[] columns)
    {
        // Probes one column per query and stops at the first hit, so earlier candidates take
        // priority.
        return columns.FirstOrDefault(column => HasColumn(connection, transaction, table, column));
    }

    private static bool HasColumn(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        string column)
    {
        using FbCommand command = CreateCommand(
            connection,
            transaction,
            """
            SELECT FIRST 1 1 FROM RDB$RELATION_FIELDS
            WHERE TRIM(RDB$RELATION_NAME) = @table AND TRIM(RDB$FIELD_NAME) = @column
            """);
        // Firebird stores unquoted identifiers in upper case in space-padded CHAR fields, which is
        // why the names are upper-cased here and TRIM is applied in the SQL.
        command.Parameters.Add("@table", FbDbType.VarChar).Value = table.ToUpperInvariant();
        command.Parameters.Add("@column", FbDbType.VarChar).Value = column.ToUpperInvariant();
        // SELECT FIRST 1 returns 1 when the column exists; no row gives null, which means false.
        return command.ExecuteScalar() is not null;
    }

    private static FbCommand CreateCommand(FbConnection connection, FbTransaction transaction, string sql)
    {
        // Every command is attached to the caller's transaction, so reads and writes made through
        // these helpers commit or roll back together.
        FbCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }

    private static string RequireText(string? value, string fieldName)
    {
        // Null and whitespace-only values both throw; the message is built from the supplied field
        // label.
        string trimmed = value?.Trim() ?? string.Empty;
        return trimmed.Length != 0 ? trimmed : throw new InvalidOperationException($"{fieldName} là bắt buộc.");
    }

    /// <summary>
    /// NULL becomes an empty string and any other value is converted with the invariant culture and
    /// trimmed, so numeric ids and CHAR padding compare as plain text.
    /// </summary>
    private static string ReadText(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal)
            ? string.Empty
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;

    /// <summary>
    /// One counted detail line: its amount and the category key used by the discount calculator,
    /// which is empty when no category could be read.
    /// </summary>
    private sealed record RetailPricingLine(decimal LineTotal, string CategoryKey);

    /// <summary>
    /// Customer fields from the order info row; every field is empty when that row is missing.
    /// </summary>
    private sealed record RetailCustomerSnapshot(string Id, string Name, string Phone, string Address);
}
