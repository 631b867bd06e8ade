/*
 * Request record naming a source order, a target table's external identifier and the line
 * identifiers; UserId defaults to 0, UserExternalId to null.
 */
namespace WelmeDex.Application.Orders;

public sealed record SplitOrderRequest(
    string SourceOrderId,
    string TargetTableExternalId,
    IReadOnlyList<string> LineIds,
    int UserId = 0,
    string? UserExternalId = null);
