/*
 * Pairs a PaymentMethod value with a name; equality compares both.
 */
using WelmeDex.Core.Enums;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelmeDex.Desktop.ViewModels;

public sealed record RetailPaymentMethodOption(PaymentMethod Value, string Name);
