/*
 * Immutable request record pairing a source order identifier with a target table's external
 * identifier.
 */
namespace WelmeDex.Application.Orders;

public sealed record MoveTableRequest(
    string SourceOrderId,
    string TargetTableExternalId);
