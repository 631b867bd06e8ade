/*
 * Records retail sales in a Firebird database whose order, order-line, zone and table columns are
 * found at run time. FirebirdSchemaResolver and queries on the RDB$ system tables pick the column
 * names and decide whether keys are text or integers, and the SQL is built from those names.
 * Orders go into TDONHANG and lines into TDONHANGCHITIET. Two side tables hold per-order customer
 * details and a per-line product variant mapping, which is soft-deleted by setting STATUS to 0.
 * Write methods resolve the schema first and then issue all writes on one transaction, which is
 * rolled back and rethrown on any exception; new keys come from the first existing generator,
 * MAX+1, a GUID, or a prefixed sequence number for text order ids.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using WelmeDex.Application.Data;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Desktop.Services
{
    /// <summary>
    /// The only state kept between calls is the factory and the schema resolver. Apart from the
    /// ReplaceOrderLineVariants overload that takes a caller's connection, each method that queries
    /// the database creates its own connection and disposes it when it returns.
    /// </summary>
    public sealed class RetailSalesDataService
    {
        /// <summary>
        /// Both side-table names are checked through RetailSchemaUpdateGuard by the Ensure* methods
        /// below. Several SQL strings also spell them out literally, so renaming one means changing
        /// those strings as well.
        /// </summary>
        private const string RetailOrderInfoTable = "WELMEDEX_RETAIL_ORDER_INFO";
        private const string RetailLineVariantTable = "WELMEDEX_RETAIL_LINE_VARIANT";
        /// <summary>
        /// This zone name and the table name on the next line are written into the zone and table
        /// rows that CreateRetailZone and CreateRetailTable add when DBAN has no usable row. On
        /// later orders, ReadRetailTableValue finds the table row again by its name.
        /// </summary>
        private const string RetailZoneName = "WELMEDEX Retail";
        private const string RetailTableName = "Don ban le";
        /// <summary>
        /// Text order ids are this prefix followed by a zero-padded number. RetailOrderCodeRegex
        /// must accept the same prefix, or GetNextRetailOrderNumber stops seeing earlier codes and
        /// numbering restarts at 1.
        /// </summary>
        private const string RetailOrderCodePrefix = "ĐH";

        /// <summary>
        /// Matches only an id that is exactly the prefix followed by one or more digits, ignoring
        /// case, and captures the digits. An id with extra text before, inside or after fails and
        /// is ignored when the next number is computed.
        /// </summary>
        private static readonly Regex RetailOrderCodeRegex = new(
            @"^ĐH(?<number>[0-9]+)$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private readonly DbConnectionFactory _factory;
        /// <summary>
        /// Created once per service instance and reused by every method that needs the order,
        /// order-detail or table schema.
        /// </summary>
        private readonly FirebirdSchemaResolver _schemaResolver = new();

        public RetailSalesDataService(DbConnectionFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Runs the customer schema check first, then passes the two side-table checks to
        /// RetailSchemaUpdateGuard.RunOnce, keyed by this class name. SearchCustomers,
        /// SaveOrderCustomer and CreateRetailOrder call it on every use. AddRetailLine and the
        /// variant read, delete and replace entry points instead call EnsureRetailLineVariantTable
        /// directly on their own connection.
        /// </summary>
        public void EnsureSchema()
        {
            new CustomerDataService(_factory).EnsureSchema();
            RetailSchemaUpdateGuard.RunOnce(_factory, nameof(RetailSalesDataService), connection =>
            {
                EnsureRetailOrderInfoTable(connection);
                EnsureRetailLineVariantTable(connection);
            });
        }

        /// <summary>
        /// A null or blank keyword returns an empty list without reading any customers. Otherwise
        /// the full list comes from CustomerDataService.GetCustomers and is filtered in memory by a
        /// current-culture, case-insensitive substring match on name or phone. The limit is clamped
        /// to 1..30 before Take, so 0 yields at most 1 result and 100 at most 30. Results keep the
        /// order GetCustomers returned.
        /// </summary>
        public IReadOnlyList<RetailCustomerRecord> SearchCustomers(string? keyword, int limit = 8)
        {
            EnsureSchema();
            keyword = (keyword ?? string.Empty).Trim();
            if (keyword.Length == 0)
            {
                return Array.Empty<RetailCustomerRecord>();
            }

            var data = new CustomerDataService(_factory);
            var customers = data.GetCustomers()
                .Where(customer =>
                    customer.Name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase) ||
                    customer.Phone.Contains(keyword, StringComparison.CurrentCultureIgnoreCase))
                .Take(Math.Clamp(limit, 1, 30))
                .Select(customer => new RetailCustomerRecord(customer.Id, customer.Name, customer.Phone, customer.Address));

            return customers.ToList();
        }

        /// <summary>
        /// Requires a non-blank name and turns blank phone, address and note into null after
        /// trimming. The profile is saved through CustomerDataService.SaveCustomerProfile. The id,
        /// name, phone and address of the customer it returns, not the raw arguments, are stored
        /// against orderId in WELMEDEX_RETAIL_ORDER_INFO and returned. orderId itself is neither
        /// trimmed nor checked here.
        /// </summary>
        public RetailCustomerRecord SaveOrderCustomer(string orderId, string? name, string? phone, string? address, string? note)
        {
            EnsureSchema();
            name = RequireText(name, "Tên khách hàng");
            phone = NormalizeOptional(phone);
            address = NormalizeOptional(address);
            note = NormalizeOptional(note);

            using var connection = _factory.CreateConnection();
            using var transaction = connection.BeginTransaction();
            try
            {
                // This transaction is not passed to SaveCustomerProfile. It covers the
                // UpsertRetailOrderMetadata write below, which a failure rolls back before the
                // exception is rethrown.
                var customer = new CustomerDataService(_factory).SaveCustomerProfile(name, phone, address, note);
                var retailCustomer = new RetailCustomerRecord(customer.Id, customer.Name, customer.Phone, customer.Address);
                UpsertRetailOrderMetadata(connection, transaction, orderId, retailCustomer, note);
                transaction.Commit();
                return retailCustomer;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Inserts a new order with the paid column set to 0, plus status 30 and total 0 where
        /// those columns exist; CreatedAt comes from local DateTime.Now. The schema and the
        /// nullability of the table foreign key are read before the transaction starts. Id
        /// generation, any DBAN lookup or creation, and the insert all run on the transaction, so a
        /// failure rolls back any zone, table or order rows added. The returned Order carries the
        /// generated id and table value.
        /// </summary>
        public Order CreateRetailOrder(int userId, string? userExternalId, string? note)
        {
            EnsureSchema();

            using var connection = _factory.CreateConnection();
            var schema = _schemaResolver.ResolveOrder(connection);
            // IsNullable treats a missing column, or a null or zero RDB$NULL_FLAG, as nullable. So
            // the table schema is resolved, and a DBAN value found or created, only when the
            // catalog marks TableFkColumn as not nullable. Otherwise TableExternalId stays empty
            // and InsertRetailOrder leaves that column out.
            var tableSchema = !IsNullable(connection, "TDONHANG", schema.TableFkColumn)
                ? _schemaResolver.ResolveTable(connection)
                : null;

            using var transaction = connection.BeginTransaction();
            try
            {
                var order = new Order
                {
                    Id = CreateOrderId(connection, transaction, schema),
                    TableExternalId = tableSchema == null ? string.Empty : ResolveRetailTableValue(connection, transaction, tableSchema) ?? string.Empty,
                    CreatedAt = DateTime.Now,
                    Note = NormalizeOptional(note),
                    UserId = userId,
                    UserExternalId = userExternalId ?? string.Empty
                };

                InsertRetailOrder(connection, transaction, schema, order);
                transaction.Commit();
                return order;
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Integer ids come from the first existing generator of the three names, or else from
        /// MAX+1 over TDONHANGCHITIET. Text ids are a new upper-case GUID. The value is produced on
        /// a separate connection with no transaction, before any insert that uses it.
        /// </summary>
        public string CreateOrderLineId()
        {
            using var connection = _factory.CreateConnection();
            var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
            if (!detailSchema.IdIsText)
            {
                var nextId = GetNextIntId(connection, "TDONHANGCHITIET", detailSchema.IdColumn, "GEN_MACHITIET", "GEN_TDONHANGCHITIET", "GEN_TDONHANGCHITIET_ID");
                return nextId.ToString(CultureInfo.InvariantCulture);
            }

            return Guid.NewGuid().ToString("D").ToUpperInvariant();
        }

        /// <summary>
        /// Validates and trims the order id, product id and product name, assigns an id when the
        /// line has none, and rejects a quantity of zero or below. Inside one transaction it then
        /// requires the order to be open and looks for a line with the same product, variant and
        /// unit price. If found, it merges into that line; if not, it inserts a new line with its
        /// variant mapping. Finally it recomputes the order total. The line object is updated in
        /// place, so after a merge its Id is the existing line's id.
        /// </summary>
        public void AddRetailLine(OrderLine line, ProductVariantRecord variant)
        {
            line.OrderId = RequireText(line.OrderId, "Mã đơn hàng");
            line.ProductId = RequireText(line.ProductId, "Mã sản phẩm");
            line.ProductName = RequireText(line.ProductName, "Tên sản phẩm");
            // The id is chosen before the transaction, on CreateOrderLineId's own connection. If a
            // merge happens below, this id is replaced by the existing one and never inserted.
            line.Id = string.IsNullOrWhiteSpace(line.Id) ? CreateOrderLineId() : line.Id.Trim();

            if (line.Quantity <= 0)
            {
                throw new InvalidOperationException("Số lượng phải lớn hơn 0.");
            }

            using var connection = _factory.CreateConnection();
            // Called directly rather than through EnsureSchema, so only the line variant table is
            // checked before this write.
            EnsureRetailLineVariantTable(connection);
            var orderSchema = _schemaResolver.ResolveOrder(connection);
            var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
            using var transaction = connection.BeginTransaction();
            try
            {
                // Throws if the order is missing, has a non-zero paid flag, or has a status other
                // than 30. The catch then rolls back before any line is written.
                EnsureRetailOrderIsOpen(connection, transaction, orderSchema, line.OrderId);
                // Quantity plays no part in this match. Adding 2 and then 3 of the same variant at
                // the same price yields one line of 5, while a different price produces a separate
                // line.
                var existingLineId = FindExistingVariantLine(connection, transaction, detailSchema, line.OrderId, line.ProductId, variant.Id, line.UnitPrice);
                if (string.IsNullOrWhiteSpace(existingLineId))
                {
                    InsertRetailLine(connection, transaction, orderSchema, detailSchema, line);
                    // The mapping is keyed by the new line's id, and FindExistingVariantLine joins
                    // on that id the next time the same variant is added to this order.
                    UpsertLineVariant(connection, transaction, line, variant);
                }
                else
                {
                    line.Id = existingLineId;
                    // Only the quantity changes, plus the line total column when one exists. The
                    // mapping row already exists and is left as it is.
                    IncrementRetailLineQuantity(connection, transaction, detailSchema, existingLineId, line.Quantity);
                }

                // The total is summed again from the detail rows rather than adjusted by this
                // line's amount, so it reflects every qualifying row of the order.
                RecalculateRetailOrderTotal(connection, transaction, orderSchema, detailSchema, line.OrderId);
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Reads the retail line-level product variant mapping keyed by TDONHANGCHITIET.MACHITIET.
        /// Only lines with an active (status = 30) variant mapping are returned; the caller
        /// is responsible for falling back to product defaults when a line is absent.
        /// </summary>
        public IReadOnlyDictionary<string, RetailOrderLineVariantRecord> GetOrderLineVariants(string orderId)
        {
            // A blank orderId throws. This path checks only the line variant table and does not
            // call EnsureSchema.
            orderId = RequireText(orderId, "Mã đơn hàng");

            using var connection = _factory.CreateConnection();
            EnsureRetailLineVariantTable(connection);
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT LINE_ID, PRODUCT_ID, VARIANT_ID, SKU, BARCODE, ATTR1_VALUE, ATTR2_VALUE
FROM WELMEDEX_RETAIL_LINE_VARIANT
WHERE ORDER_ID = @orderId
  AND STATUS = 30";
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;

            // Keys compare case-insensitively and rows with a blank LINE_ID are skipped. If two
            // rows with STATUS 30 share a LINE_ID, the one read last replaces the earlier one.
            // Null columns become empty strings and all values are trimmed.
            var result = new Dictionary<string, RetailOrderLineVariantRecord>(StringComparer.OrdinalIgnoreCase);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var lineId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
                if (string.IsNullOrWhiteSpace(lineId))
                {
                    continue;
                }

                result[lineId] = new RetailOrderLineVariantRecord(
                    lineId,
                    reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim(),
                    reader.IsDBNull(3) ? string.Empty : reader.GetString(3).Trim(),
                    reader.IsDBNull(4) ? string.Empty : reader.GetString(4).Trim(),
                    reader.IsDBNull(5) ? string.Empty : reader.GetString(5).Trim(),
                    reader.IsDBNull(6) ? string.Empty : reader.GetString(6).Trim());
            }

            return result;
        }

        /// <summary>
        /// Soft-deletes one retail line variant mapping by LINE_ID (= TDONHANGCHITIET.MACHITIET).
        /// Row is preserved with STATUS = 0, matching the rest of the retail mapping table.
        /// </summary>
        public void DeleteOrderLineVariant(string orderId, string lineId)
        {
            // Both ids must be non-blank. The update runs on its own connection with no explicit
            // transaction, and matching no row is not treated as an error.
            orderId = RequireText(orderId, "Mã đơn hàng");
            lineId = RequireText(lineId, "Mã dòng hàng");

            using var connection = _factory.CreateConnection();
            EnsureRetailLineVariantTable(connection);
            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE WELMEDEX_RETAIL_LINE_VARIANT
SET STATUS = 0,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ORDER_ID = @orderId
  AND LINE_ID = @lineId";
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            command.Parameters.Add("@lineId", FbDbType.VarChar).Value = lineId;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Soft-deletes every retail line variant mapping under a retail order.
        /// </summary>
        public void DeleteOrderLineVariants(string orderId)
        {
            // Every mapping of the order, including rows already at STATUS 0, gets STATUS 0 and a
            // fresh UPDATED_AT. An order with no mappings simply updates nothing.
            orderId = RequireText(orderId, "Mã đơn hàng");

            using var connection = _factory.CreateConnection();
            EnsureRetailLineVariantTable(connection);
            using var command = connection.CreateCommand();
            command.CommandText = @"UPDATE WELMEDEX_RETAIL_LINE_VARIANT
SET STATUS = 0,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ORDER_ID = @orderId";
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Re-syncs retail line variant mappings for an order.
        /// Matches by product/name/qty/price and replaces the active mapping set for this order.
        /// </summary>
        public void ReplaceOrderLineVariants(string orderId, IReadOnlyList<RetailOrderLineVariantUpdate>? updates)
        {
            // Updates are normalized here and again in the overload, which changes nothing because
            // trimming twice gives the same values. If any update cannot be matched to a line, the
            // overload throws, and the rollback also undoes the deactivation of the existing
            // mappings.
            orderId = RequireText(orderId, "Mã đơn hàng");
            var normalizedUpdates = NormalizeVariantUpdates(updates);

            using var connection = _factory.CreateConnection();
            EnsureRetailLineVariantTable(connection);
            var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
            using var transaction = connection.BeginTransaction();
            try
            {
                ReplaceOrderLineVariants(connection, transaction, detailSchema, orderId, normalizedUpdates);
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Overload for callers that already hold a connection, transaction and resolved detail
        /// schema; it neither commits nor checks the line variant table. The step order matters.
        /// First the order's lines are read, then every mapping of the order is set to STATUS 0,
        /// then each update claims one line and reactivates or inserts that line's mapping. Lines
        /// not named by any update therefore end with no STATUS 30 mapping, and a null or empty
        /// update list deactivates them all.
        /// </summary>
        public void ReplaceOrderLineVariants(
            FbConnection connection,
            FbTransaction transaction,
            ResolvedOrderDetailSchema detailSchema,
            string orderId,
            IReadOnlyList<RetailOrderLineVariantUpdate>? updates)
        {
            orderId = RequireText(orderId, "Mã đơn hàng");
            var normalizedUpdates = NormalizeVariantUpdates(updates);
            // This list is shared by every TakeMatchingActiveLine call below. Each call removes
            // the line it claims, so two updates can never map to the same line.
            var activeLines = ReadActiveRetailOrderLines(connection, transaction, detailSchema, orderId);
            DeactivateOrderLineVariants(connection, transaction, orderId);
            foreach (var update in normalizedUpdates)
            {
                var line = TakeMatchingActiveLine(activeLines, update);
                if (line == null)
                {
                    // Throwing here stops the loop with mappings partly written. Nothing is
                    // committed, because committing belongs to the caller.
                    throw new InvalidOperationException($"Không khớp được biến thể cho dòng hóa đơn {update.ProductName} ({update.ProductId}).");
                }

                UpsertLineVariant(connection, transaction, orderId, line.LineId, update);
            }
        }

        /// <summary>
        /// Counts orders whose paid column is 0, limited to status 30 when the order table has a
        /// status column, and sums their totals. The total comes from the order's total column when
        /// one exists. Otherwise it is a correlated sum of quantity × unit price over the order's
        /// detail rows, filtered to status 30 when the detail table has a status column. Null
        /// totals count as 0, so two unpaid orders with totals 100 and null give (2, 100).
        /// </summary>
        public (int Count, decimal Total) GetOpenSalesSummary()
        {
            using var connection = _factory.CreateConnection();
            var orderSchema = _schemaResolver.ResolveOrder(connection);
            var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
            var orderStatusFilter = orderSchema.StatusColumn == null ? string.Empty : $"AND dh.{orderSchema.StatusColumn} = 30";
            var detailStatusFilter = detailSchema.StatusColumn == null ? string.Empty : $"AND ct.{detailSchema.StatusColumn} = 30";
            // The correlated subquery compares both ids cast to VARCHAR(100), so it works whether
            // each id column is text or integer.
            var totalExpression = orderSchema.TotalColumn != null
                ? $"COALESCE(dh.{orderSchema.TotalColumn}, 0)"
                : $@"COALESCE((
    SELECT SUM(ct.{detailSchema.QuantityColumn} * ct.{detailSchema.UnitPriceColumn})
    FROM TDONHANGCHITIET ct
    WHERE CAST(ct.{detailSchema.OrderIdColumn} AS VARCHAR(100)) = CAST(dh.{orderSchema.IdColumn} AS VARCHAR(100))
      {detailStatusFilter}
), 0)";

            using var command = connection.CreateCommand();
            command.CommandText = $@"SELECT COUNT(*), COALESCE(SUM({totalExpression}), 0)
FROM TDONHANG dh
WHERE dh.{orderSchema.PaidColumn} = 0
  {orderStatusFilter}";

            using var reader = command.ExecuteReader();
            // An aggregate query without GROUP BY returns one row even when no order qualifies,
            // with COUNT 0 and the COALESCE giving 0. This branch only covers the case of no row
            // at all.
            if (!reader.Read())
            {
                return (0, 0m);
            }

            var count = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
            var total = reader.IsDBNull(1) ? 0m : Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
            return (count, total);
        }

        /// <summary>
        /// Updates with a blank ProductId or VariantId are dropped rather than rejected, so
        /// ReplaceOrderLineVariants never tries to match them and never throws for them.
        /// </summary>
        private static IReadOnlyList<RetailOrderLineVariantUpdate> NormalizeVariantUpdates(IReadOnlyList<RetailOrderLineVariantUpdate>? updates)
        {
            // Every field is trimmed once here, so matching and storage see the same values; a
            // missing SKU, barcode or attribute value becomes empty.
            return (updates ?? Array.Empty<RetailOrderLineVariantUpdate>())
                .Where(update => !string.IsNullOrWhiteSpace(update.ProductId) && !string.IsNullOrWhiteSpace(update.VariantId))
                .Select(update => update with
                {
                    ProductId = update.ProductId.Trim(),
                    ProductName = update.ProductName.Trim(),
                    VariantId = update.VariantId.Trim(),
                    Sku = update.Sku?.Trim() ?? string.Empty,
                    Barcode = update.Barcode?.Trim() ?? string.Empty,
                    Attr1Value = update.Attr1Value?.Trim() ?? string.Empty,
                    Attr2Value = update.Attr2Value?.Trim() ?? string.Empty
                })
                .ToList();
        }

        /// <summary>
        /// Reads the paid flag and status of one order, matched by its id cast to text. A missing
        /// row throws. A null paid flag counts as 0 and a null status as 30, and anything other
        /// than paid 0 with status 30 throws.
        /// </summary>
        private static void EnsureRetailOrderIsOpen(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema schema, string orderId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // When the order table has no status column, the query selects the literal 30, so only
            // the paid flag decides. For example, paid 1 throws while paid 0 passes.
            var statusColumn = schema.StatusColumn ?? "30";
            command.CommandText = $@"SELECT {schema.PaidColumn}, {statusColumn}
FROM TDONHANG
WHERE CAST({schema.IdColumn} AS VARCHAR(100)) = @orderId";
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                throw new InvalidOperationException("Không tìm thấy đơn hàng.");
            }

            var paid = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
            var status = reader.IsDBNull(1) ? 30 : Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture);
            if (paid != 0 || status != 30)
            {
                throw new InvalidOperationException("Đơn hàng không còn mở để thêm sản phẩm.");
            }
        }

        /// <summary>
        /// Finds the lowest-id detail row of the order that has a STATUS 30 mapping with the same
        /// variant, the same product id and the same unit price (a null price counts as 0). Where
        /// the detail table has a status column, the row must also have status 30. Ids are compared
        /// after casting to VARCHAR(100), so text and integer key columns both work. Returns the
        /// trimmed id, or null when nothing matches.
        /// </summary>
        private static string? FindExistingVariantLine(
            FbConnection connection,
            FbTransaction transaction,
            ResolvedOrderDetailSchema detailSchema,
            string orderId,
            string productId,
            string variantId,
            decimal unitPrice)
        {
            var detailStatusFilter = detailSchema.StatusColumn == null ? string.Empty : $"AND ct.{detailSchema.StatusColumn} = 30";
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $@"SELECT FIRST 1 CAST(ct.{detailSchema.IdColumn} AS VARCHAR(100))
FROM TDONHANGCHITIET ct
JOIN {RetailLineVariantTable} lv
  ON lv.LINE_ID = CAST(ct.{detailSchema.IdColumn} AS VARCHAR(100))
 AND lv.ORDER_ID = @orderId
 AND lv.STATUS = 30
WHERE CAST(ct.{detailSchema.OrderIdColumn} AS VARCHAR(100)) = @orderId
  AND CAST(ct.{detailSchema.ProductIdColumn} AS VARCHAR(100)) = @productId
  AND lv.VARIANT_ID = @variantId
  AND COALESCE(ct.{detailSchema.UnitPriceColumn}, 0) = @unitPrice
  {detailStatusFilter}
ORDER BY ct.{detailSchema.IdColumn}";
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
            command.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
            command.Parameters.Add("@unitPrice", FbDbType.Decimal).Value = unitPrice;

            var value = command.ExecuteScalar();
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        }

        /// <summary>
        /// Builds the insert from two parallel lists. Each optional column (line total, note,
        /// status, user id) is added to columns and values together, and its parameter is bound
        /// only under the same condition; breaking that pairing would misalign the VALUES list. The
        /// status column always receives the literal 30.
        /// </summary>
        private static void InsertRetailLine(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema orderSchema, ResolvedOrderDetailSchema detailSchema, OrderLine line)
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

            if (detailSchema.LineTotalColumn != null)
            {
                columns.Add(detailSchema.LineTotalColumn);
                values.Add("@total");
            }

            if (detailSchema.NoteColumn != null)
            {
                columns.Add(detailSchema.NoteColumn);
                values.Add("@note");
            }

            if (detailSchema.StatusColumn != null)
            {
                columns.Add(detailSchema.StatusColumn);
                values.Add("30");
            }

            if (detailSchema.UserIdColumn != null)
            {
                columns.Add(detailSchema.UserIdColumn);
                values.Add("@userId");
            }

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"INSERT INTO TDONHANGCHITIET ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
            AddStringOrInt(command, "@id", line.Id, detailSchema.IdIsText);
            AddStringOrInt(command, "@orderId", line.OrderId, detailSchema.OrderIdIsText);
            AddStringOrInt(command, "@productId", line.ProductId, detailSchema.ProductIdIsText);
            command.Parameters.Add("@name", FbDbType.VarChar).Value = line.ProductName;
            command.Parameters.Add("@qty", FbDbType.Decimal).Value = line.Quantity;
            command.Parameters.Add("@price", FbDbType.Decimal).Value = line.UnitPrice;
            if (detailSchema.LineTotalColumn != null)
            {
                command.Parameters.Add("@total", FbDbType.Decimal).Value = line.LineTotal;
            }

            if (detailSchema.NoteColumn != null)
            {
                // A blank note is stored as NULL; any other note is trimmed.
                command.Parameters.Add("@note", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(line.Note) ? DBNull.Value : line.Note.Trim();
            }

            if (detailSchema.UserIdColumn != null)
            {
                // A line without UserExternalId takes the user id stored on its order. If the
                // order table has no user column, or the value is null, an empty string reaches
                // AddStringOrInt, which then applies its blank-value rule for the column type.
                var detailUserId = string.IsNullOrWhiteSpace(line.UserExternalId)
                    ? ResolveRetailOrderUserId(connection, transaction, orderSchema, line.OrderId)
                    : line.UserExternalId;
                AddStringOrInt(command, "@userId", detailUserId, detailSchema.UserIdIsText);
            }

            command.ExecuteNonQuery();
        }

        private static void IncrementRetailLineQuantity(FbConnection connection, FbTransaction transaction, ResolvedOrderDetailSchema detailSchema, string lineId, decimal quantity)
        {
            var totalUpdate = detailSchema.LineTotalColumn == null
                ? string.Empty
                : $", {detailSchema.LineTotalColumn} = ({detailSchema.QuantityColumn} + @qty) * {detailSchema.UnitPriceColumn}";

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $@"UPDATE TDONHANGCHITIET
SET {detailSchema.QuantityColumn} = {detailSchema.QuantityColumn} + @qty{totalUpdate}
WHERE CAST({detailSchema.IdColumn} AS VARCHAR(100)) = @lineId";
            command.Parameters.Add("@qty", FbDbType.Decimal).Value = quantity;
            command.Parameters.Add("@lineId", FbDbType.VarChar).Value = lineId;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// An update-then-insert upsert keyed only on LINE_ID. If a row for the line exists, in any
        /// status, it is overwritten and set back to STATUS 30; only when the update touches no row
        /// is a new row inserted. Both statements run on the caller's transaction.
        /// </summary>
        private static void UpsertLineVariant(FbConnection connection, FbTransaction transaction, OrderLine line, ProductVariantRecord variant)
        {
            using (var update = connection.CreateCommand())
            {
                update.Transaction = transaction;
                update.CommandText = @"UPDATE WELMEDEX_RETAIL_LINE_VARIANT
SET ORDER_ID = @orderId,
    PRODUCT_ID = @productId,
    VARIANT_ID = @variantId,
    SKU = @sku,
    BARCODE = @barcode,
    ATTR1_VALUE = @attr1Value,
    ATTR2_VALUE = @attr2Value,
    STATUS = 30,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE LINE_ID = @lineId";
                AddLineVariantParameters(update, line, variant);
                if (update.ExecuteNonQuery() > 0)
                {
                    return;
                }
            }

            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = @"INSERT INTO WELMEDEX_RETAIL_LINE_VARIANT
    (LINE_ID, ORDER_ID, PRODUCT_ID, VARIANT_ID, SKU, BARCODE,
     ATTR1_VALUE, ATTR2_VALUE, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@lineId, @orderId, @productId, @variantId, @sku, @barcode,
     @attr1Value, @attr2Value, 30, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";
            AddLineVariantParameters(insert, line, variant);
            insert.ExecuteNonQuery();
        }

        /// <summary>
        /// The update and insert statements bind the same eight parameters from here. Blank SKU,
        /// barcode and attribute values become NULL through ToDb, while ids are bound as given.
        /// </summary>
        private static void AddLineVariantParameters(FbCommand command, OrderLine line, ProductVariantRecord variant)
        {
            command.Parameters.Add("@lineId", FbDbType.VarChar).Value = line.Id;
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = line.OrderId;
            command.Parameters.Add("@productId", FbDbType.VarChar).Value = line.ProductId;
            command.Parameters.Add("@variantId", FbDbType.VarChar).Value = variant.Id;
            command.Parameters.Add("@sku", FbDbType.VarChar).Value = ToDb(variant.Sku);
            command.Parameters.Add("@barcode", FbDbType.VarChar).Value = ToDb(variant.Barcode);
            command.Parameters.Add("@attr1Value", FbDbType.VarChar).Value = ToDb(variant.Attr1Value);
            command.Parameters.Add("@attr2Value", FbDbType.VarChar).Value = ToDb(variant.Attr2Value);
        }

        /// <summary>
        /// A snapshot of one detail row of an order, with ids as trimmed text. It is used only to
        /// match updates to lines during ReplaceOrderLineVariants.
        /// </summary>
        private sealed record ActiveRetailOrderLine(string LineId, string ProductId, string ProductName, decimal Quantity, decimal UnitPrice);

        /// <summary>
        /// Reads every detail row of the order, filtered to status 30 when the detail table has a
        /// status column. Rows with a blank id are skipped; a null product id or name becomes
        /// empty, and a null quantity or price becomes 0. The query has no ORDER BY, so row order
        /// is whatever the database returns, and that order decides ties in TakeMatchingActiveLine.
        /// </summary>
        private static IReadOnlyList<ActiveRetailOrderLine> ReadActiveRetailOrderLines(
            FbConnection connection,
            FbTransaction transaction,
            ResolvedOrderDetailSchema detailSchema,
            string orderId)
        {
            var detailStatusFilter = detailSchema.StatusColumn == null ? string.Empty : $"AND ct.{detailSchema.StatusColumn} = 30";
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $@"SELECT
    CAST(ct.{detailSchema.IdColumn} AS VARCHAR(100)),
    CAST(ct.{detailSchema.ProductIdColumn} AS VARCHAR(100)),
    ct.{detailSchema.ProductNameColumn},
    ct.{detailSchema.QuantityColumn},
    ct.{detailSchema.UnitPriceColumn}
FROM TDONHANGCHITIET ct
WHERE CAST(ct.{detailSchema.OrderIdColumn} AS VARCHAR(100)) = @orderId
  {detailStatusFilter}";
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;

            var result = new List<ActiveRetailOrderLine>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var lineId = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
                if (!string.IsNullOrWhiteSpace(lineId))
                {
                    result.Add(new ActiveRetailOrderLine(
                        lineId,
                        reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim(),
                        reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim(),
                        reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
                        reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture)));
                }
            }

            return result;
        }

        /// <summary>
        /// Tries three matches in turn among the unclaimed lines, each taking the first hit in list
        /// order: product id, name, quantity and price; then product id, name and price; then
        /// product id and name only. Text is compared trimmed and case-insensitively, and decimals
        /// within 0.0001. Example: lines A (qty 1, price 10) and B (qty 2, price 10) share a
        /// product and name. An update with qty 2 takes B, and a second update with qty 5 and price
        /// 10 falls to the second tier and takes A.
        /// </summary>
        private static ActiveRetailOrderLine? TakeMatchingActiveLine(IReadOnlyList<ActiveRetailOrderLine> activeLines, RetailOrderLineVariantUpdate update)
        {
            var remaining = activeLines as List<ActiveRetailOrderLine> ?? activeLines.ToList();
            var line = remaining.FirstOrDefault(line => SameText(line.ProductId, update.ProductId)
                                                       && SameText(line.ProductName, update.ProductName)
                                                       && SameDecimal(line.Quantity, update.Quantity)
                                                       && SameDecimal(line.UnitPrice, update.UnitPrice))
                       ?? remaining.FirstOrDefault(line => SameText(line.ProductId, update.ProductId)
                                                           && SameText(line.ProductName, update.ProductName)
                                                           && SameDecimal(line.UnitPrice, update.UnitPrice))
                       ?? remaining.FirstOrDefault(line => SameText(line.ProductId, update.ProductId)
                                                           && SameText(line.ProductName, update.ProductName));
            // The claimed line is removed only when the caller passed a List. For any other
            // collection, the removal hits the copy made above and the caller's collection is
            // unchanged.
            if (line != null && remaining is List<ActiveRetailOrderLine> list)
            {
                list.Remove(line);
            }

            return line;
        }

        /// <summary>
        /// The same statement as DeleteOrderLineVariants, but issued on the given transaction. The
        /// deactivation and the upserts that follow therefore commit or roll back together.
        /// </summary>
        private static void DeactivateOrderLineVariants(FbConnection connection, FbTransaction transaction, string orderId)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"UPDATE WELMEDEX_RETAIL_LINE_VARIANT
SET STATUS = 0,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ORDER_ID = @orderId";
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The same update-then-insert pattern as the OrderLine overload, keyed on LINE_ID. The
        /// values come from a normalized update, and the line id is the one TakeMatchingActiveLine
        /// chose.
        /// </summary>
        private static void UpsertLineVariant(FbConnection connection, FbTransaction transaction, string orderId, string lineId, RetailOrderLineVariantUpdate update)
        {
            using (var updateCommand = connection.CreateCommand())
            {
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = @"UPDATE WELMEDEX_RETAIL_LINE_VARIANT
SET ORDER_ID = @orderId,
    PRODUCT_ID = @productId,
    VARIANT_ID = @variantId,
    SKU = @sku,
    BARCODE = @barcode,
    ATTR1_VALUE = @attr1Value,
    ATTR2_VALUE = @attr2Value,
    STATUS = 30,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE LINE_ID = @lineId";
                AddLineVariantParameters(updateCommand, orderId, lineId, update);
                if (updateCommand.ExecuteNonQuery() > 0)
                {
                    return;
                }
            }

            using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = @"INSERT INTO WELMEDEX_RETAIL_LINE_VARIANT
    (LINE_ID, ORDER_ID, PRODUCT_ID, VARIANT_ID, SKU, BARCODE,
     ATTR1_VALUE, ATTR2_VALUE, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@lineId, @orderId, @productId, @variantId, @sku, @barcode,
     @attr1Value, @attr2Value, 30, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";
            AddLineVariantParameters(insert, orderId, lineId, update);
            insert.ExecuteNonQuery();
        }

        /// <summary>
        /// Binds parameters for the update-record upsert. Ids arrive already trimmed from
        /// NormalizeVariantUpdates, and blank optional values become NULL through ToDb.
        /// </summary>
        private static void AddLineVariantParameters(FbCommand command, string orderId, string lineId, RetailOrderLineVariantUpdate update)
        {
            command.Parameters.Add("@lineId", FbDbType.VarChar).Value = lineId;
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            command.Parameters.Add("@productId", FbDbType.VarChar).Value = update.ProductId;
            command.Parameters.Add("@variantId", FbDbType.VarChar).Value = update.VariantId;
            command.Parameters.Add("@sku", FbDbType.VarChar).Value = ToDb(update.Sku);
            command.Parameters.Add("@barcode", FbDbType.VarChar).Value = ToDb(update.Barcode);
            command.Parameters.Add("@attr1Value", FbDbType.VarChar).Value = ToDb(update.Attr1Value);
            command.Parameters.Add("@attr2Value", FbDbType.VarChar).Value = ToDb(update.Attr2Value);
        }

        /// <summary>
        /// Both sides are trimmed and compared ordinally, ignoring case, so " Tea " equals "TEA".
        /// </summary>
        private static bool SameText(string left, string right)
        {
            return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The difference must be strictly below 0.0001: 1.00005 and 1 count as equal, while 1.0001
        /// and 1 do not.
        /// </summary>
        private static bool SameDecimal(decimal left, decimal right)
        {
            return Math.Abs(left - right) < 0.0001m;
        }

        /// <summary>
        /// Does nothing when the order table has no total column. Otherwise it sums quantity × unit
        /// price over the order's detail rows (only status 30 rows where a status column exists),
        /// uses 0 when there are none, and writes that sum to the order. The line total column is
        /// not read. Two lines of 2 × 50 and 1 × 30 give 130.
        /// </summary>
        private static void RecalculateRetailOrderTotal(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema orderSchema, ResolvedOrderDetailSchema detailSchema, string orderId)
        {
            if (orderSchema.TotalColumn == null)
            {
                return;
            }

            var detailStatusFilter = detailSchema.StatusColumn == null ? string.Empty : $"AND {detailSchema.StatusColumn} = 30";
            using var sumCommand = connection.CreateCommand();
            sumCommand.Transaction = transaction;
            sumCommand.CommandText = $@"SELECT COALESCE(SUM({detailSchema.QuantityColumn} * {detailSchema.UnitPriceColumn}), 0)
FROM TDONHANGCHITIET
WHERE CAST({detailSchema.OrderIdColumn} AS VARCHAR(100)) = @orderId
  {detailStatusFilter}";
            sumCommand.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            var total = sumCommand.ExecuteScalar();
            var totalDecimal = total == null || total is DBNull ? 0m : Convert.ToDecimal(total, CultureInfo.InvariantCulture);

            using var updateCommand = connection.CreateCommand();
            updateCommand.Transaction = transaction;
            updateCommand.CommandText = $@"UPDATE TDONHANG
SET {orderSchema.TotalColumn} = @total
WHERE CAST({orderSchema.IdColumn} AS VARCHAR(100)) = @orderId";
            updateCommand.Parameters.Add("@total", FbDbType.Decimal).Value = totalDecimal;
            updateCommand.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            updateCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the order's user id as trimmed text. It returns an empty string when the order
        /// table has no user column, the order is not found, or the value is null.
        /// </summary>
        private static string ResolveRetailOrderUserId(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema orderSchema, string orderId)
        {
            if (orderSchema.UserIdColumn == null)
            {
                return string.Empty;
            }

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $@"SELECT CAST({orderSchema.UserIdColumn} AS VARCHAR(100))
FROM TDONHANG
WHERE CAST({orderSchema.IdColumn} AS VARCHAR(100)) = @orderId";
            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            var value = command.ExecuteScalar();
            return value == null || value is DBNull
                ? string.Empty
                : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Checks through RetailSchemaUpdateGuard that the table and each listed column exist,
        /// looked up by name.
        /// </summary>
        private static void EnsureRetailOrderInfoTable(FbConnection connection)
        {
            RetailSchemaUpdateGuard.RequireTable(connection, RetailOrderInfoTable);
            EnsureColumn(connection, RetailOrderInfoTable, "ORDER_ID", "VARCHAR(144)");
            EnsureColumn(connection, RetailOrderInfoTable, "CUSTOMER_ID", "VARCHAR(36)");
            EnsureColumn(connection, RetailOrderInfoTable, "CUSTOMER_NAME", "VARCHAR(255)");
            EnsureColumn(connection, RetailOrderInfoTable, "CUSTOMER_PHONE", "VARCHAR(50)");
            EnsureColumn(connection, RetailOrderInfoTable, "CUSTOMER_ADDRESS", "VARCHAR(500)");
            EnsureColumn(connection, RetailOrderInfoTable, "NOTE", "VARCHAR(1000)");
            EnsureColumn(connection, RetailOrderInfoTable, "CREATED_AT", "TIMESTAMP");
            EnsureColumn(connection, RetailOrderInfoTable, "UPDATED_AT", "TIMESTAMP");
            EnsureIndex(connection, "IX_WELMEDEX_ROI_CUSTOMER", RetailOrderInfoTable, "CUSTOMER_ID");
        }

        /// <summary>
        /// The same kind of check for the line variant table. Every public entry point that reads
        /// or writes this table runs it first on its own connection. The exception is the
        /// ReplaceOrderLineVariants overload that receives a caller's transaction.
        /// </summary>
        private static void EnsureRetailLineVariantTable(FbConnection connection)
        {
            RetailSchemaUpdateGuard.RequireTable(connection, RetailLineVariantTable);
            EnsureColumn(connection, RetailLineVariantTable, "LINE_ID", "VARCHAR(144)");
            EnsureColumn(connection, RetailLineVariantTable, "ORDER_ID", "VARCHAR(144)");
            EnsureColumn(connection, RetailLineVariantTable, "PRODUCT_ID", "VARCHAR(144)");
            EnsureColumn(connection, RetailLineVariantTable, "VARIANT_ID", "VARCHAR(36)");
            EnsureColumn(connection, RetailLineVariantTable, "SKU", "VARCHAR(100)");
            EnsureColumn(connection, RetailLineVariantTable, "BARCODE", "VARCHAR(100)");
            EnsureColumn(connection, RetailLineVariantTable, "ATTR1_VALUE", "VARCHAR(50)");
            EnsureColumn(connection, RetailLineVariantTable, "ATTR2_VALUE", "VARCHAR(50)");
            EnsureColumn(connection, RetailLineVariantTable, "STATUS", "INTEGER DEFAULT 30");
            EnsureColumn(connection, RetailLineVariantTable, "CREATED_AT", "TIMESTAMP DEFAULT CURRENT_TIMESTAMP");
            EnsureColumn(connection, RetailLineVariantTable, "UPDATED_AT", "TIMESTAMP DEFAULT CURRENT_TIMESTAMP");
            EnsureIndex(connection, "IX_WELMEDEX_RLV_ORDER", RetailLineVariantTable, "ORDER_ID");
            EnsureIndex(connection, "IX_WELMEDEX_RLV_VARIANT", RetailLineVariantTable, "VARIANT_ID");
            EnsureIndex(connection, "IX_WELMEDEX_RLV_PRODUCT", RetailLineVariantTable, "PRODUCT_ID");
        }

        private static void EnsureColumn(FbConnection connection, string tableName, string columnName, string definition)
        {
            RetailSchemaUpdateGuard.RequireColumn(connection, tableName, columnName);
        }

        private static void EnsureIndex(FbConnection connection, string indexName, string tableName, string columns)
        {
            // Indexes are not created from the application at runtime.
        }

        /// <summary>
        /// Looks for a row for orderId inside the transaction; ExecuteScalar returns null when the
        /// SELECT finds nothing, which chooses the insert branch. An update keeps CREATED_AT and
        /// refreshes UPDATED_AT. Blank phone and address, and a null note, are stored as NULL.
        /// </summary>
        private static void UpsertRetailOrderMetadata(FbConnection connection, FbTransaction transaction, string orderId, RetailCustomerRecord customer, string? note)
        {
            using var existsCommand = connection.CreateCommand();
            existsCommand.Transaction = transaction;
            existsCommand.CommandText = "SELECT FIRST 1 1 FROM WELMEDEX_RETAIL_ORDER_INFO WHERE ORDER_ID = @orderId";
            existsCommand.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            var exists = existsCommand.ExecuteScalar() != null;

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = exists
                ? @"UPDATE WELMEDEX_RETAIL_ORDER_INFO
SET CUSTOMER_ID = @customerId,
    CUSTOMER_NAME = @name,
    CUSTOMER_PHONE = @phone,
    CUSTOMER_ADDRESS = @address,
    NOTE = @note,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ORDER_ID = @orderId"
                : @"INSERT INTO WELMEDEX_RETAIL_ORDER_INFO
    (ORDER_ID, CUSTOMER_ID, CUSTOMER_NAME, CUSTOMER_PHONE, CUSTOMER_ADDRESS, NOTE, CREATED_AT, UPDATED_AT)
VALUES
    (@orderId, @customerId, @name, @phone, @address, @note, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)";

            command.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
            command.Parameters.Add("@customerId", FbDbType.VarChar).Value = customer.Id;
            command.Parameters.Add("@name", FbDbType.VarChar).Value = customer.Name;
            command.Parameters.Add("@phone", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(customer.Phone) ? DBNull.Value : customer.Phone;
            command.Parameters.Add("@address", FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(customer.Address) ? DBNull.Value : customer.Address;
            command.Parameters.Add("@note", FbDbType.VarChar).Value = note ?? (object)DBNull.Value;
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds the order insert from parallel column and value lists. The id, the creation time
        /// and a literal 0 for the paid column are always included. The table key is added only
        /// when TableExternalId is non-blank. Total 0, status 30, user id, note and modified time
        /// are added only when the schema has those columns.
        /// </summary>
        private static void InsertRetailOrder(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema schema, Order order)
        {
            var columns = new List<string>
            {
                schema.IdColumn,
                schema.CreatedAtColumn,
                schema.PaidColumn
            };
            var values = new List<string> { "@id", "@now", "0" };

            if (!string.IsNullOrWhiteSpace(order.TableExternalId))
            {
                columns.Add(schema.TableFkColumn);
                values.Add("@tableId");
            }

            if (schema.TotalColumn != null)
            {
                columns.Add(schema.TotalColumn);
                values.Add("0");
            }

            if (schema.StatusColumn != null)
            {
                columns.Add(schema.StatusColumn);
                values.Add("30");
            }

            if (schema.UserIdColumn != null)
            {
                columns.Add(schema.UserIdColumn);
                values.Add("@userId");
            }

            if (schema.NoteColumn != null)
            {
                columns.Add(schema.NoteColumn);
                values.Add("@note");
            }

            if (schema.ModifiedColumn != null)
            {
                columns.Add(schema.ModifiedColumn);
                values.Add("CURRENT_TIMESTAMP");
            }

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"INSERT INTO TDONHANG ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
            AddStringOrInt(command, "@id", order.Id, schema.IdIsText);
            command.Parameters.Add("@now", FbDbType.TimeStamp).Value = order.CreatedAt;

            // Tests the values list instead of repeating the TableExternalId check, so this
            // binding follows whatever was added above.
            if (values.Contains("@tableId", StringComparer.OrdinalIgnoreCase))
            {
                AddStringOrInt(command, "@tableId", order.TableExternalId, schema.TableFkIsText);
            }

            if (schema.UserIdColumn != null)
            {
                // Prefers the external user id; otherwise the numeric UserId is formatted
                // invariantly. For example, UserId 7 with no external id binds 7 to an integer
                // column, or "7" to a text column.
                var userId = string.IsNullOrWhiteSpace(order.UserExternalId)
                    ? order.UserId.ToString(CultureInfo.InvariantCulture)
                    : order.UserExternalId;
                AddStringOrInt(command, "@userId", userId, schema.UserIdIsText);
            }

            if (schema.NoteColumn != null)
            {
                command.Parameters.Add("@note", FbDbType.VarChar).Value = order.Note ?? (object)DBNull.Value;
            }

            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Picks the DBAN row for the order in three steps. First it tries the row named
        /// RetailTableName, then the row with the lowest id. Failing both, it creates a new zone
        /// and a new table on this transaction. With an empty DBAN the last step runs and returns
        /// the new table's id.
        /// </summary>
        private string? ResolveRetailTableValue(FbConnection connection, FbTransaction transaction, ResolvedTableSchema tableSchema)
        {
            var retailTable = ReadRetailTableValue(connection, transaction, tableSchema);
            if (!string.IsNullOrWhiteSpace(retailTable))
            {
                return retailTable;
            }

            var firstTable = ReadFirstTableValue(connection, transaction, tableSchema);
            if (!string.IsNullOrWhiteSpace(firstTable))
            {
                return firstTable;
            }

            var zoneValue = CreateRetailZone(connection, transaction, tableSchema);
            return CreateRetailTable(connection, transaction, tableSchema, zoneValue);
        }

        /// <summary>
        /// The stored name is trimmed and both sides are upper-cased, so case and surrounding
        /// spaces in DBAN do not matter. With a status column only status 30 rows qualify, and the
        /// lowest id wins.
        /// </summary>
        private static string? ReadRetailTableValue(FbConnection connection, FbTransaction transaction, ResolvedTableSchema schema)
        {
            var statusFilter = schema.StatusColumn == null ? string.Empty : $"AND {schema.StatusColumn} = 30";
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $@"SELECT FIRST 1 CAST({schema.IdColumn} AS VARCHAR(100))
FROM DBAN
WHERE UPPER(TRIM({schema.NameColumn})) = UPPER(@name)
  {statusFilter}
ORDER BY {schema.IdColumn}";
            command.Parameters.Add("@name", FbDbType.VarChar).Value = RetailTableName;
            var value = command.ExecuteScalar();
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        }

        /// <summary>
        /// The status filter is the whole WHERE clause here, since there is no other condition.
        /// Without a status column any row qualifies.
        /// </summary>
        private static string? ReadFirstTableValue(FbConnection connection, FbTransaction transaction, ResolvedTableSchema schema)
        {
            var statusFilter = schema.StatusColumn == null ? string.Empty : $"WHERE {schema.StatusColumn} = 30";
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $@"SELECT FIRST 1 CAST({schema.IdColumn} AS VARCHAR(100))
FROM DBAN
{statusFilter}
ORDER BY {schema.IdColumn}";
            var value = command.ExecuteScalar();
            return value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
        }

        /// <summary>
        /// Adds a DKHUVUC row, with column names resolved by probing candidates. The id is an
        /// upper-case GUID for a text key, or else the next value from the first existing generator
        /// or MAX+1. Status 30, item type 0 and the current session user go into their columns only
        /// where those columns exist. The id is returned as text so it can be used as the new
        /// table's zone key.
        /// </summary>
        private static string CreateRetailZone(FbConnection connection, FbTransaction transaction, ResolvedTableSchema tableSchema)
        {
            var schema = ResolveZoneSchema(connection, transaction, tableSchema.ZoneFkColumn);
            var id = schema.IdIsText
                ? Guid.NewGuid().ToString("D").ToUpperInvariant()
                : GetNextIntId(connection, transaction, "DKHUVUC", schema.IdColumn, "GEN_MAKHUVUC", "GEN_DKHUVUC", "GEN_DKHUVUC_ID").ToString(CultureInfo.InvariantCulture);

            var columns = new List<string> { schema.IdColumn, schema.NameColumn };
            var values = new List<string> { "@id", "@name" };
            if (schema.StatusColumn != null)
            {
                columns.Add(schema.StatusColumn);
                values.Add("30");
            }

            if (schema.ItemTypeColumn != null)
            {
                columns.Add(schema.ItemTypeColumn);
                values.Add("0");
            }

            if (schema.UserCreatedIdColumn != null)
            {
                columns.Add(schema.UserCreatedIdColumn);
                values.Add("@userId");
            }

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"INSERT INTO DKHUVUC ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
            AddStringOrInt(command, "@id", id, schema.IdIsText);
            command.Parameters.Add("@name", FbDbType.VarChar).Value = RetailZoneName;
            if (schema.UserCreatedIdColumn != null)
            {
                AddCurrentUserParameter(command, "@userId", schema.UserCreatedIdIsText);
            }

            command.ExecuteNonQuery();
            return id;
        }

        /// <summary>
        /// Adds the DBAN row that ResolveRetailTableValue returns, with its id following the same
        /// GUID or generator/MAX+1 rule. The creator column is the first existing one from several
        /// candidate names. It is bound from the current session user, as text or integer depending
        /// on that column's type.
        /// </summary>
        private static string CreateRetailTable(FbConnection connection, FbTransaction transaction, ResolvedTableSchema schema, string zoneValue)
        {
            var id = schema.IdIsText
                ? Guid.NewGuid().ToString("D").ToUpperInvariant()
                : GetNextIntId(connection, transaction, "DBAN", schema.IdColumn, "GEN_MABAN", "GEN_DBAN", "GEN_DBAN_ID").ToString(CultureInfo.InvariantCulture);

            var userCreatedColumn = FirstExistingColumn(connection, transaction, "DBAN", "USERCREATEDID", "MANGUOIDUNG", "MANHANVIEN", "USERID", "CNHANVIENID", "CREATEDBY", "CREATEDUSERID");
            var userCreatedIsText = userCreatedColumn != null && IsTextColumn(connection, transaction, "DBAN", userCreatedColumn);

            var columns = new List<string> { schema.IdColumn, schema.NameColumn, schema.ZoneFkColumn };
            var values = new List<string> { "@id", "@name", "@zoneId" };
            if (schema.StatusColumn != null)
            {
                columns.Add(schema.StatusColumn);
                values.Add("30");
            }

            if (userCreatedColumn != null)
            {
                columns.Add(userCreatedColumn);
                values.Add("@userId");
            }

            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = $"INSERT INTO DBAN ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
            AddStringOrInt(command, "@id", id, schema.IdIsText);
            command.Parameters.Add("@name", FbDbType.VarChar).Value = RetailTableName;
            AddStringOrInt(command, "@zoneId", zoneValue, schema.ZoneFkIsText);
            if (userCreatedColumn != null)
            {
                AddCurrentUserParameter(command, "@userId", userCreatedIsText);
            }

            command.ExecuteNonQuery();
            return id;
        }

        /// <summary>
        /// Integer id columns take the next generator value or MAX+1. Text id columns get the
        /// prefix plus a number padded to at least five digits. The starting candidate is the
        /// larger of one above the highest existing code and the next generator value. Up to 100
        /// candidates are tried, each checked on this transaction.
        /// </summary>
        private static string CreateOrderId(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema schema)
        {
            if (!schema.IdIsText)
            {
                return GetNextIntId(
                    connection,
                    transaction,
                    "TDONHANG",
                    schema.IdColumn,
                    "GEN_MADONHANG",
                    "GEN_TDONHANG",
                    "GEN_TDONHANG_ID").ToString(CultureInfo.InvariantCulture);
            }

            var generatorNames = new[]
            {
                "GEN_MADONHANG",
                "GEN_TDONHANG",
                "GEN_TDONHANG_ID"
            };

            var nextCodeNumber = GetNextRetailOrderNumber(connection, transaction, schema.IdColumn);
            var generatorValue = TryGetNextGeneratorValue(connection, transaction, generatorNames);
            // With codes up to 41 and a generator returning 39, the candidate is 42. With no
            // generator, the scan result is used alone.
            var candidateNumber = Math.Max(nextCodeNumber, generatorValue ?? nextCodeNumber);

            for (var attempt = 0; attempt < 100; attempt++)
            {
                // The :00000 format pads to five digits and never truncates, so 42 becomes 00042
                // and 123456 stays 123456.
                var candidate = $"{RetailOrderCodePrefix}{candidateNumber:00000}";
                if (!OrderIdExists(connection, transaction, schema.IdColumn, candidate))
                {
                    return candidate;
                }

                var nextGeneratorValue = TryGetNextGeneratorValue(connection, transaction, generatorNames);
                // Each retry advances the number by at least 1, and jumps to the generator's next
                // value when that is higher. After 42 is found taken and the generator returns 40,
                // the next candidate is 43.
                candidateNumber = Math.Max(candidateNumber + 1, nextGeneratorValue ?? candidateNumber + 1);
            }

            // Reached only when 100 candidates in a row already exist.
            throw new InvalidOperationException("Không thể tạo Mã đơn hàng duy nhất.");
        }

        /// <summary>
        /// Returns the incremented value of the first generator that exists, or null when none
        /// exists. Each call advances that generator by 1, even when Math.Max then picks the other
        /// number. Convert.ToInt32 throws OverflowException when the generator value is outside the
        /// int range.
        /// </summary>
        private static int? TryGetNextGeneratorValue(FbConnection connection, FbTransaction transaction, IEnumerable<string> generatorNames)
        {
            foreach (var generatorName in generatorNames)
            {
                if (!GeneratorExists(connection, transaction, generatorName))
                {
                    continue;
                }

                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "SELECT GEN_ID(" + generatorName + ", 1) FROM RDB$DATABASE";
                var value = command.ExecuteScalar();
                if (value != null && value is not DBNull)
                {
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }

            return null;
        }

        /// <summary>
        /// Scans every id in TDONHANG and returns one above the largest number found in ids
        /// matching RetailOrderCodeRegex, or 1 when none match. Digits are parsed with
        /// NumberStyles.None, so a number too large for int fails TryParse and is skipped. The
        /// checked addition throws OverflowException if the largest number is int.MaxValue.
        /// </summary>
        private static int GetNextRetailOrderNumber(FbConnection connection, FbTransaction transaction, string idColumn)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT CAST(" + idColumn + " AS VARCHAR(100)) FROM TDONHANG";

            var maxNumber = 0;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var value = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
                var match = RetailOrderCodeRegex.Match(value);
                if (match.Success && int.TryParse(match.Groups["number"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                {
                    maxNumber = Math.Max(maxNumber, number);
                }
            }

            return checked(maxNumber + 1);
        }

        /// <summary>
        /// Compares against the id cast to VARCHAR(100) on the transaction, so an id inserted
        /// earlier in the same transaction also counts as taken.
        /// </summary>
        private static bool OrderIdExists(FbConnection connection, FbTransaction transaction, string idColumn, string orderCode)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "SELECT FIRST 1 1 FROM TDONHANG WHERE CAST(" + idColumn + " AS VARCHAR(100)) = @orderCode";
            command.Parameters.Add("@orderCode", FbDbType.VarChar).Value = orderCode;
            return command.ExecuteScalar() != null;
        }

        /// <summary>
        /// The preferred zone id column depends on the type of DBAN's zone key. A text key tries
        /// ID, AUTOID, IDKHUVUC and MAKHUVUC in that order, while an integer key tries MAKHUVUC
        /// first. If none of these candidates exist, the chain ends in an exception, and so does a
        /// missing name column. The status, item type and creator columns are optional and null
        /// when absent.
        /// </summary>
        private static ZoneSchema ResolveZoneSchema(FbConnection connection, FbTransaction transaction, string tableZoneFkColumn)
        {
            var idColumn = IsTextColumn(connection, transaction, "DBAN", tableZoneFkColumn)
                ? FirstExistingColumn(connection, transaction, "DKHUVUC", "ID", "AUTOID", "IDKHUVUC", "MAKHUVUC")
                : FirstExistingColumn(connection, transaction, "DKHUVUC", "MAKHUVUC", "AUTOID", "IDKHUVUC", "ID");
            idColumn ??= FirstExistingColumn(connection, transaction, "DKHUVUC", "MAKHUVUC", "AUTOID", "ID", "IDKHUVUC")
                ?? throw new InvalidOperationException("Không tìm thấy cột mã điểm bán lẻ trong DKHUVUC.");

            var nameColumn = FirstExistingColumn(connection, transaction, "DKHUVUC", "TENKHUVUC", "TEN", "NAME")
                ?? throw new InvalidOperationException("Không tìm thấy cột tên điểm bán lẻ trong DKHUVUC.");
            var userCreatedIdColumn = FirstExistingColumn(connection, transaction, "DKHUVUC", "USERCREATEDID", "MANGUOIDUNG", "MANHANVIEN", "USERID", "CNHANVIENID", "CREATEDBY", "CREATEDUSERID");

            return new ZoneSchema(
                idColumn,
                nameColumn,
                IsTextColumn(connection, transaction, "DKHUVUC", idColumn),
                FirstExistingColumn(connection, transaction, "DKHUVUC", "STATUS", "TRANGTHAI"),
                FirstExistingColumn(connection, transaction, "DKHUVUC", "ITEMTYPE", "LOAI"),
                userCreatedIdColumn,
                userCreatedIdColumn != null && IsTextColumn(connection, transaction, "DKHUVUC", userCreatedIdColumn));
        }

        private static bool HasTable(FbConnection connection, string tableName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT FIRST 1 1
FROM RDB$RELATIONS
WHERE TRIM(RDB$RELATION_NAME) = @name";
            command.Parameters.Add("@name", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
            return command.ExecuteScalar() != null;
        }

        private static bool HasIndex(FbConnection connection, string indexName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT FIRST 1 1
FROM RDB$INDICES
WHERE TRIM(RDB$INDEX_NAME) = @name";
            command.Parameters.Add("@name", FbDbType.VarChar).Value = indexName.ToUpperInvariant();
            return command.ExecuteScalar() != null;
        }

        private static bool HasColumn(FbConnection connection, string tableName, string columnName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT FIRST 1 1
FROM RDB$RELATION_FIELDS
WHERE TRIM(RDB$RELATION_NAME) = @tableName
  AND TRIM(RDB$FIELD_NAME) = @columnName";
            command.Parameters.Add("@tableName", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
            command.Parameters.Add("@columnName", FbDbType.VarChar).Value = columnName.ToUpperInvariant();
            return command.ExecuteScalar() != null;
        }

        /// <summary>
        /// Catalog names are stored padded with spaces, hence the TRIM; the arguments are
        /// upper-cased to match unquoted identifiers. The lookup runs on the transaction like the
        /// other reads of the same operation.
        /// </summary>
        private static bool HasColumn(FbConnection connection, FbTransaction transaction, string tableName, string columnName)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT FIRST 1 1
FROM RDB$RELATION_FIELDS
WHERE TRIM(RDB$RELATION_NAME) = @tableName
  AND TRIM(RDB$FIELD_NAME) = @columnName";
            command.Parameters.Add("@tableName", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
            command.Parameters.Add("@columnName", FbDbType.VarChar).Value = columnName.ToUpperInvariant();
            return command.ExecuteScalar() != null;
        }

        private static bool IsTextColumn(FbConnection connection, string tableName, string columnName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT f.RDB$FIELD_TYPE
FROM RDB$RELATION_FIELDS rf
JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
WHERE TRIM(rf.RDB$RELATION_NAME) = @tableName
  AND TRIM(rf.RDB$FIELD_NAME) = @columnName";
            command.Parameters.Add("@tableName", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
            command.Parameters.Add("@columnName", FbDbType.VarChar).Value = columnName.ToUpperInvariant();
            var value = command.ExecuteScalar();
            if (value == null || value is DBNull)
            {
                return false;
            }

            var fieldType = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return fieldType is 14 or 37;
        }

        /// <summary>
        /// Looks up the column's RDB$FIELD_TYPE through its field source. Codes 14 and 37 count as
        /// text, and any other code counts as non-text. A column that is not found also returns
        /// false, so callers then bind values for it as integers.
        /// </summary>
        private static bool IsTextColumn(FbConnection connection, FbTransaction transaction, string tableName, string columnName)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT f.RDB$FIELD_TYPE
FROM RDB$RELATION_FIELDS rf
JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
WHERE TRIM(rf.RDB$RELATION_NAME) = @tableName
  AND TRIM(rf.RDB$FIELD_NAME) = @columnName";
            command.Parameters.Add("@tableName", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
            command.Parameters.Add("@columnName", FbDbType.VarChar).Value = columnName.ToUpperInvariant();
            var value = command.ExecuteScalar();
            if (value == null || value is DBNull)
            {
                return false;
            }

            var fieldType = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            return fieldType is 14 or 37;
        }

        /// <summary>
        /// Returns true when the column is not found, when RDB$NULL_FLAG is null, or when it is 0;
        /// only a non-zero flag counts as not nullable. This query runs without a transaction.
        /// </summary>
        private static bool IsNullable(FbConnection connection, string tableName, string columnName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT RDB$NULL_FLAG
FROM RDB$RELATION_FIELDS
WHERE TRIM(RDB$RELATION_NAME) = @tableName
  AND TRIM(RDB$FIELD_NAME) = @columnName";
            command.Parameters.Add("@tableName", FbDbType.VarChar).Value = tableName.ToUpperInvariant();
            command.Parameters.Add("@columnName", FbDbType.VarChar).Value = columnName.ToUpperInvariant();
            var value = command.ExecuteScalar();
            return value == null || value is DBNull || Convert.ToInt32(value, CultureInfo.InvariantCulture) == 0;
        }

        /// <summary>
        /// Holds the resolved DKHUVUC column names for CreateRetailZone. The nullable members are
        /// columns the insert leaves out when they are null.
        /// </summary>
        private sealed record ZoneSchema(string IdColumn, string NameColumn, bool IdIsText, string? StatusColumn, string? ItemTypeColumn, string? UserCreatedIdColumn, bool UserCreatedIdIsText);

        private static string? FirstExistingColumn(FbConnection connection, string tableName, params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                if (HasColumn(connection, tableName, candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Candidates are tried in the order given, so the list order is the priority. Returns null
        /// when none exists.
        /// </summary>
        private static string? FirstExistingColumn(FbConnection connection, FbTransaction transaction, string tableName, params string[] candidates)
        {
            foreach (var candidate in candidates)
            {
                if (HasColumn(connection, transaction, tableName, candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Connection-only variant, used by CreateOrderLineId. Generators are tried in the order
        /// given, and the first that exists is incremented by 1 and returned. With none, MAX(id) +
        /// 1 is read from the table, which gives 1 for an empty table.
        /// </summary>
        private static int GetNextIntId(FbConnection connection, string tableName, string idColumn, params string[] generatorCandidates)
        {
            foreach (var generatorName in generatorCandidates)
            {
                if (!GeneratorExists(connection, generatorName))
                {
                    continue;
                }

                using var command = connection.CreateCommand();
                command.CommandText = "SELECT GEN_ID(" + generatorName + ", 1) FROM RDB$DATABASE";
                var value = command.ExecuteScalar();
                if (value != null && value is not DBNull)
                {
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }

            using var maxCommand = connection.CreateCommand();
            maxCommand.CommandText = "SELECT COALESCE(MAX(" + idColumn + "), 0) + 1 FROM " + tableName;
            var maxValue = maxCommand.ExecuteScalar();
            return maxValue == null || maxValue is DBNull ? 1 : Convert.ToInt32(maxValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Transaction-bound variant of the same rule, used while creating orders, zones and
        /// tables. Its MAX+1 fallback therefore sees rows already inserted by that transaction.
        /// </summary>
        private static int GetNextIntId(FbConnection connection, FbTransaction transaction, string tableName, string idColumn, params string[] generatorCandidates)
        {
            foreach (var generatorName in generatorCandidates)
            {
                if (!GeneratorExists(connection, transaction, generatorName))
                {
                    continue;
                }

                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "SELECT GEN_ID(" + generatorName + ", 1) FROM RDB$DATABASE";
                var value = command.ExecuteScalar();
                if (value != null && value is not DBNull)
                {
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }

            using var maxCommand = connection.CreateCommand();
            maxCommand.Transaction = transaction;
            maxCommand.CommandText = "SELECT COALESCE(MAX(" + idColumn + "), 0) + 1 FROM " + tableName;
            var maxValue = maxCommand.ExecuteScalar();
            return maxValue == null || maxValue is DBNull ? 1 : Convert.ToInt32(maxValue, CultureInfo.InvariantCulture);
        }

        private static bool GeneratorExists(FbConnection connection, string generatorName)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"SELECT FIRST 1 1
FROM RDB$GENERATORS
WHERE TRIM(RDB$GENERATOR_NAME) = @name";
            command.Parameters.Add("@name", FbDbType.VarChar).Value = generatorName.ToUpperInvariant();
            return command.ExecuteScalar() != null;
        }

        /// <summary>
        /// Generator names are matched trimmed and upper-cased, like the other catalog lookups, and
        /// read on the caller's transaction.
        /// </summary>
        private static bool GeneratorExists(FbConnection connection, FbTransaction transaction, string generatorName)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"SELECT FIRST 1 1
FROM RDB$GENERATORS
WHERE TRIM(RDB$GENERATOR_NAME) = @name";
            command.Parameters.Add("@name", FbDbType.VarChar).Value = generatorName.ToUpperInvariant();
            return command.ExecuteScalar() != null;
        }

        /// <summary>
        /// Text keys are bound trimmed, and a blank value is replaced by the upper-case Guid.Empty
        /// string. Integer keys are parsed with invariant culture, and text that does not parse
        /// binds 0. So "12" binds 12, while a prefixed code or a blank value binds 0.
        /// </summary>
        private static void AddStringOrInt(FbCommand command, string parameterName, string value, bool isText)
        {
            if (isText)
            {
                command.Parameters.Add(parameterName, FbDbType.VarChar).Value = string.IsNullOrWhiteSpace(value)
                    ? Guid.Empty.ToString("D").ToUpperInvariant()
                    : value.Trim();
                return;
            }

            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                id = 0;
            }

            command.Parameters.Add(parameterName, FbDbType.Integer).Value = id;
        }

        /// <summary>
        /// Reads the signed-in user from UserSession.Instance.CurrentUser. For a text column, a
        /// missing user or a blank ExternalId falls back to the upper-case Guid.Empty string. For
        /// an integer column, a missing user falls back to 0.
        /// </summary>
        private static void AddCurrentUserParameter(FbCommand command, string parameterName, bool isText)
        {
            var user = UserSession.Instance.CurrentUser;
            var raw = isText
                ? (string.IsNullOrWhiteSpace(user?.ExternalId) ? Guid.Empty.ToString("D").ToUpperInvariant() : user.ExternalId)
                : (user?.Id ?? 0).ToString(CultureInfo.InvariantCulture);
            AddStringOrInt(command, parameterName, raw, isText);
        }

        /// <summary>
        /// For null, empty or whitespace input, throws InvalidOperationException with the field
        /// name followed by a fixed message. Otherwise it returns the value trimmed.
        /// </summary>
        private static string RequireText(string? value, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException(fieldName + " là bắt buộc.");
            }

            return value.Trim();
        }

        /// <summary>
        /// Returns null for blank input and the trimmed value otherwise, so optional fields never
        /// carry surrounding whitespace.
        /// </summary>
        private static string? NormalizeOptional(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// Returns object so that either DBNull.Value or the trimmed string can be assigned to a
        /// parameter's Value.
        /// </summary>
        private static object ToDb(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
        }
    }
}
