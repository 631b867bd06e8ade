
/*
 * Immutable customer data compared by value; phone and address may be null.
 */
namespace WelmeDex.Desktop.Services;

public sealed record RetailCustomerRecord(
    string Id,
    string Name,
    string? Phone,
    string? Address);
