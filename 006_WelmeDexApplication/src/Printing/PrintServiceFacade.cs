/*
 * Prints bills, kitchen and bar tickets and cup labels for an order, and records each successful
 * print in the TPRINTJOB table. A print call first resolves the printer route and checks that the
 * table exists. It then maps the caller's order id to the id text stored in TDONHANG and takes a
 * lock keyed on that id and the job type. While holding the lock, bills and cup labels are skipped
 * if the same job was recorded within the last 60 seconds, unless the request forces it. After a
 * print that goes out, a job row is written; a kitchen or bar ticket with no routable items prints
 * nothing and writes no row.
 */
using System.Text;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Printing;
using FirebirdSql.Data.FirebirdClient;

namespace WelmeDex.Application.Printing;

public sealed class PrintServiceFacade
{
    /// <summary>
    /// Look-back period for duplicate detection: a bill or cup-label job recorded less than 60
    /// seconds ago causes a repeat request to be skipped.
    /// </summary>
    private static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(60);

    private readonly DbConnectionFactory _factory;
    private readonly OrderLockService _lockService;
    private readonly FirebirdSchemaResolver _schemaResolver;
    private readonly PrinterProfileStore _printerProfileStore;
    private readonly IPrintService _printService;

    public PrintServiceFacade(
        DbConnectionFactory factory,
        OrderLockService lockService,
        FirebirdSchemaResolver schemaResolver,
        PrinterProfileStore printerProfileStore,
        IPrintService printService)
    {
        _factory = factory;
        _lockService = lockService;
        _schemaResolver = schemaResolver;
        _printerProfileStore = printerProfileStore;
        _printService = printService;
    }

    public Task<PrintJobResult> PrintBillAsync(PrintOrderRequest request, CancellationToken cancellationToken = default)
        => PrintOrderAsync(PrintJobType.Bill, PrintTemplateType.Bill, request, cancellationToken);

    public Task<PrintJobResult> PrintKitchenTicketAsync(PrintOrderRequest request, CancellationToken cancellationToken = default)
        => PrintOrderAsync(PrintJobType.Kitchen, PrintTemplateType.KitchenTicket, request, cancellationToken);

    public Task<PrintJobResult> PrintBarTicketAsync(PrintOrderRequest request, CancellationToken cancellationToken = default)
        => PrintOrderAsync(PrintJobType.Bar, PrintTemplateType.KitchenTicket, request, cancellationToken);

    public Task<PrintJobResult> PrintCupLabelAsync(PrintOrderRequest request, CancellationToken cancellationToken = default)
        => PrintOrderAsync(PrintJobType.CupLabel, PrintTemplateType.CupLabel, request, cancellationToken);

    /// <summary>
    /// Sends a test page to the printer routed for the job type. It checks cancellation once, then
    /// uses no database, lock or job record.
    /// </summary>
    public async Task<bool> TestPrintAsync(PrintJobType jobType, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var target = ResolvePrintTarget(ToTemplateType(jobType));
        return await _printService.TestPrintAsync(target.Printer).ConfigureAwait(false);
    }

    private async Task<PrintJobResult> PrintOrderAsync(
        PrintJobType jobType,
        PrintTemplateType templateType,
        PrintOrderRequest request,
        CancellationToken cancellationToken)
    {
        // nameof(request.Context) yields just "Context" as the parameter name.
        if (request.Context is null) throw new ArgumentNullException(nameof(request.Context));
        var orderId = RequireText(request.OrderId, nameof(request.OrderId));
        // Only cup labels honour a quantity, and it is raised to at least 1; for example, 0 or -2
        // becomes 1 and 3 stays 3. Every other job prints once.
        var quantity = jobType == PrintJobType.CupLabel
            ? Math.Max(1, request.Quantity)
            : 1;
        // The route is resolved before any connection is opened, so a disabled or missing route
        // fails without touching the database.
        var target = ResolvePrintTarget(templateType);

        using var connection = _factory.CreateConnection();
        EnsurePrintJobTable(connection);

        // The id stored in the order table is used from here on, for the lock key, the job rows
        // and the context, rather than the caller's text.
        var resolvedOrderId = ResolveOrderPrimaryKeyValue(connection, orderId);
        var jobTypeCode = ToJobTypeCode(jobType);
        // The key looks like "print:42:bill". The lock is held across the duplicate check, the
        // print and the insert, and it is released when the method returns through await using.
        await using var _ = await _lockService.AcquireAsync($"print:{resolvedOrderId}:{jobTypeCode}", cancellationToken).ConfigureAwait(false);

        // Kitchen and bar tickets are never checked for duplicates, so each call reprints them.
        // Force skips the check for the other types as well.
        if (!request.Force && jobType is not (PrintJobType.Kitchen or PrintJobType.Bar))
        {
            var recent = ReadRecentPrintJob(connection, resolvedOrderId, jobTypeCode);
            if (recent is not null)
            {
                // The earlier job's printer name is reported and nothing is printed or recorded.
                return new PrintJobResult(resolvedOrderId, jobType, recent.PrinterName, false, true, DateTimeOffset.Now);
            }
        }

        // This writes into the caller's own context object, so the caller sees the resolved id
        // afterwards.
        request.Context.OrderId = resolvedOrderId;
        // A false result here means a kitchen or bar ticket had no items left after filtering. No
        // job row is written in that case.
        if (!await PrintAsync(jobType, target, request.Context, quantity).ConfigureAwait(false))
        {
            return new PrintJobResult(resolvedOrderId, jobType, GetPrinterName(target.Printer), false, false, DateTimeOffset.Now);
        }

        InsertPrintJob(connection, resolvedOrderId, jobTypeCode, GetPrinterName(target.Printer));
        return new PrintJobResult(resolvedOrderId, jobType, GetPrinterName(target.Printer), true, false, DateTimeOffset.Now);
    }

