/*
 * Two immutable, value-compared records carry order-line variant data: one is keyed by line id,
 * and the other adds product name, quantity and unit price instead.
 */
namespace WelmeDex.Desktop.Services;

public sealed record RetailOrderLineVariantRecord(
    string LineId,
    string ProductId,
    string? VariantId,
    string? Sku,
    string? Barcode,
    string? Attr1Value,
    string? Attr2Value);

/// <summary>
/// Has no line id, so which line this applies to is not carried here; all variant fields may be
/// null.
/// </summary>
public sealed record RetailOrderLineVariantUpdate(
    string ProductId,
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    string? VariantId,
    string? Sku,
    string? Barcode,
    string? Attr1Value,
    string? Attr2Value);
