/*
 * Applies changes to orders and their lines in a Firebird database, working directly on the
 * TDONHANG order table and the TDONHANGCHITIET line table. Every public operation follows the same
 * sequence. It trims and validates its inputs, takes one or more keys from OrderLockService, opens
 * a connection and resolves the real column layout through FirebirdSchemaResolver. It then begins
 * a transaction, locks the affected rows with SELECT ... WITH LOCK, checks that the order is
 * unpaid, makes its changes and recomputes the stored total. It commits at the end, and on any
 * exception it rolls back and rethrows. Optional columns in the resolved schemas switch SQL
 * fragments on or off, and AddStringOrInt binds each id as text or integer to match its column.
 */
using System.Data;
using System.Globalization;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Application.Orders;

/// <summary>
/// Holds no state of its own beyond the three injected services. Each call creates and disposes its
/// own connection and transaction, so concurrent calls share nothing here except the lock service.
/// </summary>
public sealed class OrderMutationService
{
    /// <summary>
    /// This table name is checked in Firebird's system tables before kitchen print markers are
    /// moved. The UPDATE in MoveKitchenPrintMarkers spells the same name directly, so the two must
    /// change together.
    /// </summary>
    private const string KitchenPrintTableName = "TINCHEBIEN";

    /// <summary>
    /// Supplies a new FbConnection for each operation, which the public method disposes at the end
    /// of its scope.
    /// </summary>
    private readonly DbConnectionFactory _factory;
    /// <summary>
    /// Serializes work by key before any database access. Order ids are used as keys unchanged,
    /// while tables use "table:" plus their id. That keeps table keys apart from order keys and
    /// makes OpenTableAsync, MoveTableAsync and SplitOrderAsync contend on the same key for a given
    /// table.
    /// </summary>
    private readonly OrderLockService _lockService;
    /// <summary>
    /// Reports which column names the order, line and DBAN tables really use and which optional
    /// columns exist. Those names are spliced into the SQL text, while every value goes through a
    /// parameter.
    /// </summary>
    private readonly FirebirdSchemaResolver _schemaResolver;

    public OrderMutationService(
        DbConnectionFactory factory,
        OrderLockService lockService,
        FirebirdSchemaResolver schemaResolver)
    {
        _factory = factory;
        _lockService = lockService;
        _schemaResolver = schemaResolver;
    }

