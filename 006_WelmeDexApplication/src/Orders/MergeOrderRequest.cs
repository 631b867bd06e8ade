/*
 * Immutable request record holding the source and target order identifiers.
 */
namespace WelmeDex.Application.Orders;

public sealed record MergeOrderRequest(
    string SourceOrderId,
    string TargetOrderId);
