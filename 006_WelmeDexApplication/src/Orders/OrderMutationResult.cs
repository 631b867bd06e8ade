/*
 * Immutable result record carrying an order identifier, its decimal total and an offset-aware
 * modification time.
 */
namespace WelmeDex.Application.Orders;

public sealed record OrderMutationResult(
    string OrderId,
    decimal Total,
    DateTimeOffset ModifiedAt);
