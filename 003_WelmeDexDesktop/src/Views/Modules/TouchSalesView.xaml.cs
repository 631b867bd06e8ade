/*
 * Code-behind for the sales screen: it listens to whichever SalesViewModel is its DataContext and
 * answers that view model's request events by opening modal dialogs owned by the host window,
 * returning the user's choice where the event expects one. ErrorMessage changes become a deferred
 * notification dialog, and two fields stop the same text from showing twice or a second dialog
 * from stacking. Order-line quantity boxes are filtered while typing and pasting, then committed
 * on Enter or lost focus through SetLineQuantityAsync.
 */
using System.ComponentModel;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using WelmeDex.Core.Formatting;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Desktop.Views;
using WelmeDex.Desktop.Views.Common;

namespace WelmeDex.Desktop.Views.Modules;

public partial class TouchSalesView : UserControl
{
    /// <summary>
    /// Re-entrancy guard: true while an error notification is open, so further ShowErrorMessage
    /// calls return without showing another dialog.
    /// </summary>
    private bool _isShowingErrorDialog;
    /// <summary>
    /// Trimmed text of the last error shown; identical ErrorMessage changes are ignored until this
    /// is reset to empty once the view model's message is blank.
    /// </summary>
    private string _lastShownErrorMessage = string.Empty;

    public TouchSalesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Detaches every handler from the previous SalesViewModel before attaching the same set to the
    /// new one, so a replaced view model can no longer open dialogs here.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is SalesViewModel oldVm)
        {
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
            oldVm.PaymentWindowRequested -= OnPaymentWindowRequested;
            oldVm.PartialPaymentWindowRequested -= OnPartialPaymentWindowRequested;
            oldVm.CancelTableConfirmationRequested -= OnCancelTableConfirmationRequested;
            oldVm.TargetTableSelectionRequested -= OnTargetTableSelectionRequested;
            oldVm.CupLabelReprintPromptRequested -= OnCupLabelReprintPromptRequested;
            oldVm.CupLabelPrintSelectionRequested -= OnCupLabelPrintSelectionRequested;
            oldVm.KitchenCancelPrintRequested -= OnKitchenCancelPrintRequested;
            oldVm.KitchenCancelPrintFailureRequested -= OnKitchenCancelPrintFailureRequested;
        }

