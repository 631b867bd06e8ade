/*
 * Records a sales order's stock outflow by product variant. Order lines are normalized and passed
 * to the FIFO cost service. The costed movements it returns become rows in the variant movement
 * table, keyed by source type and order id. Saving an order again deletes its earlier rows before
 * inserting, so each order keeps one set of rows. Each public operation has two overloads: one
 * opens its own connection and transaction, and the other joins a transaction the caller already
 * holds. Only the self-contained overloads run the schema check.
 */
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Infrastructure.Data;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Ghi phiếu xuất bán theo biến thể và giá vốn FIFO trên biến thể hiện tại.
/// Sản phẩm cha chỉ còn là khóa dữ liệu.
/// </summary>
public sealed class RetailInventoryVariantMovementService
{
    private const string MovementTable = "WELMEDEX_INV_VARIANT_MOVE";
    /// <summary>
    /// Every row this class writes or deletes carries this tag. Deleting by order id therefore
    /// touches only sales rows, even when another kind of document has the same id.
    /// </summary>
    private const string SalesSourceType = "SALES";
    /// <summary>
    /// This value is written into STOCK_MODE on every inserted row.
    /// </summary>
    private const int CompatibilityWholeItemMode = 1;

    private readonly DbConnectionFactory _factory;
    private readonly ProductVariantDataService _variantService;
    private readonly RetailFifoCostService _fifoCostService;

    public RetailInventoryVariantMovementService(
        DbConnectionFactory factory,
        ProductVariantDataService variantService,
        RetailFifoCostService fifoCostService)
    {
        _factory = factory;
        _variantService = variantService;
        _fifoCostService = fifoCostService;
    }

    /// <summary>
    /// The check passes EnsureMovementTable to the guard, keyed by this class's name. It verifies
    /// that the table and columns exist and changes nothing in the database.
    /// </summary>
    public void EnsureSchema()
    {
        // Không đồng thời chạy DDL ở nhiều repository/service khi app vừa bắt đầu.
        // Firebird có thể bỏ qua transaction DDL và để lại JOIN trên bảng lịch sử thiếu cột.
        RetailSchemaUpdateGuard.RunOnce(_factory, nameof(RetailInventoryVariantMovementService), EnsureMovementTable);
    }

