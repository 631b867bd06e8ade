using System.Collections.Concurrent;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;

namespace WelmeDex.Application.Payments;

/// <summary>Request to process payment for an order.</summary>
public sealed record ProcessPaymentRequest(
    string OrderId,
    IReadOnlyList<PaymentLine> Payments,
    decimal DiscountAmount = 0m,
    string? IdempotencyKey = null,
    decimal? CashReceived = null,
    ShopSettings? DiscountSettings = null);

/// <summary>Result of successful payment.</summary>
public sealed record PaymentResult(
    string OrderId,
    decimal Subtotal,
    decimal Total,
    decimal DiscountAmount,
    decimal EligibleDiscountSubtotal,
    decimal DiscountPercent,
    decimal PaidAmount,
    IReadOnlyList<PaymentLine> Payments,
    DateTimeOffset PaidAt,
    decimal CashReceived = 0m,
    decimal ChangeAmount = 0m,
    string DiscountNote = "");