    /// <summary>
    /// Returns the id of the unpaid order on a table, creating a new order when there is none. Both
    /// the table key and the DBAN row are locked before the existing-order check, so the check and
    /// the insert run under the same locks. A table id with no DBAN row fails in LockRow with
    /// InvalidOperationException.
    /// </summary>
    public async Task<string> OpenTableAsync(
        OpenTableRequest request,
        CancellationToken cancellationToken = default)
    {
        var tableExternalId = RequireText(request.TableExternalId, nameof(request.TableExternalId));
        await using var tableLock = await _lockService.AcquireAsync(
            $"table:{tableExternalId}",
            cancellationToken).ConfigureAwait(false);

        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var tableSchema = _schemaResolver.ResolveTable(connection);
        // Schemas are resolved on the bare connection before the transaction starts. Every later
        // statement is bound to this transaction through CreateCommand.
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            // Locks the DBAN row of the table. If that row is missing, LockRow throws and the
            // catch block rolls back.
            LockRow(connection, transaction, "DBAN", tableSchema.IdColumn, tableExternalId, tableSchema.IdIsText);
            var existing = ReadOpenOrderId(connection, transaction, orderSchema, tableExternalId);
            if (!string.IsNullOrWhiteSpace(existing))
            {
                // An occupied table either throws OrderAlreadyOpenException carrying the existing
                // id, or returns that id, depending on ReturnExistingWhenOccupied.
                if (!request.ReturnExistingWhenOccupied)
                    throw new OrderAlreadyOpenException(existing);

                // Nothing has been written at this point; the commit only ends the transaction and
                // releases the DBAN row lock.
                transaction.Commit();
                return existing;
            }

            // The id is a new uppercase GUID. CreatedAt is local time, and ReadOpenOrderId sorts
            // on it to pick the newest open order of a table. A null UserExternalId becomes empty,
            // so InsertOrder falls back to the numeric UserId.
            var order = new Order
            {
                Id = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                TableExternalId = tableExternalId,
                UserId = request.UserId,
                UserExternalId = request.UserExternalId ?? string.Empty,
                Note = request.Note,
                CreatedAt = DateTime.Now
            };

            InsertOrder(connection, transaction, orderSchema, order);

            transaction.Commit();
            return order.Id;
        }
        catch
        {
            // Every failure rolls back before rethrowing, including the OrderAlreadyOpenException
            // above, so the locked rows are released.
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Adds a quantity of a product to an unpaid order and returns the recalculated total. The
    /// passed OrderLine is modified: OrderId is trimmed, and a blank Id is replaced by a new
    /// uppercase GUID. When an equal line already exists, its quantity grows instead, and line.Id
    /// is overwritten with that line's id so the caller learns which row changed.
    /// </summary>
    public async Task<OrderMutationResult> AddLineAsync(
        OrderLine line,
        CancellationToken cancellationToken = default)
    {
        // Zero or negative quantities are rejected before any lock or connection is taken.
        if (line.Quantity <= 0)
            throw new ArgumentOutOfRangeException(nameof(line.Quantity), "Quantity must be greater than zero.");

        line.OrderId = RequireText(line.OrderId, nameof(line.OrderId));
        line.Id = string.IsNullOrWhiteSpace(line.Id) ? Guid.NewGuid().ToString("D").ToUpperInvariant() : line.Id.Trim();

        await using var lockScope = await _lockService.AcquireAsync(line.OrderId, cancellationToken).ConfigureAwait(false);
        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            // The order row is locked first and the paid check comes after it, so the check reads
            // a row this transaction holds locked until it commits.
            LockOrderRow(connection, transaction, orderSchema, line.OrderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, line.OrderId);

            // Only lines of this order with the same product id are candidates.
            // FindExistingActiveLine decides on note and price.
            var existingLine = FindExistingActiveLine(connection, transaction, detailSchema, line);
            if (existingLine is null)
            {
                InsertLine(connection, transaction, orderSchema, detailSchema, line);
            }
            else
            {
                line.Id = existingLine.Id;
                // Only the quantity, and the stored line total if there is one, of the existing
                // row changes. The incoming unit price and note are not written, since the match
                // already required them to agree.
                IncrementLineQuantity(connection, transaction, detailSchema, existingLine.Id, line.Quantity);
            }

            // The total is recomputed from all lines after the change rather than adjusted by the
            // added amount, and it is written back into TDONHANG.
            var total = RecalcTotal(connection, transaction, orderSchema, detailSchema, line.OrderId);
            transaction.Commit();
            return new OrderMutationResult(line.OrderId, total, DateTimeOffset.Now);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Changes the quantity, unit price and/or note of one line of an unpaid order. Quantity and
    /// UnitPrice are nullable: a null value skips both its check and its update. For example,
    /// Quantity null with UnitPrice 12 changes only the price and the line total.
    /// </summary>
    public async Task<OrderMutationResult> UpdateLineAsync(
        UpdateLineRequest request,
        CancellationToken cancellationToken = default)
    {
        var orderId = RequireText(request.OrderId, nameof(request.OrderId));
        var lineId = RequireText(request.LineId, nameof(request.LineId));
        // The `is <= 0` pattern only matches when a value is present, so null passes while 0 or -1
        // throws. The price check works the same way and allows 0.
        if (request.Quantity is <= 0)
            throw new ArgumentOutOfRangeException(nameof(request.Quantity), "Quantity must be greater than zero.");
        if (request.UnitPrice is < 0)
            throw new ArgumentOutOfRangeException(nameof(request.UnitPrice), "Unit price cannot be negative.");

        await using var lockScope = await _lockService.AcquireAsync(orderId, cancellationToken).ConfigureAwait(false);
        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            LockOrderRow(connection, transaction, orderSchema, orderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, orderId);
            // Rejects a line id that belongs to a different order. An id that exists nowhere
            // passes this check, and UpdateLine then matches no row while the total is still
            // recalculated.
            EnsureLineNotInOtherOrder(connection, transaction, detailSchema, orderId, lineId);
            UpdateLine(connection, transaction, detailSchema, lineId, request);
            var total = RecalcTotal(connection, transaction, orderSchema, detailSchema, orderId);

            transaction.Commit();
            return new OrderMutationResult(orderId, total, DateTimeOffset.Now);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Deletes one line from an unpaid order and returns the new total. DeleteLine filters only by
    /// id, so a line of any status can be removed. The order row stays even when its last line
    /// goes.
    /// </summary>
    public async Task<OrderMutationResult> RemoveLineAsync(
        string orderId,
        string lineId,
        CancellationToken cancellationToken = default)
    {
        orderId = RequireText(orderId, nameof(orderId));
        lineId = RequireText(lineId, nameof(lineId));
        await using var lockScope = await _lockService.AcquireAsync(orderId, cancellationToken).ConfigureAwait(false);

        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            LockOrderRow(connection, transaction, orderSchema, orderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, orderId);
            EnsureLineNotInOtherOrder(connection, transaction, detailSchema, orderId, lineId);
            // The line is deleted before the total is recomputed, so the returned total already
            // excludes it.
            DeleteLine(connection, transaction, detailSchema, lineId);
            var total = RecalcTotal(connection, transaction, orderSchema, detailSchema, orderId);

            transaction.Commit();
            return new OrderMutationResult(orderId, total, DateTimeOffset.Now);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Sets or clears the note of an unpaid order. RecalcTotal is not run on this path, so the
    /// total in the returned result is always 0, not the order's real total.
    /// </summary>
    public async Task<OrderMutationResult> UpdateNoteAsync(
        string orderId,
        string? note,
        CancellationToken cancellationToken = default)
    {
        orderId = RequireText(orderId, nameof(orderId));
        await using var lockScope = await _lockService.AcquireAsync(orderId, cancellationToken).ConfigureAwait(false);

        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            LockOrderRow(connection, transaction, orderSchema, orderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, orderId);

            var assignments = new List<string>();
            // When neither the note column nor the modified column exists, no UPDATE is sent. The
            // call still passes the lock and paid checks and commits.
            if (orderSchema.NoteColumn is not null)
                assignments.Add($"{orderSchema.NoteColumn} = @note");
            if (orderSchema.ModifiedColumn is not null)
                assignments.Add($"{orderSchema.ModifiedColumn} = CURRENT_TIMESTAMP");

            if (assignments.Count > 0)
            {
                using var command = CreateCommand(
                    connection,
                    transaction,
                    $"UPDATE TDONHANG SET {string.Join(", ", assignments)} WHERE {orderSchema.IdColumn} = @id");
                // A blank or whitespace-only note is stored as NULL, and any other note is
                // trimmed, so "  extra  " becomes "extra".
                if (orderSchema.NoteColumn is not null)
                    command.Parameters.Add("@note", FbDbType.VarChar).Value =
                        string.IsNullOrWhiteSpace(note) ? DBNull.Value : note.Trim();
                AddStringOrInt(command, "@id", orderId, orderSchema.IdIsText);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            return new OrderMutationResult(orderId, 0m, DateTimeOffset.Now);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Deletes an unpaid order together with all of its lines, whatever their status. A paid order
    /// is refused by EnsureOrderIsOpen before anything is deleted.
    /// </summary>
    public async Task CancelOrderAsync(string orderId, CancellationToken cancellationToken = default)
    {
        orderId = RequireText(orderId, nameof(orderId));
        await using var lockScope = await _lockService.AcquireAsync(orderId, cancellationToken).ConfigureAwait(false);

        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            LockOrderRow(connection, transaction, orderSchema, orderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, orderId);
            // Lines go first, so no line is left holding an order id that no longer exists in
            // TDONHANG.
            DeleteOrderLines(connection, transaction, detailSchema, orderId);
            DeleteOrder(connection, transaction, orderSchema, orderId);
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Reassigns an unpaid order to another table and keeps its lines. The source order key and the
    /// target table key are taken together in one AcquireManyAsync call.
    /// </summary>
    public async Task<OrderMutationResult> MoveTableAsync(
        MoveTableRequest request,
        CancellationToken cancellationToken = default)
    {
        var sourceOrderId = RequireText(request.SourceOrderId, nameof(request.SourceOrderId));
        var targetTableExternalId = RequireText(request.TargetTableExternalId, nameof(request.TargetTableExternalId));
        await using var lockScope = await _lockService.AcquireManyAsync(
            [sourceOrderId, $"table:{targetTableExternalId}"],
            cancellationToken).ConfigureAwait(false);

        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        var tableSchema = _schemaResolver.ResolveTable(connection);
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            LockOrderRow(connection, transaction, orderSchema, sourceOrderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, sourceOrderId);
            // The target table must exist in DBAN, otherwise LockRow throws.
            LockRow(connection, transaction, "DBAN", tableSchema.IdColumn, targetTableExternalId, tableSchema.IdIsText);

            // Any unpaid order on the target table blocks the move. That includes the source order
            // itself if it already sits there, because the query then finds it.
            if (!string.IsNullOrWhiteSpace(ReadOpenOrderId(connection, transaction, orderSchema, targetTableExternalId)))
                throw new InvalidOperationException("Target table already has an open order.");

            MoveOrderToTable(connection, transaction, orderSchema, sourceOrderId, targetTableExternalId);
            // A move leaves the lines untouched. The recalculation refreshes the stored total and
            // the modified time and supplies the returned total.
            var total = RecalcTotal(connection, transaction, orderSchema, detailSchema, sourceOrderId);

            transaction.Commit();
            return new OrderMutationResult(sourceOrderId, total, DateTimeOffset.Now);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Moves selected lines of an unpaid order to the open order on another table and creates that
    /// order if the table is free. It returns the target order's id and total.
    /// </summary>
    public async Task<OrderMutationResult> SplitOrderAsync(
        SplitOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        var sourceOrderId = RequireText(request.SourceOrderId, nameof(request.SourceOrderId));
        var targetTableExternalId = RequireText(request.TargetTableExternalId, nameof(request.TargetTableExternalId));
        // Ids are trimmed and de-duplicated ignoring case, so "a1" and "A1 " count as one id, and
        // the count check below compares against the distinct number.
        var lineIds = request.LineIds
            .Select(id => RequireText(id, nameof(request.LineIds)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (lineIds.Length == 0)
            throw new ArgumentException("At least one line id is required.", nameof(request.LineIds));

        // This early read runs on its own connection with no lock, only to decide which keys to
        // take. The target order id is read again below under the table lock, and that second
        // value is the one the split uses.
        var targetOrderId = ReadOpenOrderId(targetTableExternalId);
        // With no open order on the target table, two keys are taken. Otherwise the target order's
        // key is added, so operations keyed on that order are also serialized against the split.
        var lockKeys = string.IsNullOrWhiteSpace(targetOrderId)
            ? [sourceOrderId, $"table:{targetTableExternalId}"]
            : new[] { sourceOrderId, targetOrderId, $"table:{targetTableExternalId}" };

        await using var lockScope = await _lockService.AcquireManyAsync(lockKeys, cancellationToken).ConfigureAwait(false);
        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        var tableSchema = _schemaResolver.ResolveTable(connection);
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            LockOrderRow(connection, transaction, orderSchema, sourceOrderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, sourceOrderId);
            LockRow(connection, transaction, "DBAN", tableSchema.IdColumn, targetTableExternalId, tableSchema.IdIsText);

            targetOrderId = ReadOpenOrderId(connection, transaction, orderSchema, targetTableExternalId);
            // If the newest open order on the target table is the source itself, the split is
            // refused.
            if (string.Equals(targetOrderId, sourceOrderId, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Source order is already on the target table.", nameof(request.TargetTableExternalId));
            if (string.IsNullOrWhiteSpace(targetOrderId))
            {
                // The new target order gets the request's user and no note.
                targetOrderId = CreateOrderForTable(
                    connection,
                    transaction,
                    orderSchema,
                    targetTableExternalId,
                    request.UserId,
                    request.UserExternalId ?? string.Empty);
            }
            else
            {
                // An existing target order is locked and checked as unpaid in the same way as the
                // source before lines are added to it.
                LockOrderRow(connection, transaction, orderSchema, targetOrderId);
                EnsureOrderIsOpen(connection, transaction, orderSchema, targetOrderId);
            }

            // Reads only listed ids that belong to the source order and pass the status filter. If
            // 3 ids are requested and only 2 found, the exception rolls back the whole split.
            var selectedLines = ReadOrderLines(connection, transaction, detailSchema, sourceOrderId, lineIds);
            if (selectedLines.Count != lineIds.Length)
                throw new InvalidOperationException("Some source lines were not found.");

            TransferLines(connection, transaction, orderSchema, detailSchema, sourceOrderId, targetOrderId, selectedLines);
            // The target's total is the returned value. The source is recalculated as well, so its
            // stored total reflects the removed lines, before it is possibly deleted.
            var total = RecalcTotal(connection, transaction, orderSchema, detailSchema, targetOrderId);
            RecalcTotal(connection, transaction, orderSchema, detailSchema, sourceOrderId);
            DeleteOrderIfEmpty(connection, transaction, orderSchema, detailSchema, sourceOrderId);

            transaction.Commit();
            return new OrderMutationResult(targetOrderId, total, DateTimeOffset.Now);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Moves every line of the source order that passes the status filter into the target order,
    /// merging equal lines, and returns the target's total. The orders can sit on any tables.
    /// </summary>
    public async Task<OrderMutationResult> MergeOrderAsync(
        MergeOrderRequest request,
        CancellationToken cancellationToken = default)
    {
        var sourceOrderId = RequireText(request.SourceOrderId, nameof(request.SourceOrderId));
        var targetOrderId = RequireText(request.TargetOrderId, nameof(request.TargetOrderId));
        // Ids are compared ignoring case, so an order cannot be merged into itself, and this is
        // rejected before any lock is taken.
        if (string.Equals(sourceOrderId, targetOrderId, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Source and target order must be different.", nameof(request.TargetOrderId));

        await using var lockScope = await _lockService.AcquireManyAsync(
            [sourceOrderId, targetOrderId],
            cancellationToken).ConfigureAwait(false);

        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);
        var detailSchema = _schemaResolver.ResolveOrderDetail(connection);
        using var transaction = FirebirdTransactionFactory.BeginNowaitReadCommitted(connection);

        try
        {
            LockOrderRow(connection, transaction, orderSchema, sourceOrderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, sourceOrderId);
            LockOrderRow(connection, transaction, orderSchema, targetOrderId);
            EnsureOrderIsOpen(connection, transaction, orderSchema, targetOrderId);

            // No id filter is passed here, so every line that passes the status filter is read.
            var sourceLines = ReadOrderLines(connection, transaction, detailSchema, sourceOrderId);
            TransferLines(connection, transaction, orderSchema, detailSchema, sourceOrderId, targetOrderId, sourceLines);
            var total = RecalcTotal(connection, transaction, orderSchema, detailSchema, targetOrderId);
            RecalcTotal(connection, transaction, orderSchema, detailSchema, sourceOrderId);
            // Every active source line has been moved, so the source is deleted unless lines of
            // another status remain. Its total is recalculated first.
            DeleteOrderIfEmpty(connection, transaction, orderSchema, detailSchema, sourceOrderId);

            transaction.Commit();
            return new OrderMutationResult(targetOrderId, total, DateTimeOffset.Now);
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Locks the order row through LockRow and throws InvalidOperationException when the order id
    /// does not exist.
    /// </summary>
    private static void LockOrderRow(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId) => LockRow(connection, transaction, "TDONHANG", schema.IdColumn, orderId, schema.IdIsText);

    /// <summary>
    /// Takes a row lock with Firebird's SELECT ... WITH LOCK inside the caller's transaction, held
    /// until commit or rollback. If no row matches (null scalar), it throws
    /// InvalidOperationException naming the table and id. An id that is not numeric for an integer
    /// column is bound as 0 by AddStringOrInt.
    /// </summary>
    private static void LockRow(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        string idColumn,
        string id,
        bool idIsText)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            $"SELECT {idColumn} FROM {table} WHERE {idColumn} = @id WITH LOCK");
        AddStringOrInt(command, "@id", id, idIsText);
        if (command.ExecuteScalar() is null)
            throw new InvalidOperationException($"{table} row not found: {id}");
    }

    /// <summary>
    /// Returns the id of the newest unpaid order on a table, or null. An order counts when its paid
    /// column is 0 and, if a status column exists, its status is 30. When several orders qualify,
    /// FIRST 1 with created-at descending picks the latest. The id is cast to VARCHAR(100) and
    /// trimmed, so integer and text ids come back in the same form, for example 42 as "42".
    /// </summary>
    private static string? ReadOpenOrderId(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string tableExternalId)
    {
        var statusClause = schema.StatusColumn is null ? string.Empty : $"AND {schema.StatusColumn} = 30";
        using var command = CreateCommand(
            connection,
            transaction,
            $"""
            SELECT FIRST 1 CAST({schema.IdColumn} AS VARCHAR(100))
            FROM TDONHANG
            WHERE {schema.TableFkColumn} = @tableId
              AND {schema.PaidColumn} = 0
              {statusClause}
            ORDER BY {schema.CreatedAtColumn} DESC
            """);
        AddStringOrInt(command, "@tableId", tableExternalId, schema.TableFkIsText);

        var value = command.ExecuteScalar();
        return value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
    }

    /// <summary>
    /// Throws "not found" when the order row is missing or its paid value is NULL, and "already
    /// paid" for any non-zero value. Callers lock the row beforehand, so the result holds until
    /// commit.
    /// </summary>
    private static void EnsureOrderIsOpen(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            $"SELECT {schema.PaidColumn} FROM TDONHANG WHERE {schema.IdColumn} = @id");
        AddStringOrInt(command, "@id", orderId, schema.IdIsText);
        var value = command.ExecuteScalar();
        if (value is null or DBNull)
            throw new InvalidOperationException("Order not found: " + orderId);
        if (Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0)
            throw new InvalidOperationException("Order is already paid: " + orderId);
    }

    /// <summary>
    /// Builds the INSERT from the required columns plus whichever optional columns the schema has,
    /// adding to both lists together so every column keeps its matching value. Paid and total are
    /// written as the literal 0 and status as 30. The id is always bound as VARCHAR, whatever
    /// IdIsText says.
    /// </summary>
    private static void InsertOrder(FbConnection connection, FbTransaction transaction, ResolvedOrderSchema schema, Order order)
    {
        var columns = new List<string> { schema.IdColumn, schema.TableFkColumn, schema.CreatedAtColumn, schema.PaidColumn };
        var values = new List<string> { "@id", "@tableId", "@now", "0" };

        if (schema.TotalColumn is not null)
        {
            columns.Add(schema.TotalColumn);
            values.Add("0");
        }

        if (schema.StatusColumn is not null)
        {
            columns.Add(schema.StatusColumn);
            values.Add("30");
        }

        if (schema.UserIdColumn is not null)
        {
            columns.Add(schema.UserIdColumn);
            values.Add("@userId");
        }

        if (schema.NoteColumn is not null)
        {
            columns.Add(schema.NoteColumn);
            values.Add("@note");
        }

        if (schema.ModifiedColumn is not null)
        {
            columns.Add(schema.ModifiedColumn);
            values.Add("CURRENT_TIMESTAMP");
        }

        using var command = CreateCommand(
            connection,
            transaction,
            $"INSERT INTO TDONHANG ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})");
        command.Parameters.Add("@id", FbDbType.VarChar).Value = order.Id;
        AddStringOrInt(command, "@tableId", order.TableExternalId, schema.TableFkIsText);
        command.Parameters.Add("@now", FbDbType.TimeStamp).Value = order.CreatedAt;
        if (schema.UserIdColumn is not null)
        {
            // A non-blank UserExternalId wins. Otherwise the numeric UserId is converted, for
            // example 7 becomes "7", and then bound as text or integer according to UserIdIsText.
            var userId = string.IsNullOrWhiteSpace(order.UserExternalId)
                ? order.UserId.ToString(CultureInfo.InvariantCulture)
                : order.UserExternalId;
            AddStringOrInt(command, "@userId", userId, schema.UserIdIsText);
        }

        if (schema.NoteColumn is not null)
            command.Parameters.Add("@note", FbDbType.VarChar).Value = order.Note ?? (object)DBNull.Value;

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts one line row, with status 30 when there is a status column. The line, order and
    /// product ids, the name and the note are bound as VARCHAR, and quantity, price and total as
    /// NUMERIC.
    /// </summary>
    private static void InsertLine(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema orderSchema,
        ResolvedOrderDetailSchema detailSchema,
        OrderLine line)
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
            values.Add("30");
        }

        if (detailSchema.UserIdColumn is not null)
        {
            columns.Add(detailSchema.UserIdColumn);
            values.Add("@userId");
        }

        using var command = CreateCommand(
            connection,
            transaction,
            $"INSERT INTO TDONHANGCHITIET ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})");
        command.Parameters.Add("@id", FbDbType.VarChar).Value = line.Id;
        command.Parameters.Add("@orderId", FbDbType.VarChar).Value = line.OrderId;
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = line.ProductId;
        command.Parameters.Add("@name", FbDbType.VarChar).Value = line.ProductName;
        command.Parameters.Add("@qty", FbDbType.Numeric).Value = line.Quantity;
        command.Parameters.Add("@price", FbDbType.Numeric).Value = line.UnitPrice;
        if (detailSchema.LineTotalColumn is not null)
            command.Parameters.Add("@total", FbDbType.Numeric).Value = line.LineTotal;
        if (detailSchema.NoteColumn is not null)
            command.Parameters.Add("@note", FbDbType.VarChar).Value = line.Note ?? (object)DBNull.Value;
        if (detailSchema.UserIdColumn is not null)
        {
            // When the line has no external user, the order's stored user is used, read in the
            // same transaction.
            var userId = string.IsNullOrWhiteSpace(line.UserExternalId)
                ? ResolveOrderUserId(connection, transaction, orderSchema, line.OrderId)
                : line.UserExternalId;
            AddStringOrInt(command, "@userId", userId, detailSchema.UserIdIsText);
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Finds a line of the same order and product that can take on an added quantity. Candidates
    /// come ordered by id, and the first one whose normalized note matches ignoring case and whose
    /// unit price is within 0.01 wins; the note test is skipped without a note column. For example,
    /// a stored 15.00 with note "Spicy" matches an incoming 15.004 with " spicy ", but not an
    /// incoming 15.02.
    /// </summary>
    private static ExistingOrderLine? FindExistingActiveLine(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        OrderLine line)
    {
        // Without a note column, a NULL placeholder keeps the three result positions fixed for the
        // reader.
        var noteSelect = schema.NoteColumn is null ? "CAST(NULL AS VARCHAR(500))" : $"ct.{schema.NoteColumn}";
        var statusClause = schema.StatusColumn is null ? string.Empty : $"AND ct.{schema.StatusColumn} = 30";
        using var command = CreateCommand(
            connection,
            transaction,
            $"""
            SELECT
                CAST(ct.{schema.IdColumn} AS VARCHAR(100)),
                {noteSelect},
                COALESCE(ct.{schema.UnitPriceColumn}, 0)
            FROM TDONHANGCHITIET ct
            WHERE ct.{schema.OrderIdColumn} = @orderId
              AND ct.{schema.ProductIdColumn} = @productId
              {statusClause}
            ORDER BY ct.{schema.IdColumn}
            """);
        AddStringOrInt(command, "@orderId", line.OrderId, schema.OrderIdIsText);
        AddStringOrInt(command, "@productId", line.ProductId, schema.ProductIdIsText);

        var note = NormalizeLineNote(line.Note);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var id = reader.GetString(0).Trim();
            var existingNote = reader.IsDBNull(1) ? string.Empty : NormalizeLineNote(reader.GetString(1));
            var existingUnitPrice = reader.IsDBNull(2)
                ? 0m
                : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture);

            var sameNote = schema.NoteColumn is null || string.Equals(existingNote, note, StringComparison.OrdinalIgnoreCase);
            var samePrice = Math.Abs(existingUnitPrice - line.UnitPrice) < 0.01m;
            if (sameNote && samePrice)
                return new ExistingOrderLine(id);
        }

        return null;
    }

    /// <summary>
    /// Adds to the stored quantity inside SQL, counting NULL as 0. The line total, if stored, is
    /// rebuilt from the stored unit price times the same sum. For example, stored quantity 2,
    /// adding 3 at price 10 gives quantity 5 and total 50.
    /// </summary>
    private static void IncrementLineQuantity(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        string lineId,
        decimal quantity)
    {
        var assignments = new List<string>
        {
            $"{schema.QuantityColumn} = COALESCE({schema.QuantityColumn}, 0) + @qty"
        };
        if (schema.LineTotalColumn is not null)
            assignments.Add($"{schema.LineTotalColumn} = COALESCE({schema.UnitPriceColumn}, 0) * (COALESCE({schema.QuantityColumn}, 0) + @qty)");

        using var command = CreateCommand(
            connection,
            transaction,
            $"UPDATE TDONHANGCHITIET SET {string.Join(", ", assignments)} WHERE {schema.IdColumn} = @id");
        command.Parameters.Add("@qty", FbDbType.Numeric).Value = quantity;
        AddStringOrInt(command, "@id", lineId, schema.IdIsText);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Null, empty and whitespace-only notes all become empty and other notes are trimmed, so null
    /// and "  " compare equal.
    /// </summary>
    private static string NormalizeLineNote(string? note)
        => string.IsNullOrWhiteSpace(note) ? string.Empty : note.Trim();

    /// <summary>
    /// Writes only the fields the request supplies. A stored line total is rebuilt from each
    /// supplied value or else the stored one: with stored quantity 4 and only price 2.5 supplied,
    /// the total becomes 2.5 × 4 = 10. A non-null Note overwrites untrimmed, even when empty. With
    /// nothing to change, it returns without sending a statement.
    /// </summary>
    private static void UpdateLine(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        string lineId,
        UpdateLineRequest request)
    {
        var assignments = new List<string>();
        if (request.Quantity.HasValue)
            assignments.Add($"{schema.QuantityColumn} = @qty");
        if (request.UnitPrice.HasValue)
            assignments.Add($"{schema.UnitPriceColumn} = @price");
        if (schema.LineTotalColumn is not null && (request.Quantity.HasValue || request.UnitPrice.HasValue))
        {
            var unitPrice = request.UnitPrice.HasValue ? "@price" : $"COALESCE({schema.UnitPriceColumn}, 0)";
            var quantity = request.Quantity.HasValue ? "@qty" : $"COALESCE({schema.QuantityColumn}, 0)";
            assignments.Add($"{schema.LineTotalColumn} = {unitPrice} * {quantity}");
        }

        if (schema.NoteColumn is not null && request.Note is not null)
            assignments.Add($"{schema.NoteColumn} = @note");

        if (assignments.Count == 0)
            return;

        using var command = CreateCommand(
            connection,
            transaction,
            $"UPDATE TDONHANGCHITIET SET {string.Join(", ", assignments)} WHERE {schema.IdColumn} = @id");
        if (request.Quantity.HasValue)
            command.Parameters.Add("@qty", FbDbType.Numeric).Value = request.Quantity.Value;
        if (request.UnitPrice.HasValue)
            command.Parameters.Add("@price", FbDbType.Numeric).Value = request.UnitPrice.Value;
        if (schema.NoteColumn is not null && request.Note is not null)
            command.Parameters.Add("@note", FbDbType.VarChar).Value = request.Note;
        AddStringOrInt(command, "@id", lineId, schema.IdIsText);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes by line id alone. The public callers check beforehand that the line is not in
    /// another order, and TransferLines passes only ids it read from the source order.
    /// </summary>
    private static void DeleteLine(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        string lineId)
    {
        using var command = CreateCommand(connection, transaction, $"DELETE FROM TDONHANGCHITIET WHERE {schema.IdColumn} = @id");
        AddStringOrInt(command, "@id", lineId, schema.IdIsText);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Throws ArgumentException when a row with this id exists under any other order id. It does
    /// not require the line to exist at all.
    /// </summary>
    private static void EnsureLineNotInOtherOrder(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        string orderId,
        string lineId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            $"SELECT {schema.IdColumn} FROM TDONHANGCHITIET WHERE {schema.IdColumn} = @id AND {schema.OrderIdColumn} <> @orderId");
        AddStringOrInt(command, "@id", lineId, schema.IdIsText);
        AddStringOrInt(command, "@orderId", orderId, schema.OrderIdIsText);
        if (command.ExecuteScalar() is not null)
            throw new ArgumentException("Line does not belong to order: " + lineId, nameof(lineId));
    }

    /// <summary>
    /// Removes every line of the order, whatever its status.
    /// </summary>
    private static void DeleteOrderLines(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        string orderId)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            $"DELETE FROM TDONHANGCHITIET WHERE {schema.OrderIdColumn} = @id");
        AddStringOrInt(command, "@id", orderId, schema.OrderIdIsText);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes only the order row; callers deal with its lines first or make sure none remain.
    /// </summary>
    private static void DeleteOrder(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId)
    {
        using var command = CreateCommand(connection, transaction, $"DELETE FROM TDONHANG WHERE {schema.IdColumn} = @id");
        AddStringOrInt(command, "@id", orderId, schema.IdIsText);
        command.ExecuteNonQuery();
    }

    private static decimal RecalcTotal(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema orderSchema,
        ResolvedOrderDetailSchema detailSchema,
        string orderId)
    {
        var lineTotalExpr = detailSchema.LineTotalColumn is null
            ? $"ct.{detailSchema.QuantityColumn} * ct.{detailSchema.UnitPriceColumn}"
            : $"ct.{detailSchema.LineTotalColumn}";
        var statusClause = detailSchema.StatusColumn is null ? string.Empty : $"AND ct.{detailSchema.StatusColumn} = 30";

        using var sumCommand = CreateCommand(
            connection,
            transaction,
            $"""
            SELECT COALESCE(SUM({lineTotalExpr}), 0)
            FROM TDONHANGCHITIET ct
            WHERE ct.{detailSchema.OrderIdColumn} = @id
              {statusClause}
            """);
        AddStringOrInt(sumCommand, "@id", orderId, detailSchema.OrderIdIsText);
        var total = Convert.ToDecimal(sumCommand.ExecuteScalar(), CultureInfo.InvariantCulture);

        if (orderSchema.TotalColumn is not null || orderSchema.ModifiedColumn is not null)
        {
            var assignments = new List<string>();
            if (orderSchema.TotalColumn is not null)
                assignments.Add($"{orderSchema.TotalColumn} = @total");
            if (orderSchema.ModifiedColumn is not null)
                assignments.Add($"{orderSchema.ModifiedColumn} = CURRENT_TIMESTAMP");

            using var update = CreateCommand(
                connection,
                transaction,
                $"UPDATE TDONHANG SET {string.Join(", ", assignments)} WHERE {orderSchema.IdColumn} = @id");
            if (orderSchema.TotalColumn is not null)
                update.Parameters.Add("@total", FbDbType.Numeric).Value = total;
            AddStringOrInt(update, "@id", orderId, orderSchema.IdIsText);
            update.ExecuteNonQuery();
        }

        return total;
    }

    /// <summary>
    /// Runs the same query as the transactional overload, but on its own short-lived connection
    /// with no explicit transaction and no row lock.
    /// </summary>
    private string? ReadOpenOrderId(string tableExternalId)
    {
        using var connection = _factory.CreateConnection();
        var orderSchema = _schemaResolver.ResolveOrder(connection);

        using var command = connection.CreateCommand();
        var statusClause = orderSchema.StatusColumn is null ? string.Empty : $"AND {orderSchema.StatusColumn} = 30";
        command.CommandText =
            $"""
            SELECT FIRST 1 CAST({orderSchema.IdColumn} AS VARCHAR(100))
            FROM TDONHANG
            WHERE {orderSchema.TableFkColumn} = @tableId
              AND {orderSchema.PaidColumn} = 0
              {statusClause}
            ORDER BY {orderSchema.CreatedAtColumn} DESC
            """;
        AddStringOrInt(command, "@tableId", tableExternalId, orderSchema.TableFkIsText);
        var value = command.ExecuteScalar();
        return value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
    }

    /// <summary>
    /// Changes only the table foreign key, plus the modified time if that column exists. The lines
    /// keep pointing at the same order id.
    /// </summary>
    private static void MoveOrderToTable(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId,
        string targetTableExternalId)
    {
        var assignments = new List<string> { $"{schema.TableFkColumn} = @tableId" };
        if (schema.ModifiedColumn is not null)
            assignments.Add($"{schema.ModifiedColumn} = CURRENT_TIMESTAMP");

        using var command = CreateCommand(
            connection,
            transaction,
            $"UPDATE TDONHANG SET {string.Join(", ", assignments)} WHERE {schema.IdColumn} = @id");
        AddStringOrInt(command, "@tableId", targetTableExternalId, schema.TableFkIsText);
        AddStringOrInt(command, "@id", orderId, schema.IdIsText);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Creates an order with no note as the target of a split. The id and created time are produced
    /// the same way as in OpenTableAsync.
    /// </summary>
    private static string CreateOrderForTable(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string tableExternalId,
        int userId,
        string userExternalId)
    {
        var order = new Order
        {
            Id = Guid.NewGuid().ToString("D").ToUpperInvariant(),
            TableExternalId = tableExternalId,
            UserId = userId,
            UserExternalId = userExternalId,
            CreatedAt = DateTime.Now
        };

        InsertOrder(connection, transaction, schema, order);
        return order.Id;
    }

    /// <summary>
    /// Reads the lines of an order into TransferLine records, counting only status-30 lines when a
    /// status column exists, and optionally keeps only the given ids. Ids are cast to VARCHAR and
    /// trimmed. A NULL name, quantity, price or total becomes empty or 0, a NULL note stays null,
    /// and a NULL user becomes empty. Missing optional columns are replaced by computed or NULL
    /// expressions, so all eight reader positions stay fixed.
    /// </summary>
    private static List<TransferLine> ReadOrderLines(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderDetailSchema schema,
        string orderId,
        IReadOnlyCollection<string>? lineIds = null)
    {
        var userIdSelect = schema.UserIdColumn is null ? "CAST(NULL AS VARCHAR(100))" : $"CAST(ct.{schema.UserIdColumn} AS VARCHAR(100))";
        var noteSelect = schema.NoteColumn is null ? "CAST(NULL AS VARCHAR(500))" : $"ct.{schema.NoteColumn}";
        var lineTotalSelect = schema.LineTotalColumn is null
            ? $"ct.{schema.QuantityColumn} * ct.{schema.UnitPriceColumn}"
            : $"ct.{schema.LineTotalColumn}";
        var statusClause = schema.StatusColumn is null ? string.Empty : $"AND ct.{schema.StatusColumn} = 30";
        // Adds one parameter per id to an IN list. SplitOrderAsync rejects an empty id list before
        // reaching this point.
        var lineClause = lineIds is null
            ? string.Empty
            : $"AND ct.{schema.IdColumn} IN ({BuildInParameterNames(lineIds.Count)})";

        using var command = CreateCommand(
            connection,
            transaction,
            $"""
            SELECT
                CAST(ct.{schema.IdColumn} AS VARCHAR(100)),
                CAST(ct.{schema.ProductIdColumn} AS VARCHAR(100)),
                ct.{schema.ProductNameColumn},
                ct.{schema.QuantityColumn},
                ct.{schema.UnitPriceColumn},
                {lineTotalSelect},
                {noteSelect},
                {userIdSelect}
            FROM TDONHANGCHITIET ct
            WHERE ct.{schema.OrderIdColumn} = @orderId
              {statusClause}
              {lineClause}
            ORDER BY ct.{schema.IdColumn}
            """);
        AddStringOrInt(command, "@orderId", orderId, schema.OrderIdIsText);
        if (lineIds is not null)
        {
            // Parameters are numbered in the order the collection is enumerated, matching the
            // names produced by BuildInParameterNames.
            var index = 0;
            foreach (var lineId in lineIds)
            {
                AddStringOrInt(command, $"@line{index}", lineId, schema.IdIsText);
                index++;
            }
        }

        var lines = new List<TransferLine>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
                lines.Add(new TransferLine(
                    reader.GetString(0).Trim(),
                    reader.GetString(1).Trim(),
                    reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim(),
                    reader.IsDBNull(3) ? 0m : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
                    reader.IsDBNull(4) ? 0m : Convert.ToDecimal(reader.GetValue(4), CultureInfo.InvariantCulture),
                    reader.IsDBNull(5) ? 0m : Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture),
                    reader.IsDBNull(6) ? null : reader.GetString(6).Trim(),
                    reader.IsDBNull(7) ? string.Empty : reader.GetString(7).Trim()));
        }

        return lines;
    }

    private static string BuildInParameterNames(int count)
        => string.Join(", ", Enumerable.Range(0, count).Select(index => "@line" + index));

    /// <summary>
    /// Moves each source line into the target order, one at a time. The target's lines are read
    /// once and kept in memory, and that list is updated after each merge or insert, so later
    /// source lines in the same call can merge into rows grown or created earlier. For each line,
    /// kitchen print markers are pointed at the receiving line and then the source row is deleted,
    /// so lines are moved rather than copied.
    /// </summary>
    private static void TransferLines(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema orderSchema,
        ResolvedOrderDetailSchema detailSchema,
        string sourceOrderId,
        string targetOrderId,
        IReadOnlyList<TransferLine> sourceLines)
    {
        var targetLines = ReadOrderLines(connection, transaction, detailSchema, targetOrderId);
        foreach (var sourceLine in sourceLines)
        {
            var sourceNote = NormalizeLineNote(sourceLine.Note);
            // A target line matches on the same product ignoring case, a unit price within 0.01,
            // and either a blank target note or equal normalized notes. A target without a note
            // therefore accepts a source line with any note, while a target with a note only
            // accepts the same note.
            var mergeTarget = targetLines.FirstOrDefault(line =>
                string.Equals(line.ProductId, sourceLine.ProductId, StringComparison.OrdinalIgnoreCase)
                && Math.Abs(line.UnitPrice - sourceLine.UnitPrice) < 0.01m
                && (string.IsNullOrWhiteSpace(line.Note) || string.Equals(NormalizeLineNote(line.Note), sourceNote, StringComparison.OrdinalIgnoreCase)));
            string targetLineId;
            if (mergeTarget is not null)
            {
                targetLineId = mergeTarget.Id;
                var mergedQuantity = mergeTarget.Quantity + sourceLine.Quantity;
                // The quantity becomes the merged sum. A note is passed only when the target has
                // none, so an existing target note is kept.
                UpdateLine(
                    connection,
                    transaction,
                    detailSchema,
                    mergeTarget.Id,
                    new UpdateLineRequest(
                        targetOrderId,
                        mergeTarget.Id,
                        mergedQuantity,
                        string.IsNullOrWhiteSpace(mergeTarget.Note) ? sourceLine.Note : null));
                // The in-memory copy mirrors what UpdateLine wrote, so later matches in this loop
                // see the new quantity and note.
                targetLines[targetLines.IndexOf(mergeTarget)] = mergeTarget with
                {
                    Quantity = mergedQuantity,
                    Note = string.IsNullOrWhiteSpace(mergeTarget.Note) ? sourceLine.Note : mergeTarget.Note
                };
            }
            else
            {
                // Without a match, a new line with a fresh GUID copies product, name, quantity,
                // price, note and user from the source line.
                var newLineId = Guid.NewGuid().ToString("D").ToUpperInvariant();
                targetLineId = newLineId;
                InsertLine(
                    connection,
                    transaction,
                    orderSchema,
                    detailSchema,
                    new OrderLine
                    {
                        Id = newLineId,
                        OrderId = targetOrderId,
                        ProductId = sourceLine.ProductId,
                        ProductName = sourceLine.ProductName,
                        Quantity = sourceLine.Quantity,
                        UnitPrice = sourceLine.UnitPrice,
                        Note = sourceLine.Note,
                        UserExternalId = sourceLine.UserExternalId
                    });
                // Adding the new row to the list lets a later source line with the same product
                // and price merge into it instead of inserting another row.
                targetLines.Add(sourceLine with { Id = newLineId });
            }

            MoveKitchenPrintMarkers(
                connection,
                transaction,
                sourceOrderId,
                sourceLine.Id,
                targetOrderId,
                targetLineId);
            // The source row is deleted only after its markers point to the receiving line.
            DeleteLine(connection, transaction, detailSchema, sourceLine.Id);
        }
    }

    /// <summary>
    /// Points TINCHEBIEN rows that reference the source order and line at the receiving order and
    /// line. Ids are compared as VARCHAR, so the match works whether those columns hold text or
    /// numbers.
    /// </summary>
    private static void MoveKitchenPrintMarkers(
        FbConnection connection,
        FbTransaction transaction,
        string sourceOrderId,
        string sourceLineId,
        string targetOrderId,
        string targetLineId)
    {
        // When the table or either of its two columns is missing, no marker is moved. The check
        // queries the system tables on every call, which means once per transferred line.
        if (!HasKitchenPrintMarkerSchema(connection, transaction))
            return;

        using var command = CreateCommand(
            connection,
            transaction,
            """
            UPDATE TINCHEBIEN
            SET TDONHANGID = @targetOrderId,
                TDONHANGCHITIETID = @targetLineId
            WHERE CAST(TDONHANGID AS VARCHAR(100)) = @sourceOrderId
              AND CAST(TDONHANGCHITIETID AS VARCHAR(100)) = @sourceLineId
            """);
        command.Parameters.Add("@targetOrderId", FbDbType.VarChar).Value = targetOrderId;
        command.Parameters.Add("@targetLineId", FbDbType.VarChar).Value = targetLineId;
        command.Parameters.Add("@sourceOrderId", FbDbType.VarChar).Value = sourceOrderId;
        command.Parameters.Add("@sourceLineId", FbDbType.VarChar).Value = sourceLineId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Requires the table and both id columns to exist before any UPDATE against TINCHEBIEN is
    /// sent.
    /// </summary>
    private static bool HasKitchenPrintMarkerSchema(FbConnection connection, FbTransaction transaction)
    {
        if (!TableExists(connection, transaction, KitchenPrintTableName))
            return false;

        return ColumnExists(connection, transaction, KitchenPrintTableName, "TDONHANGID")
               && ColumnExists(connection, transaction, KitchenPrintTableName, "TDONHANGCHITIETID");
    }

    /// <summary>
    /// Looks up a user table in RDB$RELATIONS, excluding system tables by their non-zero flag. The
    /// name is upper-cased and the stored name trimmed, because Firebird keeps unquoted identifiers
    /// upper-case in space-padded CHAR columns.
    /// </summary>
    private static bool TableExists(FbConnection connection, FbTransaction transaction, string table)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            SELECT FIRST 1 1
            FROM RDB$RELATIONS
            WHERE TRIM(RDB$RELATION_NAME) = @name
              AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0
            """);
        command.Parameters.Add("@name", FbDbType.VarChar).Value = table.ToUpperInvariant();
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Checks RDB$RELATION_FIELDS for the column, using the same upper-casing and trimming as
    /// TableExists.
    /// </summary>
    private static bool ColumnExists(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        string column)
    {
        using var command = CreateCommand(
            connection,
            transaction,
            """
            SELECT FIRST 1 1
            FROM RDB$RELATION_FIELDS
            WHERE TRIM(RDB$RELATION_NAME) = @table
              AND TRIM(RDB$FIELD_NAME) = @column
            """);
        command.Parameters.Add("@table", FbDbType.VarChar).Value = table.ToUpperInvariant();
        command.Parameters.Add("@column", FbDbType.VarChar).Value = column.ToUpperInvariant();
        return command.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Counts the order's lines of every status and deletes the order row only when none remain. An
    /// order still holding a line of a status other than 30 is kept, and its recalculated total
    /// ignores that line.
    /// </summary>
    private static void DeleteOrderIfEmpty(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema orderSchema,
        ResolvedOrderDetailSchema detailSchema,
        string orderId)
    {
        using var count = CreateCommand(
            connection,
            transaction,
            $"SELECT COUNT(*) FROM TDONHANGCHITIET WHERE {detailSchema.OrderIdColumn} = @id");
        AddStringOrInt(count, "@id", orderId, detailSchema.OrderIdIsText);
        var remainingLines = Convert.ToInt32(count.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (remainingLines == 0)
            DeleteOrder(connection, transaction, orderSchema, orderId);
    }

    /// <summary>
    /// Returns the order's stored user id as a trimmed string. When the order table has no user
    /// column, or the row or value is missing, it falls back to the empty GUID string when
    /// UserIdIsText is set and "0" otherwise. That choice uses the order schema's flag, while
    /// InsertLine binds the value with the detail schema's flag.
    /// </summary>
    private static string ResolveOrderUserId(
        FbConnection connection,
        FbTransaction transaction,
        ResolvedOrderSchema schema,
        string orderId)
    {
        if (schema.UserIdColumn is null)
            return schema.UserIdIsText ? Guid.Empty.ToString("D").ToUpperInvariant() : "0";

        using var command = CreateCommand(
            connection,
            transaction,
            $"SELECT CAST({schema.UserIdColumn} AS VARCHAR(100)) FROM TDONHANG WHERE {schema.IdColumn} = @id");
        AddStringOrInt(command, "@id", orderId, schema.IdIsText);
        var value = command.ExecuteScalar();
        if (value is null or DBNull)
            return schema.UserIdIsText ? Guid.Empty.ToString("D").ToUpperInvariant() : "0";
        return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "0";
    }

    /// <summary>
    /// Enlists every statement in the caller's transaction so it commits or rolls back with it. The
    /// caller disposes the returned command.
    /// </summary>
    private static FbCommand CreateCommand(FbConnection connection, FbTransaction transaction, string sql)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        return command;
    }

    /// <summary>
    /// Binds an id as VARCHAR or INTEGER to match its column. Text values are trimmed, and a blank
    /// value becomes the empty GUID string. Integer values are parsed with the invariant culture,
    /// which allows surrounding spaces and a sign, and anything unparsable becomes 0: "42" gives
    /// 42, " 12 " gives 12, "A7" gives 0.
    /// </summary>
    private static void AddStringOrInt(FbCommand command, string parameterName, string value, bool isText)
    {
        if (isText)
        {
            command.Parameters.Add(parameterName, FbDbType.VarChar).Value =
                string.IsNullOrWhiteSpace(value) ? Guid.Empty.ToString("D").ToUpperInvariant() : value.Trim();
            return;
        }

        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numeric))
            numeric = 0;
        command.Parameters.Add(parameterName, FbDbType.Integer).Value = numeric;
    }

    /// <summary>
    /// Rejects null, empty or whitespace-only input with an ArgumentException naming the parameter.
    /// Otherwise it returns the trimmed value, so " T5 " becomes "T5".
    /// </summary>
    private static string RequireText(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Value is required.", parameterName);
        return value.Trim();
    }

    /// <summary>
    /// Carries only the id of the line found by FindExistingActiveLine.
    /// </summary>
    private sealed record ExistingOrderLine(string Id);

    /// <summary>
    /// A snapshot of a line as read by ReadOrderLines. TransferLines replaces entries with `with`
    /// copies to track the target's lines during a transfer.
    /// </summary>
    private sealed record TransferLine(
        string Id,
        string ProductId,
        string ProductName,
        decimal Quantity,
        decimal UnitPrice,
        decimal LineTotal,
        string? Note,
        string UserExternalId);
}
