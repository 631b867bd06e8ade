/*
 * Request record addressing one line of an order; Quantity, Note and UnitPrice each default to
 * null when omitted.
 */
namespace WelmeDex.Application.Orders;

public sealed record UpdateLineRequest(
    string OrderId,
    string LineId,
    decimal? Quantity = null,
    string? Note = null,
    decimal? UnitPrice = null);
