/*
 * Keeps FIFO purchase cost for retail stock in a Firebird database and derives sellable stock,
 * sale prices and cost of goods from it. Import documents create cost layers and price history
 * rows. Outbound documents, such as sales or inventory, consume layers oldest first through
 * allocation rows, and fall back to provisional allocations when stock runs short. A later import
 * settles those provisional rows against its new layer. Replace and restore methods take the
 * caller's connection and transaction and never commit, so every step of one document change
 * stands or falls together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services;

/// <summary>
/// Stateless apart from the connection factory; all database work goes through the private static
/// helpers, and rows are soft-deleted by moving STATUS from ActiveStatus to 0 rather than being
/// removed.
/// </summary>
public sealed class RetailFifoCostService
{
    /// <summary>
    /// Names of the tables the service reads, writes or validates; several of them are only checked
    /// by ValidateSchema and never queried here.
    /// </summary>
    public const string LayerTable = "WELMEDEX_RETAIL_COST_LAYER";
    public const string AllocationTable = "WELMEDEX_RETAIL_COST_ALLOC";
    public const string PriceHistoryTable = "WELMEDEX_RETAIL_PRICE_HISTORY";
    public const string VersionTable = "WELMEDEX_RETAIL_DB_VERSION";
    public const string SupplierTable = "WELMEDEX_RETAIL_SUPPLIER";
    public const string StockDocumentTable = "WELMEDEX_RETAIL_STOCK_DOC";
    public const string StockDocumentLineTable = "WELMEDEX_RETAIL_STOCK_DOC_LINE";
    public const string StockConfigTable = "WELMEDEX_RETAIL_STOCK_CONFIG";
    public const string DebtDocumentTable = "WELMEDEX_RETAIL_DEBT_DOCUMENT";
    public const string DebtEntryTable = "WELMEDEX_RETAIL_DEBT_ENTRY";
    public const string DebtAllocationTable = "WELMEDEX_RETAIL_DEBT_ALLOC";

    /// <summary>
    /// Source type values stored in the allocation table; GetSalesCost filters on SalesSourceType,
    /// and any other source type is upper-cased before it is stored or matched.
    /// </summary>
    public const string SalesSourceType = "SALES";
    public const string InventorySourceType = "INVENTORY";
    /// <summary>
    /// ValidateSchema rejects a database whose newest VERSION_NO row differs from this number.
    /// </summary>
    public const int CurrentSchemaVersion = 6;

    private const string VariantTable = "WELMEDEX_PRODUCT_VARIANT";
    private const string MovementTable = "WELMEDEX_INV_VARIANT_MOVE";
    /// <summary>
    /// STATUS value that marks a row as live in every table this class touches; deactivated rows
    /// get 0 and are ignored by all queries.
    /// </summary>
    private const int ActiveStatus = 30;

    private readonly DbConnectionFactory _factory;

    public RetailFifoCostService(DbConnectionFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Hands ValidateSchema to RetailSchemaUpdateGuard.RunOnce together with this class name;
    /// public methods that open their own connection call this first, while the methods that take a
    /// caller's transaction do not.
    /// </summary>
    public void EnsureSchema()
    {
        RetailSchemaUpdateGuard.RunOnce(_factory, nameof(RetailFifoCostService), ValidateSchema);
    }

    /// <summary>
    /// Runs the same "no layer of this import already consumed" check as ReplaceImportDocument, but
    /// in a short transaction of its own, so a caller can find out before editing whether the
    /// document is still changeable; a consumed layer raises InvalidOperationException.
    /// </summary>
    public void ValidateImportDocumentCanBeChanged(string documentId)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            EnsureImportDocumentCanBeReplaced(connection, transaction, RequireText(documentId, "Mã phiếu nhập"));
            transaction.Commit();
        }
        catch
        {
            // Rolls back before rethrowing so the failed check leaves no open transaction on the
            // connection.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Builds one entry per variant id, matched case-insensitively, with on-hand quantity from
    /// active inventory movements and the newest positive sale price from active price history.
    /// Variants that have a price but no movements still appear with quantity 0.
    /// </summary>
    public IReadOnlyDictionary<string, RetailSellableStock> GetSellableStocks()
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        var result = new Dictionary<string, RetailSellableStock>(StringComparer.OrdinalIgnoreCase);

        using (var stockCmd = connection.CreateCommand())
        {
            // DIRECTION 30 rows add to stock and any other direction subtracts; for example, in 10
            // and out 3 give 7, and the sum can go negative.
            stockCmd.CommandText = $@"SELECT PRODUCT_ID, VARIANT_ID,
       SUM(CASE WHEN DIRECTION = 30 THEN QUANTITY ELSE -QUANTITY END)
FROM {MovementTable}
WHERE STATUS = {ActiveStatus}
GROUP BY PRODUCT_ID, VARIANT_ID";
            using var reader = stockCmd.ExecuteReader();
            while (reader.Read())
            {
                string productId = ReadText(reader, 0);
                string variantId = ReadText(reader, 1);
                // Rows missing either id are skipped so they can never produce a blank dictionary
                // key.
                if (productId.Length == 0 || variantId.Length == 0)
                    continue;

                // The dictionary is keyed by variant id alone, so two products sharing a variant
                // id collapse into one entry and the later row wins.
                result[variantId] = new RetailSellableStock(
                    productId,
                    variantId,
                    reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
                    false,
                    0m);
            }
        }

        using (var priceCmd = connection.CreateCommand())
        {
            // Newest rows come first, so the first positive price met for a variant is the one
            // kept.
            priceCmd.CommandText = $@"SELECT PRODUCT_ID, VARIANT_ID, SALE_PRICE
FROM {PriceHistoryTable}
WHERE STATUS = {ActiveStatus}
ORDER BY CREATED_AT DESC, ID DESC";
            using var reader = priceCmd.ExecuteReader();
            while (reader.Read())
            {
                string productId = ReadText(reader, 0);
                string variantId = ReadText(reader, 1);
                if (productId.Length == 0 || variantId.Length == 0)
                    continue;

                // A variant is updated only while it has no positive price yet; a newest row of 0
                // leaves HasSalePrice false, so an older positive row can still fill it. With rows
                // 0 then 50, the result is 50.
                if (!result.TryGetValue(variantId, out var existing) || !existing.HasSalePrice)
                {
                    decimal salePrice = reader.IsDBNull(2)
                        ? 0m
                        : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture);
                    // When the variant had no movements, a zero-quantity entry is created so that
                    // priced but never stocked variants are still listed.
                    var sellable = result.GetValueOrDefault(variantId)
                                   ?? new RetailSellableStock(productId, variantId, 0m, false, 0m);
                    result[variantId] = sellable with
                    {
                        HasSalePrice = salePrice > 0m,
                        SalePrice = Math.Max(0m, salePrice)
                    };
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Rewrites all cost and price data of one import document inside the caller's transaction. Its
    /// old layers and price rows are deactivated, one fresh layer is inserted per kept line,
    /// pending provisional outbound allocations are settled against it, and current prices are
    /// recomputed. It throws if any stock from the old layers has already been allocated.
    /// </summary>
    public void ReplaceImportDocument(
        FbConnection connection,
        FbTransaction transaction,
        string documentId,
        IReadOnlyList<RetailFifoInventoryLine> lines)
    {
        documentId = RequireText(documentId, "Mã phiếu nhập");
        // This check must run before the layers are deactivated, because it only looks at active
        // layers and would find nothing afterwards.
        EnsureImportDocumentCanBeReplaced(connection, transaction, documentId);
        // Variants priced by the old version of the document are collected first, so that a
        // variant removed from the document still has its current price recomputed from the
        // remaining history.
        var affectedVariants = ReadPriceHistoryKeys(connection, transaction, documentId);
        DeactivatePriceHistory(connection, transaction, documentId);
        // Only unconsumed layers can reach this point, because the check above has already thrown
        // for any layer with an active allocation.
        DeactivateUnusedLayers(connection, transaction, documentId);

        // The loop sees only lines with positive quantity, and each of them carries a positive
        // sale price, or NormalizeLines has already thrown.
        foreach (var line in NormalizeLines(lines, requireSalePrice: true))
        {
            affectedVariants.Add(new ProductVariantKey(line.ProductId, line.VariantId));
            // Layer ids are upper-case GUIDs, so a new layer never reuses an old id even when the
            // same document is replaced again.
            string layerId = Guid.NewGuid().ToString("D").ToUpperInvariant();
            InsertLayer(connection, transaction, layerId, documentId, line);
            // Settlement also sets the layer's REMAINING_QTY, so it must follow InsertLayer, which
            // first sets remaining equal to the received quantity.
            SettlePendingAllocations(connection, transaction, layerId, line);
            InsertPriceHistory(connection, transaction, documentId, line);
        }

        // Runs once after every line is written, so each affected variant reads the final state of
        // the price history rather than a partial one.
        RefreshCurrentPrices(connection, transaction, affectedVariants);
    }

    /// <summary>
    /// Re-saves an outbound document: every earlier allocation of the same source type and document
    /// id is undone first, then each kept line is allocated FIFO again. The returned movements list
    /// the quantity and unit cost taken from each layer, plus any provisional remainder.
    /// </summary>
    public IReadOnlyList<RetailFifoMovement> ReplaceOutboundDocument(
        FbConnection connection,
        FbTransaction transaction,
        string sourceType,
        string documentId,
        IReadOnlyList<RetailFifoInventoryLine> lines,
        bool allowNegativeStock)
    {
        sourceType = RequireText(sourceType, "Loại phát sinh").ToUpperInvariant();
        documentId = RequireText(documentId, "Mã chứng từ");
        // Restoring first returns the document's old quantities to their layers, so a re-saved
        // document can reuse its own stock instead of being counted twice.
        RestoreAllocations(connection, transaction, sourceType, documentId);

        var movements = new List<RetailFifoMovement>();
        foreach (var line in NormalizeLines(lines, requireSalePrice: false))
            movements.AddRange(AllocateOutbound(connection, transaction, sourceType, documentId, line, allowNegativeStock));
        return movements;
    }

    /// <summary>
    /// Undoes the allocations of a deleted or cancelled outbound document without creating new
    /// ones, using the same trimming and upper-casing as ReplaceOutboundDocument so the ids match.
    /// </summary>
    public void RestoreDocument(
        FbConnection connection,
        FbTransaction transaction,
        string sourceType,
        string documentId)
    {
        RestoreAllocations(
            connection,
            transaction,
            RequireText(sourceType, "Loại phát sinh").ToUpperInvariant(),
            RequireText(documentId, "Mã chứng từ"));
    }

    /// <summary>
    /// Totals the active allocation cost of one sales order. The flag is true when at least one
    /// allocation is still provisional, because MAX over IS_PROVISIONAL returns 1 as soon as any
    /// row holds 1.
    /// </summary>
    public RetailCostSummary GetSalesCost(string orderId)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = $@"SELECT COALESCE(SUM(COST_AMOUNT), 0),
       COALESCE(MAX(IS_PROVISIONAL), 0)
FROM {AllocationTable}
WHERE SOURCE_TYPE = @sourceType
  AND DOCUMENT_ID = @documentId
  AND STATUS = {ActiveStatus}";
        command.Parameters.Add("@sourceType", FbDbType.VarChar).Value = SalesSourceType;
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = orderId.Trim();
        using var reader = command.ExecuteReader();
        // COALESCE makes an order with no allocations return 0 and false rather than nulls; the
        // fallback after a failed Read covers the same case.
        return reader.Read()
            ? new RetailCostSummary(
                reader.IsDBNull(0) ? 0m : Convert.ToDecimal(reader.GetValue(0), CultureInfo.InvariantCulture),
                !reader.IsDBNull(1) && Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture) == 1)
            : new RetailCostSummary(0m, false);
    }

    /// <summary>
    /// Validates and cleans incoming lines before any write. Lines with zero or negative quantity
    /// are dropped first, so their ids are never checked. Kept lines get trimmed ids, and negative
    /// costs or prices become 0.
    /// </summary>
    private static IReadOnlyList<RetailFifoInventoryLine> NormalizeLines(
        IEnumerable<RetailFifoInventoryLine> lines,
        bool requireSalePrice)
    {
        var normalized = lines
            .Where(line => line.Quantity > 0m)
            .Select(line => line with
            {
                ProductId = RequireText(line.ProductId, "Mã sản phẩm"),
                VariantId = RequireText(line.VariantId, "Mã biến thể"),
                Quantity = Math.Max(0m, line.Quantity),
                UnitCost = Math.Max(0m, line.UnitCost),
                SalePrice = Math.Max(0m, line.SalePrice)
            })
            .ToList();
        // Runs after clamping, so a negative sale price also fails here because it was turned into
        // 0; the whole document is refused rather than saving only some lines.
        if (requireSalePrice && normalized.Any(line => line.SalePrice <= 0m))
            throw new InvalidOperationException("Giá bán trên phiếu nhập phải lớn hơn 0.");
        return normalized;
    }

    /// <summary>
    /// Consumes the line's quantity from the variant's active layers, oldest first. For example, 10
    /// units against layers of 4 at 5 and 8 at 6 take 4 at 5, leaving that layer at 0, then 6 at 6,
    /// leaving that layer at 2, so two allocations and two movements result.
    /// </summary>
    private static IReadOnlyList<RetailFifoMovement> AllocateOutbound(
        FbConnection connection,
        FbTransaction transaction,
        string sourceType,
        string documentId,
        RetailFifoInventoryLine line,
        bool allowNegativeStock)
    {
        decimal remaining = line.Quantity;
        var movements = new List<RetailFifoMovement>();

        // Layers are read once per line; because lines run in sequence within one transaction, a
        // later line for the same variant sees the quantities already lowered by earlier lines.
        foreach (var layer in ReadAvailableLayers(connection, transaction, line.ProductId, line.VariantId))
        {
            if (remaining <= 0m)
                break;

            // The smaller of what is still needed and what the layer still holds, so a layer is
            // never drawn below zero.
            decimal quantity = Math.Min(remaining, layer.RemainingQuantity);
            if (quantity <= 0m)
                continue;

            UpdateLayerRemaining(connection, transaction, layer.Id, layer.RemainingQuantity - quantity);
            InsertAllocation(
                connection,
                transaction,
                sourceType,
                documentId,
                line.ProductId,
                line.VariantId,
                layer.Id,
                quantity,
                layer.UnitCost,
                false);
            movements.Add(new RetailFifoMovement(line.ProductId, line.VariantId, quantity, layer.UnitCost, false));
            remaining -= quantity;
        }

        // Zero remaining means the layers covered the whole line and no provisional row is needed.
        if (remaining <= 0m)
            return movements;
        // Without permission for negative stock the shortage aborts the whole call, and the
        // caller's transaction should then be rolled back to undo the layer updates already made.
        if (!allowNegativeStock)
            throw new InvalidOperationException($"Không đủ tồn kho cho sản phẩm {line.ProductId}. Thiếu {remaining:0.####}.");

        // The shortfall is costed at the newest active layer's unit cost, even if that layer is
        // already empty, or at 0 when the variant has no layer; the row is stored with no layer id
        // and marked provisional so a later import can settle it.
        decimal provisionalUnitCost = ReadLatestKnownCost(connection, transaction, line.ProductId, line.VariantId);
        InsertAllocation(
            connection,
            transaction,
            sourceType,
            documentId,
            line.ProductId,
            line.VariantId,
            null,
            remaining,
            provisionalUnitCost,
            true);
        movements.Add(new RetailFifoMovement(
            line.ProductId,
            line.VariantId,
            remaining,
            provisionalUnitCost,
            true));
        return movements;
    }

    /// <summary>
    /// Reverses every active allocation of one document: layer quantities are added back, then all
    /// of the document's allocations, including provisional ones, are set to STATUS 0.
    /// </summary>
    private static void RestoreAllocations(
        FbConnection connection,
        FbTransaction transaction,
        string sourceType,
        string documentId)
    {
        // Rows are buffered first so the reader is closed before update commands run on the same
        // connection and transaction.
        var rows = new List<(string allocationId, string layerId, decimal quantity)>();
        using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = $@"SELECT ID, LAYER_ID, QUANTITY
FROM {AllocationTable}
WHERE SOURCE_TYPE = @sourceType
  AND DOCUMENT_ID = @documentId
  AND STATUS = {ActiveStatus}";
            select.Parameters.Add("@sourceType", FbDbType.VarChar).Value = sourceType;
            select.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
            using var reader = select.ExecuteReader();
            while (reader.Read())
                rows.Add((
                    ReadText(reader, 0),
                    ReadText(reader, 1),
                    reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture)));
        }

        // Provisional rows have no layer id and never took stock from a layer, so only layered
        // rows with a positive quantity are added back.
        foreach (var row in rows.Where(row => row.layerId.Length > 0 && row.quantity > 0m))
        {
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // The STATUS filter means quantity is not returned to a layer that has since been
            // deactivated; such a layer stays inactive.
            update.CommandText = $@"UPDATE {LayerTable}
SET REMAINING_QTY = REMAINING_QTY + @quantity,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @layerId AND STATUS = {ActiveStatus}";
            update.Parameters.Add("@quantity", FbDbType.Numeric).Value = row.quantity;
            update.Parameters.Add("@layerId", FbDbType.VarChar).Value = row.layerId;
            update.ExecuteNonQuery();
        }

        // Deactivation covers every active allocation of the document in one statement, after the
        // layer quantities have been restored.
        using var deactivate = connection.CreateCommand();
        deactivate.Transaction = transaction;
        deactivate.CommandText = $@"UPDATE {AllocationTable}
SET STATUS = 0, UPDATED_AT = CURRENT_TIMESTAMP
WHERE SOURCE_TYPE = @sourceType
  AND DOCUMENT_ID = @documentId
  AND STATUS = {ActiveStatus}";
        deactivate.Parameters.Add("@sourceType", FbDbType.VarChar).Value = sourceType;
        deactivate.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        deactivate.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the variant's active layers that still hold stock, in FIFO order; CREATED_AT comes
    /// first and ID breaks ties between layers created at the same timestamp.
    /// </summary>
    private static List<CostLayer> ReadAvailableLayers(
        FbConnection connection,
        FbTransaction transaction,
        string productId,
        string variantId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"SELECT ID, REMAINING_QTY, UNIT_COST
FROM {LayerTable}
WHERE PRODUCT_ID = @productId
  AND VARIANT_ID = @variantId
  AND STATUS = {ActiveStatus}
  AND REMAINING_QTY > 0
ORDER BY CREATED_AT, ID";
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
        var layers = new List<CostLayer>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            layers.Add(new CostLayer(
                ReadText(reader, 0),
                reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture),
                reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture)));
        return layers;
    }

    /// <summary>
    /// Uses a newly inserted layer to pay off provisional allocations of the same variant, oldest
    /// first. For example, a layer of 10 at cost 7 against pending rows A of 4 and B of 9: A is
    /// settled whole at 7, leaving 6; B is split into 3 still pending and a new settled row of 6 at
    /// 7 for B's document; the layer is then left with 0.
    /// </summary>
    private static void SettlePendingAllocations(
        FbConnection connection,
        FbTransaction transaction,
        string layerId,
        RetailFifoInventoryLine line)
    {
        // Starts from the full received quantity; whatever is left after settling becomes the
        // layer's remaining stock.
        decimal remaining = line.Quantity;
        var pending = ReadPendingAllocations(connection, transaction, line.ProductId, line.VariantId);
        foreach (var allocation in pending)
        {
            if (remaining <= 0m)
                break;

            decimal quantity = Math.Min(remaining, allocation.Quantity);
            // The pending row fits entirely in what is left, so it is converted in place and keeps
            // its id, source type and document id.
            if (quantity >= allocation.Quantity)
            {
                UpdateSettledAllocation(
                    connection,
                    transaction,
                    allocation.Id,
                    layerId,
                    allocation.Quantity,
                    line.UnitCost);
            }
            else
            {
                // Partial fit: the pending row keeps the uncovered part at its provisional cost,
                // and a separate settled row carries the covered part at this layer's cost.
                ReducePendingAllocation(connection, transaction, allocation, allocation.Quantity - quantity);
                InsertAllocation(
                    connection,
                    transaction,
                    allocation.SourceType,
                    allocation.DocumentId,
                    line.ProductId,
                    line.VariantId,
                    layerId,
                    quantity,
                    line.UnitCost,
                    false);
            }

            remaining -= quantity;
        }

        // Clamped at 0 by UpdateLayerRemaining; with no pending rows this rewrites the same
        // quantity that InsertLayer stored.
        UpdateLayerRemaining(connection, transaction, layerId, remaining);
    }

    /// <summary>
    /// Selects only active, provisional rows with no layer for the variant, in the same CREATED_AT
    /// then ID order that FIFO allocation uses.
    /// </summary>
    private static List<PendingAllocation> ReadPendingAllocations(
        FbConnection connection,
        FbTransaction transaction,
        string productId,
        string variantId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"SELECT ID, SOURCE_TYPE, DOCUMENT_ID, QUANTITY, UNIT_COST
FROM {AllocationTable}
WHERE PRODUCT_ID = @productId
  AND VARIANT_ID = @variantId
  AND IS_PROVISIONAL = 1
  AND LAYER_ID IS NULL
  AND STATUS = {ActiveStatus}
ORDER BY CREATED_AT, ID";
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
        var rows = new List<PendingAllocation>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            rows.Add(new PendingAllocation(
                ReadText(reader, 0),
                ReadText(reader, 1),
                ReadText(reader, 2),
                reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
                reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture)));
        return rows;
    }

    /// <summary>
    /// Turns a provisional allocation into a settled one, attaching it to the layer and recomputing
    /// its cost at the layer's unit cost, for example 4 units at 7 cost 28.
    /// </summary>
    private static void UpdateSettledAllocation(
        FbConnection connection,
        FbTransaction transaction,
        string allocationId,
        string layerId,
        decimal quantity,
        decimal unitCost)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"UPDATE {AllocationTable}
SET LAYER_ID = @layerId,
    UNIT_COST = @unitCost,
    COST_AMOUNT = @costAmount,
    IS_PROVISIONAL = 0,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @id AND STATUS = {ActiveStatus}";
        command.Parameters.Add("@layerId", FbDbType.VarChar).Value = layerId;
        command.Parameters.Add("@unitCost", FbDbType.Numeric).Value = unitCost;
        command.Parameters.Add("@costAmount", FbDbType.Numeric).Value = quantity * unitCost;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = allocationId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Shrinks a pending allocation to the uncovered quantity and recomputes its cost at its own
    /// provisional unit cost; the row stays provisional with no layer id.
    /// </summary>
    private static void ReducePendingAllocation(
        FbConnection connection,
        FbTransaction transaction,
        PendingAllocation allocation,
        decimal remainingQuantity)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"UPDATE {AllocationTable}
SET QUANTITY = @quantity,
    COST_AMOUNT = @costAmount,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @id AND STATUS = {ActiveStatus}";
        command.Parameters.Add("@quantity", FbDbType.Numeric).Value = remainingQuantity;
        command.Parameters.Add("@costAmount", FbDbType.Numeric).Value = remainingQuantity * allocation.UnitCost;
        command.Parameters.Add("@id", FbDbType.VarChar).Value = allocation.Id;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Refuses to change an import once any active allocation points at one of its active layers,
    /// because its layers would then no longer match the stock already issued from them.
    /// </summary>
    private static void EnsureImportDocumentCanBeReplaced(
        FbConnection connection,
        FbTransaction transaction,
        string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"SELECT FIRST 1 1
FROM {LayerTable} layer
JOIN {AllocationTable} allocation ON allocation.LAYER_ID = layer.ID
WHERE layer.DOCUMENT_ID = @documentId
  AND layer.STATUS = {ActiveStatus}
  AND allocation.STATUS = {ActiveStatus}";
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        // ExecuteScalar returns null when the query yields no row, which here means nothing from
        // this document has been consumed.
        if (command.ExecuteScalar() != null)
        {
            throw new InvalidOperationException(
                "Không thể sửa hoặc xóa phiếu nhập vì một phần hàng đã được xuất kho. Hãy lập phiếu điều chỉnh riêng.");
        }
    }

    /// <summary>
    /// Deactivates every active layer of the document; ReplaceImportDocument only calls it after
    /// confirming none of them is referenced by an active allocation.
    /// </summary>
    private static void DeactivateUnusedLayers(FbConnection connection, FbTransaction transaction, string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"UPDATE {LayerTable}
SET STATUS = 0, UPDATED_AT = CURRENT_TIMESTAMP
WHERE DOCUMENT_ID = @documentId AND STATUS = {ActiveStatus}";
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        command.ExecuteNonQuery();
    }

    private static void InsertLayer(
        FbConnection connection,
        FbTransaction transaction,
        string layerId,
        string documentId,
        RetailFifoInventoryLine line)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // REMAINING_QTY starts equal to RECEIVED_QTY; SettlePendingAllocations then lowers it by
        // what pending rows absorb.
        command.CommandText = $@"INSERT INTO {LayerTable}
    (ID, DOCUMENT_ID, PRODUCT_ID, VARIANT_ID, RECEIVED_QTY, REMAINING_QTY,
     UNIT_COST, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@id, @documentId, @productId, @variantId, @quantity, @quantity,
     @unitCost, {ActiveStatus}, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = layerId;
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = line.ProductId;
        command.Parameters.Add("@variantId", FbDbType.VarChar).Value = line.VariantId;
        command.Parameters.Add("@quantity", FbDbType.Numeric).Value = line.Quantity;
        command.Parameters.Add("@unitCost", FbDbType.Numeric).Value = line.UnitCost;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes one active allocation row with a fresh upper-case GUID id and COST_AMOUNT equal to
    /// quantity times unit cost, for example 6 units at 6 gives 36.
    /// </summary>
    private static void InsertAllocation(
        FbConnection connection,
        FbTransaction transaction,
        string sourceType,
        string documentId,
        string productId,
        string variantId,
        string? layerId,
        decimal quantity,
        decimal unitCost,
        bool provisional)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"INSERT INTO {AllocationTable}
    (ID, SOURCE_TYPE, DOCUMENT_ID, PRODUCT_ID, VARIANT_ID, LAYER_ID,
     QUANTITY, UNIT_COST, COST_AMOUNT, IS_PROVISIONAL, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@id, @sourceType, @documentId, @productId, @variantId, @layerId,
     @quantity, @unitCost, @costAmount, @provisional, {ActiveStatus}, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        command.Parameters.Add("@sourceType", FbDbType.VarChar).Value = sourceType;
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
        // A null layer id is stored as database NULL, which is how ReadPendingAllocations
        // recognises rows awaiting settlement.
        command.Parameters.Add("@layerId", FbDbType.VarChar).Value = (object?)layerId ?? DBNull.Value;
        command.Parameters.Add("@quantity", FbDbType.Numeric).Value = quantity;
        command.Parameters.Add("@unitCost", FbDbType.Numeric).Value = unitCost;
        command.Parameters.Add("@costAmount", FbDbType.Numeric).Value = quantity * unitCost;
        command.Parameters.Add("@provisional", FbDbType.Integer).Value = provisional ? 1 : 0;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites a layer's remaining quantity; only active layers are touched.
    /// </summary>
    private static void UpdateLayerRemaining(
        FbConnection connection,
        FbTransaction transaction,
        string layerId,
        decimal remainingQuantity)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"UPDATE {LayerTable}
SET REMAINING_QTY = @quantity, UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @id AND STATUS = {ActiveStatus}";
        // Negative values are stored as 0, so a layer never shows negative remaining stock.
        command.Parameters.Add("@quantity", FbDbType.Numeric).Value = Math.Max(0m, remainingQuantity);
        command.Parameters.Add("@id", FbDbType.VarChar).Value = layerId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Looks at all active layers of the variant, including empty ones, and returns the newest unit
    /// cost, with negative costs stored as 0 and no layer giving 0.
    /// </summary>
    private static decimal ReadLatestKnownCost(
        FbConnection connection,
        FbTransaction transaction,
        string productId,
        string variantId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"SELECT FIRST 1 UNIT_COST
FROM {LayerTable}
WHERE PRODUCT_ID = @productId
  AND VARIANT_ID = @variantId
  AND STATUS = {ActiveStatus}
ORDER BY CREATED_AT DESC, ID DESC";
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
        var value = command.ExecuteScalar();
        return value is null or DBNull
            ? 0m
            : Math.Max(0m, Convert.ToDecimal(value, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Records the sale price of one import line against its document, so the price can be
    /// deactivated together with the document later.
    /// </summary>
    private static void InsertPriceHistory(
        FbConnection connection,
        FbTransaction transaction,
        string documentId,
        RetailFifoInventoryLine line)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"INSERT INTO {PriceHistoryTable}
    (ID, DOCUMENT_ID, PRODUCT_ID, VARIANT_ID, SALE_PRICE, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@id, @documentId, @productId, @variantId, @salePrice, {ActiveStatus}, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = line.ProductId;
        command.Parameters.Add("@variantId", FbDbType.VarChar).Value = line.VariantId;
        command.Parameters.Add("@salePrice", FbDbType.Numeric).Value = line.SalePrice;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the distinct product and variant pairs that currently have active price rows for the
    /// document; the record key compares both ids by value.
    /// </summary>
    private static HashSet<ProductVariantKey> ReadPriceHistoryKeys(
        FbConnection connection,
        FbTransaction transaction,
        string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"SELECT PRODUCT_ID, VARIANT_ID
FROM {PriceHistoryTable}
WHERE DOCUMENT_ID = @documentId AND STATUS = {ActiveStatus}";
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        var keys = new HashSet<ProductVariantKey>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            keys.Add(new ProductVariantKey(ReadText(reader, 0), ReadText(reader, 1)));
        return keys;
    }

    /// <summary>
    /// Deactivates the document's price rows so that they drop out of every current-price query.
    /// </summary>
    private static void DeactivatePriceHistory(FbConnection connection, FbTransaction transaction, string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"UPDATE {PriceHistoryTable}
SET STATUS = 0, UPDATED_AT = CURRENT_TIMESTAMP
WHERE DOCUMENT_ID = @documentId AND STATUS = {ActiveStatus}";
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes each affected variant's current price, taken from its newest active price row, into
    /// the variant table, then recomputes the base price once for each distinct product, compared
    /// case-insensitively.
    /// </summary>
    private static void RefreshCurrentPrices(
        FbConnection connection,
        FbTransaction transaction,
        IEnumerable<ProductVariantKey> keys)
    {
        var productIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Keys with a blank id are skipped, so no update runs with an empty product or variant id.
        foreach (var key in keys.Where(key => key.ProductId.Length > 0 && key.VariantId.Length > 0))
        {
            productIds.Add(key.ProductId);
            // A variant whose price rows were all deactivated gets 0 here, which clears its price
            // override.
            decimal price = ReadCurrentVariantPrice(connection, transaction, key.ProductId, key.VariantId);
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $@"UPDATE {VariantTable}
SET PRICE_OVERRIDE = @price, UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @variantId AND PRODUCT_ID = @productId";
            command.Parameters.Add("@price", FbDbType.Numeric).Value = price;
            command.Parameters.Add("@variantId", FbDbType.VarChar).Value = key.VariantId;
            command.Parameters.Add("@productId", FbDbType.VarChar).Value = key.ProductId;
            command.ExecuteNonQuery();
        }

        // Runs after all variant updates so each product's base price reflects every variant
        // refreshed in this call.
        foreach (var productId in productIds)
            UpdateProductBasePrice(connection, transaction, productId);
    }

    /// <summary>
    /// Returns the sale price of the newest active price row for the variant, or 0 when none
    /// exists; unlike ReadLatestKnownCost it does not clamp negative values.
    /// </summary>
    private static decimal ReadCurrentVariantPrice(
        FbConnection connection,
        FbTransaction transaction,
        string productId,
        string variantId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $@"SELECT FIRST 1 SALE_PRICE
FROM {PriceHistoryTable}
WHERE PRODUCT_ID = @productId
  AND VARIANT_ID = @variantId
  AND STATUS = {ActiveStatus}
ORDER BY CREATED_AT DESC, ID DESC";
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
        var value = command.ExecuteScalar();
        return value is null or DBNull
            ? 0m
            : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Sets a product's DMATHANG price to the lowest positive current variant price. For example,
    /// newest prices A 120, B 100 and C 0 give 100; a product with no positive price gets 0.
    /// </summary>
    private static void UpdateProductBasePrice(FbConnection connection, FbTransaction transaction, string productId)
    {
        // Each candidate list is tried in the given order against the table's actual columns, so
        // the first listed name that exists is used.
        string? productColumn = ResolveColumn(connection, transaction, "DMATHANG", "MAMATHANG", "DMATHANGID", "ID", "AUTOID");
        string? priceColumn = ResolveColumn(connection, transaction, "DMATHANG", "GIABAN", "DONGIA", "PRICE", "GIA");
        // The update cannot be built without both an id column and a price column, so the
        // transaction is aborted instead.
        if (productColumn == null || priceColumn == null)
            throw new InvalidOperationException("DB Retail thiếu cột mã hoặc giá bán của DMATHANG.");

        using var price = connection.CreateCommand();
        price.Transaction = transaction;
        // Rows arrive newest first, so the first row seen for each variant holds its current
        // price.
        price.CommandText = $@"SELECT SALE_PRICE, VARIANT_ID
FROM {PriceHistoryTable}
WHERE PRODUCT_ID = @productId AND STATUS = {ActiveStatus}
ORDER BY CREATED_AT DESC, ID DESC";
        price.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        var latestByVariant = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        using (var reader = price.ExecuteReader())
        {
            while (reader.Read())
            {
                string variantId = ReadText(reader, 1);
                // Later rows for a variant already seen are older prices and are skipped; rows
                // with no variant id are ignored.
                if (variantId.Length == 0 || latestByVariant.ContainsKey(variantId))
                    continue;
                latestByVariant[variantId] = reader.IsDBNull(0)
                    ? 0m
                    : Convert.ToDecimal(reader.GetValue(0), CultureInfo.InvariantCulture);
            }
        }

        // DefaultIfEmpty avoids the exception Min would throw on an empty sequence when no variant
        // has a positive price.
        decimal productPrice = latestByVariant.Values.Where(value => value > 0m).DefaultIfEmpty(0m).Min();
        using var update = connection.CreateCommand();
        update.Transaction = transaction;
        // The column names come from ResolveColumn's candidate lists, not from outside input; the
        // id column is cast to text so that numeric or text ids both compare against the string
        // product id.
        update.CommandText = $@"UPDATE DMATHANG SET {priceColumn} = @price
WHERE CAST({productColumn} AS VARCHAR(144)) = @productId";
        update.Parameters.Add("@price", FbDbType.Numeric).Value = productPrice;
        update.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns the first candidate column that exists in the table, compared case-insensitively, or
    /// null when none does.
    /// </summary>
    private static string? ResolveColumn(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        params string[] candidates)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Firebird pads system names to a fixed width, so both the relation name and the field
        // names are trimmed before they are compared.
        command.CommandText = @"SELECT TRIM(RDB$FIELD_NAME)
FROM RDB$RELATION_FIELDS
WHERE TRIM(RDB$RELATION_NAME) = @table";
        command.Parameters.Add("@table", FbDbType.VarChar).Value = table;
        using var reader = command.ExecuteReader();
        while (reader.Read())
            columns.Add(reader.GetString(0).Trim());
        return candidates.FirstOrDefault(columns.Contains);
    }

    /// <summary>
    /// Checks that every required table and column exists and that the newest schema version row
    /// equals CurrentSchemaVersion; it only reads and throws on any mismatch.
    /// </summary>
    private static void ValidateSchema(FbConnection connection)
    {
        RetailSchemaUpdateGuard.RequireTable(connection, VersionTable);
        RetailSchemaUpdateGuard.RequireTable(connection, LayerTable);
        RetailSchemaUpdateGuard.RequireTable(connection, AllocationTable);
        RetailSchemaUpdateGuard.RequireTable(connection, PriceHistoryTable);
        RetailSchemaUpdateGuard.RequireTable(connection, SupplierTable);
        RetailSchemaUpdateGuard.RequireTable(connection, StockDocumentTable);
        RetailSchemaUpdateGuard.RequireTable(connection, StockDocumentLineTable);
        RetailSchemaUpdateGuard.RequireTable(connection, StockConfigTable);
        RetailSchemaUpdateGuard.RequireTable(connection, DebtDocumentTable);
        RetailSchemaUpdateGuard.RequireTable(connection, DebtEntryTable);
        RetailSchemaUpdateGuard.RequireTable(connection, DebtAllocationTable);
        // Each list is the full set of columns the rest of the program expects in that table; any
        // one missing throws before the version check runs.
        foreach (string column in new[] { "ID", "DOCUMENT_ID", "PRODUCT_ID", "VARIANT_ID", "RECEIVED_QTY", "REMAINING_QTY", "UNIT_COST", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, LayerTable, column);
        foreach (string column in new[] { "ID", "SOURCE_TYPE", "DOCUMENT_ID", "PRODUCT_ID", "VARIANT_ID", "LAYER_ID", "QUANTITY", "UNIT_COST", "COST_AMOUNT", "IS_PROVISIONAL", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, AllocationTable, column);
        foreach (string column in new[] { "ID", "DOCUMENT_ID", "PRODUCT_ID", "VARIANT_ID", "SALE_PRICE", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, PriceHistoryTable, column);
        foreach (string column in new[] { "ID", "CODE", "NAME", "CONTACT_NAME", "PHONE", "EMAIL", "TAX_CODE", "ADDRESS", "NOTE", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, SupplierTable, column);
        foreach (string column in new[] { "ID", "DOCUMENT_NO", "DOCUMENT_TYPE", "DIRECTION", "DOCUMENT_DATE", "SUPPLIER_ID", "SUPPLIER_CODE", "SUPPLIER_NAME", "SUPPLIER_PHONE", "SUPPLIER_TAX_CODE", "SUPPLIER_ADDRESS", "EMPLOYEE_ID", "EMPLOYEE_NAME", "NOTE", "REASON", "TOTAL_AMOUNT", "PAID_AMOUNT", "PAYMENT_METHOD", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, StockDocumentTable, column);
        foreach (string column in new[] { "ID", "DOCUMENT_ID", "LINE_NO", "PRODUCT_ID", "VARIANT_ID", "PRODUCT_CODE", "VARIANT_CODE", "PRODUCT_NAME", "VARIANT_NAME", "UNIT_NAME", "QUANTITY", "UNIT_COST", "SALE_PRICE", "LINE_AMOUNT", "NOTE", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, StockDocumentLineTable, column);
        foreach (string column in new[] { "ID", "PRODUCT_ID", "VARIANT_ID", "MIN_STOCK", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, StockConfigTable, column);
        foreach (string column in new[] { "ID", "DEBT_TYPE", "PARTY_TYPE", "PARTY_ID", "PARTY_CODE", "PARTY_NAME", "PARTY_PHONE", "PARTY_ADDRESS", "SOURCE_TYPE", "SOURCE_ID", "SOURCE_NO", "DOCUMENT_DATE", "DUE_DATE", "DOCUMENT_AMOUNT", "SOURCE_TOTAL_AMOUNT", "INITIAL_PAID_AMOUNT", "INITIAL_PAYMENT_METHOD", "NOTE", "STATUS", "CREATED_AT", "UPDATED_AT", "CANCELED_AT", "CANCELED_BY", "CANCEL_REASON" })
            RetailSchemaUpdateGuard.RequireColumn(connection, DebtDocumentTable, column);
        foreach (string column in new[] { "ID", "ENTRY_NO", "DEBT_TYPE", "PARTY_TYPE", "PARTY_ID", "PARTY_CODE", "PARTY_NAME", "ENTRY_TYPE", "ENTRY_DATE", "PAYMENT_METHOD", "AMOUNT", "NOTE", "CREATED_BY", "CREATED_BY_NAME", "STATUS", "CREATED_AT", "UPDATED_AT", "CANCELED_AT", "CANCELED_BY", "CANCEL_REASON" })
            RetailSchemaUpdateGuard.RequireColumn(connection, DebtEntryTable, column);
        foreach (string column in new[] { "ID", "DEBT_DOCUMENT_ID", "DEBT_ENTRY_ID", "AMOUNT", "STATUS", "CREATED_AT", "UPDATED_AT" })
            RetailSchemaUpdateGuard.RequireColumn(connection, DebtAllocationTable, column);

        using var version = connection.CreateCommand();
        version.CommandText = $"SELECT FIRST 1 VERSION_NO FROM {VersionTable} ORDER BY APPLIED_AT DESC";
        object? value = version.ExecuteScalar();
        // An empty version table gives null and is rejected just like a wrong number.
        if (value == null || Convert.ToInt32(value, CultureInfo.InvariantCulture) != CurrentSchemaVersion)
            throw new InvalidOperationException($"DB Retail không đúng phiên bản {CurrentSchemaVersion}.");
    }

    /// <summary>
    /// Null becomes an empty string and text is trimmed, which lets callers test for missing ids
    /// with Length == 0.
    /// </summary>
    private static string ReadText(FbDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal).Trim();
    }

    /// <summary>
    /// Trims the value and throws with the field name when it is null or blank; every id passes
    /// through here before it reaches SQL.
    /// </summary>
    private static string RequireText(string value, string fieldName)
    {
        string result = value?.Trim() ?? string.Empty;
        if (result.Length == 0)
            throw new InvalidOperationException($"{fieldName} không được để trống.");
        return result;
    }

    /// <summary>
    /// Snapshot of a layer taken at read time; AllocateOutbound subtracts from this snapshot when
    /// it writes the new remaining quantity.
    /// </summary>
    private sealed record CostLayer(string Id, decimal RemainingQuantity, decimal UnitCost);

    /// <summary>
    /// Snapshot of a provisional allocation; UnitCost is its provisional cost, which
    /// ReducePendingAllocation reuses for the part left unsettled.
    /// </summary>
    private sealed record PendingAllocation(
        string Id,
        string SourceType,
        string DocumentId,
        decimal Quantity,
        decimal UnitCost);

    /// <summary>
    /// Record equality makes two keys equal when both ids match exactly, so the key sets collapse
    /// duplicates from the old and new lines of a document.
    /// </summary>
    private sealed record ProductVariantKey(string ProductId, string VariantId);
}