    /// <summary>
    /// Sends one job to the print service and returns whether anything was printed. It is false
    /// only when route filtering leaves a kitchen or bar ticket empty.
    /// </summary>
    private async Task<bool> PrintAsync(
        PrintJobType jobType,
        ResolvedPrintTarget target,
        PrintContext context,
        int quantity)
    {
        switch (jobType)
        {
            case PrintJobType.Bill:
                // Bills are printed from a copy whose item notes are blanked. The caller's context
                // is left as it is.
                await _printService.PrintBillAsync(target.Printer, target.Template, WithoutItemNotes(context)).ConfigureAwait(false);
                return true;
            case PrintJobType.Kitchen:
            case PrintJobType.Bar:
                context = FilterKitchenItems(context);
                if (context.Items.Count == 0) return false;
                await _printService.PrintKitchenTicketAsync(target.Printer, target.Template, context).ConfigureAwait(false);
                return true;
            case PrintJobType.CupLabel:
                await _printService.PrintCupLabelAsync(target.Printer, target.Template, context, quantity).ConfigureAwait(false);
                return true;
            default:
                throw new ArgumentOutOfRangeException(nameof(jobType), jobType, "Unsupported print job type.");
        }
    }

    /// <summary>
    /// Copies the context field by field, with each item copied too but its Note set to empty.
    /// Fields added to PrintContext or PrintLineItem must be added here, or bills will lose them.
    /// </summary>
    private static PrintContext WithoutItemNotes(PrintContext source)
        => new()
        {
            ShopName = source.ShopName,
            ShopAddress = source.ShopAddress,
            ShopPhone = source.ShopPhone,
            TableName = source.TableName,
            ZoneName = source.ZoneName,
            OrderId = source.OrderId,
            OrderDate = source.OrderDate,
            Cashier = source.Cashier,
            Total = source.Total,
            Subtotal = source.Subtotal,
            Discount = source.Discount,
            DiscountNote = source.DiscountNote,
            OrderNote = source.OrderNote,
            TaxCode = source.TaxCode,
            WifiPassword = source.WifiPassword,
            LogoPath = source.LogoPath,
            CustomerName = source.CustomerName,
            CustomerAddress = source.CustomerAddress,
            CustomerPhone = source.CustomerPhone,
            ItemIndex = source.ItemIndex,
            ItemCount = source.ItemCount,
            Items = source.Items.Select(item => new PrintLineItem
            {
                OrderLineId = item.OrderLineId,
                ProductId = item.ProductId,
                ProductName = item.ProductName,
                ProductSku = item.ProductSku,
                ProductBarcode = item.ProductBarcode,
                UnitName = item.UnitName,
                Qty = item.Qty,
                UnitPrice = item.UnitPrice,
                LineTotal = item.LineTotal,
                ProductType = item.ProductType,
                Note = string.Empty,
                IsCancelled = item.IsCancelled,
            }).ToList(),
        };

