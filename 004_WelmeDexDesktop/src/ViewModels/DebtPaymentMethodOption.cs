/*
 * Pairs a payment method with the display name shown in the picker.
 */
using WelmeDex.Core.Enums;

namespace WelmeDex.Desktop.ViewModels;

public sealed record DebtPaymentMethodOption(PaymentMethod Value, string Name);
