/*
 * InvalidOperationException subtype with a fixed message that also exposes the existing open
 * order's identifier.
 */
namespace WelmeDex.Application.Orders;

public sealed class OrderAlreadyOpenException : InvalidOperationException
{
    public OrderAlreadyOpenException(string orderId) : base("Table already has an open order.")
    {
        OrderId = orderId;
    }

    public string OrderId { get; }
}
