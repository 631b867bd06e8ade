/*
 * Lets a cashier pay for a chosen subset of an order's lines as a separate new order. The
 * constructor copies the incoming lines into selectable line view models and listens for selection
 * changes, which re-raise the subtotal, discount, total, change and confirm-availability
 * notifications. The discount and the cash received each exist as a decimal and as a text mirror,
 * kept in step by change hooks guarded by sync flags. Confirm creates the new order, moves the
 * selected lines onto it, processes the payment, records income, shrinks or deletes the source
 * order, optionally prints and raises PaymentCompleted. A failure before the payment is recorded
 * moves the lines back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using WelmeDex.Application.Payments;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Discounts;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class PartialPaymentViewModel : ObservableObject
{
    private readonly IOrderRepository _orderRepo;
    private readonly PaymentService _paymentService;
    private readonly Order _sourceOrder;
    /// <summary>
    /// Loaded once in the constructor. It decides whether category discounting replaces the manual
    /// discount, and it is passed to both the discount calculator and the payment request.
    /// </summary>
    private readonly ShopSettings _settings;
    /// <summary>
    /// Set around programmatic writes to DiscountInputText so the text hook doesn't reparse its own
    /// output and the value hook doesn't reformat while the text is driving it.
    /// </summary>
    private bool _syncDiscountText;
    /// <summary>
    /// Same guard as the discount flag, for CashReceivedText and CashReceived.
    /// </summary>
    private bool _syncCashText;
    /// <summary>
    /// Set only after the payment service returns. While it is null, the print context falls back
    /// to the source order id and the current time.
    /// </summary>
    private Order? _paidOrder;
    /// <summary>
    /// Kept so the printed bill shows the payment service's totals rather than a fresh local
    /// recalculation.
    /// </summary>
    private PaymentResult? _lastPaymentResult;

    public PartialPaymentViewModel(Order sourceOrder, IEnumerable<OrderLineViewModel> lines, IOrderRepository orderRepo, PaymentService paymentService, string tableName)
    {
        _sourceOrder = sourceOrder;
        _orderRepo = orderRepo;
        _paymentService = paymentService;
        // Resolved through the application's service locator rather than injected.
        _settings = App.GetService<ShopSettingsStore>().Load();
        TableName = tableName;
        Lines = new ObservableCollection<PartialPaymentLineViewModel>(lines.Select(line => new PartialPaymentLineViewModel
        {
            LineId = line.LineId,
            ProductId = line.ProductId,
            ProductName = line.ProductName,
            UnitName = line.UnitName,
            ProductType = line.ProductType,
            UnitPrice = line.UnitPrice,
            Quantity = line.Quantity,
            Note = line.Note
        }));
        foreach (PartialPaymentLineViewModel line in Lines)
        {
            // Every copied line forwards its selection changes to OnLinePropertyChanged, so the
            // totals bound in the view refresh when a line is ticked or unticked.
            line.PropertyChanged += OnLinePropertyChanged;
        }
        // Percent mode is set before DiscountInput so that the over-100 clamp in
        // OnDiscountInputChanged applies. The default percent is clamped to 0..100, so a stored
        // 120 becomes 100.
        IsPercentDiscount = true;
        DiscountInput = Math.Clamp(_settings.DefaultDiscountPercent, 0m, 100m);
        // Written explicitly because, when the default is 0, DiscountInput does not change and its
        // hook never formats the text.
        DiscountInputText = FormatMoneyInput(DiscountInput);
        // Empty text means no cash amount is sent with the payment request.
        CashReceivedText = string.Empty;
    }

    public string TableName { get; }

    public ObservableCollection<PartialPaymentLineViewModel> Lines { get; }

    public bool WasPaid { get; private set; }

    public bool SourceOrderClosed { get; private set; }

    /// <summary>
    /// Is zero when nothing is selected.
    /// </summary>
    public decimal SelectedSubTotal => Lines.Where(line => line.IsSelected).Sum(line => line.LineTotal);

    public int SelectedItemCount => Lines.Count(line => line.IsSelected);
    /// <summary>
    /// ActualDiscount and FinalTotal each go through CurrentDiscount, so every read runs the
    /// calculator again.
    /// </summary>
    public decimal ActualDiscount => CurrentDiscount.DiscountAmount;
    public decimal FinalTotal => CurrentDiscount.Total;
    public string SelectedSubTotalDisplay => MoneyFormatter.FormatCurrency(SelectedSubTotal);

    /// <summary>
    /// The minus sign is added only for a positive discount. Otherwise a formatted zero is shown.
    /// </summary>
    public string DiscountDisplay => ActualDiscount > 0
        ? "-" + MoneyFormatter.FormatCurrency(ActualDiscount)
        : MoneyFormatter.FormatCurrency(0);

    public string FinalTotalDisplay => MoneyFormatter.FormatCurrency(FinalTotal);

    public bool IsCash => SelectedMethod == PaymentMethod.Cash;

    /// <summary>
    /// Example: a total of 85,000 with 100,000 received gives 15,000. Underpaying gives 0, and a
    /// non-cash method always gives 0.
    /// </summary>
    public decimal Change => IsCash ? Math.Max(0m, CashReceived - FinalTotal) : 0m;

    public string ChangeDisplay => MoneyFormatter.FormatCurrency(Change);

    /// <summary>
    /// Needs at least one selected line and a non-negative total. It does not require the cash
    /// received to cover the total.
    /// </summary>
    public bool CanConfirm => !IsBusy && SelectedItemCount > 0 && FinalTotal >= 0;

    /// <summary>
    /// The manual discount input is active only when category discounting is off, which matches
    /// GetRequestedManualDiscount returning 0 in that case.
    /// </summary>
    public bool IsManualDiscountEnabled => !_settings.CategoryDiscountEnabled;

    /// <summary>
    /// Built from each selected line's total and product type, the loaded settings, the requested
    /// manual discount and DateTime.Now, so the current time is passed on every access.
    /// </summary>
    private DiscountBreakdown CurrentDiscount => DiscountCalculator.Calculate(
        Lines.Where(line => line.IsSelected).Select(line => new DiscountableLine(line.LineTotal, line.ProductType)),
        _settings,
        GetRequestedManualDiscount(),
        DateTime.Now);

    /// <summary>
    /// Raised at the end of a successful Confirm and by Cancel. Listeners can read WasPaid and
    /// SourceOrderClosed to tell the two apart.
    /// </summary>
    public event Action? PaymentCompleted;

    /// <summary>
    /// Switching between percent and amount changes the discount amount, so every dependent total
    /// and the three confirm commands are refreshed.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActualDiscount))]
    [NotifyPropertyChangedFor(nameof(FinalTotal))]
    [NotifyPropertyChangedFor(nameof(FinalTotalDisplay))]
    [NotifyPropertyChangedFor(nameof(DiscountDisplay))]
    [NotifyPropertyChangedFor(nameof(ChangeDisplay))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private bool _isPercentDiscount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActualDiscount))]
    [NotifyPropertyChangedFor(nameof(FinalTotal))]
    [NotifyPropertyChangedFor(nameof(FinalTotalDisplay))]
    [NotifyPropertyChangedFor(nameof(DiscountDisplay))]
    [NotifyPropertyChangedFor(nameof(ChangeDisplay))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private decimal _discountInput;

    /// <summary>
    /// Raises no total notifications itself. Edits reach the totals only through
    /// OnDiscountInputTextChanged setting DiscountInput.
    /// </summary>
    [ObservableProperty]
    private string _discountInputText = "0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCash))]
    [NotifyPropertyChangedFor(nameof(ChangeDisplay))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private PaymentMethod _selectedMethod = PaymentMethod.Cash;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChangeDisplay))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private decimal _cashReceived;

    [ObservableProperty]
    private string _cashReceivedText = string.Empty;

    /// <summary>
    /// Read by Confirm. ConfirmAndPrint and ConfirmWithoutPrint overwrite it, and the new value
    /// stays after the command.
    /// </summary>
    [ObservableProperty]
    private bool _printAfterPayment = true;

    /// <summary>
    /// True for the whole of Confirm, which makes CanConfirm false so the commands can't run twice
    /// at once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task Confirm()
    {
        ErrorMessage = string.Empty;
        IsBusy = true;
        // Decides in the catch block whether the line moves must be undone.
        bool paymentRecorded = false;
        Order? createdOrder = null;
        // Pairs each source line id with the line created for it on the new order, so a rollback
        // can restore the original ids.
        var movedLines = new List<(string SourceLineId, OrderLine PaidLine)>();

        try
        {
            // The selection is captured once, so the lines moved and the lines printed are the
            // same even if the selection changes during the awaits.
            var selectedLines = Lines.Where(line => line.IsSelected).ToList();
            // CanConfirm normally prevents this. The return still passes through finally, which
            // clears IsBusy.
            if (selectedLines.Count == 0)
            {
                ErrorMessage = "Vui lòng chọn ít nhất 1 mặt hàng để thanh toán.";
                WasPaid = false;
                return;
            }

            // The id is an uppercase hyphenated GUID. The table comes from the source order, and
            // the user comes from the current session, else from the source order.
            var paidOrder = new Order
            {
                Id = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                TableId = _sourceOrder.TableId,
                TableExternalId = _sourceOrder.TableExternalId,
                UserId = UserSession.Instance.CurrentUser?.Id ?? _sourceOrder.UserId,
                UserExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? _sourceOrder.UserExternalId,
                CreatedAt = DateTime.Now
            };
            // The order is created before the lines so each new line can reference its id.
            _orderRepo.CreateOrder(paidOrder);
            createdOrder = paidOrder;

            foreach (PartialPaymentLineViewModel line in selectedLines)
            {
                var paidLine = new OrderLine
                {
                    Id = Guid.NewGuid().ToString("D").ToUpperInvariant(),
                    OrderId = paidOrder.Id,
                    ProductId = line.ProductId,
                    UserExternalId = UserSession.Instance.CurrentUser?.ExternalId ?? _sourceOrder.UserExternalId,
                    ProductName = line.ProductName,
                    UnitPrice = line.UnitPrice,
                    Quantity = line.Quantity,
                    ProductType = line.ProductType,
                    Note = line.Note
                };
                // Each line is added to the new order and removed from the source, then recorded
                // in movedLines for a possible rollback.
                _orderRepo.AddLine(paidLine);
                _orderRepo.RemoveLine(line.LineId);
                movedLines.Add((line.LineId, paidLine));
            }

            // A total of zero or less, such as with a 100% discount, sends no payment lines at
            // all.
            IReadOnlyList<PaymentLine> payments = FinalTotal <= 0
                ? []
                : [new PaymentLine(SelectedMethod, FinalTotal)];

            // The key joins a prefix, the new order id and a fresh GUID, so each attempt differs.
            // Cash received is passed only when its text is non-blank.
            PaymentResult result = await _paymentService.ProcessPaymentAsync(new ProcessPaymentRequest(
                paidOrder.Id,
                payments,
                GetRequestedManualDiscount(),
                "DESKTOP-PARTIAL-" + paidOrder.Id + "-" + Guid.NewGuid().ToString("N"),
                string.IsNullOrWhiteSpace(CashReceivedText) ? null : (decimal?)CashReceived,
                _settings));
            _lastPaymentResult = result;

            // From here on the payment counts as done, and later failures no longer roll back the
            // line moves.
            _paidOrder = paidOrder;
            WasPaid = true;
            paymentRecorded = true;
            try
            {
                // With no user signed in, the user id is 0.
                int userId = UserSession.Instance.CurrentUser?.Id ?? 0;
                // Records the service's result.Total, not the locally computed FinalTotal. A
                // failure here only sets a message, and Confirm goes on.
                _orderRepo.RecordIncome($"Thu tiền một phần {TableName} - {DateTime.Now:dd/MM HH:mm}", result.Total, userId);
            }
            catch (Exception ex)
            {
                ErrorMessage = "Đơn đã thanh toán, nhưng ghi thu thất bại: " + ex.Message;
            }

            // Lines are reread from the repository. If none remain, the source order is deleted;
            // otherwise its total becomes the sum of the remaining line totals.
            IReadOnlyList<OrderLine> remainingLines = _orderRepo.GetLines(_sourceOrder.Id);
            if (remainingLines.Count == 0)
            {
                _orderRepo.DeleteOrder(_sourceOrder.Id);
                SourceOrderClosed = true;
            }
            else
            {
                SourceOrderClosed = false;
                _orderRepo.UpdateOrderTotal(_sourceOrder.Id, remainingLines.Sum(line => line.LineTotal));
            }

            // Awaited, but TryPrintBillAsync catches its own errors, so a print failure can't
            // reach the rollback path.
            if (PrintAfterPayment)
            {
                await TryPrintBillAsync(selectedLines);
            }

            // Reached only on success. An empty selection or an exception leaves the dialog open
            // with ErrorMessage set.
            PaymentCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            // Any exception reaches this point, including one from the source-order update after
            // payment, and it clears WasPaid only if the payment was not yet recorded. Then the
            // lines already moved go back to the source order under their own ids and the unpaid
            // new order is deleted, so the order stands as before and a retry moves them again.
            if (!paymentRecorded)
            {
                WasPaid = false;
                try
                {
                    // The new line objects are reused: each gets its original id and the source
                    // order id back, is added again, and then has its note written.
                    foreach (var (sourceLineId, paidLine) in movedLines)
                    {
                        (paidLine.Id, paidLine.OrderId) = (sourceLineId, _sourceOrder.Id);
                        _orderRepo.AddLine(paidLine);
                        _orderRepo.UpdateLineNote(sourceLineId, paidLine.Note);
                    }
                    // Deleted only if creation got that far.
                    if (createdOrder is not null)
                        _orderRepo.DeleteOrder(createdOrder.Id);
                }
                catch (Exception)
                {
                    // If the lines can't be put back, the payment error below is still shown.
                }
            }
            ErrorMessage = "Lỗi xử lý thanh toán một phần: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Closes without paying, so WasPaid keeps its current value.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        PaymentCompleted?.Invoke();
    }

    /// <summary>
    /// Sets the flag and then delegates, so Confirm's own checks and busy handling apply.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAndPrint()
    {
        PrintAfterPayment = true;
        await Confirm();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmWithoutPrint()
    {
        PrintAfterPayment = false;
        await Confirm();
    }

    /// <summary>
    /// Only IsSelected changes matter here. The handler re-raises every selection-dependent
    /// property and refreshes all three confirm commands.
    /// </summary>
    private void OnLinePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PartialPaymentLineViewModel.IsSelected))
        {
            return;
        }

        OnPropertyChanged(nameof(SelectedSubTotal));
        OnPropertyChanged(nameof(SelectedSubTotalDisplay));
        OnPropertyChanged(nameof(SelectedItemCount));
        OnPropertyChanged(nameof(ActualDiscount));
        OnPropertyChanged(nameof(DiscountDisplay));
        OnPropertyChanged(nameof(FinalTotal));
        OnPropertyChanged(nameof(FinalTotalDisplay));
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(ChangeDisplay));
        OnPropertyChanged(nameof(CanConfirm));
        ConfirmCommand.NotifyCanExecuteChanged();
        ConfirmAndPrintCommand.NotifyCanExecuteChanged();
        ConfirmWithoutPrintCommand.NotifyCanExecuteChanged();
    }

    private static decimal ParseMoneyInput(string? input)
    {
        return MoneyFormatter.Parse(input);
    }

    /// <summary>
    /// Negative values are formatted as zero, so -5 shows as 0.
    /// </summary>
    private static string FormatMoneyInput(decimal value)
    {
        return MoneyFormatter.FormatNumber(value < 0m ? 0m : value);
    }
    /// <summary>
    /// Returns 0 when category discounting is on. In amount mode, DiscountInput is returned as a
    /// currency amount.
    /// </summary>
    private decimal GetRequestedManualDiscount()
    {
        if (_settings.CategoryDiscountEnabled)
        {
            return 0m;
        }

        if (!IsPercentDiscount)
        {
            return DiscountInput;
        }

        // Percent mode rounds to a whole unit, away from zero. Example: a subtotal of 125,005 at
        // 10% is 12,500.5, which becomes 12,501.
        return Math.Round(SelectedSubTotal * Math.Clamp(DiscountInput, 0m, 100m) / 100m, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Returns quietly when bill printing is disabled or no target resolves.
    /// </summary>
    private async Task TryPrintBillAsync(IReadOnlyList<PartialPaymentLineViewModel> selectedLines)
    {
        try
        {
            var profileStore = App.GetService<PrinterProfileStore>();
            var printService = App.GetService<IPrintService>();
            var routing = profileStore.GetRoutingSettings();
            if (!routing.Bill.IsEnabled)
            {
                return;
            }

            var target = profileStore.ResolvePrintTarget(PrintTemplateType.Bill);
            if (target == null)
            {
                return;
            }

            var context = BuildPrintContext(selectedLines);
            await printService.PrintBillAsync(target.Printer, target.Template, context);
        }
        catch (Exception ex)
        {
            // An earlier message, such as an income failure, is kept rather than replaced by the
            // print error.
            if (string.IsNullOrWhiteSpace(ErrorMessage))
            {
                ErrorMessage = "Đã thanh toán nhưng in bill thất bại: " + ex.Message;
            }
        }
    }

    private PrintContext BuildPrintContext(IReadOnlyList<PartialPaymentLineViewModel> selectedLines)
    {
        // Settings are loaded again here, not taken from _settings.
        ShopSettings settings = App.GetService<ShopSettingsStore>().Load();
        DiscountBreakdown discount = CurrentDiscount;
        // Each total comes from the payment result when there is one, else from a fresh discount
        // calculation.
        PaymentResult? paymentResult = _lastPaymentResult;
        return new PrintContext
        {
            ShopName = settings.ShopName,
            ShopAddress = settings.ShopAddress,
            ShopPhone = settings.ShopPhone,
            TaxCode = settings.TaxCode,
            WifiPassword = settings.WifiPassword,
            LogoPath = settings.LogoPath,
            TableName = TableName + " (Thanh toán một phần)",
            OrderId = _paidOrder?.Id ?? _sourceOrder.Id,
            OrderDate = _paidOrder?.CreatedAt ?? DateTime.Now,
            Cashier = UserSession.Instance.CurrentUser?.DisplayName ?? string.Empty,
            OrderNote = _sourceOrder.Note?.Trim() ?? string.Empty,
            Total = paymentResult?.Total ?? discount.Total,
            Subtotal = paymentResult?.Subtotal ?? discount.Subtotal,
            Discount = paymentResult?.DiscountAmount ?? discount.DiscountAmount,
            DiscountNote = paymentResult?.DiscountNote ?? discount.DiscountNote,
            Items = selectedLines.Select(line => new PrintLineItem
            {
                ProductName = line.ProductName,
                UnitName = line.UnitName,
                Qty = line.Quantity,
                UnitPrice = line.UnitPrice,
                LineTotal = line.LineTotal,
                ProductType = line.ProductType,
                Note = line.Note
            }).ToList()
        };
    }

    /// <summary>
    /// Turning percent mode on with a value over 100 clamps it to 100. That assignment's own hook
    /// rewrites the text, so this hook returns.
    /// </summary>
    partial void OnIsPercentDiscountChanged(bool value)
    {
        if (value && DiscountInput > 100m)
        {
            DiscountInput = 100m;
            return;
        }

        string formatted = FormatMoneyInput(DiscountInput);
        if (!string.Equals(DiscountInputText, formatted, StringComparison.Ordinal))
        {
            _syncDiscountText = true;
            DiscountInputText = formatted;
            _syncDiscountText = false;
        }
    }

    /// <summary>
    /// The clamp assignment re-enters this hook with 100, which formats the text, so the outer call
    /// stops here.
    /// </summary>
    partial void OnDiscountInputChanged(decimal value)
    {
        if (IsPercentDiscount && value > 100m)
        {
            DiscountInput = 100m;
            return;
        }

        // The value is coming from parsed text, and that text hook writes its own canonical form.
        if (_syncDiscountText)
        {
            return;
        }

        string formatted = FormatMoneyInput(value);
        if (!string.Equals(DiscountInputText, formatted, StringComparison.Ordinal))
        {
            _syncDiscountText = true;
            DiscountInputText = formatted;
            _syncDiscountText = false;
        }
    }

    /// <summary>
    /// Typed text is parsed into DiscountInput and then rewritten in canonical form.
    /// </summary>
    partial void OnDiscountInputTextChanged(string value)
    {
        if (_syncDiscountText)
        {
            return;
        }

        decimal parsed = ParseMoneyInput(value);
        // In percent mode, a value over 100 switches to amount mode, so typing 50000 becomes a
        // 50,000 amount. The switch happens before DiscountInput is set, so the percent clamp
        // doesn't cut it to 100.
        if (IsPercentDiscount && parsed > 100m)
        {
            IsPercentDiscount = false;
        }

        if (parsed != DiscountInput)
        {
            DiscountInput = parsed;
        }

        string formatted = FormatMoneyInput(parsed);
        if (!string.Equals(value, formatted, StringComparison.Ordinal))
        {
            _syncDiscountText = true;
            DiscountInputText = formatted;
            _syncDiscountText = false;
        }
    }

    /// <summary>
    /// Zero or less is shown as empty text, so the payment request then carries no cash amount.
    /// </summary>
    partial void OnCashReceivedChanged(decimal value)
    {
        if (_syncCashText)
        {
            return;
        }

        string formatted = value <= 0m ? string.Empty : FormatMoneyInput(value);
        if (!string.Equals(CashReceivedText, formatted, StringComparison.Ordinal))
        {
            _syncCashText = true;
            CashReceivedText = formatted;
            _syncCashText = false;
        }
    }

    /// <summary>
    /// The text is parsed into CashReceived and rewritten in canonical form. Typing 0 clears the
    /// field.
    /// </summary>
    partial void OnCashReceivedTextChanged(string value)
    {
        if (_syncCashText)
        {
            return;
        }

        decimal parsed = ParseMoneyInput(value);
        if (parsed != CashReceived)
        {
            CashReceived = parsed;
        }

        string formatted = parsed <= 0m ? string.Empty : FormatMoneyInput(parsed);
        if (!string.Equals(value, formatted, StringComparison.Ordinal))
        {
            _syncCashText = true;
            CashReceivedText = formatted;
            _syncCashText = false;
        }
    }
}
