/*
 * Request record keyed by a table's external identifier; UserId defaults to 0, UserExternalId and
 * Note to null, ReturnExistingWhenOccupied to true.
 */
namespace WelmeDex.Application.Orders;

public sealed record OpenTableRequest(
    string TableExternalId,
    int UserId = 0,
    string? UserExternalId = null,
    string? Note = null,
    bool ReturnExistingWhenOccupied = true);
