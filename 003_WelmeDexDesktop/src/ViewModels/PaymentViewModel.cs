/*
 * Prices a table's order for payment and submits it. The subtotal is fixed from the lines at
 * construction, while the discount, total, change and split remainder are recomputed on every read
 * from the current inputs and the shop settings. Every input setter, every change to the split
 * lines and every amount edited inside one calls RaiseTotals, so the bound displays refresh.
 * Confirm checks the payment lines against the total, calls the payment service, then records
 * income and may print. The service's result, kept in _result together with WasPaid, makes later
 * bill printing use the service's figures.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Application.Payments;
using WelmeDex.Application.Printing;
using WelmeDex.Core.Discounts;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// Paying a table's whole order through 006's PaymentService, which prices it again from the stored
/// lines with the shop's discount settings and moves stock when they manage it. One method takes the
/// whole amount (cash gives change), or split lines share it and must add up to it.
/// </summary>
public partial class PaymentViewModel : ObservableObject
{
    private readonly PaymentService _paymentService;
    private readonly PrintServiceFacade _printService;
    private readonly Order _order;
    private readonly ShopSettings _settings;
    private readonly string _orderNote;
    /// <summary>
    /// Null until a payment succeeds. After that, PrintBillAsync prefers its subtotal, discount,
    /// note and total over the local calculation.
    /// </summary>
    private PaymentResult? _result;

    public PaymentViewModel(Order order, IEnumerable<OrderLineViewModel> lines, PaymentService paymentService, PrintServiceFacade printService, string tableName, string orderNote = "")
    {
        _order = order;
        _paymentService = paymentService;
        _printService = printService;
        // Settings are read once here, so the discount rules and the print default stay as they
        // were when the window opened.
        _settings = App.GetService<ShopSettingsStore>().Load();
        _orderNote = orderNote.Trim();
        TableName = tableName;
        Lines = new ObservableCollection<OrderLineViewModel>(lines);
        // Computed once. Lines is never changed afterwards, so it stays matched to the lines
        // shown.
        SubTotal = Lines.Sum(line => line.LineTotal);
        // The backing fields are set directly, so the generated change hooks, and RaiseTotals with
        // them, do not run during construction.
        _isPercentDiscount = true;
        // A default outside 0..100 is clamped, so 120 shows as 100.
        _discountInputText = MoneyFormatter.FormatNumber(Math.Clamp(_settings.DefaultDiscountPercent, 0m, 100m));
        _printAfterPayment = _settings.AutoPrintAfterPayment;
        // Covers adding, removing and clearing lines. Edits to an amount inside a line are caught
        // by the handler that AddEntry attaches.
        SplitPayments.CollectionChanged += (_, _) => RaiseTotals();
    }

    public string TableName { get; }
    public ObservableCollection<OrderLineViewModel> Lines { get; }
    public decimal SubTotal { get; }
    public string SubTotalDisplay => MoneyFormatter.FormatCurrency(SubTotal);
    public bool WasPaid { get; private set; }

    /// <summary>Static, so the partial payment window lists the same methods.</summary>
    public static IReadOnlyList<RetailPaymentMethodOption> PaymentMethods { get; } =
    [
        new(PaymentMethod.Cash, "Tiền mặt"),
        new(PaymentMethod.Transfer, "Chuyển khoản"),
        new(PaymentMethod.Card, "Thẻ"),
    ];

    /// <summary>The lines of a split payment, each a method and its amount.</summary>
    public ObservableCollection<PaymentEntryViewModel> SplitPayments { get; } = [];

    /// <summary>Raised when the payment is done or given up; WasPaid tells which.</summary>
    public event Action? PaymentCompleted;

    [ObservableProperty] private bool _isPercentDiscount;
    [ObservableProperty] private string _discountInputText;
    [ObservableProperty] private PaymentMethod _selectedMethod = PaymentMethod.Cash;
    [ObservableProperty] private string _cashReceivedText = string.Empty;
    [ObservableProperty] private bool _isSplitPayment;
    [ObservableProperty] private bool _printAfterPayment;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public bool IsManualDiscountEnabled => !_settings.CategoryDiscountEnabled;
    public decimal FinalTotal => CurrentDiscount.Total;
    public string FinalTotalDisplay => MoneyFormatter.FormatCurrency(FinalTotal);
    public string DiscountDisplay => CurrentDiscount.DiscountAmount <= 0m ? MoneyFormatter.FormatCurrency(0m) : "-" + MoneyFormatter.FormatCurrency(CurrentDiscount.DiscountAmount);
    public string DiscountModeDisplay => _settings.CategoryDiscountEnabled
        ? $"{CurrentDiscount.Status} Giảm {CurrentDiscount.DiscountPercent:0.##}% trên {MoneyFormatter.FormatCurrency(CurrentDiscount.EligibleSubtotal)}."
        : "Giảm giá thủ công theo số tiền hoặc phần trăm.";
    /// <summary>
    /// False while splitting, so the change display and the cash-received check apply only to a
    /// single cash payment.
    /// </summary>
    public bool IsCash => !IsSplitPayment && SelectedMethod == PaymentMethod.Cash;
    public decimal CashReceived => MoneyFormatter.Parse(CashReceivedText);
    /// <summary>
    /// Never negative: a total of 45,000 with 50,000 received shows 5,000, and with 40,000 received
    /// shows 0.
    /// </summary>
    public string ChangeDisplay => MoneyFormatter.FormatCurrency(IsCash ? Math.Max(0m, CashReceived - FinalTotal) : 0m);
    /// <summary>
    /// Can go negative when the split lines exceed the total: 100,000 owed against lines of 60,000
    /// and 50,000 shows -10,000.
    /// </summary>
    public string SplitRemainingDisplay => MoneyFormatter.FormatCurrency(FinalTotal - SplitPayments.Sum(entry => entry.Amount));

    /// <summary>Recomputed on each read, against the clock for a dated category discount.</summary>
    private DiscountBreakdown CurrentDiscount => DiscountCalculator.Calculate(
        Lines.Select(line => new DiscountableLine(line.LineTotal, line.ProductType)), _settings, ManualDiscount, DateTime.Now);

    /// <summary>Typed as a percent up to 100 or as an amount; ignored while the category discount is on.</summary>
    private decimal ManualDiscount
    {
        get
        {
            if (_settings.CategoryDiscountEnabled) return 0m;
            var input = MoneyFormatter.Parse(DiscountInputText);
            // A percent is clamped to 0..100 and rounded to a whole amount away from zero, so 10%
            // of 12,345 gives 1,234.5 and then 1,235. An amount is passed on unclamped.
            return IsPercentDiscount ? Math.Round(SubTotal * Math.Clamp(input, 0m, 100m) / 100m, 0, MidpointRounding.AwayFromZero) : input;
        }
    }

    partial void OnIsPercentDiscountChanged(bool value) => RaiseTotals();
    partial void OnDiscountInputTextChanged(string value) => RaiseTotals();
    partial void OnSelectedMethodChanged(PaymentMethod value) => RaiseTotals();
    partial void OnCashReceivedTextChanged(string value) => RaiseTotals();

    /// <summary>Splitting starts with the chosen method holding the whole amount.</summary>
    partial void OnIsSplitPaymentChanged(bool value)
    {
        // Turning splitting off also discards the lines typed so far.
        SplitPayments.Clear();
        // The first line takes the total as it is at this moment. Later discount changes do not
        // update its amount.
        if (value) AddEntry(SelectedMethod, FinalTotal);
        RaiseTotals();
    }

    /// <summary>Adds a split line holding what is still owed, by a method not used yet.</summary>
    [RelayCommand]
    private void AddSplitPayment()
    {
        // Picks the first of Cash, Transfer and Card that no line uses yet. Once all three are
        // used, it falls back to Cash.
        var method = PaymentMethods.Select(option => option.Value).FirstOrDefault(method => SplitPayments.All(entry => entry.Method != method), PaymentMethod.Cash);
        // The amount is what remains, floored at zero: owing 100,000 with 70,000 entered adds a
        // line of 30,000.
        AddEntry(method, Math.Max(0m, FinalTotal - SplitPayments.Sum(entry => entry.Amount)));
    }

    [RelayCommand]
    private void RemoveSplitPayment(PaymentEntryViewModel? entry)
    {
        if (entry is not null) SplitPayments.Remove(entry);
    }

    [RelayCommand]
    private async Task Confirm()
    {
        // Ignores a second confirm while the service call is still awaited.
        if (IsBusy) return;
        ErrorMessage = string.Empty;
        // Read once, so the validation, the cash check, the request and the messages all use the
        // same figure.
        var total = FinalTotal;
        // Split lines of zero or less are dropped. A single payment becomes one line for the
        // total, or no line at all when a full discount leaves nothing to pay.
        IReadOnlyList<PaymentLine> payments = IsSplitPayment
            ? SplitPayments.Where(entry => entry.Amount > 0m).Select(entry => new PaymentLine(entry.Method, entry.Amount)).ToList()
            : total > 0m ? [new PaymentLine(SelectedMethod, total)] : [];
        try
        {
            // Any exception from this check is reported as a mismatch between the sum of the lines
            // and the total.
            PaymentService.ValidateSplitPayments(payments, total);
        }
        catch (Exception)
        {
            ErrorMessage = $"Tổng các khoản thanh toán {MoneyFormatter.FormatCurrency(payments.Sum(payment => payment.Amount))} chưa khớp số khách phải trả {MoneyFormatter.FormatCurrency(total)}.";
            return;
        }

        // A blank cash field skips this check, and the request then carries no received amount.
        if (IsCash && CashReceivedText.Trim().Length > 0 && CashReceived < total)
        {
            ErrorMessage = $"Tiền khách đưa chưa đủ {MoneyFormatter.FormatCurrency(total)}.";
            return;
        }

        PaymentResult result;
        IsBusy = true;
        try
        {
            // The request carries the manual discount rather than the computed total, leaving the
            // final figures to the service. Its key combines the order id with a new GUID on each
            // confirm.
            result = await _paymentService.ProcessPaymentAsync(new ProcessPaymentRequest(
                _order.Id,
                payments,
                ManualDiscount,
                "DESKTOP-" + _order.Id + "-" + Guid.NewGuid().ToString("N"),
                IsCash && CashReceivedText.Trim().Length > 0 ? CashReceived : null,
                _settings));
            _result = result;
            WasPaid = true;
        }
        catch (Exception ex)
        {
            // Returns before income is recorded. The finally block still clears IsBusy.
            ErrorMessage = "Lỗi xử lý thanh toán: " + ex.Message;
            return;
        }
        finally
        {
            IsBusy = false;
        }

        try
        {
            // Uses the service's total, and user id 0 when nobody is signed in. A failure here
            // leaves the payment standing, and the flow goes on to print and complete.
            _paymentService.RecordIncome($"Thu tiền {TableName} - {DateTime.Now:dd/MM HH:mm}", result.Total, UserSession.Instance.CurrentUser?.Id ?? 0);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Đơn đã thanh toán, nhưng ghi thu thất bại: " + ex.Message;
        }

        // Print failures are caught inside PrintBillAsync and shown as an error, so completion
        // still follows.
        if (PrintAfterPayment) await PrintBillAsync();
        // Raised even when recording income failed, so an error message may be set as the window
        // closes.
        PaymentCompleted?.Invoke();
    }

    [RelayCommand]
    private async Task ConfirmAndPrint()
    {
        // Set before Confirm so that its PrintAfterPayment check sees the value. The choice also
        // stays on the checkbox afterwards.
        PrintAfterPayment = true;
        await Confirm();
    }

    [RelayCommand]
    private async Task ConfirmWithoutPrint()
    {
        // Same as above, turning printing off for this confirm.
        PrintAfterPayment = false;
        await Confirm();
    }

    /// <summary>The provisional bill with the discount as shown.</summary>
    [RelayCommand]
    private async Task PrintTrial()
    {
        ErrorMessage = string.Empty;
        await PrintBillAsync();
    }

    /// <summary>
    /// Raised with WasPaid still false unless a payment already went through.
    /// </summary>
    [RelayCommand]
    private void Cancel() => PaymentCompleted?.Invoke();

    /// <summary>After payment the bill carries the service's figures and passes the duplicate window.</summary>
    private async Task PrintBillAsync()
    {
        try
        {
            // Computed even after payment, where it only fills values the result lacks.
            var discount = CurrentDiscount;
            var context = CafePrintContexts.ForShop();
            context.TableName = TableName;
            context.OrderId = _order.Id;
            context.OrderDate = _order.CreatedAt;
            context.OrderNote = _orderNote;
            context.Subtotal = _result?.Subtotal ?? discount.Subtotal;
            context.Discount = _result?.DiscountAmount ?? discount.DiscountAmount;
            context.DiscountNote = _result?.DiscountNote ?? discount.DiscountNote;
            context.Total = _result?.Total ?? discount.Total;
            // Every line is printed at its full quantity.
            context.Items = Lines.Select(line => CafePrintContexts.ToPrintItem(line, line.Quantity)).ToList();
            await _printService.PrintBillAsync(new PrintOrderRequest(_order.Id, context, Force: WasPaid));
        }
        catch (Exception ex)
        {
            // The prefix tells a failed final bill, printed after payment, from a failed trial
            // bill.
            ErrorMessage = (WasPaid ? "Đã thanh toán nhưng in bill thất bại: " : "Lỗi in tạm tính: ") + ex.Message;
        }
    }

    private void AddEntry(PaymentMethod method, decimal amount)
    {
        // The amount is held as formatted text, and Amount parses it back on every read.
        var entry = new PaymentEntryViewModel { Method = method, AmountText = MoneyFormatter.FormatNumber(amount) };
        entry.PropertyChanged += (_, _) => RaiseTotals();
        SplitPayments.Add(entry);
    }

    private void RaiseTotals()
    {
        // SubTotal is left out because it never changes after construction.
        foreach (var name in new[] { nameof(FinalTotal), nameof(FinalTotalDisplay), nameof(DiscountDisplay), nameof(DiscountModeDisplay), nameof(IsCash), nameof(ChangeDisplay), nameof(SplitRemainingDisplay) })
            OnPropertyChanged(name);
    }
}

/// <summary>One line of a split payment.</summary>
public partial class PaymentEntryViewModel : ObservableObject
{
    [ObservableProperty] private PaymentMethod _method;
    [ObservableProperty] private string _amountText = string.Empty;

    /// <summary>
    /// Parsed on each read, so the sum in Confirm and the remaining display follow whatever is
    /// typed.
    /// </summary>
    public decimal Amount => MoneyFormatter.Parse(AmountText);
}
