/*
 * Manages retail goods-in and goods-out vouchers stored in Firebird tables. It builds a
 * per-variant stock catalog, lists and loads vouchers, saves and soft-deletes them, and stores
 * minimum-stock settings. A save runs as one transaction: it normalizes the voucher, assigns or
 * keeps its number, rebuilds its movement rows and FIFO cost data through RetailFifoCostService,
 * writes the header and lines, then creates or cancels a supplier payable through
 * RetailDebtDataService. Direction 30, the same value as ActiveStatus, takes the goods-in path,
 * and 20 takes the goods-out path. Every public method that touches the database calls
 * EnsureSchema first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;

namespace WelmeDex.Desktop.Services {
/// <summary>
/// Keeps no mutable state of its own: each public call opens its own connection from the factory
/// and works only with the injected collaborators.
/// </summary>
public sealed class RetailStockDataService
{
    /// <summary>
    /// Type codes stored in DOCUMENT_TYPE. GetDocumentTypes offers the first three for direction 30
    /// and the last four for any other direction, and NormalizeDocument rejects any code not
    /// offered for the voucher's direction.
    /// </summary>
    public const string PurchaseType = "PURCHASE";
    public const string OpeningType = "OPENING";
    public const string IncreaseType = "INCREASE";
    public const string DamageType = "DAMAGE";
    public const string DecreaseType = "DECREASE";
    public const string SupplierReturnType = "SUPPLIER_RETURN";
    public const string OtherExportType = "OTHER_EXPORT";

    /// <summary>
    /// These names are only used by EnsureSchema's checks. The SQL text in this class spells the
    /// same names out directly, so renaming a table means changing both places.
    /// </summary>
    private const string DocumentTable = "WELMEDEX_RETAIL_STOCK_DOC";
    private const string LineTable = "WELMEDEX_RETAIL_STOCK_DOC_LINE";
    private const string ConfigTable = "WELMEDEX_RETAIL_STOCK_CONFIG";
    private const string MovementTable = "WELMEDEX_INV_VARIANT_MOVE";
    /// <summary>
    /// Written as SOURCE_TYPE on every movement row and passed to the FIFO service for goods-out,
    /// so DeleteMovements only removes rows carrying this tag and leaves movement rows from other
    /// sources alone.
    /// </summary>
    private const string InventorySourceType = "INVENTORY";
    /// <summary>
    /// Serves as the live-row status and also, in comparisons and parameters, as the goods-in
    /// direction value. The goods-out direction 20 appears in the code as a literal instead.
    /// </summary>
    private const int ActiveStatus = 30;
    private const int InactiveStatus = 0;
    /// <summary>
    /// Written to STOCK_MODE on each movement row inserted by InsertMovement.
    /// </summary>
    private const int CompatibilityWholeItemMode = 1;

    /// <summary>
    /// The factory supplies a fresh connection per call. The FIFO and debt services also receive
    /// this class's connection and transaction during saves and deletes, so their writes share the
    /// same commit or rollback.
    /// </summary>
    private readonly DbConnectionFactory _factory;
    private readonly IProductRepository _productRepository;
    private readonly ProductVariantDataService _variantService;
    private readonly RetailFifoCostService _fifoService;
    private readonly RetailDebtDataService _debtService;

    public RetailStockDataService(
        DbConnectionFactory factory,
        IProductRepository productRepository,
        ProductVariantDataService variantService,
        RetailFifoCostService fifoService,
        RetailDebtDataService debtService)
    {
        _factory = factory;
        _productRepository = productRepository;
        _variantService = variantService;
        _fifoService = fifoService;
        _debtService = debtService;
    }

    /// <summary>
    /// Runs the FIFO service's schema step first. It then asks RetailSchemaUpdateGuard, keyed by
    /// this class name, to require the four tables and the two payment columns on the voucher
    /// table. Public methods call this before any query or write, so these checks always come
    /// first.
    /// </summary>
    public void EnsureSchema()
    {
        _fifoService.EnsureSchema();
        RetailSchemaUpdateGuard.RunOnce(_factory, nameof(RetailStockDataService), connection =>
        {
            RetailSchemaUpdateGuard.RequireTable(connection, DocumentTable);
            RetailSchemaUpdateGuard.RequireTable(connection, LineTable);
            RetailSchemaUpdateGuard.RequireTable(connection, ConfigTable);
            RetailSchemaUpdateGuard.RequireTable(connection, MovementTable);
            RetailSchemaUpdateGuard.RequireColumn(connection, DocumentTable, "PAID_AMOUNT");
            RetailSchemaUpdateGuard.RequireColumn(connection, DocumentTable, "PAYMENT_METHOD");
        });
    }

    /// <summary>
    /// Builds one catalog row per product variant. It first reads three lookups: sellable stock and
    /// sale prices from the FIFO service, minimum stock from the config table, and stock value plus
    /// latest cost from cost layers. The last two are keyed by variant id, ignoring case. Rows are
    /// sorted by product name and then variant name, using the current culture and ignoring case.
    /// </summary>
    public IReadOnlyList<RetailStockCatalogItem> GetCatalogItems()
    {
        EnsureSchema();
        var sellableStocks = _fifoService.GetSellableStocks();
        var configs = ReadStockConfigs();
        var costStates = ReadCostStates();

        var result = new List<RetailStockCatalogItem>();
        // A product listed under several categories yields rows only once: the first time its
        // ExternalId is seen wins, compared case-insensitively. Products with a blank ExternalId
        // are skipped entirely.
        var seenProductIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var category in _productRepository.GetCategories(false))
        foreach (var product in _productRepository.GetByCategory(category.Id, false))
        {
            if (string.IsNullOrWhiteSpace(product.ExternalId) || !seenProductIds.Add(product.ExternalId))
                continue;

            // A product with no variants gets one from EnsureDefaultVariant, so every listed
            // product produces at least one catalog row.
            var variants = _variantService.GetVariants(product.ExternalId).ToList();
            if (variants.Count == 0)
                variants.Add(_variantService.EnsureDefaultVariant(product.ExternalId));

            foreach (var variant in variants)
            {
                // A missing entry leaves retailStock and costState null and minStock at 0. The
                // fallbacks below turn that into zero stock, zero stock value and a minimum of 0.
                sellableStocks.TryGetValue(variant.Id, out var retailStock);
                configs.TryGetValue(variant.Id, out var minStock);
                costStates.TryGetValue(variant.Id, out var costState);

                var productCode = ProductVariantDataService.ResolveProductCode(variant);
                var variantName = BuildVariantName(variant);
                // Sale price order of precedence: the FIFO sale price when HasSalePrice is set,
                // else a positive variant PriceOverride, else the product price floored at 0.
                // Example: no stock price, an override of 0 and a product price of 45,000 give
                // 45,000; an override of 50,000 gives 50,000.
                var salePrice = retailStock?.HasSalePrice == true
                    ? retailStock.SalePrice
                    : (variant.PriceOverride is > 0M ? variant.PriceOverride.Value : Math.Max(0M, product.Price));

                // VariantCode falls back to the resolved product code when the SKU is blank.
                // LastUnitCost falls back to the product's ImportPrice, floored at 0, only when
                // the variant has no cost-layer row at all.
                result.Add(new RetailStockCatalogItem
                {
                    ProductId = product.ExternalId.Trim(),
                    VariantId = variant.Id,
                    ProductCode = productCode,
                    VariantCode = string.IsNullOrWhiteSpace(variant.Sku) ? productCode : variant.Sku.Trim(),
                    Barcode = variant.Barcode,
                    ProductName = product.Name,
                    VariantName = variantName,
                    CategoryName = product.CategoryName,
                    UnitName = product.UnitName,
                    CurrentStock = retailStock?.CurrentStock ?? 0M,
                    LastUnitCost = costState?.LastUnitCost ?? Math.Max(0M, product.ImportPrice),
                    StockValue = costState?.StockValue ?? 0M,
                    SalePrice = salePrice,
                    MinStock = minStock
                });
            }
        }

        return result
            .OrderBy(item => item.ProductName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.VariantName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Lists live vouchers, newest first by document date and then creation time. The take value is
    /// clamped to 1..1000, so 0 or a negative value returns one row and 5000 returns at most 1000.
    /// </summary>
    public IReadOnlyList<RetailStockDocumentSummary> GetDocuments(int take = 300)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT FIRST @take
    ID, DOCUMENT_NO, DOCUMENT_TYPE, DIRECTION, DOCUMENT_DATE,
    SUPPLIER_NAME, EMPLOYEE_NAME, NOTE, REASON, TOTAL_AMOUNT
FROM WELMEDEX_RETAIL_STOCK_DOC
WHERE STATUS = @status
ORDER BY DOCUMENT_DATE DESC, CREATED_AT DESC
""";
        command.Parameters.Add("@take", FbDbType.Integer).Value = Math.Clamp(take, 1, 1000);
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;

        var rows = new List<RetailStockDocumentSummary>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new RetailStockDocumentSummary
            {
                Id = ReadText(reader, 0),
                DocumentNo = ReadText(reader, 1),
                DocumentType = ReadText(reader, 2),
                Direction = ReadInt(reader, 3),
                DocumentDate = ReadDate(reader, 4),
                SupplierName = ReadText(reader, 5),
                EmployeeName = ReadText(reader, 6),
                Note = ReadText(reader, 7),
                Reason = ReadText(reader, 8),
                TotalAmount = ReadDecimal(reader, 9)
            });
        }

        return rows;
    }

    /// <summary>
    /// Builds the reason pick list for a direction. The default reason comes first, followed by
    /// each distinct non-empty REASON from live vouchers of that direction, skipping any text
    /// already in the list when compared ignoring case under the current culture.
    /// </summary>
    public IReadOnlyList<string> GetDocumentContents(int direction)
    {
        EnsureSchema();
        // ActiveStatus means goods-in here; any other direction gets the goods-out default. It is
        // the same text NormalizeDocument fills in when a voucher's reason is blank.
        var defaultContent = direction == ActiveStatus ? "Nhập mua hàng" : "Xuất bán hàng";
        var contents = new List<string> { defaultContent };
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT DISTINCT REASON
FROM WELMEDEX_RETAIL_STOCK_DOC
WHERE DIRECTION = @direction
  AND STATUS = @status
  AND REASON IS NOT NULL
ORDER BY REASON
""";
        command.Parameters.Add("@direction", FbDbType.Integer).Value = direction;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var content = ReadText(reader, 0);
            if (content.Length > 0 && !contents.Contains(content, StringComparer.CurrentCultureIgnoreCase))
                contents.Add(content);
        }

        return contents;
    }

    /// <summary>
    /// Loads one live voucher with its live lines in LINE_NO order. It returns null when the id is
    /// not found or the voucher is soft-deleted. A blank id throws from RequireText before any
    /// query runs.
    /// </summary>
    public RetailStockDocument? GetDocument(string documentId)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        using var headerCommand = connection.CreateCommand();
        headerCommand.CommandText = """
SELECT ID, DOCUMENT_NO, DOCUMENT_TYPE, DIRECTION, DOCUMENT_DATE,
       SUPPLIER_ID, SUPPLIER_CODE, SUPPLIER_NAME, SUPPLIER_PHONE,
       SUPPLIER_TAX_CODE, SUPPLIER_ADDRESS, EMPLOYEE_ID, EMPLOYEE_NAME,
       NOTE, REASON, TOTAL_AMOUNT, PAID_AMOUNT, PAYMENT_METHOD
FROM WELMEDEX_RETAIL_STOCK_DOC
WHERE ID = @id AND STATUS = @status
""";
        headerCommand.Parameters.Add("@id", FbDbType.VarChar).Value = RequireText(documentId, "Mã phiếu");
        headerCommand.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        using var headerReader = headerCommand.ExecuteReader();
        if (!headerReader.Read())
            return null;

        var document = new RetailStockDocument
        {
            Id = ReadText(headerReader, 0),
            DocumentNo = ReadText(headerReader, 1),
            DocumentType = ReadText(headerReader, 2),
            Direction = ReadInt(headerReader, 3),
            DocumentDate = ReadDate(headerReader, 4),
            SupplierId = ReadText(headerReader, 5),
            SupplierCode = ReadText(headerReader, 6),
            SupplierName = ReadText(headerReader, 7),
            SupplierPhone = ReadText(headerReader, 8),
            SupplierTaxCode = ReadText(headerReader, 9),
            SupplierAddress = ReadText(headerReader, 10),
            EmployeeId = ReadText(headerReader, 11),
            EmployeeName = ReadText(headerReader, 12),
            Note = ReadText(headerReader, 13),
            Reason = ReadText(headerReader, 14),
            StoredTotalAmount = ReadDecimal(headerReader, 15),
            PaidAmount = ReadDecimal(headerReader, 16),
            DebtPaymentMethod = ReadText(headerReader, 17)
        };
        // Closed explicitly so the header reader is finished before the line query runs on the
        // same connection; the using declaration alone would keep it open until the method
        // returns.
        headerReader.Close();

        using var lineCommand = connection.CreateCommand();
        lineCommand.CommandText = """
SELECT ID, LINE_NO, PRODUCT_ID, VARIANT_ID, PRODUCT_CODE, VARIANT_CODE,
       PRODUCT_NAME, VARIANT_NAME, UNIT_NAME, QUANTITY, UNIT_COST,
       SALE_PRICE, LINE_AMOUNT, NOTE
FROM WELMEDEX_RETAIL_STOCK_DOC_LINE
WHERE DOCUMENT_ID = @documentId AND STATUS = @status
ORDER BY LINE_NO
""";
        lineCommand.Parameters.Add("@documentId", FbDbType.VarChar).Value = document.Id;
        lineCommand.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        using var lineReader = lineCommand.ExecuteReader();
        while (lineReader.Read())
        {
            document.Lines.Add(new RetailStockDocumentLine
            {
                Id = ReadText(lineReader, 0),
                LineNo = ReadInt(lineReader, 1),
                ProductId = ReadText(lineReader, 2),
                VariantId = ReadText(lineReader, 3),
                ProductCode = ReadText(lineReader, 4),
                VariantCode = ReadText(lineReader, 5),
                ProductName = ReadText(lineReader, 6),
                VariantName = ReadText(lineReader, 7),
                UnitName = ReadText(lineReader, 8),
                Quantity = ReadDecimal(lineReader, 9),
                UnitCost = ReadDecimal(lineReader, 10),
                SalePrice = ReadDecimal(lineReader, 11),
                StoredLineAmount = ReadDecimal(lineReader, 12),
                Note = ReadText(lineReader, 13)
            });
        }

        // A live payable debt recorded for this voucher overrides the stored header. It marks the
        // voucher as a debt purchase and supplies the paid amount, due date and note. The debt's
        // payment method replaces PAYMENT_METHOD only when it is non-blank. A missing or non-live
        // debt leaves the stored paid amount untouched and IsDebtPurchase unset here.
        var debt = _debtService.GetBySource("PAYABLE", "STOCK_PURCHASE", document.Id);
        if (debt is not null && debt.Status == ActiveStatus)
        {
            document.IsDebtPurchase = true;
            document.PaidAmount = debt.InitialPaidAmount;
            if (!string.IsNullOrWhiteSpace(debt.InitialPaymentMethod))
                document.DebtPaymentMethod = debt.InitialPaymentMethod;
            document.DebtDueDate = debt.DueDate;
            document.DebtNote = debt.Note;
        }

        return document;
    }

    /// <summary>
    /// Previews the next number outside any transaction. SaveDocument computes the number again
    /// inside its own transaction, so the preview and the saved number can differ if another
    /// voucher is saved in between.
    /// </summary>
    public string GetNextDocumentNo(int direction)
    {
        EnsureSchema();
        using var connection = _factory.CreateConnection();
        return GetNextDocumentNo(connection, null, direction);
    }

    /// <summary>
    /// Saves a new or existing voucher in one transaction and returns it as re-read from the
    /// database, so callers see the normalized values and FIFO-derived costs that were actually
    /// stored. Any exception rolls back every write made through the shared connection and
    /// transaction, including FIFO and debt changes, and is then rethrown.
    /// </summary>
    public RetailStockDocument SaveDocument(RetailStockDocument source)
    {
        ArgumentNullException.ThrowIfNull(source);
        EnsureSchema();
        var document = NormalizeDocument(source);
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            // A blank Id marks a new voucher, which gets an upper-case GUID and a fresh number. An
            // existing Id must still be live, and its stored number is kept, so a DocumentNo sent
            // by the caller is ignored on update.
            if (string.IsNullOrWhiteSpace(document.Id))
            {
                document.Id = Guid.NewGuid().ToString("D").ToUpperInvariant();
                document.DocumentNo = GetNextDocumentNo(connection, transaction, document.Direction);
            }
            else
            {
                EnsureDocumentExists(connection, transaction, document.Id);
                document.DocumentNo = ReadExistingDocumentNo(connection, transaction, document.Id);
            }

            // Built from the normalized lines before any cost changes. For goods-out these still
            // carry the caller's unit costs, which ApplyOutboundCosts later replaces on the
            // document lines.
            var fifoLines = document.Lines
                .Select(line => new RetailFifoInventoryLine(line.ProductId, line.VariantId, line.Quantity, line.UnitCost, line.SalePrice))
                .ToList();

            // Movement rows for this voucher are removed and rebuilt on every save, so an edited
            // voucher never keeps rows from its previous lines.
            DeleteMovements(connection, transaction, document.Id);
            if (document.Direction == ActiveStatus)
            {
                // Goods-in path: the voucher's import cost data is replaced from the lines, and
                // one movement row per line records its quantity at the entered unit cost with
                // direction 30.
                _fifoService.ReplaceImportDocument(connection, transaction, document.Id, fifoLines);
                foreach (var line in document.Lines)
                    InsertMovement(connection, transaction, document.Id, line.ProductId, line.VariantId, ActiveStatus, line.Quantity, line.UnitCost);
            }
            else
            {
                // With allowNegativeStock true, goods-out is allowed even where cost layers
                // cannot fully cover the quantity. The costs returned are what the voucher lines
                // record.
                var movements = _fifoService.ReplaceOutboundDocument(
                    connection,
                    transaction,
                    InventorySourceType,
                    document.Id,
                    fifoLines,
                    allowNegativeStock: true);
                // The returned movements set each line's unit cost and stored amount before the
                // header and lines are written, so the stored goods-out voucher shows FIFO cost
                // rather than the entered cost. One movement row with direction 20 is written per
                // returned movement, so a line can produce several rows.
                ApplyOutboundCosts(document.Lines, movements);
                foreach (var movement in movements)
                    InsertMovement(connection, transaction, document.Id, movement.ProductId, movement.VariantId, 20, movement.Quantity, movement.UnitCost);
            }

            UpsertDocument(connection, transaction, document);
            ReplaceDocumentLines(connection, transaction, document);
            // Only a goods-in purchase marked as debt keeps a payable. The debt amount is total
            // minus paid, floored at 0, and the initial payment method is recorded only when more
            // than 0.01 was paid. Example: a total of 1,200,000 with 200,000 paid gives a debt of
            // 1,000,000. Every other save cancels any payable tied to this voucher, which covers a
            // voucher edited from debt to paid or to another type.
            if (document.DocumentType == PurchaseType && document.Direction == ActiveStatus && document.IsDebtPurchase)
            {
                _debtService.UpsertSourceDebt(connection, transaction, new RetailDebtSourceRequest
                {
                    DebtType = "PAYABLE",
                    PartyType = "SUPPLIER",
                    PartyId = document.SupplierId,
                    PartyCode = document.SupplierCode,
                    PartyName = document.SupplierName,
                    PartyPhone = document.SupplierPhone,
                    PartyAddress = document.SupplierAddress,
                    SourceType = "STOCK_PURCHASE",
                    SourceId = document.Id,
                    SourceNo = document.DocumentNo,
                    DocumentDate = document.DocumentDate,
                    DueDate = document.DebtDueDate,
                    DebtAmount = Math.Max(0M, document.TotalAmount - document.PaidAmount),
                    SourceTotalAmount = document.TotalAmount,
                    InitialPaidAmount = document.PaidAmount,
                    InitialPaymentMethod = document.PaidAmount > 0.01M ? document.DebtPaymentMethod : string.Empty,
                    Note = document.DebtNote,
                    CreatedBy = document.EmployeeId
                });
            }
            else
                _debtService.CancelSourceDebt(connection, transaction, "PAYABLE", "STOCK_PURCHASE", document.Id, document.EmployeeId, "Phiếu kho không còn ghi công nợ");
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }

        // Re-read after commit so the returned object reflects the stored rows and the debt
        // overlay from GetDocument.
        return GetDocument(document.Id) ?? throw new InvalidOperationException("Không thể đọc lại phiếu kho vừa lưu.");
    }

    /// <summary>
    /// Soft-deletes a voucher in one transaction: the payable is cancelled, the FIFO effect is
    /// undone according to the stored direction, movement rows are removed, and the header and
    /// lines are set to InactiveStatus rather than deleted. A missing or already deleted voucher
    /// makes ReadExistingDirection throw, which rolls back the debt cancellation as well.
    /// </summary>
    public void DeleteDocument(string documentId)
    {
        EnsureSchema();
        documentId = RequireText(documentId, "Mã phiếu");
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            _debtService.CancelSourceDebt(connection, transaction, "PAYABLE", "STOCK_PURCHASE", documentId, string.Empty, "Xóa phiếu nhập kho");
            var direction = ReadExistingDirection(connection, transaction, documentId);
            if (direction == ActiveStatus)
            {
                // Goods-in is undone by replacing the voucher's import data with an empty line
                // list. Goods-out is undone through RestoreDocument, using the same source type
                // the save passed.
                _fifoService.ReplaceImportDocument(
                    connection, transaction, documentId, Array.Empty<RetailFifoInventoryLine>());
            }
            else
            {
                _fifoService.RestoreDocument(connection, transaction, InventorySourceType, documentId);
            }

            DeleteMovements(connection, transaction, documentId);
            // Lines and header stay in the tables with InactiveStatus. The reads in this class
            // filter on ActiveStatus and no longer see them, but GetNextDocumentNo does not filter
            // on status and still counts the number.
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
UPDATE WELMEDEX_RETAIL_STOCK_DOC_LINE SET STATUS = @inactive, UPDATED_AT = CURRENT_TIMESTAMP WHERE DOCUMENT_ID = @id
""";
                command.Parameters.Add("@inactive", FbDbType.Integer).Value = InactiveStatus;
                command.Parameters.Add("@id", FbDbType.VarChar).Value = documentId;
                command.ExecuteNonQuery();
            }

            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = """
UPDATE WELMEDEX_RETAIL_STOCK_DOC SET STATUS = @inactive, UPDATED_AT = CURRENT_TIMESTAMP WHERE ID = @id
""";
                command.Parameters.Add("@inactive", FbDbType.Integer).Value = InactiveStatus;
                command.Parameters.Add("@id", FbDbType.VarChar).Value = documentId;
                command.ExecuteNonQuery();
            }

            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Stores a variant's minimum stock as an update-then-insert keyed by VARIANT_ID. A negative
    /// value is stored as 0 and blank ids throw. An update also sets the row live again and
    /// overwrites PRODUCT_ID.
    /// </summary>
    public void SaveMinStock(string productId, string variantId, decimal minStock)
    {
        EnsureSchema();
        productId = RequireText(productId, "Mã sản phẩm");
        variantId = RequireText(variantId, "Mã biến thể");
        minStock = Math.Max(0M, minStock);
        using var connection = _factory.CreateConnection();
        using var transaction = connection.BeginTransaction();
        try
        {
            using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = """
UPDATE WELMEDEX_RETAIL_STOCK_CONFIG
SET PRODUCT_ID = @productId, MIN_STOCK = @minStock, STATUS = @status,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE VARIANT_ID = @variantId
""";
            update.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
            update.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
            update.Parameters.Add("@minStock", FbDbType.Decimal).Value = minStock;
            update.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
            // No row matched the variant, so a new config row with its own GUID is inserted in the
            // same transaction.
            if (update.ExecuteNonQuery() == 0)
            {
                using var insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = """
INSERT INTO WELMEDEX_RETAIL_STOCK_CONFIG
    (ID, PRODUCT_ID, VARIANT_ID, MIN_STOCK, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@id, @productId, @variantId, @minStock, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
""";
                insert.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
                insert.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
                insert.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
                insert.Parameters.Add("@minStock", FbDbType.Decimal).Value = minStock;
                insert.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Static lookup of the voucher types offered per direction. Only 30 gets the goods-in list;
    /// every other value, valid or not, gets the goods-out list.
    /// </summary>
    public static IReadOnlyList<RetailStockDocumentTypeOption> GetDocumentTypes(int direction)
    {
        if (direction == ActiveStatus)
        {
            return new[]
            {
                new RetailStockDocumentTypeOption(PurchaseType, "Nhập mua hàng", true, false),
                new RetailStockDocumentTypeOption(OpeningType, "Nhập tồn đầu kỳ", false, false),
                new RetailStockDocumentTypeOption(IncreaseType, "Điều chỉnh tăng", false, true)
            };
        }

        return new[]
        {
            new RetailStockDocumentTypeOption(DamageType, "Xuất hủy / hỏng", false, true),
            new RetailStockDocumentTypeOption(DecreaseType, "Điều chỉnh giảm", false, true),
            new RetailStockDocumentTypeOption(SupplierReturnType, "Xuất trả nhà cung cấp", true, false),
            new RetailStockDocumentTypeOption(OtherExportType, "Xuất khác", false, true)
        };
    }

    /// <summary>
    /// Looks a code up across both lists, ignoring case, and returns its display name, or the code
    /// itself when it is unknown.
    /// </summary>
    public static string GetDocumentTypeName(string documentType)
        => GetDocumentTypes(ActiveStatus).Concat(GetDocumentTypes(20))
            .FirstOrDefault(option => string.Equals(option.Code, documentType, StringComparison.OrdinalIgnoreCase))?.Name
           ?? documentType;

    /// <summary>
    /// Validates a caller's voucher and returns a new trimmed copy, leaving the source unchanged.
    /// Checks run in this order: the direction must be 20 or 30, the type must belong to that
    /// direction, there must be at least one line, and a supplier id is needed when the type
    /// requires one. Each text field is then trimmed and length-checked, and any failure throws
    /// InvalidOperationException with a field message.
    /// </summary>
    private RetailStockDocument NormalizeDocument(RetailStockDocument source)
    {
        if (source.Direction is not 20 and not ActiveStatus)
            throw new InvalidOperationException("Loại nhập hoặc xuất kho không hợp lệ.");

        // The matched option's own Code is stored, so a type sent as "purchase" in any case is
        // saved as PURCHASE.
        var documentType = GetDocumentTypes(source.Direction)
            .FirstOrDefault(option => string.Equals(option.Code, source.DocumentType, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Loại phiếu kho không hợp lệ.");
        if (source.Lines.Count == 0)
            throw new InvalidOperationException("Phiếu kho phải có ít nhất một sản phẩm.");
        if (documentType.RequiresSupplier && string.IsNullOrWhiteSpace(source.SupplierId))
            throw new InvalidOperationException("Vui lòng chọn nhà cung cấp cho loại phiếu này.");

        var normalized = new RetailStockDocument
        {
            Id = source.Id?.Trim() ?? string.Empty,
            DocumentNo = source.DocumentNo?.Trim() ?? string.Empty,
            DocumentType = documentType.Code,
            Direction = source.Direction,
            DocumentDate = source.DocumentDate,
            SupplierId = NormalizeOptional(source.SupplierId, 36, "Mã nhà cung cấp"),
            SupplierCode = NormalizeOptional(source.SupplierCode, 20, "Mã nhà cung cấp"),
            SupplierName = NormalizeOptional(source.SupplierName, 200, "Tên nhà cung cấp"),
            SupplierPhone = NormalizeOptional(source.SupplierPhone, 30, "Số điện thoại nhà cung cấp"),
            SupplierTaxCode = NormalizeOptional(source.SupplierTaxCode, 30, "Mã số thuế"),
            SupplierAddress = NormalizeOptional(source.SupplierAddress, 500, "Địa chỉ nhà cung cấp"),
            EmployeeId = NormalizeOptional(source.EmployeeId, 36 * 4, "Mã nhân viên"),
            EmployeeName = NormalizeOptional(source.EmployeeName, 150, "Tên nhân viên"),
            Note = NormalizeOptional(source.Note, 1000, "Ghi chú"),
            Reason = NormalizeOptional(
                string.IsNullOrWhiteSpace(source.Reason)
                    ? (source.Direction == ActiveStatus ? "Nhập mua hàng" : "Xuất bán hàng")
                    : source.Reason,
                500,
                "Nội dung phiếu")
        };

        // Lines are renumbered 1, 2, 3 in input order, whatever their incoming LineNo. A negative
        // quantity is clamped to 0 and then rejected just like 0. Goods-in lines also need a
        // positive unit cost and sale price; goods-out lines accept 0 for both, since their cost
        // is replaced by FIFO cost on save.
        var lineNo = 0;
        foreach (var line in source.Lines)
        {
            var quantity = Math.Max(0M, line.Quantity);
            if (quantity <= 0M) throw new InvalidOperationException($"Số lượng của {line.ProductName} phải lớn hơn 0.");
            var unitCost = Math.Max(0M, line.UnitCost);
            var salePrice = Math.Max(0M, line.SalePrice);
            if (source.Direction == ActiveStatus && unitCost <= 0M)
                throw new InvalidOperationException($"Giá nhập của {line.ProductName} phải lớn hơn 0.");
            if (source.Direction == ActiveStatus && salePrice <= 0M)
                throw new InvalidOperationException($"Giá bán của {line.ProductName} phải lớn hơn 0.");

            normalized.Lines.Add(new RetailStockDocumentLine
            {
                Id = string.IsNullOrWhiteSpace(line.Id) ? Guid.NewGuid().ToString("D").ToUpperInvariant() : line.Id.Trim(),
                LineNo = ++lineNo,
                ProductId = RequireText(line.ProductId, "Mã sản phẩm", 36 * 4),
                VariantId = RequireText(line.VariantId, "Mã biến thể", 36),
                ProductCode = RequireText(line.ProductCode, "Mã sản phẩm", 50),
                VariantCode = RequireText(line.VariantCode, "Mã biến thể", 50),
                ProductName = RequireText(line.ProductName, "Tên sản phẩm", 200),
                VariantName = NormalizeOptional(line.VariantName, 200, "Tên biến thể"),
                UnitName = NormalizeOptional(line.UnitName, 50, "Đơn vị tính"),
                Quantity = quantity,
                UnitCost = unitCost,
                SalePrice = salePrice,
                Note = NormalizeOptional(line.Note, 500, "Ghi chú dòng")
            });
        }

        // Debt fields are copied first and the check below decides whether they survive.
        // PaidAmount is floored at 0 and the payment method is lower-cased, so "Cash" matches
        // "cash".
        normalized.IsDebtPurchase = source.IsDebtPurchase;
        normalized.PaidAmount = Math.Max(0M, source.PaidAmount);
        normalized.DebtPaymentMethod = NormalizeOptional(source.DebtPaymentMethod, 20, "Phương thức thanh toán").ToLowerInvariant();
        normalized.DebtDueDate = source.DebtDueDate;
        normalized.DebtNote = NormalizeOptional(source.DebtNote, 1000, "Ghi chú công nợ");
        // Payment rules apply only to a goods-in purchase. A blank method becomes cash, and only
        // cash or transfer is accepted. A paid purchase gets PaidAmount set to TotalAmount. A debt
        // purchase needs a paid amount strictly below the total. Example: a total of 500,000 with
        // 500,000 paid as debt throws, while 300,000 paid passes. Every other type has all debt
        // fields cleared.
        if (normalized.Direction == ActiveStatus && normalized.DocumentType == PurchaseType)
        {
            if (normalized.DebtPaymentMethod.Length == 0)
                normalized.DebtPaymentMethod = "cash";
            if (normalized.DebtPaymentMethod is not ("cash" or "transfer"))
                throw new InvalidOperationException("Phương thức thanh toán chỉ gồm Tiền mặt hoặc Chuyển khoản.");
            if (!normalized.IsDebtPurchase)
                normalized.PaidAmount = normalized.TotalAmount;
            else
            {
                if (normalized.PaidAmount > normalized.TotalAmount)
                    throw new InvalidOperationException("Số tiền đã trả trước không được vượt quá tổng phiếu nhập.");
                if (normalized.PaidAmount == normalized.TotalAmount)
                    throw new InvalidOperationException("Phiếu đã thanh toán đủ. Vui lòng chọn Đã thanh toán thay vì Công nợ.");
            }
        }
        else
        {
            normalized.IsDebtPurchase = false;
            normalized.PaidAmount = 0M;
            normalized.DebtPaymentMethod = string.Empty;
            normalized.DebtDueDate = null;
            normalized.DebtNote = string.Empty;
        }
        return normalized;
    }

    /// <summary>
    /// Splits each variant's FIFO total across that variant's lines by quantity and sets each
    /// line's unit cost to its share divided by its quantity. Example:
    /// movements of 2 at 10 and 3 at 12 give 56 for a 5-unit line, so the unit cost is 11.2 and the
    /// line amount is 56. A variant with no movements gets 0.
    /// </summary>
    private static void ApplyOutboundCosts(
        IEnumerable<RetailStockDocumentLine> lines,
        IEnumerable<RetailFifoMovement> movements)
    {
        var amounts = movements
            .GroupBy(movement => movement.VariantId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Sum(item => item.Quantity * item.UnitCost), StringComparer.OrdinalIgnoreCase);
        var lineList = lines.ToList();
        var quantities = lineList
            .GroupBy(line => line.VariantId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Sum(item => item.Quantity), StringComparer.OrdinalIgnoreCase);
        foreach (var line in lineList)
        {
            var variantQuantity = quantities.GetValueOrDefault(line.VariantId);
            var totalAmount = variantQuantity <= 0M
                ? 0M
                : amounts.GetValueOrDefault(line.VariantId) * line.Quantity / variantQuantity;
            // NormalizeDocument already rejects zero quantities, so this check only keeps the
            // division from running on 0.
            line.UnitCost = line.Quantity <= 0M ? 0M : totalAmount / line.Quantity;
            line.StoredLineAmount = totalAmount;
        }
    }

    /// <summary>
    /// Update-then-insert by ID: an existing row is overwritten and set live, otherwise a new row
    /// is inserted. Both statements use the same parameter set.
    /// </summary>
    private static void UpsertDocument(FbConnection connection, FbTransaction transaction, RetailStockDocument document)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
UPDATE WELMEDEX_RETAIL_STOCK_DOC
SET DOCUMENT_NO = @documentNo, DOCUMENT_TYPE = @documentType, DIRECTION = @direction,
    DOCUMENT_DATE = @documentDate, SUPPLIER_ID = @supplierId, SUPPLIER_CODE = @supplierCode,
    SUPPLIER_NAME = @supplierName, SUPPLIER_PHONE = @supplierPhone,
    SUPPLIER_TAX_CODE = @supplierTaxCode, SUPPLIER_ADDRESS = @supplierAddress,
    EMPLOYEE_ID = @employeeId, EMPLOYEE_NAME = @employeeName, NOTE = @note,
    REASON = @reason, TOTAL_AMOUNT = @totalAmount, PAID_AMOUNT = @paidAmount,
    PAYMENT_METHOD = @paymentMethod, STATUS = @status,
    UPDATED_AT = CURRENT_TIMESTAMP
WHERE ID = @id
""";
            AddDocumentParameters(command, document);
            if (command.ExecuteNonQuery() > 0)
                return;
        }

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO WELMEDEX_RETAIL_STOCK_DOC
    (ID, DOCUMENT_NO, DOCUMENT_TYPE, DIRECTION, DOCUMENT_DATE, SUPPLIER_ID,
     SUPPLIER_CODE, SUPPLIER_NAME, SUPPLIER_PHONE, SUPPLIER_TAX_CODE,
     SUPPLIER_ADDRESS, EMPLOYEE_ID, EMPLOYEE_NAME, NOTE, REASON, TOTAL_AMOUNT,
     PAID_AMOUNT, PAYMENT_METHOD, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@id, @documentNo, @documentType, @direction, @documentDate, @supplierId,
     @supplierCode, @supplierName, @supplierPhone, @supplierTaxCode,
     @supplierAddress, @employeeId, @employeeName, @note, @reason, @totalAmount,
     @paidAmount, @paymentMethod, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
""";
        AddDocumentParameters(insert, document);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Blank optional text is stored as NULL through ToDb, while id, number and type are sent as
    /// given. STATUS is always ActiveStatus.
    /// </summary>
    private static void AddDocumentParameters(FbCommand command, RetailStockDocument document)
    {
        command.Parameters.Add("@id", FbDbType.VarChar).Value = document.Id;
        command.Parameters.Add("@documentNo", FbDbType.VarChar).Value = document.DocumentNo;
        command.Parameters.Add("@documentType", FbDbType.VarChar).Value = document.DocumentType;
        command.Parameters.Add("@direction", FbDbType.Integer).Value = document.Direction;
        command.Parameters.Add("@documentDate", FbDbType.Date).Value = document.DocumentDate;
        command.Parameters.Add("@supplierId", FbDbType.VarChar).Value = ToDb(document.SupplierId);
        command.Parameters.Add("@supplierCode", FbDbType.VarChar).Value = ToDb(document.SupplierCode);
        command.Parameters.Add("@supplierName", FbDbType.VarChar).Value = ToDb(document.SupplierName);
        command.Parameters.Add("@supplierPhone", FbDbType.VarChar).Value = ToDb(document.SupplierPhone);
        command.Parameters.Add("@supplierTaxCode", FbDbType.VarChar).Value = ToDb(document.SupplierTaxCode);
        command.Parameters.Add("@supplierAddress", FbDbType.VarChar).Value = ToDb(document.SupplierAddress);
        command.Parameters.Add("@employeeId", FbDbType.VarChar).Value = ToDb(document.EmployeeId);
        command.Parameters.Add("@employeeName", FbDbType.VarChar).Value = ToDb(document.EmployeeName);
        command.Parameters.Add("@note", FbDbType.VarChar).Value = ToDb(document.Note);
        command.Parameters.Add("@reason", FbDbType.VarChar).Value = ToDb(document.Reason);
        command.Parameters.Add("@totalAmount", FbDbType.Decimal).Value = document.TotalAmount;
        command.Parameters.Add("@paidAmount", FbDbType.Decimal).Value = document.PaidAmount;
        command.Parameters.Add("@paymentMethod", FbDbType.VarChar).Value = ToDb(document.DebtPaymentMethod);
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
    }

    /// <summary>
    /// All line rows for the voucher, including soft-deleted ones, are hard-deleted and the current
    /// lines inserted, so line rows never build up across saves. LINE_AMOUNT takes the model's
    /// LineAmount property.
    /// </summary>
    private static void ReplaceDocumentLines(FbConnection connection, FbTransaction transaction, RetailStockDocument document)
    {
        using (var delete = connection.CreateCommand())
        {
            delete.Transaction = transaction;
            delete.CommandText = "DELETE FROM WELMEDEX_RETAIL_STOCK_DOC_LINE WHERE DOCUMENT_ID = @documentId";
            delete.Parameters.Add("@documentId", FbDbType.VarChar).Value = document.Id;
            delete.ExecuteNonQuery();
        }

        foreach (var line in document.Lines)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
INSERT INTO WELMEDEX_RETAIL_STOCK_DOC_LINE
    (ID, DOCUMENT_ID, LINE_NO, PRODUCT_ID, VARIANT_ID, PRODUCT_CODE,
     VARIANT_CODE, PRODUCT_NAME, VARIANT_NAME, UNIT_NAME, QUANTITY,
     UNIT_COST, SALE_PRICE, LINE_AMOUNT, NOTE, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@id, @documentId, @lineNo, @productId, @variantId, @productCode,
     @variantCode, @productName, @variantName, @unitName, @quantity,
     @unitCost, @salePrice, @lineAmount, @note, @status,
     CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
""";
            command.Parameters.Add("@id", FbDbType.VarChar).Value = line.Id;
            command.Parameters.Add("@documentId", FbDbType.VarChar).Value = document.Id;
            command.Parameters.Add("@lineNo", FbDbType.Integer).Value = line.LineNo;
            command.Parameters.Add("@productId", FbDbType.VarChar).Value = line.ProductId;
            command.Parameters.Add("@variantId", FbDbType.VarChar).Value = line.VariantId;
            command.Parameters.Add("@productCode", FbDbType.VarChar).Value = line.ProductCode;
            command.Parameters.Add("@variantCode", FbDbType.VarChar).Value = line.VariantCode;
            command.Parameters.Add("@productName", FbDbType.VarChar).Value = line.ProductName;
            command.Parameters.Add("@variantName", FbDbType.VarChar).Value = ToDb(line.VariantName);
            command.Parameters.Add("@unitName", FbDbType.VarChar).Value = ToDb(line.UnitName);
            command.Parameters.Add("@quantity", FbDbType.Decimal).Value = line.Quantity;
            command.Parameters.Add("@unitCost", FbDbType.Decimal).Value = line.UnitCost;
            command.Parameters.Add("@salePrice", FbDbType.Decimal).Value = line.SalePrice;
            command.Parameters.Add("@lineAmount", FbDbType.Decimal).Value = line.LineAmount;
            command.Parameters.Add("@note", FbDbType.VarChar).Value = ToDb(line.Note);
            command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Hard-deletes only the movement rows tagged INVENTORY for this voucher.
    /// </summary>
    private static void DeleteMovements(FbConnection connection, FbTransaction transaction, string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM WELMEDEX_INV_VARIANT_MOVE WHERE SOURCE_TYPE = @sourceType AND DOCUMENT_ID = @documentId";
        command.Parameters.Add("@sourceType", FbDbType.VarChar).Value = InventorySourceType;
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes one live movement row with a new GUID id. The caller passes the direction: 30 for
    /// goods-in lines, 20 for goods-out movements.
    /// </summary>
    private static void InsertMovement(
        FbConnection connection,
        FbTransaction transaction,
        string documentId,
        string productId,
        string variantId,
        int direction,
        decimal quantity,
        decimal unitCost)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
INSERT INTO WELMEDEX_INV_VARIANT_MOVE
    (ID, SOURCE_TYPE, DOCUMENT_ID, PRODUCT_ID, VARIANT_ID, DIRECTION,
     QUANTITY, UNIT_PRICE, STOCK_MODE, STATUS, CREATED_AT, UPDATED_AT)
VALUES
    (@id, @sourceType, @documentId, @productId, @variantId, @direction,
     @quantity, @unitCost, @stockMode, @status, CURRENT_TIMESTAMP, CURRENT_TIMESTAMP)
""";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = Guid.NewGuid().ToString("D").ToUpperInvariant();
        command.Parameters.Add("@sourceType", FbDbType.VarChar).Value = InventorySourceType;
        command.Parameters.Add("@documentId", FbDbType.VarChar).Value = documentId;
        command.Parameters.Add("@productId", FbDbType.VarChar).Value = productId;
        command.Parameters.Add("@variantId", FbDbType.VarChar).Value = variantId;
        command.Parameters.Add("@direction", FbDbType.Integer).Value = direction;
        command.Parameters.Add("@quantity", FbDbType.Decimal).Value = quantity;
        command.Parameters.Add("@unitCost", FbDbType.Decimal).Value = unitCost;
        command.Parameters.Add("@stockMode", FbDbType.Integer).Value = CompatibilityWholeItemMode;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A number is the prefix PN for direction 30, or PX otherwise, plus the highest numeric suffix
    /// seen plus one, zero-padded to five digits. Rows of any status are scanned, so a deleted
    /// voucher's number is not reused. Example: PN00007 and PN00012 give PN00013; PN-3 or PN12A are
    /// ignored because NumberStyles.None accepts digits only; with no rows the result is PN00001.
    /// </summary>
    private static string GetNextDocumentNo(FbConnection connection, FbTransaction? transaction, int direction)
    {
        var prefix = direction == ActiveStatus ? "PN" : "PX";
        using var command = connection.CreateCommand();
        // The preview path passes a null transaction; SaveDocument passes its own, so the scan
        // runs inside the saving transaction.
        command.Transaction = transaction;
        command.CommandText = "SELECT DOCUMENT_NO FROM WELMEDEX_RETAIL_STOCK_DOC WHERE DOCUMENT_NO STARTING WITH @prefix";
        command.Parameters.Add("@prefix", FbDbType.VarChar).Value = prefix;
        var max = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var value = ReadText(reader, 0);
            if (value.Length <= prefix.Length)
                continue;
            var suffix = value[prefix.Length..];
            if (int.TryParse(suffix, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                max = Math.Max(max, number);
        }

        // Past 99999 the format just widens, so the next number after PN99999 is PN100000.
        return $"{prefix}{(max + 1):00000}";
    }

    /// <summary>
    /// Maps variant id to minimum stock for live config rows. Blank ids are skipped, negative
    /// values read as 0, and a repeated variant id keeps the last row read.
    /// </summary>
    private Dictionary<string, decimal> ReadStockConfigs()
    {
        using var connection = _factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT VARIANT_ID, MIN_STOCK FROM WELMEDEX_RETAIL_STOCK_CONFIG WHERE STATUS = @status";
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        var rows = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var variantId = ReadText(reader, 0);
            if (variantId.Length > 0)
                rows[variantId] = Math.Max(0M, ReadDecimal(reader, 1));
        }

        return rows;
    }

    /// <summary>
    /// Builds per-variant cost state in two passes over live cost layers on one connection. The
    /// first pass sums remaining quantity times unit cost as the stock value: layers of 4 at 10 and
    /// 1 at 12 give 52. The second pass picks the most recent unit cost.
    /// </summary>
    private Dictionary<string, RetailStockCostState> ReadCostStates()
    {
        using var connection = _factory.CreateConnection();
        var rows = new Dictionary<string, RetailStockCostState>(StringComparer.OrdinalIgnoreCase);

        using (var stockValueCommand = connection.CreateCommand())
        {
            stockValueCommand.CommandText = """
SELECT VARIANT_ID, COALESCE(SUM(REMAINING_QTY * UNIT_COST), 0)
FROM WELMEDEX_RETAIL_COST_LAYER
WHERE STATUS = @status
GROUP BY VARIANT_ID
""";
            stockValueCommand.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
            using var reader = stockValueCommand.ExecuteReader();
            while (reader.Read())
            {
                var variantId = ReadText(reader, 0);
                if (variantId.Length == 0)
                    continue;
                rows[variantId] = new RetailStockCostState { StockValue = ReadDecimal(reader, 1) };
            }
        }

        // Rows arrive newest first by creation time, with ID as tie-breaker. The first row per
        // variant sets LastUnitCost, and HasLastCost stops later rows from replacing it. A
        // negative cost reads as 0, and a variant not seen in the first pass gets a state with
        // StockValue 0.
        using var lastCostCommand = connection.CreateCommand();
        lastCostCommand.CommandText = """
SELECT VARIANT_ID, UNIT_COST
FROM WELMEDEX_RETAIL_COST_LAYER
WHERE STATUS = @status
ORDER BY CREATED_AT DESC, ID DESC
""";
        lastCostCommand.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        using var lastCostReader = lastCostCommand.ExecuteReader();
        while (lastCostReader.Read())
        {
            var variantId = ReadText(lastCostReader, 0);
            if (variantId.Length == 0)
                continue;
            if (!rows.TryGetValue(variantId, out var state))
            {
                state = new RetailStockCostState();
                rows[variantId] = state;
            }

            if (!state.HasLastCost)
            {
                state.LastUnitCost = Math.Max(0M, ReadDecimal(lastCostReader, 1));
                state.HasLastCost = true;
            }
        }

        return rows;
    }

    /// <summary>
    /// Per-variant result of ReadCostStates. HasLastCost only serves to keep the newest cost during
    /// the second scan.
    /// </summary>
    private sealed class RetailStockCostState
    {
        public decimal StockValue { get; set; }
        public decimal LastUnitCost { get; set; }
        public bool HasLastCost { get; set; }
    }

    /// <summary>
    /// Used on update so a save fails before any write when the voucher is missing or soft-deleted;
    /// ExecuteScalar returns null when no row matches.
    /// </summary>
    private static void EnsureDocumentExists(FbConnection connection, FbTransaction transaction, string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT FIRST 1 1 FROM WELMEDEX_RETAIL_STOCK_DOC WHERE ID = @id AND STATUS = @status";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = documentId;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        if (command.ExecuteScalar() is null)
            throw new InvalidOperationException("Phiếu kho không còn tồn tại hoặc đã bị xóa.");
    }

    /// <summary>
    /// Returns the stored direction of a live voucher. No row, or a NULL direction, throws, which
    /// DeleteDocument relies on to reject unknown or already deleted vouchers.
    /// </summary>
    private static int ReadExistingDirection(FbConnection connection, FbTransaction transaction, string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT DIRECTION FROM WELMEDEX_RETAIL_STOCK_DOC WHERE ID = @id AND STATUS = @status";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = documentId;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        var value = command.ExecuteScalar();
        return value is null or DBNull
            ? throw new InvalidOperationException("Phiếu kho không còn tồn tại hoặc đã bị xóa.")
            : Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the trimmed stored number of a live voucher. SaveDocument calls it right after
    /// EnsureDocumentExists, in the same transaction.
    /// </summary>
    private static string ReadExistingDocumentNo(FbConnection connection, FbTransaction transaction, string documentId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT DOCUMENT_NO FROM WELMEDEX_RETAIL_STOCK_DOC WHERE ID = @id AND STATUS = @status";
        command.Parameters.Add("@id", FbDbType.VarChar).Value = documentId;
        command.Parameters.Add("@status", FbDbType.Integer).Value = ActiveStatus;
        return Convert.ToString(command.ExecuteScalar(), CultureInfo.InvariantCulture)?.Trim()
               ?? throw new InvalidOperationException("Không đọc được số phiếu kho.");
    }

    /// <summary>
    /// Joins the trimmed, non-blank values of the two attributes with " / ", so "Red" and "XL" give
    /// "Red / XL". With neither set it returns a fixed placeholder text.
    /// </summary>
    private static string BuildVariantName(ProductVariantRecord variant)
    {
        var parts = new[] { variant.Attr1Value, variant.Attr2Value }
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!.Trim())
            .ToList();
        return parts.Count == 0 ? "Không" : string.Join(" / ", parts);
    }

    /// <summary>
    /// Blank or whitespace-only text becomes DBNull, so optional columns store NULL rather than an
    /// empty string; ReadText maps NULL back to empty on the way out.
    /// </summary>
    private static object ToDb(string value)
        => string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();

    /// <summary>
    /// Text comes back trimmed, and NULL becomes an empty string, which is what the Length and
    /// blank checks elsewhere in this class test against.
    /// </summary>
    private static string ReadText(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? string.Empty : reader.GetString(ordinal).Trim();

    private static int ReadInt(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static decimal ReadDecimal(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? 0M : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// A NULL date reads as today's local date instead of failing.
    /// </summary>
    private static DateTime ReadDate(FbDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? DateTime.Today : Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// Trims first and checks the length afterwards, so surrounding spaces don't count toward the
    /// limit. Blank input returns an empty string, never null.
    /// </summary>
    private static string NormalizeOptional(string? value, int maxLength, string fieldName)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        if (normalized.Length > maxLength)
            throw new InvalidOperationException($"{fieldName} không được vượt quá {maxLength} ký tự.");
        return normalized;
    }

    /// <summary>
    /// Works like NormalizeOptional except that blank input throws. Without a maxLength only
    /// emptiness is checked.
    /// </summary>
    private static string RequireText(string? value, string fieldName, int maxLength = int.MaxValue)
    {
        var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        if (normalized is null)
            throw new InvalidOperationException(fieldName + " không được để trống.");
        if (normalized.Length > maxLength)
            throw new InvalidOperationException($"{fieldName} không được vượt quá {maxLength} ký tự.");
        return normalized;
    }
}
}
