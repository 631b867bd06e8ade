/*
 * Immutable records that carry product and variant quantities, unit costs, sale prices and
 * provisional flags; as records they compare by value, not by reference.
 */
namespace WelmeDex.Desktop.Services;

/// <summary>
/// SalePrice defaults to 0m when a caller omits it.
/// </summary>
public sealed record RetailFifoInventoryLine(
    string ProductId,
    string VariantId,
    decimal Quantity,
    decimal UnitCost,
    decimal SalePrice = 0m);

public sealed record RetailFifoMovement(
    string ProductId,
    string VariantId,
    decimal Quantity,
    decimal UnitCost,
    bool IsProvisional);

public sealed record RetailSellableStock(
    string ProductId,
    string VariantId,
    decimal CurrentStock,
    bool HasSalePrice,
    decimal SalePrice);

public sealed record RetailCostSummary(decimal CostAmount, bool IsProvisional);