    /// <summary>
    /// Keeps only items whose product type the KitchenTicket route allows. Bar tickets use this
    /// same route too.
    /// </summary>
    private PrintContext FilterKitchenItems(PrintContext source)
    {
        var routing = _printerProfileStore.GetRoutingSettings();
        var route = routing.KitchenTicket;
        var items = source.Items
            .Where(item => route.AllowsProductType(item.ProductType))
            .Select(CloneItem)
            .ToList();
        return CloneContext(source, items);
    }

    /// <summary>
    /// Builds a context around the given items. Total and Subtotal are recomputed as the sum of
    /// those items' LineTotal, while Discount is copied unchanged. For example, lines of 30000 and
    /// 20000 with the second filtered out give Total = Subtotal = 30000.
    /// </summary>
    private static PrintContext CloneContext(PrintContext source, List<PrintLineItem> items)
        => new()
        {
            ShopName = source.ShopName,
            ShopAddress = source.ShopAddress,
            ShopPhone = source.ShopPhone,
            TableName = source.TableName,
            ZoneName = source.ZoneName,
            OrderId = source.OrderId,
            OrderDate = source.OrderDate,
            Cashier = source.Cashier,
            Total = items.Sum(item => item.LineTotal),
            Subtotal = items.Sum(item => item.LineTotal),
            Discount = source.Discount,
            DiscountNote = source.DiscountNote,
            OrderNote = source.OrderNote,
            TaxCode = source.TaxCode,
            WifiPassword = source.WifiPassword,
            LogoPath = source.LogoPath,
            CustomerName = source.CustomerName,
            CustomerAddress = source.CustomerAddress,
            CustomerPhone = source.CustomerPhone,
            ItemIndex = source.ItemIndex,
            ItemCount = source.ItemCount,
            Items = items,
        };

    /// <summary>
    /// Copies every item field, including Note, so changes to the filtered list do not touch the
    /// caller's items.
    /// </summary>
    private static PrintLineItem CloneItem(PrintLineItem item)
        => new()
        {
            OrderLineId = item.OrderLineId,
            ProductId = item.ProductId,
            ProductName = item.ProductName,
            ProductSku = item.ProductSku,
            ProductBarcode = item.ProductBarcode,
            UnitName = item.UnitName,
            Qty = item.Qty,
            UnitPrice = item.UnitPrice,
            LineTotal = item.LineTotal,
            ProductType = item.ProductType,
            Note = item.Note,
            IsCancelled = item.IsCancelled,
        };

    private ResolvedPrintTarget ResolvePrintTarget(PrintTemplateType templateType)
        => _printerProfileStore.ResolvePrintTarget(templateType)
           ?? throw new InvalidOperationException($"Printer route is disabled or missing: {templateType}.");

    /// <summary>
    /// Looks up the order by the text form of its id column, whose name comes from the schema
    /// resolver. Casting both sides to VARCHAR(144) lets a numeric or text key match the caller's
    /// string. If no row matches, it throws; otherwise it returns the stored value, trimmed.
    /// </summary>
    private string ResolveOrderPrimaryKeyValue(FbConnection connection, string orderId)
    {
        var resolved = _schemaResolver.ResolveOrder(connection);
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            $"""
            SELECT FIRST 1 CAST({resolved.IdColumn} AS VARCHAR(144))
            FROM TDONHANG
            WHERE CAST({resolved.IdColumn} AS VARCHAR(144)) = @id
            """;
        cmd.Parameters.Add("@id", FbDbType.VarChar).Value = orderId;
        var value = cmd.ExecuteScalar();
        if (value is null or DBNull)
        {
            throw new InvalidOperationException("Order not found: " + orderId);
        }

        return Convert.ToString(value)?.Trim()
               ?? throw new InvalidOperationException("Order id is empty: " + orderId);
    }

