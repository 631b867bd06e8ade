/*
 * Immutable pair of a payment method and the amount paid with it.
 */
using WelmeDex.Core.Enums;

namespace WelmeDex.Application.Payments;

public sealed record PaymentLine(PaymentMethod Method, decimal Amount);
