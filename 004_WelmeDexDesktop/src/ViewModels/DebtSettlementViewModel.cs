/*
 * Backs the dialog for settling one party's receivable or payable debt, turning each outstanding
 * document into an allocation line whose edits push total-change notices back here. The user
 * enters a payment amount and can spread it over the lines in list order with AutoAllocate. Save
 * checks the allocations against each document's outstanding amount and against the entered
 * payment, then sends one settlement request to the data service. Outcomes reach the caller only
 * through the Saved and Cancelled events, and failures appear in ErrorMessage instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Formatting;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class DebtSettlementViewModel : ObservableObject
{
    private readonly RetailDebtDataService _service;
    private readonly string _debtType;
    private readonly RetailDebtPartySummary _party;

    public DebtSettlementViewModel(
        RetailDebtDataService service,
        string debtType,
        RetailDebtPartySummary party,
        IReadOnlyList<RetailDebtDocumentRecord> documents)
    {
        _service = service;
        _debtType = debtType;
        _party = party;

        // Subscribing to each line lets hand-edited amounts refresh AllocationTotal, which has no
        // change notice of its own.
        foreach (var document in documents)
        {
            var line = new DebtAllocationLineViewModel(document);
            line.PropertyChanged += OnLinePropertyChanged;
            Lines.Add(line);
        }
    }

    public event Action? Saved;

    public event Action? Cancelled;

    public ObservableCollection<DebtAllocationLineViewModel> Lines { get; } = new();

    /// <summary>
    /// A fixed set of three methods; SelectedPaymentMethod starts as the first, Cash.
    /// </summary>
    public IReadOnlyList<DebtPaymentMethodOption> PaymentMethods { get; } = new[]
    {
        new DebtPaymentMethodOption(PaymentMethod.Cash, "Tiền mặt"),
        new DebtPaymentMethodOption(PaymentMethod.Transfer, "Chuyển khoản"),
        new DebtPaymentMethodOption(PaymentMethod.Card, "Thẻ")
    };

    [ObservableProperty]
    private string _paymentAmountText = string.Empty;

    [ObservableProperty]
    private DateTime? _entryDate = DateTime.Today;

    [ObservableProperty]
    private PaymentMethod _selectedPaymentMethod = PaymentMethod.Cash;

    [ObservableProperty]
    private string _note = string.Empty;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    /// <summary>
    /// Any debt type other than RECEIVABLE gets the payable set of title and label texts below.
    /// </summary>
    public bool IsReceivable => _debtType == "RECEIVABLE";

    public string Title => IsReceivable ? "Thu công nợ khách hàng" : "Trả công nợ nhà cung cấp";

    public string SaveButtonText => IsReceivable ? "LƯU PHIẾU THU" : "LƯU PHIẾU TRẢ";

    public string PartyCodeLabel => IsReceivable ? "Mã khách hàng:" : "Mã nhà cung cấp:";

    public string PartyNameLabel => IsReceivable ? "Tên khách hàng:" : "Tên nhà cung cấp:";

    public string PartyCode => _party.PartyCode;

    public string PartyName => _party.PartyName;

    public string PartyPhone => _party.PartyPhone;

    public string PartyAddress => _party.PartyAddress;

    public string OutstandingDisplay => MoneyFormatter.FormatCurrency(_party.OutstandingAmount);

    /// <summary>
    /// The total is recomputed from the lines' parsed amounts on every read, so
    /// NotifyAllocationTotal must run whenever a line changes.
    /// </summary>
    public decimal AllocationTotal => Lines.Sum(item => item.Amount);

    public string AllocationTotalDisplay => MoneyFormatter.FormatCurrency(AllocationTotal);

    [RelayCommand]
    private void AutoAllocate()
    {
        try
        {
            ErrorMessage = string.Empty;
            var remaining = MoneyFormatter.Parse(PaymentAmountText);
            if (remaining <= 0m)
            {
                throw new InvalidOperationException("Vui lòng nhập số tiền cần thu hoặc trả.");
            }

            // The 0.01 tolerance absorbs rounding, so an outstanding total of 100.00 accepts a
            // payment of up to 100.01.
            if (remaining > _party.OutstandingAmount + 0.01m)
            {
                throw new InvalidOperationException("Số tiền không được vượt quá tổng dư nợ.");
            }

            // The payment fills lines greedily in list order. With a payment of 150 and documents
            // owing 100 and 80, the lines get 100 and 50. Once nothing remains, later lines get 0
            // and their text is cleared.
            foreach (var line in Lines)
            {
                var allocation = Math.Min(line.Document.OutstandingAmount, remaining);
                line.SetAmount(allocation);
                remaining -= allocation;
            }

            // This rewrites the entered payment in the formatter's number form after a successful
            // allocation.
            PaymentAmountText = MoneyFormatter.FormatNumber(MoneyFormatter.Parse(PaymentAmountText));
            NotifyAllocationTotal();
        }
        catch (Exception ex)
        {
            // Validation exceptions from above land here and become the displayed message.
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void Save()
    {
        try
        {
            ErrorMessage = string.Empty;
            // With nothing allocated by hand, the payment is spread automatically first. If that
            // fails, AutoAllocate sets its own message and leaves every line untouched, so the
            // empty check below throws and replaces that message.
            if (Lines.All(item => item.Amount <= 0m))
            {
                AutoAllocate();
            }

            var allocations = Lines.Where(item => item.Amount > 0m).ToList();
            if (allocations.Count == 0)
            {
                throw new InvalidOperationException("Chưa phân bổ số tiền cho chứng từ công nợ nào.");
            }

            foreach (var allocation in allocations)
            {
                // Each document uses the same 0.01 tolerance as the party-level check.
                if (allocation.Amount > allocation.Document.OutstandingAmount + 0.01m)
                {
                    throw new InvalidOperationException($"Số tiền phân bổ cho {allocation.Document.SourceNo} vượt số còn nợ.");
                }
            }

            var paymentAmount = MoneyFormatter.Parse(PaymentAmountText);
            // A blank or zero payment skips this check, so hand-entered allocations alone set the
            // total. Otherwise the sum must match within 0.01: with a payment of 150, allocations
            // of 149.99 pass but 149.98 fail.
            if (paymentAmount > 0m && Math.Abs(paymentAmount - allocations.Sum(item => item.Amount)) > 0.01m)
            {
                throw new InvalidOperationException("Tổng tiền phân bổ phải bằng số tiền thu hoặc trả.");
            }

            // A missing entry date defaults to today, and the creator fields become empty strings
            // when no user is signed in.
            var request = new RetailDebtSettlementRequest
            {
                DebtType = _debtType,
                PartyId = _party.PartyId,
                PartyCode = _party.PartyCode,
                PartyName = _party.PartyName,
                EntryDate = EntryDate ?? DateTime.Today,
                PaymentMethod = SelectedPaymentMethod,
                Note = Note,
                CreatedBy = UserSession.Instance.CurrentUser?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                CreatedByName = UserSession.Instance.CurrentUser?.DisplayName ?? string.Empty
            };

            foreach (var allocation in allocations)
            {
                request.Allocations.Add(new RetailDebtAllocationRequest(allocation.Document.Id, allocation.Amount));
            }

            _service.CreateSettlement(request);
            // Saved is raised only if the service call returns without throwing.
            Saved?.Invoke();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        Cancelled?.Invoke();
    }

    private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Both names are matched, so each text edit announces the total twice: once for AmountText
        // and once for Amount.
        if (e.PropertyName is nameof(DebtAllocationLineViewModel.Amount)
            or nameof(DebtAllocationLineViewModel.AmountText))
        {
            NotifyAllocationTotal();
        }
    }

    private void NotifyAllocationTotal()
    {
        OnPropertyChanged(nameof(AllocationTotal));
        OnPropertyChanged(nameof(AllocationTotalDisplay));
    }
}