    /// <summary>
    /// Returns the newest job row for this order and job code created at or after the cutoff, or
    /// null if there is none. For example, a row written 45 seconds ago is found, while one written
    /// 61 seconds ago is not. A null printer name is read as empty.
    /// </summary>
    private static PrintJobRecord? ReadRecentPrintJob(FbConnection connection, string orderId, string jobType)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT FIRST 1 PRINTJOBID, PRINTERNAME, CREATEDAT
            FROM TPRINTJOB
            WHERE ORDERID = @orderId
              AND JOBTYPE = @jobType
              AND CREATEDAT >= @cutoff
            ORDER BY CREATEDAT DESC
            """;
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        cmd.Parameters.Add("@jobType", FbDbType.VarChar).Value = jobType;
        // The cutoff is computed from the local application clock.
        cmd.Parameters.Add("@cutoff", FbDbType.TimeStamp).Value = DateTime.Now.Subtract(DedupWindow);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return new PrintJobRecord(
            reader.GetString(0),
            reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
            reader.GetDateTime(2));
    }

    /// <summary>
    /// Writes one job row with a new upper-case GUID as its id. CREATEDAT is set by the database's
    /// CURRENT_TIMESTAMP, and this timestamp is what later duplicate checks compare against.
    /// </summary>
    private static void InsertPrintJob(FbConnection connection, string orderId, string jobType, string printerName)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            INSERT INTO TPRINTJOB (PRINTJOBID, ORDERID, JOBTYPE, PRINTERNAME, CREATEDAT)
            VALUES (@printJobId, @orderId, @jobType, @printerName, CURRENT_TIMESTAMP)
            """;
        cmd.Parameters.Add("@printJobId", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        cmd.Parameters.Add("@orderId", FbDbType.VarChar).Value = orderId;
        cmd.Parameters.Add("@jobType", FbDbType.VarChar).Value = jobType;
        cmd.Parameters.Add("@printerName", FbDbType.VarChar).Value = printerName;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Throws InvalidOperationException when TPRINTJOB is absent, before any order lookup or print
    /// is attempted.
    /// </summary>
    private static void EnsurePrintJobTable(FbConnection connection)
    {
        if (!HasTable(connection, "TPRINTJOB"))
        {
            throw new InvalidOperationException("DB không đúng phiên bản: thiếu bảng TPRINTJOB.");
        }
    }

    /// <summary>
    /// Checks the Firebird system catalogue for a user table (a system flag of 0 or null) with the
    /// given name.
    /// </summary>
    private static bool HasTable(FbConnection connection, string table)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT FIRST 1 1
            FROM RDB$RELATIONS
            WHERE RDB$RELATION_NAME = @table
              AND COALESCE(RDB$SYSTEM_FLAG, 0) = 0
            """;
        // The name is upper-cased to match how Firebird stores unquoted identifiers in the
        // catalogue.
        cmd.Parameters.Add("@table", FbDbType.Char).Value = table.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Same catalogue check against RDB$INDICES, with no system-flag filter.
    /// </summary>
    private static bool HasIndex(FbConnection connection, string index)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText =
            """
            SELECT FIRST 1 1
            FROM RDB$INDICES
            WHERE RDB$INDEX_NAME = @index
            """;
        cmd.Parameters.Add("@index", FbDbType.Char).Value = index.ToUpperInvariant();
        return cmd.ExecuteScalar() is not null;
    }

    /// <summary>
    /// Used only by TestPrintAsync. Bar shares the kitchen template, and any unlisted job type
    /// falls back to the bill template.
    /// </summary>
    private static PrintTemplateType ToTemplateType(PrintJobType jobType)
        => jobType switch
        {
            PrintJobType.Bill => PrintTemplateType.Bill,
            PrintJobType.Kitchen => PrintTemplateType.KitchenTicket,
            PrintJobType.Bar => PrintTemplateType.KitchenTicket,
            PrintJobType.CupLabel => PrintTemplateType.CupLabel,
            _ => PrintTemplateType.Bill,
        };

    /// <summary>
    /// These codes are stored in TPRINTJOB.JOBTYPE and matched by the duplicate check, so renaming
    /// one stops it from matching rows already written.
    /// </summary>
    private static string ToJobTypeCode(PrintJobType jobType)
        => jobType switch
        {
            PrintJobType.Bill => "bill",
            PrintJobType.Kitchen => "kitchen",
            PrintJobType.Bar => "bar",
            PrintJobType.CupLabel => "cupLabel",
            _ => throw new ArgumentOutOfRangeException(nameof(jobType), jobType, "Unsupported print job type."),
        };

    /// <summary>
    /// Uses the PrinterName when it is not blank, and otherwise falls back to the profile's Name.
    /// </summary>
    private static string GetPrinterName(PrinterProfile printer)
        => string.IsNullOrWhiteSpace(printer.PrinterName) ? printer.Name : printer.PrinterName;

    /// <summary>
    /// Returns the value trimmed, for example "  A12 " becomes "A12". A null, empty or whitespace
    /// value raises an ArgumentException that names the parameter.
    /// </summary>
    private static string RequireText(string value, string parameterName)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        throw new ArgumentException("Value is required.", parameterName);
    }

    private sealed record PrintJobRecord(string PrintJobId, string PrinterName, DateTime CreatedAt);
}
