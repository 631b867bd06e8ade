/*
 * Keeps the stock-out rows in TXUATVATTU for one order in step with the order's current lines by
 * adding correcting rows rather than editing old ones. SyncSaleMovements builds a target quantity
 * per product from whole-item lines and recipe ingredient lines, reads the net already recorded
 * for the order, and inserts one row for each product whose net differs. RestoreSaleMovements
 * inserts the negation of each nonzero net. Every table and column is looked up at run time
 * through FirebirdMetadataCache, and the schema records carry the chosen column names into SQL
 * text built by interpolation. All commands run on the caller's connection and transaction, and
 * nothing here commits, so the caller decides commit or rollback.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Infrastructure.Repositories;

public static class InventorySalesMovementService
{
    /// <summary>
    /// Inventory settings come from one of these two tables. SyncSaleMovements returns without work
    /// when neither exists, and the read queries use the category table whenever it exists and fall
    /// back to the per-product table otherwise.
    /// </summary>
    private const string InventoryProductTable = "WELMEDEX_INVENTORY_PRODUCT";
    private const string CategoryConfigTable = "WELMEDEX_CATEGORY_CONFIG";

    /// <summary>
    /// Brings the order's recorded net to the target for each product. Example: a target of 5
    /// against a net of 3 gives a delta of 2, written as a stock-out row; a product dropped from
    /// the order with a net of 3 gives −3, written with the return note. A second call with
    /// unchanged lines finds every delta zero and inserts nothing. With allowNegativeStock false
    /// the whole batch is checked first, so a shortage throws before any row is inserted.
    /// </summary>
    public static void SyncSaleMovements(
        FbConnection connection,
        FbTransaction transaction,
        string orderId,
        bool allowNegativeStock)
    {
        // Without TXUATVATTU there is no place to record movements, so the call does nothing.
        if (!HasTable(connection, transaction, "TXUATVATTU"))
            return;

        if (!HasTable(connection, transaction, InventoryProductTable) &&
            !HasTable(connection, transaction, CategoryConfigTable))
            return;

        // The movement schema is resolved once and passed to every reader and writer below, so all
        // of them use the same column names.
        var movementSchema = ResolveMovementSchema(connection, transaction);
        var targetByProduct = BuildTargetSales(connection, transaction, orderId);
        var currentByProduct = ReadMovementNet(connection, transaction, movementSchema, orderId)
            .ToDictionary(item => item.ProductExternalId, StringComparer.OrdinalIgnoreCase);
        // Takes the union of both key sets, so a product present only in the recorded net still
        // gets a delta that brings it back to zero.
        var productIds = targetByProduct.Keys
            .Concat(currentByProduct.Keys)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var deltas = new List<SaleMovementDelta>();
        foreach (var productId in productIds)
        {
            targetByProduct.TryGetValue(productId, out var target);
            currentByProduct.TryGetValue(productId, out var current);
            // A missing target counts as zero. The current net can be negative and is used as
            // read.
            var targetQuantity = Math.Max(0m, target?.Quantity ?? 0m);
            var currentQuantity = current?.Quantity ?? 0m;
            var desiredDelta = targetQuantity - currentQuantity;
            if (desiredDelta == 0m)
                continue;
            // The name falls back to the id because ReadMovementNet leaves names empty. The cost
            // prefers a positive target cost and otherwise reuses the highest cost among the
            // order's recorded rows.
            deltas.Add(new SaleMovementDelta(
                productId,
                string.IsNullOrWhiteSpace(target?.ProductName) ? productId : target.ProductName,
                desiredDelta,
                target is { Cost: > 0m } ? target.Cost : current?.Cost ?? 0m));
        }

        if (!allowNegativeStock)
            ValidateNoNegativeStock(connection, transaction, movementSchema, deltas);

        // A positive delta is a stock-out and a negative one a return; the sign also picks which
        // note text is stored.
        foreach (var delta in deltas)
        {
            InsertMovement(
                connection,
                transaction,
                movementSchema,
                orderId,
                delta.ProductExternalId,
                delta.QuantityDelta,
                delta.Cost,
                delta.QuantityDelta > 0m
                    ? $"Xuất kho theo hóa đơn {orderId}"
                    : $"Hoàn kho do sửa hóa đơn {orderId}");
        }
    }

    /// <summary>
    /// Cancels the order's stock effect by inserting, for each product, a row with the negated net,
    /// so the sum per product becomes zero. Example: a net of 4 gives a row of −4, and a net of −1
    /// gives +1. Zero nets are skipped, so a second call writes nothing. Unlike SyncSaleMovements,
    /// it needs only TXUATVATTU, not the settings tables, and it does no stock check.
    /// </summary>
    public static void RestoreSaleMovements(
        FbConnection connection,
        FbTransaction transaction,
        string orderId)
    {
        if (!HasTable(connection, transaction, "TXUATVATTU"))
            return;

        var movementSchema = ResolveMovementSchema(connection, transaction);
        foreach (var current in ReadMovementNet(connection, transaction, movementSchema, orderId))
        {
            if (current.Quantity == 0m)
                continue;

            InsertMovement(
                connection,
                transaction,
                movementSchema,
                orderId,
                current.ProductExternalId,
                -current.Quantity,
                current.Cost,
                current.Quantity > 0m
                    ? $"Hoàn kho do hủy hóa đơn {orderId}"
                    : $"Điều chỉnh xuất kho do hủy hóa đơn {orderId}");
        }
    }

    /// <summary>
    /// Returns true as soon as one row for the order has a quantity above zero and passes the
    /// status filter. It tests for any stock-out row, not for a nonzero net, so an order fully
    /// restored by RestoreSaleMovements still returns true.
    /// </summary>
    public static bool HasSaleMovements(
        FbConnection connection,
        FbTransaction transaction,
        string orderId)
    {
        if (!HasTable(connection, transaction, "TXUATVATTU"))
            return false;

        var movementSchema = ResolveMovementSchema(connection, transaction);
        return HasMovement(connection, transaction, movementSchema, orderId, positive: true);
    }

    /// <summary>
    /// Merges whole-item and recipe-ingredient lines into one target per product id, compared
    /// without case. Lines with an empty id or a quantity of zero or less are dropped before
    /// grouping. Example: a product sold directly as 2 and also consumed by 2 dishes at 0.5 each
    /// totals 3.
    /// </summary>
    private static Dictionary<string, SaleLine> BuildTargetSales(
        FbConnection connection,
        FbTransaction transaction,
        string orderId)
    {
        return ReadWholeItemOrderLines(connection, transaction, orderId)
            .Concat(ReadRecipeIngredientOrderLines(connection, transaction, orderId))
            .Where(line => !string.IsNullOrWhiteSpace(line.ProductExternalId) && line.Quantity > 0m)
            .GroupBy(line => line.ProductExternalId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group =>
                {
                    var lines = group.ToArray();
                    // Takes the last positive cost in the merged sequence, where whole-item lines
                    // come before recipe lines. Costs 0, 12 and 15 give 15; no positive cost gives
                    // 0.
                    var cost = lines
                        .Where(row => row.Cost > 0m)
                        .Select(row => row.Cost)
                        .DefaultIfEmpty(0m)
                        .Last();
                    return new SaleLine(
                        ProductExternalId: group.Key,
                        ProductName: lines.FirstOrDefault(row => !string.IsNullOrWhiteSpace(row.ProductName))?.ProductName ?? group.Key,
                        Quantity: lines.Sum(row => row.Quantity),
                        Cost: cost);
                },
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads one row per order detail line of a directly stocked product. With the category table,
    /// only products whose category config has INVENTORY_ENABLED = 1 and ORDER_VISIBLE = 1 qualify.
    /// Without it, only products whose inventory product row has MODE = 1 qualify. The inner JOIN
    /// drops every other line.
    /// </summary>
    private static IReadOnlyList<SaleLine> ReadWholeItemOrderLines(
        FbConnection connection,
        FbTransaction transaction,
        string orderId)
    {
        var orderSchema = ResolveOrderDetailSchema(connection, transaction);
        var productSchema = ResolveProductSchema(connection, transaction);
        // The status filter and the cost column are added only when the matching column exists;
        // without a cost column every line carries cost 0.
        var statusFilter = orderSchema.StatusColumn is null
            ? string.Empty
            : $"AND ct.{orderSchema.StatusColumn} = 30";
        var costExpression = productSchema.CostColumn is null
            ? "0"
            : $"COALESCE(m.{productSchema.CostColumn}, 0)";
        var categoryJoin = HasTable(connection, transaction, CategoryConfigTable)
            ? $"""
JOIN {CategoryConfigTable} catcfg
  ON UPPER(TRIM(catcfg.CATEGORYID)) =
     UPPER(TRIM(CAST(m.{productSchema.CategoryIdColumn} AS VARCHAR(100))))
 AND catcfg.STATUS = 30
 AND catcfg.INVENTORY_ENABLED = 1
 AND catcfg.ORDER_VISIBLE = 1
"""
            : $"""
JOIN {InventoryProductTable} cfg
  ON CAST(cfg.DMATHANGID AS VARCHAR(100)) = CAST(ct.{orderSchema.ProductIdColumn} AS VARCHAR(100))
 AND cfg.STATUS = 30
 AND cfg.MODE = 1
""";

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // Ids are compared as VARCHAR(100) casts so numeric and text id columns can match each
        // other and the text parameter. Category ids are also compared after UPPER and TRIM.
        cmd.CommandText =
            $"""
SELECT CAST(ct.{orderSchema.ProductIdColumn} AS VARCHAR(100)),
       COALESCE(m.{productSchema.NameColumn}, ''),
       COALESCE(ct.{orderSchema.QuantityColumn}, 0),
       {costExpression}
FROM TDONHANGCHITIET ct
JOIN DMATHANG m
  ON CAST(m.{productSchema.IdColumn} AS VARCHAR(100)) = CAST(ct.{orderSchema.ProductIdColumn} AS VARCHAR(100))
{categoryJoin}
WHERE CAST(ct.{orderSchema.OrderIdColumn} AS VARCHAR(100)) = @orderId
  {statusFilter}
""";
        // The order id is trimmed before binding, so spaces around the argument do not stop a
        // match.
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId.Trim();

        var rows = new List<SaleLine>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Nulls become an empty id or name and a zero quantity or cost. Ids and names are
            // trimmed so they match the keys built by the other readers.
            rows.Add(new SaleLine(
                ProductExternalId: reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                ProductName: reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                Quantity: reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
                Cost: reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    /// <summary>
    /// Expands dish lines into ingredient lines through the recipe table DDINHLUONG, returning an
    /// empty list when that table does not exist. Each row's quantity is the order quantity times
    /// the recipe quantity, so 3 dishes at 0.2 per dish give 0.6. The cost comes from the
    /// ingredient's own product row.
    /// </summary>
    private static IReadOnlyList<SaleLine> ReadRecipeIngredientOrderLines(
        FbConnection connection,
        FbTransaction transaction,
        string orderId)
    {
        if (!HasTable(connection, transaction, "DDINHLUONG"))
            return Array.Empty<SaleLine>();

        var orderSchema = ResolveOrderDetailSchema(connection, transaction);
        var productSchema = ResolveProductSchema(connection, transaction);
        var recipeSchema = ResolveRecipeSchema(connection, transaction);
        var orderStatusFilter = orderSchema.StatusColumn is null
            ? string.Empty
            : $"AND ct.{orderSchema.StatusColumn} = 30";
        var recipeStatusFilter = recipeSchema.StatusColumn is null
            ? string.Empty
            : $"AND dl.{recipeSchema.StatusColumn} = 30";
        var costExpression = productSchema.CostColumn is null
            ? "0"
            : $"COALESCE(ingredient.{productSchema.CostColumn}, 0)";

        string dishJoin;
        string ingredientJoin;
        string dishModeFilter;
        if (HasTable(connection, transaction, CategoryConfigTable))
        {
            // The dish config uses a LEFT JOIN so dishes with no config row still expand. The
            // filter then excludes dishes whose category is both inventory-enabled and
            // order-visible, because ReadWholeItemOrderLines already counts those. A missing
            // config row reads as 0 and 1 through COALESCE, so the dish passes the filter.
            dishJoin = $"""
LEFT JOIN {CategoryConfigTable} dishcfg
       ON UPPER(TRIM(dishcfg.CATEGORYID)) =
          UPPER(TRIM(CAST(dish.{productSchema.CategoryIdColumn} AS VARCHAR(100))))
      AND dishcfg.STATUS = 30
""";
            dishModeFilter = """
AND NOT (COALESCE(dishcfg.INVENTORY_ENABLED, 0) = 1 AND COALESCE(dishcfg.ORDER_VISIBLE, 1) = 1)
""";
            // Only ingredients whose category is inventory-enabled with ORDER_VISIBLE = 0 produce
            // rows; the inner JOIN drops the rest.
            ingredientJoin = $"""
JOIN {CategoryConfigTable} ingredientcfg
  ON UPPER(TRIM(ingredientcfg.CATEGORYID)) =
     UPPER(TRIM(CAST(ingredient.{productSchema.CategoryIdColumn} AS VARCHAR(100))))
 AND ingredientcfg.STATUS = 30
 AND ingredientcfg.INVENTORY_ENABLED = 1
 AND ingredientcfg.ORDER_VISIBLE = 0
""";
        }
        else
        {
            // Here the dish config row is matched through the order line's product id. Only
            // ingredients with an inventory product row of MODE 2 and status 30 produce rows.
            dishJoin = $"""
LEFT JOIN {InventoryProductTable} dishcfg
       ON CAST(dishcfg.DMATHANGID AS VARCHAR(100)) = CAST(ct.{orderSchema.ProductIdColumn} AS VARCHAR(100))
      AND dishcfg.STATUS = 30
""";
            // MODE 1 marks a directly stocked item, which is handled in ReadWholeItemOrderLines. It is
            // excluded here for the same reason, to avoid double counting.
            dishModeFilter = "AND COALESCE(dishcfg.MODE, 0) <> 1";
            ingredientJoin = $"""
JOIN {InventoryProductTable} ingredientcfg
  ON CAST(ingredientcfg.DMATHANGID AS VARCHAR(100)) = CAST(dl.{recipeSchema.IngredientProductIdColumn} AS VARCHAR(100))
 AND ingredientcfg.STATUS = 30
 AND ingredientcfg.MODE = 2
""";
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // Each detail line joins every recipe row of its dish, so a dish with three ingredients
        // yields three rows. The same ingredient used by several dishes is summed later in
        // BuildTargetSales.
        cmd.CommandText =
            $"""
SELECT CAST(dl.{recipeSchema.IngredientProductIdColumn} AS VARCHAR(100)),
       COALESCE(ingredient.{productSchema.NameColumn}, ''),
       COALESCE(ct.{orderSchema.QuantityColumn}, 0) * COALESCE(dl.{recipeSchema.QuantityColumn}, 0),
       {costExpression}
FROM TDONHANGCHITIET ct
JOIN DMATHANG dish
  ON CAST(dish.{productSchema.IdColumn} AS VARCHAR(100)) = CAST(ct.{orderSchema.ProductIdColumn} AS VARCHAR(100))
JOIN DDINHLUONG dl
  ON CAST(dl.{recipeSchema.DishProductIdColumn} AS VARCHAR(100)) = CAST(ct.{orderSchema.ProductIdColumn} AS VARCHAR(100))
JOIN DMATHANG ingredient
  ON CAST(ingredient.{productSchema.IdColumn} AS VARCHAR(100)) = CAST(dl.{recipeSchema.IngredientProductIdColumn} AS VARCHAR(100))
{dishJoin}
{ingredientJoin}
WHERE CAST(ct.{orderSchema.OrderIdColumn} AS VARCHAR(100)) = @orderId
  {orderStatusFilter}
  {recipeStatusFilter}
  {dishModeFilter}
""";
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId.Trim();

        var rows = new List<SaleLine>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new SaleLine(
                ProductExternalId: reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                ProductName: reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                Quantity: reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture),
                Cost: reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    /// <summary>
    /// Returns, for each product, the sum of all quantities already written to TXUATVATTU for the
    /// order and the highest cost among those rows. Rows that fail the status filter are ignored.
    /// ProductName is left empty because the movement table is not joined to products here.
    /// </summary>
    private static IReadOnlyList<SaleLine> ReadMovementNet(
        FbConnection connection,
        FbTransaction transaction,
        MovementSchema schema,
        string orderId)
    {
        var statusFilter = schema.StatusColumn is null
            ? string.Empty
            : $"AND {schema.StatusColumn} = 30";
        var costExpression = schema.CostColumn is null
            ? "0"
            : $"COALESCE({schema.CostColumn}, 0)";

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText =
            $"""
SELECT CAST({schema.ProductIdColumn} AS VARCHAR(100)),
       COALESCE(SUM({schema.QuantityColumn}), 0),
       MAX({costExpression})
FROM TXUATVATTU
WHERE CAST({schema.OrderIdColumn} AS VARCHAR(100)) = @orderId
  {statusFilter}
GROUP BY CAST({schema.ProductIdColumn} AS VARCHAR(100))
""";
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId.Trim();

        var rows = new List<SaleLine>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new SaleLine(
                ProductExternalId: reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                ProductName: string.Empty,
                Quantity: reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture),
                Cost: reader.IsDBNull(2) ? 0m : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    /// <summary>
    /// Checks only positive deltas, since returns raise stock. Stock is the value before this
    /// batch: a product with stock 3 and a delta of 5 is short, while stock 5 and a delta of 5
    /// reaches 0 and passes. All shortages are joined with "; " into one InvalidOperationException,
    /// thrown before SyncSaleMovements inserts anything.
    /// </summary>
    private static void ValidateNoNegativeStock(
        FbConnection connection,
        FbTransaction transaction,
        MovementSchema movementSchema,
        IReadOnlyList<SaleMovementDelta> deltas)
    {
        var salesOut = deltas
            .Where(delta => delta.QuantityDelta > 0m)
            .ToArray();
        if (salesOut.Length == 0)
            return;

        var stocksByProduct = ReadCurrentStocks(
            connection,
            transaction,
            movementSchema,
            salesOut.Select(delta => delta.ProductExternalId));
        var shortages = salesOut
            .Select(delta =>
            {
                stocksByProduct.TryGetValue(delta.ProductExternalId, out var currentStock);
                // Keeps the name so the message can name each short product.
                return new
                {
                    delta.ProductName,
                    CurrentStock = currentStock,
                    Required = delta.QuantityDelta,
                };
            })
            .Where(item => item.CurrentStock - item.Required < 0m)
            .ToArray();
        if (shortages.Length == 0)
            return;

        var details = string.Join(
            "; ",
            shortages.Select(item =>
                $"{item.ProductName}: còn {FormatQuantity(item.CurrentStock)}, cần xuất thêm {FormatQuantity(item.Required)}"));
        throw new InvalidOperationException($"Không đủ tồn kho để bán. {details}");
    }

    /// <summary>
    /// Computes stock only for the requested ids. Manual document nets are added, and invoice
    /// stock-out nets across every order are subtracted. An id with no rows stays at 0. Both
    /// readers return all products, and rows for other ids are skipped.
    /// </summary>
    private static Dictionary<string, decimal> ReadCurrentStocks(
        FbConnection connection,
        FbTransaction transaction,
        MovementSchema movementSchema,
        IEnumerable<string> productIds)
    {
        // Keys are trimmed and compared without case so they match the trimmed ids the readers
        // yield.
        var stocksByProduct = productIds
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(id => id.Trim(), _ => 0m, StringComparer.OrdinalIgnoreCase);
        if (stocksByProduct.Count == 0)
            return stocksByProduct;

        foreach (var (productId, quantity) in ReadManualStockMovements(connection, transaction))
        {
            if (stocksByProduct.ContainsKey(productId))
                stocksByProduct[productId] += quantity;
        }

        foreach (var (productId, quantity) in ReadInvoiceStockMovements(connection, transaction, movementSchema))
        {
            if (stocksByProduct.ContainsKey(productId))
                stocksByProduct[productId] -= quantity;
        }

        return stocksByProduct;
    }

    /// <summary>
    /// Runs as a lazy iterator, so the table checks and the query happen only when
    /// ReadCurrentStocks enumerates it. If either document table is missing, it yields nothing and
    /// manual documents add no stock.
    /// </summary>
    private static IEnumerable<(string ProductId, decimal Quantity)> ReadManualStockMovements(
        FbConnection connection,
        FbTransaction transaction)
    {
        if (!HasTable(connection, transaction, "TNHAPXUAT") ||
            !HasTable(connection, transaction, "TNHAPXUATCHITIET"))
            yield break;

        var documentSchema = ResolveManualDocumentSchema(connection, transaction);
        var lineSchema = ResolveManualDocumentLineSchema(connection, transaction);
        var documentStatusFilter = documentSchema.StatusColumn is null
            ? string.Empty
            : $"AND nx.{documentSchema.StatusColumn} = 30";
        var lineStatusFilter = lineSchema.StatusColumn is null
            ? string.Empty
            : $"AND ct.{lineSchema.StatusColumn} = 30";

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // For each product, lines of documents whose direction column is 30 add their quantity and
        // lines with 20 subtract it. Documents with any other value are excluded by the WHERE
        // clause. Example: 10 on a 30 document and 4 on a 20 document net 6.
        cmd.CommandText =
            $"""
SELECT CAST(ct.{lineSchema.ProductIdColumn} AS VARCHAR(100)),
       COALESCE(SUM(CASE
           WHEN nx.{documentSchema.DirectionColumn} = 30 THEN ct.{lineSchema.QuantityColumn}
           WHEN nx.{documentSchema.DirectionColumn} = 20 THEN -ct.{lineSchema.QuantityColumn}
           ELSE 0
       END), 0)
FROM TNHAPXUATCHITIET ct
JOIN TNHAPXUAT nx
  ON CAST(nx.{documentSchema.IdColumn} AS VARCHAR(100)) = CAST(ct.{lineSchema.DocumentIdColumn} AS VARCHAR(100))
WHERE nx.{documentSchema.DirectionColumn} IN (30, 20)
  {documentStatusFilter}
  {lineStatusFilter}
GROUP BY CAST(ct.{lineSchema.ProductIdColumn} AS VARCHAR(100))
""";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            yield return (
                reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Sums TXUATVATTU quantities per product over every order, not just one. Return rows carry
    /// negative quantities and so lower the total.
    /// </summary>
    private static IEnumerable<(string ProductId, decimal Quantity)> ReadInvoiceStockMovements(
        FbConnection connection,
        FbTransaction transaction,
        MovementSchema schema)
    {
        var statusFilter = schema.StatusColumn is null
            ? string.Empty
            : $"AND {schema.StatusColumn} = 30";

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        // WHERE 1 = 1 lets the optional status filter, which starts with AND, be appended whether
        // or not it is empty.
        cmd.CommandText =
            $"""
SELECT CAST({schema.ProductIdColumn} AS VARCHAR(100)),
       COALESCE(SUM({schema.QuantityColumn}), 0)
FROM TXUATVATTU
WHERE 1 = 1
  {statusFilter}
GROUP BY CAST({schema.ProductIdColumn} AS VARCHAR(100))
""";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            yield return (
                reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Whole values print without decimals and others with at most two places, rounded. For
    /// example, 3 gives "3", 2.5 gives "2.5" and 1.257 gives "1.26".
    /// </summary>
    private static string FormatQuantity(decimal value)
        => value == decimal.Truncate(value)
            ? value.ToString("0", CultureInfo.InvariantCulture)
            : value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses Firebird's SELECT FIRST 1 to stop at the first match. ExecuteScalar gives null when no
    /// row qualifies, so any matching row yields true. The positive flag picks the sign test: &gt;
    /// 0 for stock-outs, &lt; 0 for returns.
    /// </summary>
    private static bool HasMovement(
        FbConnection connection,
        FbTransaction transaction,
        MovementSchema schema,
        string orderId,
        bool positive)
    {
        var statusFilter = schema.StatusColumn is null
            ? string.Empty
            : $"AND {schema.StatusColumn} = 30";
        var comparison = positive ? ">" : "<";

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText =
            $"""
SELECT FIRST 1 1
FROM TXUATVATTU
WHERE CAST({schema.OrderIdColumn} AS VARCHAR(100)) = @orderId
  AND {schema.QuantityColumn} {comparison} 0
  {statusFilter}
""";
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId.Trim();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Builds an INSERT whose column list and value list grow in step, so each optional column's
    /// value sits at the same position as its name. Absent optional columns are left out of both
    /// lists. Status and timestamps are written as SQL literals, and each @ placeholder gets a
    /// matching parameter below.
    /// </summary>
    private static void InsertMovement(
        FbConnection connection,
        FbTransaction transaction,
        MovementSchema schema,
        string orderId,
        string productExternalId,
        decimal quantity,
        decimal cost,
        string note)
    {
        // The user id columns get the text "SYSTEM", so a user id column of another type is left
        // out of the row.
        var userCreatedIdColumn = schema.UserCreatedIdColumn is not null &&
            IsTextColumn(connection, transaction, "TXUATVATTU", schema.UserCreatedIdColumn)
            ? schema.UserCreatedIdColumn
            : null;
        var userModifiedIdColumn = schema.UserModifiedIdColumn is not null &&
            IsTextColumn(connection, transaction, "TXUATVATTU", schema.UserModifiedIdColumn)
            ? schema.UserModifiedIdColumn
            : null;
        var insertColumns = new List<string>
        {
            schema.IdColumn,
            schema.OrderIdColumn,
            schema.ProductIdColumn,
            schema.QuantityColumn,
        };
        var parameters = new List<string>
        {
            "@id",
            "@orderId",
            "@productId",
            "@quantity",
        };
        if (schema.CostColumn is not null)
        {
            insertColumns.Add(schema.CostColumn);
            parameters.Add("@cost");
        }
        if (schema.NoteColumn is not null)
        {
            insertColumns.Add(schema.NoteColumn);
            parameters.Add("@note");
        }
        if (schema.StatusColumn is not null)
        {
            // Status is written as the literal 30, the value every read filter here requires, so
            // the new row counts in later nets and stock checks.
            insertColumns.Add(schema.StatusColumn);
            parameters.Add("30");
        }
        if (schema.CreatedAtColumn is not null)
        {
            insertColumns.Add(schema.CreatedAtColumn);
            parameters.Add("CURRENT_TIMESTAMP");
        }
        if (schema.ModifiedAtColumn is not null)
        {
            insertColumns.Add(schema.ModifiedAtColumn);
            parameters.Add("CURRENT_TIMESTAMP");
        }
        if (userCreatedIdColumn is not null)
        {
            insertColumns.Add(userCreatedIdColumn);
            parameters.Add("@userCreatedId");
        }
        if (userModifiedIdColumn is not null)
        {
            insertColumns.Add(userModifiedIdColumn);
            parameters.Add("@userModifiedId");
        }
        if (schema.SortOrderColumn is not null)
        {
            insertColumns.Add(schema.SortOrderColumn);
            parameters.Add("@sortOrder");
        }

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText =
            $"INSERT INTO TXUATVATTU ({string.Join(", ", insertColumns)}) " +
            $"VALUES ({string.Join(", ", parameters)})";
        // Id, order id, product id, user ids and sort order go through AddTypedParameter so each
        // parameter's type matches its column: text columns get strings, and other columns get
        // integers.
        AddTypedParameter(cmd, connection, transaction, "TXUATVATTU", schema.IdColumn, "@id",
            ResolveNewIdValue(connection, transaction, "TXUATVATTU", schema.IdColumn));
        AddTypedParameter(cmd, connection, transaction, "TXUATVATTU", schema.OrderIdColumn, "@orderId", orderId.Trim());
        AddTypedParameter(cmd, connection, transaction, "TXUATVATTU", schema.ProductIdColumn, "@productId", productExternalId.Trim());
        cmd.Parameters.Add("@quantity", FbDbType.Decimal).Value = quantity;
        if (schema.CostColumn is not null)
            cmd.Parameters.Add("@cost", FbDbType.Decimal).Value = cost;
        if (schema.NoteColumn is not null)
            cmd.Parameters.Add("@note", FbDbType.VarChar).Value = note;
        if (userCreatedIdColumn is not null)
            AddTypedParameter(cmd, connection, transaction, "TXUATVATTU", userCreatedIdColumn, "@userCreatedId", "SYSTEM");
        if (userModifiedIdColumn is not null)
            AddTypedParameter(cmd, connection, transaction, "TXUATVATTU", userModifiedIdColumn, "@userModifiedId", "SYSTEM");
        // The next sort order and the new id are read by separate queries in the same transaction
        // before the insert runs.
        if (schema.SortOrderColumn is not null)
            AddTypedParameter(cmd, connection, transaction, "TXUATVATTU", schema.SortOrderColumn, "@sortOrder",
                ResolveNextSortOrder(connection, transaction, schema.SortOrderColumn));

        cmd.ExecuteNonQuery();
    }

    private static void EnsureInventoryProductTable(FbConnection connection, FbTransaction transaction)
    {
        if (HasTable(connection, transaction, InventoryProductTable))
            return;

        throw new InvalidOperationException(
            "DB không đúng phiên bản: thiếu bảng WELMEDEX_INVENTORY_PRODUCT.");
    }

    /// <summary>
    /// Each column is the first candidate that exists in TXUATVATTU, tried in the listed order. The
    /// four required columns throw InvalidOperationException when no candidate exists. The optional
    /// ones become null and are then left out of every query and insert.
    /// </summary>
    private static MovementSchema ResolveMovementSchema(FbConnection connection, FbTransaction transaction)
    {
        return new MovementSchema(
            IdColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "ID", "AUTOID")
                      ?? throw new InvalidOperationException("TXUATVATTU thieu cot ID."),
            OrderIdColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "TDONHANGID", "MADONHANG", "ORDERID")
                           ?? throw new InvalidOperationException("TXUATVATTU thieu cot TDONHANGID."),
            ProductIdColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "DMATHANGID", "MAMATHANG", "MATHANGID")
                             ?? throw new InvalidOperationException("TXUATVATTU thieu cot DMATHANGID."),
            QuantityColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "SOLUONG", "SL")
                            ?? throw new InvalidOperationException("TXUATVATTU thieu cot SOLUONG."),
            CostColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "GIAVON", "GIANHAP", "DONGIA"),
            NoteColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "NOTE", "GHICHU"),
            StatusColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "STATUS", "TRANGTHAI"),
            CreatedAtColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "TIMECREATED", "NGAYTAO", "CREATEDAT"),
            ModifiedAtColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "TIMEMODIFIED", "NGAYSUA", "MODIFIEDAT"),
            UserCreatedIdColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "USERCREATEDID", "CREATEDBY", "CREATEDUSERID"),
            UserModifiedIdColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "USERMODIFIEDID", "MODIFIEDBY", "MODIFIEDUSERID"),
            SortOrderColumn: FirstExistingColumn(connection, transaction, "TXUATVATTU", "SORTORDER"));
    }

    /// <summary>
    /// Uses the same first-match lookup for the order detail table; only the status column is
    /// optional.
    /// </summary>
    private static OrderDetailSchema ResolveOrderDetailSchema(FbConnection connection, FbTransaction transaction)
    {
        return new OrderDetailSchema(
            OrderIdColumn: FirstExistingColumn(connection, transaction, "TDONHANGCHITIET", "TDONHANGID", "MADONHANG", "DONHANGID", "ORDERID")
                           ?? throw new InvalidOperationException("TDONHANGCHITIET thieu cot TDONHANGID."),
            ProductIdColumn: FirstExistingColumn(connection, transaction, "TDONHANGCHITIET", "DMATHANGID", "MAMATHANG", "MATHANGID")
                             ?? throw new InvalidOperationException("TDONHANGCHITIET thieu cot DMATHANGID."),
            QuantityColumn: FirstExistingColumn(connection, transaction, "TDONHANGCHITIET", "SOLUONG", "SL")
                            ?? throw new InvalidOperationException("TDONHANGCHITIET thieu cot SOLUONG."),
            StatusColumn: FirstExistingColumn(connection, transaction, "TDONHANGCHITIET", "STATUS", "TRANGTHAI"));
    }

    /// <summary>
    /// Id, name and category columns are required. A missing cost column makes every product cost
    /// read as 0.
    /// </summary>
    private static ProductSchema ResolveProductSchema(FbConnection connection, FbTransaction transaction)
    {
        return new ProductSchema(
            IdColumn: FirstExistingColumn(connection, transaction, "DMATHANG", "ID", "MAMATHANG", "AUTOID", "MAMON")
                      ?? throw new InvalidOperationException("DMATHANG thieu cot ID."),
            NameColumn: FirstExistingColumn(connection, transaction, "DMATHANG", "TENMATHANG", "TENHANG", "TENMON", "NAME")
                        ?? throw new InvalidOperationException("DMATHANG thieu cot ten hang."),
            CategoryIdColumn: FirstExistingColumn(connection, transaction, "DMATHANG", "DNHOMMATHANGID", "MANHOMMATHANG", "MANHOM", "NHOMID", "DANHMUCID", "CATEGORYID")
                              ?? throw new InvalidOperationException("DMATHANG thieu cot nhom."),
            CostColumn: FirstExistingColumn(connection, transaction, "DMATHANG", "GIANHAP", "GIAVON", "IMPORTPRICE"));
    }

    /// <summary>
    /// Every recipe column except status is required, so a DDINHLUONG without them throws as soon
    /// as recipe lines are read.
    /// </summary>
    private static RecipeSchema ResolveRecipeSchema(FbConnection connection, FbTransaction transaction)
    {
        return new RecipeSchema(
            DishProductIdColumn: FirstExistingColumn(connection, transaction, "DDINHLUONG", "DMATHANGID", "MAMON", "MATHANGID")
                                  ?? throw new InvalidOperationException("DDINHLUONG thieu cot DMATHANGID."),
            IngredientProductIdColumn: FirstExistingColumn(connection, transaction, "DDINHLUONG", "DVATTUID", "VATTUID", "DNGUYENLIEUID")
                                        ?? throw new InvalidOperationException("DDINHLUONG thieu cot DVATTUID."),
            QuantityColumn: FirstExistingColumn(connection, transaction, "DDINHLUONG", "SOLUONG", "SL")
                            ?? throw new InvalidOperationException("DDINHLUONG thieu cot SOLUONG."),
            StatusColumn: FirstExistingColumn(connection, transaction, "DDINHLUONG", "STATUS", "TRANGTHAI"));
    }

    /// <summary>
    /// The direction column has a single candidate, so a TNHAPXUAT without LAPHIEUNHAP makes the
    /// stock check throw.
    /// </summary>
    private static ManualDocumentSchema ResolveManualDocumentSchema(FbConnection connection, FbTransaction transaction)
    {
        return new ManualDocumentSchema(
            IdColumn: FirstExistingColumn(connection, transaction, "TNHAPXUAT", "ID", "AUTOID", "MANHAPXUAT")
                      ?? throw new InvalidOperationException("TNHAPXUAT thieu cot ID."),
            DirectionColumn: FirstExistingColumn(connection, transaction, "TNHAPXUAT", "LAPHIEUNHAP")
                             ?? throw new InvalidOperationException("TNHAPXUAT thieu cot LAPHIEUNHAP."),
            StatusColumn: FirstExistingColumn(connection, transaction, "TNHAPXUAT", "STATUS", "TRANGTHAI"));
    }

    /// <summary>
    /// Uses the same required-or-throw lookup for manual document lines, with status optional.
    /// </summary>
    private static ManualDocumentLineSchema ResolveManualDocumentLineSchema(
        FbConnection connection,
        FbTransaction transaction)
    {
        return new ManualDocumentLineSchema(
            DocumentIdColumn: FirstExistingColumn(connection, transaction, "TNHAPXUATCHITIET", "TNHAPXUATID", "NHAPXUATID", "DOCUMENTID")
                              ?? throw new InvalidOperationException("TNHAPXUATCHITIET thieu cot ma phieu."),
            ProductIdColumn: FirstExistingColumn(connection, transaction, "TNHAPXUATCHITIET", "DMATHANGID", "MAMATHANG", "MATHANGID")
                             ?? throw new InvalidOperationException("TNHAPXUATCHITIET thieu cot ma hang."),
            QuantityColumn: FirstExistingColumn(connection, transaction, "TNHAPXUATCHITIET", "SOLUONG", "SL")
                            ?? throw new InvalidOperationException("TNHAPXUATCHITIET thieu cot so luong."),
            StatusColumn: FirstExistingColumn(connection, transaction, "TNHAPXUATCHITIET", "STATUS", "TRANGTHAI"));
    }

    /// <summary>
    /// Text id columns get a new uppercase GUID. Other id columns get the current maximum plus one,
    /// read inside the transaction; an empty table gives 0 + 1 = 1 through COALESCE.
    /// </summary>
    private static object ResolveNewIdValue(FbConnection connection, FbTransaction transaction, string table, string idColumn)
    {
        if (IsTextColumn(connection, transaction, table, idColumn))
            return Guid.NewGuid().ToString("D").ToUpperInvariant();

        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $"SELECT COALESCE(MAX({idColumn}), 0) + 1 FROM {table}";
        var value = cmd.ExecuteScalar();
        return value is null || value is DBNull ? 1 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Applies the same maximum-plus-one rule over TXUATVATTU, so an empty table gives 1.
    /// </summary>
    private static int ResolveNextSortOrder(FbConnection connection, FbTransaction transaction, string sortOrderColumn)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = transaction;
        cmd.CommandText = $"SELECT COALESCE(MAX({sortOrderColumn}), 0) + 1 FROM TXUATVATTU";
        var value = cmd.ExecuteScalar();
        return value is null || value is DBNull ? 1 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Binds the value according to the column's kind. Text columns get the trimmed string form,
    /// with null becoming an empty string; other columns get an int. Int, long and short convert
    /// directly, and strings are parsed as integers, so " 7 " becomes 7. A non-numeric string such
    /// as a GUID throws InvalidOperationException.
    /// </summary>
    private static void AddTypedParameter(
        FbCommand cmd,
        FbConnection connection,
        FbTransaction transaction,
        string table,
        string column,
        string parameterName,
        object value)
    {
        if (IsTextColumn(connection, transaction, table, column))
        {
            cmd.Parameters.Add(parameterName, FbDbType.VarChar).Value =
                Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            return;
        }

        var numericValue = value switch
        {
            int int32Value => int32Value,
            long int64Value => (int)int64Value,
            short int16Value => int16Value,
            string textValue when int.TryParse(textValue.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedValue) => parsedValue,
            _ => throw new InvalidOperationException($"Khong the chuyen gia tri '{value}' sang so nguyen cho cot {table}.{column}."),
        };

        cmd.Parameters.Add(parameterName, FbDbType.Integer).Value = numericValue;
    }

    private static bool IsTextColumn(FbConnection connection, FbTransaction transaction, string table, string column)
        => WelmeDex.Infrastructure.Data.FirebirdMetadataCache.IsTextColumn(connection, transaction, table, column);

    /// <summary>
    /// Returns the first candidate that HasColumn confirms, or null when none exists; the candidate
    /// order sets the priority.
    /// </summary>
    private static string? FirstExistingColumn(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        params string[] columnCandidates)
    {
        return columnCandidates.FirstOrDefault(column => HasColumn(connection, transaction, table, column));
    }

    private static bool HasTable(FbConnection connection, FbTransaction transaction, string table)
        => WelmeDex.Infrastructure.Data.FirebirdMetadataCache.HasTable(connection, transaction, table);

    private static bool HasColumn(FbConnection connection, FbTransaction transaction, string table, string column)
        => WelmeDex.Infrastructure.Data.FirebirdMetadataCache.HasColumn(connection, transaction, table, column);

    /// <summary>
    /// The four required names are never null. Each nullable name is null when its column is
    /// absent, and callers test it before putting that column into SQL.
    /// </summary>
    private readonly record struct MovementSchema(
        string IdColumn,
        string OrderIdColumn,
        string ProductIdColumn,
        string QuantityColumn,
        string? CostColumn,
        string? NoteColumn,
        string? StatusColumn,
        string? CreatedAtColumn,
        string? ModifiedAtColumn,
        string? UserCreatedIdColumn,
        string? UserModifiedIdColumn,
        string? SortOrderColumn);

    private readonly record struct OrderDetailSchema(
        string OrderIdColumn,
        string ProductIdColumn,
        string QuantityColumn,
        string? StatusColumn);

    /// <summary>
    /// Carries both target lines and recorded nets. For nets, the quantity can be negative and the
    /// name is empty.
    /// </summary>
    private sealed record SaleLine(
        string ProductExternalId,
        string ProductName,
        decimal Quantity,
        decimal Cost);

    /// <summary>
    /// A positive QuantityDelta means more stock out and a negative one a return. Cost is the value
    /// written to the new movement row.
    /// </summary>
    private sealed record SaleMovementDelta(
        string ProductExternalId,
        string ProductName,
        decimal QuantityDelta,
        decimal Cost);

    private readonly record struct ProductSchema(
        string IdColumn,
        string NameColumn,
        string CategoryIdColumn,
        string? CostColumn);

    /// <summary>
    /// DishProductIdColumn links a recipe row to the ordered product, and IngredientProductIdColumn
    /// links it to the product consumed.
    /// </summary>
    private readonly record struct RecipeSchema(
        string DishProductIdColumn,
        string IngredientProductIdColumn,
        string QuantityColumn,
        string? StatusColumn);

    /// <summary>
    /// DirectionColumn holds the value the manual stock query compares with 30 and 20.
    /// </summary>
    private readonly record struct ManualDocumentSchema(
        string IdColumn,
        string DirectionColumn,
        string? StatusColumn);

    private readonly record struct ManualDocumentLineSchema(
        string DocumentIdColumn,
        string ProductIdColumn,
        string QuantityColumn,
        string? StatusColumn);
}
