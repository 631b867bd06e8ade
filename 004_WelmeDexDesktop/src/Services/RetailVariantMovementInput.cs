/*
 * One order line for variant movements; an empty VariantId means unresolved.
 */
namespace WelmeDex.Desktop.Services;

public sealed record RetailVariantMovementInput(
    string ProductExternalId,
    decimal Quantity,
    decimal UnitPrice,
    string VariantId = "");
