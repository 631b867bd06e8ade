/*
 * Code-behind for a sales screen. It sizes the panel columns, table tiles and product cards from
 * the control's width, and keeps a separate ScrollBar in step with the table list's ScrollViewer.
 * It turns the view model's request events into modal dialogs and checks inline quantity and price
 * edits on order lines before passing them to the view model. Layout is forced on Loaded, rerun on
 * size changes, and rerun by the table scroll handler when the scroll gutter appears or
 * disappears. Error messages set on the view model are shown once through the Dispatcher and then
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using WelmeDex.Core.Formatting;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Desktop.Views.Common;

namespace WelmeDex.Desktop.Views.Modules;

public partial class SalesView : UserControl
{
    /// <summary>
    /// Width given to the table list's scroll bar column, but only while the table list overflows.
    /// Otherwise that column is 0 wide.
    /// </summary>
    private const double TableListScrollBarGutter = 18;
    private const double ProductCategoryScrollBarGutter = 18;
    /// <summary>
    /// Besides the category buttons, this 16 px inset is also used for the table text width and as
    /// the lowest SmallChange of the table scroll bar.
    /// </summary>
    private const double ProductCategoryHorizontalMargin = 16;
    private const double ProductCategoryButtonHorizontalPadding = 20;

    /// <summary>
    /// Every size below is a dependency property with a private setter, so bindings see each
    /// change. The registered defaults hold only until the first ApplyResponsiveLayout pass
    /// replaces them.
    /// </summary>
    public static readonly DependencyProperty TableTileWidthProperty =
        DependencyProperty.Register(nameof(TableTileWidth), typeof(double), typeof(SalesView), new PropertyMetadata(112d));
    public static readonly DependencyProperty TableTileHeightProperty =
        DependencyProperty.Register(nameof(TableTileHeight), typeof(double), typeof(SalesView), new PropertyMetadata(96d));
    public static readonly DependencyProperty TableTextMaxWidthProperty =
        DependencyProperty.Register(nameof(TableTextMaxWidth), typeof(double), typeof(SalesView), new PropertyMetadata(96d));
    public static readonly DependencyProperty ProductCategoryButtonWidthProperty =
        DependencyProperty.Register(nameof(ProductCategoryButtonWidth), typeof(double), typeof(SalesView), new PropertyMetadata(104d));
    public static readonly DependencyProperty ProductCategoryTextMaxWidthProperty =
        DependencyProperty.Register(nameof(ProductCategoryTextMaxWidth), typeof(double), typeof(SalesView), new PropertyMetadata(92d));
    public static readonly DependencyProperty ProductCardWidthProperty =
        DependencyProperty.Register(nameof(ProductCardWidth), typeof(double), typeof(SalesView), new PropertyMetadata(132d));
    public static readonly DependencyProperty ProductCardHeightProperty =
        DependencyProperty.Register(nameof(ProductCardHeight), typeof(double), typeof(SalesView), new PropertyMetadata(96d));
    public static readonly DependencyProperty ProductTextMaxWidthProperty =
        DependencyProperty.Register(nameof(ProductTextMaxWidth), typeof(double), typeof(SalesView), new PropertyMetadata(120d));

    public double TableTileWidth
    {
        get => (double)GetValue(TableTileWidthProperty);
        private set => SetValue(TableTileWidthProperty, value);
    }

    public double TableTileHeight
    {
        get => (double)GetValue(TableTileHeightProperty);
        private set => SetValue(TableTileHeightProperty, value);
    }

    public double TableTextMaxWidth
    {
        get => (double)GetValue(TableTextMaxWidthProperty);
        private set => SetValue(TableTextMaxWidthProperty, value);
    }

    public double ProductCategoryButtonWidth
    {
        get => (double)GetValue(ProductCategoryButtonWidthProperty);
        private set => SetValue(ProductCategoryButtonWidthProperty, value);
    }

    public double ProductCategoryTextMaxWidth
    {
        get => (double)GetValue(ProductCategoryTextMaxWidthProperty);
        private set => SetValue(ProductCategoryTextMaxWidthProperty, value);
    }

    public double ProductCardWidth
    {
        get => (double)GetValue(ProductCardWidthProperty);
        private set => SetValue(ProductCardWidthProperty, value);
    }

    public double ProductCardHeight
    {
        get => (double)GetValue(ProductCardHeightProperty);
        private set => SetValue(ProductCardHeightProperty, value);
    }

    public double ProductTextMaxWidth
    {
        get => (double)GetValue(ProductTextMaxWidthProperty);
        private set => SetValue(ProductTextMaxWidthProperty, value);
    }

    /// <summary>
    /// True while ShowErrorMessage runs, so a second deferred call cannot open another notification
    /// on top of it.
    /// </summary>
    private bool _isShowingErrorDialog;
    /// <summary>
    /// Trimmed text of the error last shown. A message equal to it is skipped until the view
    /// model's ErrorMessage becomes blank again.
    /// </summary>
    private string _lastShownErrorMessage = string.Empty;
    /// <summary>
    /// Set while OnTableScrollChanged writes to the ScrollBar, so the ValueChanged that this raises
    /// is not sent back to the ScrollViewer.
    /// </summary>
    private bool _isSyncingTableScrollBar;
    /// <summary>
    /// Width used by the last layout pass. Later widths that differ by less than 1 px are ignored
    /// unless forced.
    /// </summary>
    private double _lastResponsiveWidth;
    /// <summary>
    /// Current width of the table scroll gutter, either 0 or TableListScrollBarGutter. It is
    /// subtracted when sizing the table tiles.
    /// </summary>
    private double _tableScrollBarGutterWidth;

    public SalesView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // Forced so that a reload at the same width as the last pass still reapplies the sizes.
        Loaded += (_, _) => ApplyResponsiveLayout(ActualWidth, force: true);
    }

    /// <summary>
    /// Takes the new width from the size-change event itself, because ActualWidth may not match it
    /// yet inside the handler.
    /// </summary>
    private void OnSalesLayoutSizeChanged(object sender, SizeChangedEventArgs e)
        => ApplyResponsiveLayout(e.NewSize.Width);

    private void ApplyResponsiveLayout(double availableWidth, bool force = false)
    {
        // Widths under 600 keep the previous sizes untouched. Breakpoints: narrow below 1180,
        // compact below 980, so compact is always narrow too.
        if (availableWidth < 600 || (!force && Math.Abs(availableWidth - _lastResponsiveWidth) < 1))
            return;

        _lastResponsiveWidth = availableWidth;
        var narrow = availableWidth < 1180;
        var compact = availableWidth < 980;

        // Example at 1400: not narrow, 1400 × 0.18 = 252, capped at 248 because width > 1320. The
        // zone is 248 × 0.32 = 79.36, clamped to 74. The tile area is 248 − 74 − 26 − 0 = 148,
        // which becomes the tile width.
        var tablePanelWidth = Clamp(availableWidth * (narrow ? 0.16 : 0.18),
            compact ? 150 : narrow ? 164 : 196,
            availableWidth > 1320 ? 248 : narrow ? 210 : 226);

        var zoneWidth = Clamp(tablePanelWidth * 0.32, narrow ? 58 : 64, 74);

        // Phải dành cả phần đệm của List + dải ScrollBar + cột khu vực.
        var tileAreaWidth = Math.Max(88, tablePanelWidth - zoneWidth - 26 - _tableScrollBarGutterWidth);
        TablePanelColumn.Width = new GridLength(tablePanelWidth);
        TableZoneColumn.Width = new GridLength(zoneWidth);
        // The lower bound (88 or 104) applies even when tileAreaWidth is smaller, so the tile
        // width can be larger than the space worked out above.
        TableTileWidth = Clamp(tileAreaWidth, narrow ? 88 : 104, 158);
        TableTileHeight = narrow ? 86 : 94;
        TableTextMaxWidth = Math.Max(74, TableTileWidth - ProductCategoryHorizontalMargin);

        // Everything right of the table panel is split between the product and order panels. At
        // 1400: remaining is 1152, product is 1152 × 0.46 = 529.92 and order is 622.08, which
        // already meets the 620 minimum.
        var remainingWidth = Math.Max(0, availableWidth - tablePanelWidth);
        var productPanelWidth = Clamp(remainingWidth * (narrow ? 0.40 : 0.46),
            compact ? 240 : narrow ? 300 : 410,
            620);
        var orderPanelWidth = remainingWidth - productPanelWidth;

        var minimumOrderWidth = compact ? 520 : narrow ? 560 : 620;
        // Example at 900 (compact): the table panel is 150 and remaining is 750. Product starts at
        // 300, leaving 450 for the order, which is below 520. The order then becomes min(520, 750
        // × 0.62 = 465) = 465.
        if (orderPanelWidth < minimumOrderWidth)
        {
            orderPanelWidth = Math.Min(minimumOrderWidth, remainingWidth * 0.62);
            productPanelWidth = Math.Max(compact ? 220 : 260, remainingWidth - orderPanelWidth);
        }

        // Product width is always recalculated as whatever the order panel leaves, so the two
        // columns add up to remainingWidth. At 900 this gives 285.
        productPanelWidth = remainingWidth - orderPanelWidth;

        var minimumProductWidth = compact ? 200 : 240;
        // If the product panel is still under its minimum, it gets at most 48% of the remainder.
        // The order panel takes the rest and is never below 0.
        if (productPanelWidth < minimumProductWidth && remainingWidth > 0)
        {
            productPanelWidth = Math.Min(minimumProductWidth, remainingWidth * 0.48);
            orderPanelWidth = Math.Max(0, remainingWidth - productPanelWidth);
        }

        OrderPanelColumn.Width = new GridLength(orderPanelWidth);
        ProductPanelColumn.Width = new GridLength(productPanelWidth);

        var availableProductWidth = ProductPanelColumn.Width.Value;
        // Continuing at 1400: category = 529.92 × 0.26 = 137.78, within 122..148. The button width
        // is 137.78 − 16 − 18 = 103.78 and the text width is 83.78.
        var categoryWidth = Clamp(availableProductWidth * 0.26,
            compact ? 92 : narrow ? 104 : 122,
            148);
        ProductCategoryColumn.Width = new GridLength(categoryWidth);
        ProductCategoryButtonWidth = Math.Max(78, categoryWidth - ProductCategoryHorizontalMargin - ProductCategoryScrollBarGutter);
        ProductCategoryTextMaxWidth = Math.Max(58, ProductCategoryButtonWidth - ProductCategoryButtonHorizontalPadding);

        // 18 px is held back beside the category column. The card grid has 3 columns from 420 px,
        // 2 from 228 px, otherwise 1. Each card gives up an 8 px gap.
        var productAreaWidth = Math.Max(120, availableProductWidth - categoryWidth - 18);
        var columns = productAreaWidth >= 420 ? 3 : productAreaWidth >= 228 ? 2 : 1;
        const double productCardGap = 8;
        // At 1400: area = 529.92 − 137.78 − 18 = 374.14, which gives 2 columns. floor((374.14 −
        // 16) / 2) = 179, clamped to 176.
        ProductCardWidth = Math.Floor((productAreaWidth - columns * productCardGap) / columns);
        ProductCardWidth = Clamp(ProductCardWidth, columns == 1 ? 104 : 102, columns >= 3 ? 150 : 176);
        ProductCardHeight = compact ? 82 : narrow ? 86 : 96;
        ProductTextMaxWidth = Math.Max(88, ProductCardWidth - 14);
    }

    /// <summary>
    /// Math.Max is applied last, so when min is greater than max the result is min.
    /// </summary>
    private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

    /// <summary>
    /// Copies the ScrollViewer's extent, viewport and offset into the external ScrollBar, and adds
    /// or removes the gutter column when overflow starts or stops.
    /// </summary>
    private void OnTableScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (TableScrollBar is null) return;

        _isSyncingTableScrollBar = true;
        try
        {
            var maximumOffset = Math.Max(0, e.ExtentHeight - e.ViewportHeight);
            var requiredGutterWidth = maximumOffset > 0 ? TableListScrollBarGutter : 0;

            // Chiều ngang của ColumnDefinition kéo theo ItemsPresenter/WrapPanel.
            // Trước khi rewrap tile để tránh nội dung chạy vào dải scroll và cắt viền phải.
            if (Math.Abs(_tableScrollBarGutterWidth - requiredGutterWidth) > 0.1)
            {
                // A forced relayout at the same width can rewrap the tiles and raise this event
                // again. The 0.1 comparison makes the second pass a no-op once the gutter width
                // has settled.
                _tableScrollBarGutterWidth = requiredGutterWidth;
                TableScrollBarColumn.Width = new GridLength(requiredGutterWidth);
                ApplyResponsiveLayout(ActualWidth, force: true);
            }

            TableScrollBar.Maximum = maximumOffset;
            TableScrollBar.ViewportSize = Math.Max(0, e.ViewportHeight);
            // Page steps are 80% of the viewport, at least 24 px. Line steps are half a tile's
            // height, at least 16 px.
            TableScrollBar.LargeChange = Math.Max(24, e.ViewportHeight * 0.8);
            TableScrollBar.SmallChange = Math.Max(ProductCategoryHorizontalMargin, TableTileHeight / 2);
            // Hidden rather than Collapsed. When nothing overflows, the gutter column is already 0
            // wide.
            TableScrollBar.Visibility = maximumOffset > 0 ? Visibility.Visible : Visibility.Hidden;
            // The offset is clamped into 0..Maximum before it is assigned. This raises
            // ValueChanged, which the sync flag suppresses.
            TableScrollBar.Value = Math.Min(TableScrollBar.Maximum, Math.Max(0, e.VerticalOffset));
        }
        finally
        {
            _isSyncingTableScrollBar = false;
        }
    }

    /// <summary>
    /// Only user moves of the ScrollBar reach this point; those then scroll the list.
    /// </summary>
    private void OnTableScrollBarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isSyncingTableScrollBar || TableScrollViewer is null) return;
        TableScrollViewer.ScrollToVerticalOffset(e.NewValue);
    }

    /// <summary>
    /// Each handler attached to the new view model is removed from the old one. Any event added to
    /// one list must also be added to the other, otherwise a replaced view model keeps calling this
    /// view.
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

    /// <summary>
    /// The payment window is opened modally and owned by this control's window. Failures while
    /// creating or showing it become a notification instead of propagating back to the view model's
    /// raising code.
    /// </summary>
    private void OnPaymentWindowRequested(PaymentViewModel paymentVm)
    {
        try
        {
            var paymentView = new PaymentView(paymentVm)
            {
                Owner = Window.GetWindow(this)
            };
            paymentView.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowNotification("BK POS - Thông báo", "Không thể mở cửa sổ thanh toán:\n" + ex.Message);
        }
    }

    private void OnPartialPaymentWindowRequested(PartialPaymentViewModel paymentVm)
    {
        try
        {
            var paymentView = new PartialPaymentView(paymentVm)
            {
                Owner = Window.GetWindow(this)
            };
            paymentView.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowNotification("BK POS - Thông báo", "Không thể mở cửa sổ thanh toán một phần:\n" + ex.Message);
        }
    }

    /// <summary>
    /// Returns true only for an explicit true dialog result. Closing the dialog any other way
    /// counts as false.
    /// </summary>
    private bool OnCancelTableConfirmationRequested()
    {
        var dialog = new ConfirmActionDialog(
            "Xác nhận hủy bàn",
            "Bàn đã gọi món nếu hủy bàn sẽ hủy toàn bộ món đã order")
        {
            Owner = Window.GetWindow(this)
        };

        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Returns the chosen target table only when the dialog is confirmed, otherwise null.
    /// </summary>
    private TableTransferTargetOption? OnTargetTableSelectionRequested(
        string title,
        string message,
        IReadOnlyList<TableTransferTargetOption> options)
    {
        var dialog = new TableTransferDialog(title, message, options)
        {
            Owner = Window.GetWindow(this)
        };

        return dialog.ShowDialog() == true ? dialog.SelectedOption : null;
    }

    /// <summary>
    /// Hands the view model the bool result of a two-button choice with printer and close icons. No
    /// custom brushes are passed.
    /// </summary>
    private bool OnCupLabelReprintPromptRequested(string message)
    {
        return AppChoiceDialog.Show(
            Window.GetWindow(this),
            "BK POS - Thông báo",
            message,
            "In lại",
            "Đóng",
            null,
            null,
            PackIconKind.Printer,
            PackIconKind.WindowClose);
    }

    /// <summary>
    /// Gives back the dialog's Result only on a true dialog result. A cancelled dialog yields null.
    /// </summary>
    private CupLabelPrintSelectionResult? OnCupLabelPrintSelectionRequested(CupLabelPrintSelectionRequest request)
    {
        var dialog = new CupLabelPrintSelectionDialog(request)
        {
            Owner = Window.GetWindow(this)
        };

        return dialog.ShowDialog() == true ? dialog.Result : null;
    }

    private SalesViewModel.KitchenCancelPrintDecision OnKitchenCancelPrintRequested(SalesViewModel.KitchenCancelPrintRequest request)
    {
        // At most 8 lines are listed. With 11 lines, 8 are shown and a final line reports the
        // remaining 3.
        var lines = string.Join("\n", request.Lines
            .Take(8)
            .Select(line => $"- {line.ProductName} x{line.QuantityDisplay}"));
        if (request.Lines.Count > 8) lines += $"\n... và {request.Lines.Count - 8} món khác";

        var result = AppChoiceDialog.ShowChoice(
            Window.GetWindow(this),
            "BK POS - In hủy món",
            "Các món này đã in bar/bếp và sắp bị hủy.\n" +
            "Bấm Đồng ý để in phiếu HỦY MÓN xuống bếp.\n" +
            "Bấm Hủy để tiếp tục mà không in.\n\n" + lines,
            "Đồng ý",
            "Hủy",
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)),
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
            PackIconKind.Printer,
            PackIconKind.WindowClose);

        // The primary button prints the cancel ticket and the secondary button continues without
        // printing. Any other result, such as closing the dialog, cancels the operation.
        return result switch
        {
            AppChoiceDialogResult.Primary => SalesViewModel.KitchenCancelPrintDecision.PrintCancelTicket,
            AppChoiceDialogResult.Secondary => SalesViewModel.KitchenCancelPrintDecision.ContinueWithoutPrint,
            _ => SalesViewModel.KitchenCancelPrintDecision.CancelOperation
        };
    }

    /// <summary>
    /// Shows the print error text inside the prompt and returns the bool choice to the view model.
    /// </summary>
    private bool OnKitchenCancelPrintFailureRequested(string message)
        => AppChoiceDialog.Show(
            Window.GetWindow(this),
            "BK POS - Lỗi in hủy món",
            "Không in được phiếu hủy món xuống bếp:\n" + message + "\n\nBấm Đồng ý để tiếp tục hủy món mà không in.",
            "Đồng ý",
            "Hủy",
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 163, 74)),
            new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
            PackIconKind.Printer,
            PackIconKind.WindowClose);

    /// <summary>
    /// Reacts only to ErrorMessage changes. The dialog is queued at Background priority, so it
    /// opens after the current property change has finished instead of inside the setter.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SalesViewModel.ErrorMessage))
            return;

        if (sender is not SalesViewModel vm)
            return;

        var message = vm.ErrorMessage?.Trim();
        if (string.IsNullOrWhiteSpace(message) || message == _lastShownErrorMessage)
            return;

        Dispatcher.BeginInvoke(new Action(() => ShowErrorMessage(vm, message)), DispatcherPriority.Background);
    }

    /// <summary>
    /// Clears ErrorMessage only if it still holds the message shown, so a newer message set while
    /// the dialog was open is kept. Clearing it raises PropertyChanged again, but blank text
    /// returns early.
    /// </summary>
    private void ShowErrorMessage(SalesViewModel vm, string message)
    {
        if (_isShowingErrorDialog || string.IsNullOrWhiteSpace(message))
            return;

        try
        {
            _isShowingErrorDialog = true;
            _lastShownErrorMessage = message;
            ShowNotification("BK POS - Thông báo", message);

            if (vm.ErrorMessage == message)
                vm.ErrorMessage = string.Empty;
        }
        finally
        {
            _isShowingErrorDialog = false;
            // Forgetting the last message once the view model is blank lets the same text be shown
            // again later.
            if (string.IsNullOrWhiteSpace(vm.ErrorMessage))
                _lastShownErrorMessage = string.Empty;
        }
    }

    private void ShowNotification(string title, string message)
    {
        AppNotificationDialog.Show(
            Window.GetWindow(this),
            title,
            message);
    }

    /// <summary>
    /// Order-line boxes get the full check, which looks at separators and the current selection.
    /// Any other sender accepts digits only.
    /// </summary>
    private void OrderQuantityTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (sender is TextBox textBox && textBox.DataContext is OrderLineViewModel line)
        {
            e.Handled = !IsQuantityTextAllowed(textBox, e.Text, line.AllowDecimalQuantity);
            return;
        }

        e.Handled = e.Text.Any(ch => !char.IsDigit(ch));
    }

    /// <summary>
    /// Pasting is cancelled for non-text data and for boxes not bound to an order line. Otherwise
    /// the pasted text goes through the same check as typing.
    /// </summary>
    private void OrderQuantityTextBox_OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        if (sender is not TextBox textBox || textBox.DataContext is not OrderLineViewModel line)
        {
            e.CancelCommand();
            return;
        }

        var clipboardText = e.SourceDataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        if (!IsQuantityTextAllowed(textBox, clipboardText, line.AllowDecimalQuantity))
            e.CancelCommand();
    }

    /// <summary>
    /// Enter commits and then drops keyboard focus. Escape throws away the typed text and shows the
    /// line's current quantity again.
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
        else if (e.Key == Key.Escape && textBox.DataContext is OrderLineViewModel line)
        {
            e.Handled = true;
            textBox.Text = line.QuantityDisplay;
            Keyboard.ClearFocus();
        }
    }

    private async void OrderQuantityTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
            await CommitOrderQuantityAsync(textBox);
    }

    /// <summary>
    /// Blank, unparsable-to-positive or zero quantities revert the box and report an error. Lines
    /// that do not allow decimals reject fractions, so 1.5 is refused.
    /// </summary>
    private async Task CommitOrderQuantityAsync(TextBox textBox)
    {
        if (DataContext is not SalesViewModel vm || textBox.DataContext is not OrderLineViewModel line)
            return;

        var raw = textBox.Text.Trim();
        var quantity = MoneyFormatter.ParseQuantity(raw);

        if (string.IsNullOrWhiteSpace(raw) || quantity <= 0)
        {
            textBox.Text = line.QuantityDisplay;
            vm.ErrorMessage = "Số lượng phải lớn hơn 0.";
            return;
        }

        if (!line.AllowDecimalQuantity && quantity != decimal.Truncate(quantity))
        {
            textBox.Text = line.QuantityDisplay;
            vm.ErrorMessage = "Đơn vị này chỉ cho phép nhập số nguyên.";
            return;
        }

        await vm.SetLineQuantityAsync(line, quantity);
        // After the view model applies the quantity, the box shows the line's own formatted
        // quantity rather than the raw input.
        textBox.Text = line.QuantityDisplay;
    }

    /// <summary>
    /// Empty input, such as a deletion, is always allowed. For decimal lines, the text that would
    /// result is built by replacing the current selection with the input.
    /// </summary>
    private static bool IsQuantityTextAllowed(TextBox textBox, string input, bool allowDecimal)
    {
        if (string.IsNullOrEmpty(input))
            return true;

        var allowedChars = input.All(ch =>
            char.IsDigit(ch) || (allowDecimal && (ch == '.' || ch == ',')));

        if (!allowedChars)
            return false;

        if (!allowDecimal)
            return input.All(char.IsDigit);

        var text = textBox.Text ?? string.Empty;
        // The selection is clamped to the text length before Remove/Insert, so those calls stay in
        // range.
        var selectionStart = Math.Max(0, Math.Min(textBox.SelectionStart, text.Length));
        var selectionLength = Math.Max(0, Math.Min(textBox.SelectionLength, text.Length - selectionStart));
        var proposedText = text.Remove(selectionStart, selectionLength).Insert(selectionStart, input);

        // Only one separator, '.' or ',', is allowed. Typing '.' after "1.5" gives "1.5." and is
        // refused. Selecting all of "1.5" and typing ',' gives "," and is accepted.
        return proposedText.Count(ch => ch == '.' || ch == ',') <= 1;
    }

    /// <summary>
    /// Price boxes use a fixed character set with no selection check. Further checks happen in
    /// CommitOrderPriceAsync.
    /// </summary>
    private void OrderPriceTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        e.Handled = !IsPriceTextAllowed(e.Text);
    }

    private void OrderPriceTextBox_OnPasting(object sender, DataObjectPastingEventArgs e)
    {
        if (!e.SourceDataObject.GetDataPresent(DataFormats.Text))
        {
            e.CancelCommand();
            return;
        }

        var clipboardText = e.SourceDataObject.GetData(DataFormats.Text) as string ?? string.Empty;
        if (!IsPriceTextAllowed(clipboardText))
            e.CancelCommand();
    }

    private async void OrderPriceTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await CommitOrderPriceAsync(textBox);
            Keyboard.ClearFocus();
        }
        else if (e.Key == Key.Escape && textBox.DataContext is OrderLineViewModel line)
        {
            e.Handled = true;
            textBox.Text = line.UnitPriceDisplay;
            Keyboard.ClearFocus();
        }
    }

    private async void OrderPriceTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
            await CommitOrderPriceAsync(textBox);
    }

    /// <summary>
    /// Blank or negative prices revert the box and set an error. Zero is accepted, unlike quantity.
    /// After the update, the box shows the line's formatted unit price.
    /// </summary>
    private async Task CommitOrderPriceAsync(TextBox textBox)
    {
        if (DataContext is not SalesViewModel vm || textBox.DataContext is not OrderLineViewModel line)
            return;

        var raw = textBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            textBox.Text = line.UnitPriceDisplay;
            vm.ErrorMessage = "Đơn giá không được để trống.";
            return;
        }

        var price = MoneyFormatter.Parse(raw);
        if (price < 0)
        {
            textBox.Text = line.UnitPriceDisplay;
            vm.ErrorMessage = "Đơn giá không được nhỏ hơn 0.";
            return;
        }

        await vm.SetLineUnitPriceAsync(line, price);
        textBox.Text = line.UnitPriceDisplay;
    }

    /// <summary>
    /// Allows digits, both separators, whitespace and only the listed letters, in both cases.
    /// Parsing the result is left to MoneyFormatter.Parse.
    /// </summary>
    private static bool IsPriceTextAllowed(string text)
        => text.All(ch =>
            char.IsDigit(ch) ||
            ch == '.' ||
            ch == ',' ||
            char.IsWhiteSpace(ch) ||
            ch == 'đ' || ch == 'Đ' ||
            ch == 'd' || ch == 'D' ||
            ch == 'v' || ch == 'V' ||
            ch == 'n' || ch == 'N');

}
