/*
 * Two immutable records carry product variant data: a stored variant with its product link,
 * optional price override and status, and a narrower input shape.
 */
namespace WelmeDex.Desktop.Services;

public sealed record ProductVariantRecord(
    string Id,
    string ProductId,
    string Attr1Name,
    string Attr1Value,
    string Attr2Name,
    string Attr2Value,
    string Sku,
    string Barcode,
    decimal? PriceOverride,
    bool IsDefault,
    int Status);

public sealed record ProductVariantInput(
    string Id,
    string Attr1Name,
    string Attr1Value,
    string Attr2Name,
    string Attr2Value,
    string Sku,
    string Barcode,
    bool IsDefault);
