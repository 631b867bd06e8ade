/*
 * Row shapes for two inventory exports: a per-variant stock snapshot with value and status, and a
 * per-product summary of today's opening stock, imports, exports and closing stock.
 */
namespace WelmeDex.Desktop.Services;

public sealed record RetailInventoryStockExportRow(
    string ProductName,
    string CategoryName,
    string VariantName,
    string VariantCode,
    string UnitName,
    decimal CurrentStock,
    decimal MinStock,
    decimal LastImportPrice,
    decimal SalePrice,
    decimal EstimatedValue,
    string StockStatus);

public sealed record RetailInventoryTodayExportRow(
    string ProductName,
    string UnitName,
    decimal OpeningStock,
    decimal ImportQuantity,
    decimal ManualExportQuantity,
    decimal SalesExportQuantity,
    decimal TotalExportQuantity,
    decimal ClosingStock,
    decimal ClosingStockValue);