    /// <summary>
    /// This overload resolves missing variants to the product's default variant, then hands the
    /// lines to the transactional overload and commits. Any exception rolls back both the FIFO
    /// changes and the movement rows, then rethrows.
    /// </summary>
    public void ReplaceSalesMovements(
        string orderId,
        IReadOnlyList<RetailVariantMovementInput> lines,
        bool allowNegativeStock)
    {
        EnsureSchema();
        // Variants are resolved before the transaction begins. EnsureDefaultVariant gets neither
        // this connection nor this transaction, so a rollback below does not undo whatever it
        // does.
        var normalizedLines = NormalizeLines(lines, resolveDefaultVariant: true);
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            ReplaceSalesMovements(
                connection,
                transaction,
                orderId,
                normalizedLines,
                allowNegativeStock);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// This overload is for callers that already hold a connection and transaction, and it neither
    /// commits nor runs the schema check. Lines are normalized again here without variant
    /// resolution, so a blank variant is rejected instead of being defaulted.
    /// </summary>
    public void ReplaceSalesMovements(
        FbConnection connection,
        FbTransaction transaction,
        string orderId,
        IReadOnlyList<RetailVariantMovementInput> lines,
        bool allowNegativeStock)
    {
        orderId = RequireText(orderId, "Mã đơn hàng");
        var normalizedLines = NormalizeLines(lines, resolveDefaultVariant: false);
        // The check runs after zero-quantity lines have been dropped, so a blank variant on a line
        // with quantity 0 does not throw.
        if (normalizedLines.Any(line => string.IsNullOrWhiteSpace(line.VariantId)))
        {
            throw new InvalidOperationException("Dòng bán hàng chưa xác định biến thể kho.");
        }

        // The rows written below come from the list the FIFO service returns, not from the input
        // lines. Their count, quantities and unit costs therefore follow the FIFO result.
        var fifoMovements = _fifoCostService.ReplaceOutboundDocument(
            connection,
            transaction,
            SalesSourceType,
            orderId,
            normalizedLines
                .Select(line => new RetailFifoInventoryLine(
                    line.ProductExternalId,
                    line.VariantId,
                    line.Quantity,
                    0m,
                    line.UnitPrice))
                .ToList(),
            allowNegativeStock);

        // Old rows are removed before the new ones go in, so a re-save replaces the rows instead
        // of duplicating them. Both steps run in the same transaction, so a failure keeps the
        // previous rows.
        DeleteMovements(connection, transaction, SalesSourceType, orderId);
        foreach (var movement in fifoMovements)
        {
            // Each movement is stored with direction 20, and its FIFO unit cost goes into the
            // UNIT_PRICE column.
            InsertMovement(
                connection,
                transaction,
                SalesSourceType,
                orderId,
                movement.ProductId,
                movement.VariantId,
                20,
                movement.Quantity,
                movement.UnitCost);
        }
    }

    /// <summary>
    /// FIFO state for the order is restored first, then its movement rows are deleted, inside one
    /// transaction. A failure in either step rolls back both.
    /// </summary>
    public void DeleteSalesMovements(string orderId)
    {
        orderId = RequireText(orderId, "Mã đơn hàng");
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            _fifoCostService.RestoreDocument(connection, transaction, SalesSourceType, orderId);
            DeleteMovements(connection, transaction, SalesSourceType, orderId);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// This does the same restore-then-delete inside the caller's transaction, without the schema
    /// check or a commit.
    /// </summary>
    public void DeleteSalesMovements(
        FbConnection connection,
        FbTransaction transaction,
        string orderId)
    {
        orderId = RequireText(orderId, "Mã đơn hàng");
        _fifoCostService.RestoreDocument(connection, transaction, SalesSourceType, orderId);
        DeleteMovements(connection, transaction, SalesSourceType, orderId);
    }

    /// <summary>
    /// Each line is normalized as follows: product id trimmed and required, quantity and price
    /// floored at 0, and lines with quantity 0 dropped. For example, quantity -3 becomes 0 and the
    /// line is dropped, while price -5 on a quantity-2 line becomes 0 and the line is kept.
    /// </summary>
    private List<RetailVariantMovementInput> NormalizeLines(
        IReadOnlyList<RetailVariantMovementInput> lines,
        bool resolveDefaultVariant)
    {
        return lines
            .Select(line =>
            {
                // The product id is checked before the quantity filter, so a blank id throws even
                // on a line that would be dropped.
                var productId = RequireText(line.ProductExternalId, "Mã sản phẩm");
                var quantity = Math.Max(0m, line.Quantity);
                var unitPrice = Math.Max(0m, line.UnitPrice);
                // The default-variant lookup also runs for lines that are dropped later for zero
                // quantity. Without resolution, the variant is trimmed and null becomes an empty
                // string.
                var variantId = string.IsNullOrWhiteSpace(line.VariantId) && resolveDefaultVariant
                    ? _variantService.EnsureDefaultVariant(line.ProductExternalId).Id
                    : line.VariantId?.Trim() ?? string.Empty;
                return new RetailVariantMovementInput(productId, quantity, unitPrice, variantId);
            })
            .Where(line => line.Quantity > 0m)
            .ToList();
    }

    /// <summary>
    /// Rows are matched on both document id and source type.
    /// </summary>
    private static void DeleteMovements(
        FbConnection connection,
        FbTransaction transaction,
        string sourceType,
        string documentId)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $$"""
                            DELETE FROM {{MovementTable}}
                            WHERE DOCUMENT_ID = @documentId
                              AND SOURCE_TYPE = @sourceType
                            """;
        cmd.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        cmd.Parameters.Add("@sourceType", FbDbType.VarChar).Value = sourceType;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each row gets a fresh id and status 30. CREATED_AT and UPDATED_AT both take the server's
    /// CURRENT_TIMESTAMP.
    /// </summary>
    private static void InsertMovement(
        FbConnection connection,
        FbTransaction transaction,
        string sourceType,
        string documentId,
        string productId,
        string variantId,
        int direction,
        decimal quantity,
        decimal unitPrice)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $$"""
                            INSERT INTO {{MovementTable}}
                                (ID, SOURCE_TYPE, DOCUMENT_ID, PRODUCT_ID, VARIANT_ID, DIRECTION,
                                 QUANTITY, UNIT_PRICE, STOCK_MODE, STATUS, CREATED_AT, UPDATED_AT)
                            VALUES
                                (@id, @sourceType, @documentId, @productId, @variantId, @direction,
                                 @quantity, @unitPrice, @stockMode, 30, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
                            """;
        // The "D" format gives 36 characters, which fits the VARCHAR(36) ID column.
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        cmd.Parameters.Add("@sourceType", FbDbType.VarChar).Value = sourceType;
        cmd.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        cmd.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        cmd.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
        cmd.Parameters.Add("@direction", FbDbType.Integer).Value = direction;
        cmd.Parameters.Add("@quantity", FbDbType.Decimal).Value = quantity;
        cmd.Parameters.Add("@unitPrice", FbDbType.Decimal).Value = unitPrice;
        cmd.Parameters.Add("@stockMode", FbDbType.Integer).Value = CompatibilityWholeItemMode;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The type strings given to EnsureColumn never reach the guard; only the table and column
    /// names are checked. The EnsureIndex calls make no database change.
    /// </summary>
    private static void EnsureMovementTable(FbConnection connection)
    {
        RetailSchemaUpdateGuard.RequireTable(connection, MovementTable);

        EnsureColumn(connection, MovementTable, "ID", "VARCHAR(36)");
        EnsureColumn(connection, MovementTable, "SOURCE_TYPE", "VARCHAR(20)");
        EnsureColumn(connection, MovementTable, "DOCUMENT_ID", "VARCHAR(144)");
        EnsureColumn(connection, MovementTable, "PRODUCT_ID", "VARCHAR(144)");
        EnsureColumn(connection, MovementTable, "VARIANT_ID", "VARCHAR(36)");
        EnsureColumn(connection, MovementTable, "DIRECTION", "INTEGER");
        EnsureColumn(connection, MovementTable, "QUANTITY", "NUMERIC(18,4)");
        EnsureColumn(connection, MovementTable, "UNIT_PRICE", "NUMERIC(18,2)");
        EnsureColumn(connection, MovementTable, "STOCK_MODE", "INTEGER");
        EnsureColumn(connection, MovementTable, "STATUS", "INTEGER");
        EnsureColumn(connection, MovementTable, "CREATED_AT", "TIMESTAMP");
        EnsureColumn(connection, MovementTable, "UPDATED_AT", "TIMESTAMP");
        EnsureIndex(connection, "IX_WELMEDEX_IVM_SOURCE", MovementTable, "SOURCE_TYPE");
        EnsureIndex(connection, "IX_WELMEDEX_IVM_DOC", MovementTable, "DOCUMENT_ID");
        EnsureIndex(connection, "IX_WELMEDEX_IVM_SRC_DOC", MovementTable, "SOURCE_TYPE, DOCUMENT_ID");
        EnsureIndex(connection, "IX_WELMEDEX_IVM_PRODUCT", MovementTable, "PRODUCT_ID");
        EnsureIndex(connection, "IX_WELMEDEX_IVM_VARIANT", MovementTable, "VARIANT_ID");
    }

    private static void EnsureColumn(
        FbConnection connection,
        string tableName,
        string columnName,
        string definition)
    {
        // Khởi động ứng dụng tuyệt đối không chạy ALTER TABLE. Không khớp đồng nghĩa
        // cơ sở dữ liệu chưa được sao lưu và nâng cấp có kiểm soát.
        RetailSchemaUpdateGuard.RequireColumn(connection, tableName, columnName);
    }

    private static void EnsureIndex(
        FbConnection connection,
        string indexName,
        string tableName,
        string columns)
    {
        // Chỉ mục phụ được tạo bởi bản phát hành nâng cấp cơ sở dữ liệu.
    }

    /// <summary>
    /// This looks up a non-system table in the Firebird catalog. Catalog names are CHAR and
    /// blank-padded, so they are trimmed, and the input is uppercased to match stored unquoted
    /// names.
    /// </summary>
    private static bool HasTable(FbConnection connection, string tableName)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
                          SELECT FIRST 1 1
                          FROM RDB$RELATIONS
                          WHERE TRIM(RDB$RELATION_NAME) = @name
                            AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0
                          """;
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Like HasTable, but it matches a column within a table and applies no system-flag filter.
    /// </summary>
    private static bool HasColumn(FbConnection connection, string tableName, string columnName)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
                          SELECT FIRST 1 1
                          FROM RDB$RELATION_FIELDS
                          WHERE TRIM(RDB$RELATION_NAME) = @table
                            AND TRIM(RDB$FIELD_NAME) = @column
                          """;
        cmd.Parameters.Add("@table", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
        cmd.Parameters.Add("@column", FbDbType.VarChar).Value = columnName.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Index names are matched without regard to which table owns the index.
    /// </summary>
    private static bool HasIndex(FbConnection connection, string indexName)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
                          SELECT FIRST 1 1
                          FROM RDB$INDICES
                          WHERE TRIM(RDB$INDEX_NAME) = @name
                          """;
        cmd.Parameters.Add("@name", FbDbType.VarChar).Value = indexName.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// The value is returned trimmed, so "  A1 " becomes "A1". Null, empty or whitespace-only input
    /// throws an exception naming the field.
    /// </summary>
    private static string RequireText(string value, string fieldName)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (trimmed is null)
        {
            throw new InvalidOperationException($"{fieldName} không được để trống.");
        }

        return trimmed;
    }
}
