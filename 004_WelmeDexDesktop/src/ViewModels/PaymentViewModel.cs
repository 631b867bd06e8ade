/*
 * Backs the payment screen for one order. The constructor copies the order lines and sums them
 * once into SubTotal. Every read of the discount or final total reruns the category discount
 * calculator, which is fed a manual discount or zero when category discounts are on. The discount,
 * cash and advance text boxes stay in step with their decimal properties through change hooks, and
 * per-field sync flags stop each normalizing write from feeding back into parsing. Confirming
 * builds a settlement request, awaits the sale, records income, optionally prints, then raises
 * PaymentCompleted. Income or print failures only set ErrorMessage, while a failure caught by the
 * outer handler clears WasPaid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using WelmeDex.Application.Printing;
using WelmeDex.Application.Payments;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Discounts;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace WelmeDex.Desktop.ViewModels;

public partial class PaymentViewModel : ObservableObject
{
    private readonly PaymentService _paymentService;
    private readonly RetailSaleSettlementService _retailSettlementService;
    private readonly PrintServiceFacade _printServiceFacade;
    private readonly Order _order;
    /// <summary>
    /// Loaded once in the constructor; its CategoryDiscountEnabled flag decides between manual and
    /// category discount mode for the whole life of this view model.
    /// </summary>
    private readonly ShopSettings _settings;
    private readonly RetailCategoryDiscountSettings _categoryDiscountSettings;
    /// <summary>
    /// The four customer and note fields are trimmed in the constructor and used only when building
    /// the printed bill.
    /// </summary>
    private readonly string _customerName;
    private readonly string _customerAddress;
    private readonly string _customerPhone;
    private readonly string _orderNote;
    /// <summary>
    /// Set only after the settlement call returns. BuildPrintContext prefers its totals over the
    /// live discount breakdown, so a bill printed after payment shows the settled figures while a
    /// trial print beforehand falls back to live values.
    /// </summary>
    private WelmeDex.Application.Payments.PaymentResult? _lastPaymentResult;
    /// <summary>
    /// Each flag is raised around a programmatic write to one side of a text/number pair, so the
    /// hook on the other side returns early instead of parsing and formatting back and forth.
    /// </summary>
    private bool _syncDiscountText;
    private bool _syncCashText;
    private bool _syncAdvancePaymentText;

    public string TableName { get; }
    public string OrderId { get; }
    public Order Order => _order;
    /// <summary>
    /// Summed once in the constructor; CurrentDiscount, by contrast, re-reads Lines on every
    /// access.
    /// </summary>
    public decimal SubTotal { get; }
    public decimal OrderTotal => SubTotal;
    public ObservableCollection<OrderLineViewModel> Lines { get; }
    public IReadOnlyList<OrderLineViewModel> OrderLines => Lines;

    public bool WasPaid { get; private set; }

    /// <summary>
    /// Raised both after a confirm that got through settlement and by Cancel, so subscribers need
    /// WasPaid to tell the two apart.
    /// </summary>
    public event System.Action? PaymentCompleted;

    /// <summary>
    /// When true, DiscountInput is a percent of SubTotal and the change hooks cap it at 100; when
    /// false it is an amount.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActualDiscount))]
    [NotifyPropertyChangedFor(nameof(FinalTotal))]
    [NotifyPropertyChangedFor(nameof(FinalTotalDisplay))]
    [NotifyPropertyChangedFor(nameof(DiscountDisplay))]
    [NotifyPropertyChangedFor(nameof(ChangeDisplay))]
    [NotifyPropertyChangedFor(nameof(DebtRemaining))]
    [NotifyPropertyChangedFor(nameof(DebtRemainingDisplay))]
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
    [NotifyPropertyChangedFor(nameof(DebtRemaining))]
    [NotifyPropertyChangedFor(nameof(DebtRemainingDisplay))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private decimal _discountInput;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChangeDisplay))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private decimal _cashReceived;

    /// <summary>
    /// ActualDiscount and FinalTotal each evaluate CurrentDiscount anew, so one binding refresh can
    /// run the calculator several times.
    /// </summary>
    public decimal ActualDiscount => CurrentDiscount.DiscountAmount;

    public decimal FinalTotal => CurrentDiscount.Total;

    public decimal DiscountAmount => ActualDiscount;

    public string SubTotalDisplay => MoneyFormatter.FormatCurrency(SubTotal);

    /// <summary>
    /// A zero or negative discount is shown as formatted zero with no minus sign.
    /// </summary>
    public string DiscountDisplay => ActualDiscount <= 0m ? MoneyFormatter.FormatCurrency(0m) : "-" + MoneyFormatter.FormatCurrency(ActualDiscount);

    public string FinalTotalDisplay => MoneyFormatter.FormatCurrency(FinalTotal);

    /// <summary>
    /// Matches GetRequestedManualDiscount, which ignores manual input whenever category discounts
    /// are on.
    /// </summary>
    public bool IsManualDiscountEnabled => !_settings.CategoryDiscountEnabled;

    public string DiscountModeDisplay => _settings.CategoryDiscountEnabled
        ? $"{CurrentDiscount.Status} Giảm {CurrentDiscount.DiscountPercent:0.##}% trên {MoneyFormatter.FormatCurrency(CurrentDiscount.EligibleSubtotal)}."
        : "Giảm giá thủ công theo số tiền hoặc phần trăm.";

    public IReadOnlyList<RetailPaymentMethodOption> PaymentMethods { get; } =
    [
        new(PaymentMethod.Cash, "Tiền mặt"),
        new(PaymentMethod.Transfer, "Chuyển khoản"),
        new(PaymentMethod.Card, "Thẻ")
    ];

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
    private string _cashReceivedText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFullPayment))]
    [NotifyPropertyChangedFor(nameof(DebtRemaining))]
    [NotifyPropertyChangedFor(nameof(DebtRemainingDisplay))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private bool _isDebtSale;

    /// <summary>
    /// On a debt sale this amount becomes both PaidAmount and CashReceived in the settlement
    /// request.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DebtRemaining))]
    [NotifyPropertyChangedFor(nameof(DebtRemainingDisplay))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private decimal _advancePayment;

    [ObservableProperty]
    private string _advancePaymentText = string.Empty;

    [ObservableProperty]
    private DateTime? _debtDueDate;

    [ObservableProperty]
    private string _debtNote = string.Empty;

    [ObservableProperty]
    private bool _printAfterPayment = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmAndPrintCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmWithoutPrintCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _errorMessage = string.Empty;

    public bool IsCash => SelectedMethod == PaymentMethod.Cash;
    public bool IsFullPayment => !IsDebtSale;
    /// <summary>
    /// Example: FinalTotal 500,000 and an advance of 200,000 leave 300,000 owed; an advance above
    /// the total floors the remainder at 0.
    /// </summary>
    public decimal DebtRemaining => IsDebtSale ? Math.Max(0, FinalTotal - AdvancePayment) : 0m;
    public string DebtRemainingDisplay => MoneyFormatter.FormatCurrency(DebtRemaining);
    /// <summary>
    /// Example: 200,000 received on a 150,000 total gives 50,000 change; transfer and card always
    /// give 0.
    /// </summary>
    public decimal Change => IsCash ? Math.Max(0, CashReceived - FinalTotal) : 0m;
    public string ChangeDisplay => MoneyFormatter.FormatCurrency(Change);
    /// <summary>
    /// The 0.01 tolerance lets an advance that equals the total up to rounding pass: on a total of
    /// 100, 100.005 passes and 100.02 does not.
    /// </summary>
    public bool CanConfirm => !IsBusy
        && SubTotal > 0m
        && FinalTotal >= 0m
        && (!IsDebtSale || AdvancePayment <= FinalTotal + 0.01m);
    /// <summary>
    /// Rebuilt on each access from every line's total and category key, with the current time
    /// passed alongside both settings objects and the requested manual discount.
    /// </summary>
    private DiscountBreakdown CurrentDiscount => RetailCategoryDiscountCalculator.Calculate(
        Lines.Select(line => new RetailCategoryDiscountLine(line.LineTotal, line.CategoryKey)),
        _settings,
        _categoryDiscountSettings,
        GetRequestedManualDiscount(),
        DateTime.Now);

    public PaymentViewModel(
        Order order,
        IEnumerable<OrderLineViewModel> lines,
        PaymentService paymentService,
        RetailSaleSettlementService retailSettlementService,
        PrintServiceFacade printServiceFacade,
        string tableName,
        string customerName = "",
        string customerAddress = "",
        string customerPhone = "",
        string orderNote = "")
    {
        _order = order;
        _paymentService = paymentService;
        _retailSettlementService = retailSettlementService;
        _printServiceFacade = printServiceFacade;
        // Both settings objects come through the App service locator; the category discount
        // settings are loaded for the database path of the current session.
        _settings = App.GetService<ShopSettingsStore>().Load();
        _categoryDiscountSettings = App.GetService<RetailCategoryDiscountSettingsStore>().Load(UserSession.Instance.DatabasePath);
        _customerName = customerName?.Trim() ?? string.Empty;
        _customerAddress = customerAddress?.Trim() ?? string.Empty;
        _customerPhone = customerPhone?.Trim() ?? string.Empty;
        _orderNote = orderNote?.Trim() ?? string.Empty;
        TableName = tableName;
        OrderId = order.Id;
        Lines = new ObservableCollection<OrderLineViewModel>(lines);
        SubTotal = Lines.Sum(line => line.LineTotal);
        // Setting percent mode and the default first runs the change hooks, which sync the text
        // box. A default of 120 is clamped to 100.
        IsPercentDiscount = true;
        DiscountInput = Math.Clamp(_settings.DefaultDiscountPercent, 0m, 100m);
        DiscountInputText = FormatMoneyInput(DiscountInput);
        CashReceivedText = string.Empty;
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task Confirm()
    {
        // Setting IsBusy makes CanConfirm false, which disables all three confirm commands until
        // the finally block.
        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            // For a debt sale, the paid and cash amounts are the advance. Otherwise the full
            // FinalTotal is paid, and cash is what was typed, or 0 when the box is blank. The
            // request carries the manual discount request and the discount settings rather than
            // the computed breakdown.
            var request = new RetailSaleSettlementRequest
            {
                OrderId = _order.Id,
                PaymentMethod = SelectedMethod,
                PaidAmount = IsDebtSale ? AdvancePayment : FinalTotal,
                CashReceived = IsDebtSale ? AdvancePayment : string.IsNullOrWhiteSpace(CashReceivedText) ? 0m : CashReceived,
                DiscountAmount = GetRequestedManualDiscount(),
                DiscountSettings = BuildRetailPaymentSettings(_settings),
                CategoryDiscountSettings = _categoryDiscountSettings,
                IsDebtSale = IsDebtSale,
                DueDate = IsDebtSale ? DebtDueDate : null,
                DebtNote = IsDebtSale ? DebtNote : string.Empty,
                CreatedBy = (UserSession.Instance.CurrentUser?.Id ?? 0).ToString(CultureInfo.InvariantCulture),
                AllowNegativeStock = _settings.AllowNegativeInventorySale
            };

            // Only lines with a product id and a positive quantity become inventory movements,
            // though every line counts toward SubTotal.
            foreach (var line in Lines.Where(line => !string.IsNullOrWhiteSpace(line.ProductId) && line.Quantity > 0))
            {
                request.InventoryLines.Add(new RetailVariantMovementInput(line.ProductId, line.Quantity, line.UnitPrice, line.VariantId));
            }

            var paymentResult = await _retailSettlementService.CompleteSaleAsync(request);
            _lastPaymentResult = paymentResult;
            // Set before income recording and printing, so the print that follows is forced past
            // the facade's duplicate check.
            WasPaid = true;

            // Income recording has its own try, so a failure here neither undoes the completed
            // sale nor skips printing.
            try
            {
                var userId = UserSession.Instance.CurrentUser?.Id ?? 0;
                // Skipped when nothing was collected, for example a debt sale with no advance.
                if (paymentResult.PaidAmount > 0.01m)
                {
                    _paymentService.RecordIncome(
                        $"Thu tiền {TableName} - {DateTime.Now:dd/MM HH:mm}",
                        paymentResult.PaidAmount,
                        userId);
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = "Đơn đã thanh toán, nhưng ghi thu thất bại: " + ex.Message;
            }

            if (PrintAfterPayment)
            {
                var printed = await TryPrintBillAsync(notifyWhenMissingConfig: true);
                // The warning box appears only when printing failed and left a message, so the
                // failure is visible even if the dialog is closed next.
                if (!printed && !string.IsNullOrWhiteSpace(ErrorMessage))
                {
                    System.Windows.MessageBox.Show(
                        ErrorMessage,
                        "WelmeDex - In hóa đơn",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }
            }

            // Reached even after income or print failures; a settlement exception jumps to the
            // catch and skips this.
            PaymentCompleted?.Invoke();
        }
        catch (Exception ex)
        {
            // Clears WasPaid and leaves PaymentCompleted unraised, so the screen stays open
            // showing the error.
            WasPaid = false;
            ErrorMessage = "Lỗi xử lý thanh toán: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => PaymentCompleted?.Invoke();

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmAndPrint()
    {
        // The flag stays set after the call, so it also decides printing for a later plain
        // Confirm.
        PrintAfterPayment = true;
        await Confirm();
    }

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task ConfirmWithoutPrint()
    {
        PrintAfterPayment = false;
        await Confirm();
    }

    [RelayCommand]
    private async Task PrintTrial()
    {
        ErrorMessage = string.Empty;
        await TryPrintBillAsync(notifyWhenMissingConfig: true);
    }

    /// <summary>
    /// Switching to percent with a value over 100 clamps it to 100 and returns, because that
    /// assignment reruns OnDiscountInputChanged, which syncs the text and refreshes the preview
    /// itself.
    /// </summary>
    partial void OnIsPercentDiscountChanged(bool value)
    {
        if (value && DiscountInput > 100m)
        {
            DiscountInput = 100m;
            return;
        }

        // Otherwise the same number now means something else, so the text is re-normalized and the
        // totals are re-announced.
        var normalized = FormatMoneyInput(DiscountInput);
        if (!string.Equals(DiscountInputText, normalized, StringComparison.Ordinal))
        {
            _syncDiscountText = true;
            DiscountInputText = normalized;
            _syncDiscountText = false;
        }

        OnDiscountPreviewChanged();
    }

    partial void OnDiscountInputChanged(decimal value)
    {
        // Assigning 100 re-enters this hook, which does the text sync and preview, so the outer
        // call stops here to avoid doing both twice.
        if (IsPercentDiscount && value > 100m)
        {
            DiscountInput = 100m;
            return;
        }

        if (_syncDiscountText)
        {
            return;
        }

        var normalized = FormatMoneyInput(value);
        if (!string.Equals(DiscountInputText, normalized, StringComparison.Ordinal))
        {
            _syncDiscountText = true;
            DiscountInputText = normalized;
            _syncDiscountText = false;
        }

        OnDiscountPreviewChanged();
    }

    /// <summary>
    /// Parses typed discount text and drives the number, mode and displayed text from it.
    /// </summary>
    partial void OnDiscountInputTextChanged(string value)
    {
        if (_syncDiscountText)
        {
            return;
        }

        var parsed = ParseMoneyInput(value);
        // A typed value over 100 in percent mode is taken as an amount. The mode is switched
        // before DiscountInput is assigned, so OnDiscountInputChanged doesn't clamp it. Example:
        // typing 150000 turns percent mode off, then sets DiscountInput to 150000.
        if (IsPercentDiscount && parsed > 100m)
        {
            IsPercentDiscount = false;
        }

        // This assignment runs OnDiscountInputChanged, which rewrites the text from the number
        // under the sync flag.
        if (parsed != DiscountInput)
        {
            DiscountInput = parsed;
        }

        // The final comparison is made against the text as typed, so the box always ends up
        // showing the formatted form of what was parsed.
        var normalized = FormatMoneyInput(parsed);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            _syncDiscountText = true;
            DiscountInputText = normalized;
            _syncDiscountText = false;
        }

        OnDiscountPreviewChanged();
    }

    partial void OnCashReceivedChanged(decimal value)
    {
        if (_syncCashText)
        {
            return;
        }

        // Zero or less shows as an empty box rather than a formatted zero.
        var normalized = value <= 0m ? string.Empty : FormatMoneyInput(value);
        if (!string.Equals(CashReceivedText, normalized, StringComparison.Ordinal))
        {
            _syncCashText = true;
            CashReceivedText = normalized;
            _syncCashText = false;
        }
    }

    partial void OnCashReceivedTextChanged(string value)
    {
        if (_syncCashText)
        {
            return;
        }

        // Assigning the parsed value runs OnCashReceivedChanged, which writes normalized text
        // under the sync flag; the check below then compares against the text as typed.
        var parsed = ParseMoneyInput(value);
        if (parsed != CashReceived)
        {
            CashReceived = parsed;
        }

        var normalized = parsed <= 0m ? string.Empty : FormatMoneyInput(parsed);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            _syncCashText = true;
            CashReceivedText = normalized;
            _syncCashText = false;
        }
    }

    /// <summary>
    /// Toggling either way clears the advance and the note. Turning debt on defaults the due date
    /// to seven days from today, and turning it off clears it.
    /// </summary>
    partial void OnIsDebtSaleChanged(bool value)
    {
        AdvancePayment = 0m;
        AdvancePaymentText = string.Empty;
        DebtDueDate = value ? DateTime.Today.AddDays(7) : null;
        DebtNote = string.Empty;
        OnPropertyChanged(nameof(IsFullPayment));
        OnPropertyChanged(nameof(DebtRemaining));
        OnPropertyChanged(nameof(DebtRemainingDisplay));
        OnPropertyChanged(nameof(CanConfirm));
    }

    /// <summary>
    /// Same number-to-text sync as cash received, with its own flag so the two pairs never block
    /// each other.
    /// </summary>
    partial void OnAdvancePaymentChanged(decimal value)
    {
        if (_syncAdvancePaymentText)
        {
            return;
        }

        var normalized = value <= 0m ? string.Empty : FormatMoneyInput(value);
        if (!string.Equals(AdvancePaymentText, normalized, StringComparison.Ordinal))
        {
            _syncAdvancePaymentText = true;
            AdvancePaymentText = normalized;
            _syncAdvancePaymentText = false;
        }
    }

    /// <summary>
    /// Mirrors OnCashReceivedTextChanged for the advance payment box.
    /// </summary>
    partial void OnAdvancePaymentTextChanged(string value)
    {
        if (_syncAdvancePaymentText)
        {
            return;
        }

        var parsed = ParseMoneyInput(value);
        if (parsed != AdvancePayment)
        {
            AdvancePayment = parsed;
        }

        var normalized = parsed <= 0m ? string.Empty : FormatMoneyInput(parsed);
        if (!string.Equals(value, normalized, StringComparison.Ordinal))
        {
            _syncAdvancePaymentText = true;
            AdvancePaymentText = normalized;
            _syncAdvancePaymentText = false;
        }
    }

    private static decimal ParseMoneyInput(string input)
    {
        return MoneyFormatter.Parse(input);
    }

    /// <summary>
    /// Negative values are formatted as 0, so the text box never shows a negative amount.
    /// </summary>
    private static string FormatMoneyInput(decimal value)
    {
        return MoneyFormatter.FormatNumber(value < 0 ? 0 : value);
    }

    /// <summary>
    /// Copies the shop settings for the settlement request but forces inventory management and the
    /// three per-category flags to false; the loaded settings object itself is left unchanged.
    /// </summary>
    private static ShopSettings BuildRetailPaymentSettings(ShopSettings source)
    {
        return new ShopSettings
        {
            ShopName = source.ShopName,
            ShopAddress = source.ShopAddress,
            ShopPhone = source.ShopPhone,
            LogoPath = source.LogoPath,
            TaxCode = source.TaxCode,
            WifiPassword = source.WifiPassword,
            AutoPrintAfterPayment = source.AutoPrintAfterPayment,
            PhoneOrderEnabled = source.PhoneOrderEnabled,
            InventoryManagementEnabled = false,
            AllowNegativeInventorySale = source.AllowNegativeInventorySale,
            VatPercent = source.VatPercent,
            DefaultGuestName = source.DefaultGuestName,
            AllowDiscount = source.AllowDiscount,
            DefaultDiscountPercent = source.DefaultDiscountPercent,
            MaxDiscountPercent = source.MaxDiscountPercent,
            CategoryDiscountEnabled = source.CategoryDiscountEnabled,
            CategoryDiscountPercent = source.CategoryDiscountPercent,
            CategoryDiscountFood = false,
            CategoryDiscountDrink = false,
            CategoryDiscountOther = false,
            CategoryDiscountStartDate = source.CategoryDiscountStartDate,
            CategoryDiscountEndDate = source.CategoryDiscountEndDate,
            CategoryDiscountNote = source.CategoryDiscountNote
        };
    }

    /// <summary>
    /// In category mode, manual input is ignored. In amount mode, the input is returned unclamped.
    /// In percent mode it is clamped and rounded half away from zero: 10% of 155,000 gives 15,500,
    /// and 12.5% of 99,999 (12,499.875) gives 12,500.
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

        var percent = Math.Clamp(DiscountInput, 0m, 100m);
        return Math.Round(SubTotal * percent / 100m, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Announces the computed values the attributes don't cover after a change made in a hook,
    /// including DiscountModeDisplay, and refreshes the three commands' enabled state.
    /// </summary>
    private void OnDiscountPreviewChanged()
    {
        OnPropertyChanged(nameof(ActualDiscount));
        OnPropertyChanged(nameof(FinalTotal));
        OnPropertyChanged(nameof(FinalTotalDisplay));
        OnPropertyChanged(nameof(DiscountDisplay));
        OnPropertyChanged(nameof(ChangeDisplay));
        OnPropertyChanged(nameof(CanConfirm));
        OnPropertyChanged(nameof(DiscountModeDisplay));
        ConfirmCommand.NotifyCanExecuteChanged();
        ConfirmAndPrintCommand.NotifyCanExecuteChanged();
        ConfirmWithoutPrintCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Reports print failure by returning false and setting ErrorMessage instead of throwing, so
    /// Confirm can still finish and raise PaymentCompleted.
    /// </summary>
    private async Task<bool> TryPrintBillAsync(bool notifyWhenMissingConfig = false)
    {
        try
        {
            var printContext = BuildPrintContext();

            // The paid bill is forced past the facade's duplicate window, which a provisional
            // print just before payment would otherwise trip.
            await _printServiceFacade.PrintBillAsync(new PrintOrderRequest(_order.Id, printContext, Force: WasPaid));
            return true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Đã thanh toán nhưng in bill thất bại: " + ex.Message;
            return false;
        }
    }

    private PrintContext BuildPrintContext()
    {
        // Shop details are reloaded from the store at print time rather than taken from the copy
        // loaded in the constructor.
        var shopSettings = App.GetService<ShopSettingsStore>().Load();
        var discount = CurrentDiscount;

        return new PrintContext
        {
            ShopName = shopSettings.ShopName,
            ShopAddress = shopSettings.ShopAddress,
            ShopPhone = shopSettings.ShopPhone,
            TaxCode = shopSettings.TaxCode,
            WifiPassword = shopSettings.WifiPassword,
            LogoPath = shopSettings.LogoPath,
            CustomerName = _customerName,
            CustomerAddress = _customerAddress,
            CustomerPhone = _customerPhone,
            OrderNote = _orderNote,
            TableName = TableName,
            OrderId = Order.Id,
            OrderDate = Order.CreatedAt,
            Cashier = UserSession.Instance.CurrentUser?.DisplayName ?? string.Empty,
            Total = _lastPaymentResult?.Total ?? discount.Total,
            Subtotal = _lastPaymentResult?.Subtotal ?? discount.Subtotal,
            Discount = _lastPaymentResult?.DiscountAmount ?? discount.DiscountAmount,
            DiscountNote = _lastPaymentResult?.DiscountNote ?? discount.DiscountNote,
            Items = OrderLines.Select(line => new PrintLineItem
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
}