        if (e.NewValue is SalesViewModel newVm)
        {
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            newVm.PaymentWindowRequested += OnPaymentWindowRequested;
            newVm.PartialPaymentWindowRequested += OnPartialPaymentWindowRequested;
            newVm.CancelTableConfirmationRequested += OnCancelTableConfirmationRequested;
            newVm.TargetTableSelectionRequested += OnTargetTableSelectionRequested;
            newVm.CupLabelReprintPromptRequested += OnCupLabelReprintPromptRequested;
            newVm.CupLabelPrintSelectionRequested += OnCupLabelPrintSelectionRequested;
            newVm.KitchenCancelPrintRequested += OnKitchenCancelPrintRequested;
            newVm.KitchenCancelPrintFailureRequested += OnKitchenCancelPrintFailureRequested;
        }
    }

    /// <summary>Mở cửa sổ thanh toán modal khi VM yêu cầu.</summary>
    private void OnPaymentWindowRequested(PaymentViewModel paymentVm)
    {
        // Failures while building or showing the payment window are reported as a notification
        // instead of escaping into the view model code that raised the event.
        try
        {
            var win = new PaymentView(paymentVm)
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowNotification("BK POS - Thông báo", "Không thể mở cửa sổ thanh toán:\n" + ex.Message);
        }
    }

    /// <summary>Mở cửa sổ thanh toán một phần khi VM yêu cầu.</summary>
    private void OnPartialPaymentWindowRequested(PartialPaymentViewModel paymentVm)
    {
        try
        {
            var win = new PartialPaymentView(paymentVm)
            {
                Owner = Window.GetWindow(this)
            };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowNotification("BK POS - Thông báo", "Không thể mở cửa sổ thanh toán một phần:\n" + ex.Message);
        }
    }

    /// <summary>
    /// ShowDialog returns null or false when the dialog is not confirmed; both count as no.
    /// </summary>
    private bool OnCancelTableConfirmationRequested()
    {
        var dialog = new ConfirmActionDialog("Xác nhận hủy bàn", "Bàn đã gọi món nếu hủy bàn sẽ hủy toàn bộ món đã order")
        {
            Owner = Window.GetWindow(this)
        };
        return dialog.ShowDialog() == true;
    }

    private TableTransferTargetOption OnTargetTableSelectionRequested(
        string title,
        string message,
        IReadOnlyList<TableTransferTargetOption> options)
    {
        var dialog = new TableTransferDialog(title, message, options)
        {
            Owner = Window.GetWindow(this)
        };

        // null tells the caller that no target table was chosen.
        return dialog.ShowDialog() == true ? dialog.SelectedOption : null;
    }

    private bool OnCupLabelReprintPromptRequested(string message)
    {
        // Returns the reprint choice from AppChoiceDialog.Show, passing null where the
        // kitchen-cancel prompts pass button brushes.
        return AppChoiceDialog.Show(
            Window.GetWindow(this),
            "BK POS - Thông báo",
            message,
            "In lại",
            "Đóng",
            null,
            null,
            MaterialDesignThemes.Wpf.PackIconKind.Printer,
            MaterialDesignThemes.Wpf.PackIconKind.Warning);
    }

    private CupLabelPrintSelectionResult OnCupLabelPrintSelectionRequested(
        CupLabelPrintSelectionRequest request)
    {
        var dialog = new CupLabelPrintSelectionDialog(request)
        {
            Owner = Window.GetWindow(this)
        };

        // A null result means the selection dialog was not confirmed.
        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    private SalesViewModel.KitchenCancelPrintDecision OnKitchenCancelPrintRequested(
        SalesViewModel.KitchenCancelPrintRequest request)
    {
        // Lists at most eight lines; with 11 lines, the first 8 are shown and one extra line says
        // 3 more remain.
        var itemSummary = string.Join("\n", request.Lines.Take(8).Select(line =>
            $"- {line.ProductName} x{line.QuantityDisplay}"));
        if (request.Lines.Count > 8)
            itemSummary += $"\n... và {request.Lines.Count - 8} món khác";

        var choice = AppChoiceDialog.ShowChoice(
            Window.GetWindow(this),
            "BK POS - In hủy món",
            "Các món này đã in bar/bếp và sắp bị hủy.\n" +
            "Bấm Đồng ý để in phiếu HỦY MÓN xuống bếp.\n" +
            "Bấm Hủy để tiếp tục mà không in.\n\n" + itemSummary,
            "Đồng ý",
            "Hủy",
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)),
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
            MaterialDesignThemes.Wpf.PackIconKind.Printer,
            MaterialDesignThemes.Wpf.PackIconKind.Warning);

        // Primary prints the cancel ticket and Secondary continues without printing; any other
        // result cancels the whole operation.
        return choice switch
        {
            AppChoiceDialogResult.Primary => SalesViewModel.KitchenCancelPrintDecision.PrintCancelTicket,
            AppChoiceDialogResult.Secondary => SalesViewModel.KitchenCancelPrintDecision.ContinueWithoutPrint,
            _ => SalesViewModel.KitchenCancelPrintDecision.CancelOperation,
        };
    }

    /// <summary>
    /// True lets the caller go on cancelling items even though the kitchen cancel ticket did not
    /// print.
    /// </summary>
    private bool OnKitchenCancelPrintFailureRequested(string message)
    {
        return AppChoiceDialog.Show(
            Window.GetWindow(this),
            "BK POS - Lỗi in hủy món",
            "Không in được phiếu hủy món xuống bếp:\n" + message + "\n\n" +
            "Bấm Đồng ý để tiếp tục hủy món mà không in.",
            "Đồng ý",
            "Hủy",
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)),
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
            MaterialDesignThemes.Wpf.PackIconKind.Printer,
            MaterialDesignThemes.Wpf.PackIconKind.Warning);
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only ErrorMessage changes matter; all other view model properties are ignored.
        if (e.PropertyName != nameof(SalesViewModel.ErrorMessage))
            return;

        if (sender is not SalesViewModel vm)
            return;

        // Blank text, including the empty string written back after a notification, and a repeat
        // of the message already shown are both skipped.
        var message = vm.ErrorMessage?.Trim();
        if (string.IsNullOrWhiteSpace(message) || message == _lastShownErrorMessage)
            return;

        // Queued at Background priority so the dialog opens after the current property change and
        // higher-priority dispatcher work finish, not inside the view model's setter.
        Dispatcher.BeginInvoke(
            new Action(() => ShowErrorMessage(vm, message)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ShowErrorMessage(SalesViewModel vm, string message)
    {
        // Several queued calls can arrive; the guard lets only one notification be open at a time.
        if (_isShowingErrorDialog || string.IsNullOrWhiteSpace(message))
            return;

        try
        {
            _isShowingErrorDialog = true;
            _lastShownErrorMessage = message;
            ShowNotification("BK POS - Thông báo", message);
            // ErrorMessage is cleared only if it still holds exactly this text, so a newer error
            // set meanwhile stays; clearing it raises PropertyChanged again, which the blank check
            // skips.
            if (vm.ErrorMessage == message)
                vm.ErrorMessage = string.Empty;
        }
        finally
        {
            _isShowingErrorDialog = false;
            // Forgetting the last message once the error is blank lets the same text be shown
            // again the next time it is set.
            if (string.IsNullOrWhiteSpace(vm.ErrorMessage))
                _lastShownErrorMessage = string.Empty;
        }
    }

    private void ShowNotification(string title, string message)
    {
        AppNotificationDialog.Show(Window.GetWindow(this), title, message);
    }

    /// <summary>
    /// Boxes bound to an order line use the shared quantity rule; a box with any other DataContext
    /// accepts digits only.
    /// </summary>
    private void OrderQuantityTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is TextBox textBox &&
            textBox.DataContext is OrderLineViewModel line)
        {
            e.Handled = !IsQuantityTextAllowed(textBox, e.Text, line.AllowDecimalQuantity);
            return;
        }

        e.Handled = e.Text.Any(ch => !char.IsDigit(ch));
    }

    /// <summary>
    /// Pasting uses the same rule as typing: non-text data, a box not bound to an order line, or
    /// text that would break the rule cancels the paste.
    /// </summary>
    private void OrderQuantityTextBox_OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        if (sender is not TextBox textBox ||
            textBox.DataContext is not OrderLineViewModel line)
        {
            e.CancelCommand();
            return;
        }

        var text = e.SourceDataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        if (!IsQuantityTextAllowed(textBox, text, line.AllowDecimalQuantity))
            e.CancelCommand();
    }

    /// <summary>
    /// Enter commits and then drops keyboard focus; marking the key handled keeps it from reaching
    /// other handlers.
    /// </summary>
    private async void OrderQuantityTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await CommitOrderQuantityAsync(textBox);
            Keyboard.ClearFocus();
        }
        else if (e.Key == Key.Escape)
        {
            if (textBox.DataContext is OrderLineViewModel line)
            {
                e.Handled = true;
                // Escape discards the typed text by restoring the line's displayed quantity.
                textBox.Text = line.QuantityDisplay;
                Keyboard.ClearFocus();
            }
        }
    }

    /// <summary>
    /// Leaving the box also commits, so an edit is applied even without pressing Enter.
    /// </summary>
    private async void OrderQuantityTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
            await CommitOrderQuantityAsync(textBox);
    }

    /// <summary>
    /// Either reverts the box and reports through ErrorMessage, which reaches the user via the
    /// notification path above, or sends the parsed quantity to SetLineQuantityAsync.
    /// </summary>
    private async Task CommitOrderQuantityAsync(TextBox textBox)
    {
        if (DataContext is not SalesViewModel vm || textBox.DataContext is not OrderLineViewModel line)
            return;

        var raw = textBox.Text.Trim();
        var quantity = MoneyFormatter.ParseQuantity(raw);
        // Blank text or a value of zero or below reverts the box to the line's current quantity.
        if (string.IsNullOrWhiteSpace(raw) || quantity <= 0)
        {
            textBox.Text = line.QuantityDisplay;
            vm.ErrorMessage = "Số lượng phải lớn hơn 0.";
            return;
        }

        // For integer-only units a value such as 1.5 fails because Truncate gives 1, while 2.0
        // passes.
        if (!line.AllowDecimalQuantity && quantity != decimal.Truncate(quantity))
        {
            textBox.Text = line.QuantityDisplay;
            vm.ErrorMessage = "Đơn vị này chỉ cho phép nhập số nguyên.";
            return;
        }

        await vm.SetLineQuantityAsync(line, quantity);
        // Refreshed from QuantityDisplay after the update, so the box shows whatever quantity the
        // view model ended with.
        textBox.Text = line.QuantityDisplay;
    }

    /// <summary>
    /// Decides whether inserting input would keep the box valid; typing and pasting both use it,
    /// and empty input is always allowed.
    /// </summary>
    private static bool IsQuantityTextAllowed(TextBox textBox, string input, bool allowDecimal)
    {
        if (string.IsNullOrEmpty(input))
            return true;

        // Rejects any character other than digits, plus '.' and ',' when decimals are allowed.
        if (input.Any(ch => !char.IsDigit(ch) && (!allowDecimal || (ch != '.' && ch != ','))))
            return false;

        if (!allowDecimal)
            return input.All(char.IsDigit);

        var currentText = textBox.Text ?? string.Empty;
        // Selection values are clamped to the text length so Remove and Insert below stay in
        // range.
        var selectionStart = Math.Max(0, Math.Min(textBox.SelectionStart, currentText.Length));
        var selectionLength = Math.Max(0, Math.Min(
            textBox.SelectionLength,
            currentText.Length - selectionStart));
        // Builds the text as it would look after the input replaces the selection; '1.5' with the
        // caret at the end and ',' typed becomes '1.5,', which is rejected.
        var candidateText = currentText
            .Remove(selectionStart, selectionLength)
            .Insert(selectionStart, input);
        // '.' and ',' are counted together, so at most one separator of either kind is allowed.
        var separatorCount = candidateText.Count(ch => ch == '.' || ch == ',');
        return separatorCount <= 1;
    }
}
