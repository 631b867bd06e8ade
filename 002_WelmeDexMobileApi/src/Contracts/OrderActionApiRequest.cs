/*
 * Immutable request records for order actions such as kitchen cancel, transfer, split, merge,
 * payment and printing; most members are nullable, so handlers must check for absent values.
 */
namespace WelmeDex.Mobile.Api.Contracts;

public sealed record KitchenCancelApiRequest(bool? PrintCancelToKitchen, string? CancelNote);

/// <summary>
/// The target table can be given by either identifier.
/// </summary>
public sealed record TransferOrderApiRequest(string? TargetTableId, string? TargetTableExternalId);

public sealed record SplitOrderApiRequest(string? TargetTableId, string? TargetTableExternalId, string[]? LineIds);

public sealed record MergeOrderApiRequest(string? TargetOrderId);

public sealed record PayOrderApiRequest(
    PaymentApiLine[]? Payments,
    decimal DiscountAmount,
    string? IdempotencyKey,
    decimal? CashReceived);

public sealed record PaymentApiLine(string? Method, decimal Amount);

public sealed record PrintOrderApiRequest(int? Quantity, bool? Force);
