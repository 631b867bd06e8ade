/*
 * Immutable records carry an invoice edit: each requested line with its derived total goes in, and
 * the recalculated subtotal, discount and total come back with a modification time.
 */
namespace WelmeDex.Application.Invoices;

public sealed record InvoiceEditLineRequest(
    string? ExistingLineId,
    string ProductId,
    string ProductName,
    string UnitName,
    decimal UnitPrice,
    decimal Quantity,
    int ProductType,
    string? Note = null)
{
    /// <summary>
    /// Recomputed on every read, for example 2.50 × 4 gives 10.00.
    /// </summary>
    public decimal LineTotal => UnitPrice * Quantity;
}

public sealed record InvoiceEditResult(
    string OrderId,
    decimal Subtotal,
    decimal DiscountAmount,
    decimal Total,
    decimal EligibleDiscountSubtotal,
    decimal DiscountPercent,
    string DiscountType,
    string DiscountNote,
    DateTimeOffset ModifiedAt);
