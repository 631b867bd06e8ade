/*
 * Runs the sales screen around one chosen table. It loads zones, tables and the order-visible
 * catalogue, and mirrors the table's open order as line view models that are read again after
 * every change. Each order edit goes through ChangeOrderAsync, which works out how much already
 * printed for the kitchen the edit takes back, lets the view decide about a cancel ticket, runs
 * the edit, records cancellations and reloads the order and table summaries. Kitchen, bar and
 * cup-label printing compare line quantities with per-order printed records, so only unprinted
 * quantities go out, and then record what printed. Dialogs are events the view answers
 * synchronously; without a handler each falls back to a fixed default.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Application.Printing;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using WelmeDex.Infrastructure.Printing;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// The café's point of sale: the zones, the tables of the chosen zone with their open orders, and the
/// catalogue the order screens may show. Orders, tickets and payments go through 006's services, as
/// the Mobile API's do: a kitchen or bar ticket prints only what the kitchen has not had yet, and a
/// printed line that is reduced or removed first asks the view whether to print a cancel ticket.
/// </summary>
public partial class SalesViewModel : ObservableObject
{
    /// <summary>
    /// The view's answer when an edit takes back printed quantities: print a cancel ticket first,
    /// go on without one, or drop the edit and reload.
    /// </summary>
    public enum KitchenCancelPrintDecision { PrintCancelTicket, ContinueWithoutPrint, CancelOperation }

    /// <summary>The printed lines about to be cancelled, each with the quantity the cancel ticket takes back.</summary>
    public sealed record KitchenCancelPrintRequest(IReadOnlyList<OrderLineViewModel> Lines);

    /// <summary>
    /// Used as the note on each cancel-ticket line, in the ticket's header and on the cancellation
    /// records.
    /// </summary>
    private const string CancelledLineNote = "Khách hủy món";

    private readonly IZoneRepository _zoneRepo;
    private readonly ITableRepository _tableRepo;
    private readonly IProductRepository _productRepo;
    private readonly IOrderRepository _orderRepo;
    private readonly ICupLabelPrintStateRepository _cupLabelRepo;
    private readonly IKitchenPrintStateRepository _kitchenStateRepo;
    private readonly OrderMutationService _orderMutation;
    private readonly PaymentService _paymentService;
    private readonly PrintServiceFacade _printService;
    /// <summary>
    /// Looked up by ToViewModel for unit names and the decimal-quantity flag. A line whose product
    /// is not in this list gets an empty unit and whole quantities only.
    /// </summary>
    private List<Product> _catalog = [];
    /// <summary>
    /// Set by EnsureInitialized so later visits do not reload the structure and the catalogue.
    /// </summary>
    private bool _initialized;

    public ObservableCollection<Zone> Zones { get; } = [];
    public ObservableCollection<TableSummary> Tables { get; } = [];
    public ObservableCollection<CatalogCategoryNodeViewModel> Categories { get; } = [];
    public ObservableCollection<CatalogProductNodeViewModel> Products { get; } = [];
    public ObservableCollection<OrderLineViewModel> OrderLines { get; } = [];

    [ObservableProperty] private Zone? _selectedZone;
    [ObservableProperty] private CatalogCategoryNodeViewModel? _selectedCategory;
    [ObservableProperty] private string _productSearchText = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OrderHeaderText))]
    private TableSummary? _currentTable;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OrderHeaderText))]
    private Order? _currentOrder;
    [ObservableProperty] private OrderLineViewModel? _selectedLine;
    [ObservableProperty] private string _orderNote = string.Empty;
    /// <summary>
    /// Counted over every zone, not only the selected one.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServingText))]
    private int _servingTableCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ServingText))]
    private decimal _servingTotal;
    [ObservableProperty] private string _errorMessage = string.Empty;

    /// <summary>
    /// These three values are raised by the OrderLines handler set up in the constructor.
    /// </summary>
    public bool HasLines => OrderLines.Count > 0;
    public string OrderHeaderText => CurrentTable is null
        ? "Chọn bàn để gọi món"
        : CurrentOrder is null ? $"{CurrentTable.TableName} · bàn trống" : $"{CurrentTable.TableName} · vào lúc {CurrentOrder.CreatedAt:HH:mm}";
    public decimal OrderTotal => OrderLines.Sum(line => line.LineTotal);
    public string OrderTotalDisplay => MoneyFormatter.FormatCurrency(OrderTotal);
    public string ServingText => $"{ServingTableCount} bàn có khách · {MoneyFormatter.FormatCurrency(ServingTotal)}";
    /// <summary>
    /// Line removal and table cancellation share this permission.
    /// </summary>
    public bool CanModifyOrderLines => HasPermission("WELMEDEX_SALES_REMOVE_LINE");
    public bool CanEditOrderLinePrice => HasPermission("WELMEDEX_SALES_DISCOUNT");
    /// <summary>
    /// Each permission property checks the signed-in user when it is read, and is false when nobody
    /// is signed in.
    /// </summary>
    public bool CanPay => HasPermission("WELMEDEX_SALES_PAYMENT");

    /// <summary>Raised when a payment moved stock.</summary>
    public event Action? InventoryChanged;

    /// <summary>Raised when orders changed, so invoices and reports reload.</summary>
    public event Action? OrderDataChanged;

    /// <summary>
    /// Both payment events hand over a view model. The caller reads WasPaid right after the event
    /// returns, so the reload only happens when the handler returns after the window is done.
    /// </summary>
    public event Action<PaymentViewModel>? PaymentWindowRequested;
    public event Action<PartialPaymentViewModel>? PartialPaymentWindowRequested;
    /// <summary>
    /// Any answer but true, including no handler at all, stops a table cancel.
    /// </summary>
    public event Func<bool>? CancelTableConfirmationRequested;
    /// <summary>
    /// A null answer, or no handler, means no table is chosen.
    /// </summary>
    public event Func<string, string, IReadOnlyList<TableTransferTargetOption>, TableTransferTargetOption?>? TargetTableSelectionRequested;
    /// <summary>
    /// Without a handler the prompt counts as declined, so no reprint happens.
    /// </summary>
    public event Func<string, bool>? CupLabelReprintPromptRequested;
    public event Func<CupLabelPrintSelectionRequest, CupLabelPrintSelectionResult?>? CupLabelPrintSelectionRequested;
    /// <summary>
    /// Without a handler, ChangeOrderAsync goes on without a cancel ticket. If a ticket fails and
    /// no failure handler answers true, the edit is dropped.
    /// </summary>
    public event Func<KitchenCancelPrintRequest, KitchenCancelPrintDecision>? KitchenCancelPrintRequested;
    /// <summary>True lets the cancel go on without its ticket.</summary>
    public event Func<string, bool>? KitchenCancelPrintFailureRequested;

    public SalesViewModel(
        IZoneRepository zoneRepo,
        ITableRepository tableRepo,
        IProductRepository productRepo,
        IOrderRepository orderRepo,
        ICupLabelPrintStateRepository cupLabelRepo,
        IKitchenPrintStateRepository kitchenStateRepo,
        OrderMutationService orderMutation,
        PaymentService paymentService,
        PrintServiceFacade printService)
    {
        _zoneRepo = zoneRepo;
        _tableRepo = tableRepo;
        _productRepo = productRepo;
        _orderRepo = orderRepo;
        _cupLabelRepo = cupLabelRepo;
        _kitchenStateRepo = kitchenStateRepo;
        _orderMutation = orderMutation;
        _paymentService = paymentService;
        _printService = printService;
        // Line view models are rebuilt on every reload, so watching the collection keeps the count
        // and totals current.
        OrderLines.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasLines));
            OnPropertyChanged(nameof(OrderTotal));
            OnPropertyChanged(nameof(OrderTotalDisplay));
        };
        // Sales is the shell's first screen for most users, so it loads at once.
        EnsureInitialized();
    }

    /// <summary>Loads zones, tables and catalogue once; later visits keep what is shown.</summary>
    public void EnsureInitialized()
    {
        if (_initialized) return;
        RefreshStructure();
        RefreshCatalog();
        // Both refresh methods catch their own errors, so this flag is set even after a failed
        // load.
        _initialized = true;
    }

    /// <summary>Reloads the zones (keeping the chosen one when it still exists) and its tables.</summary>
    public void RefreshStructure()
    {
        try
        {
            // Kept by ExternalId because the zone objects are replaced below.
            var selectedId = SelectedZone?.ExternalId;
            Zones.Clear();
            foreach (var zone in _zoneRepo.GetAll()) Zones.Add(zone);
            var next = Zones.FirstOrDefault(zone => zone.ExternalId == selectedId) ?? Zones.FirstOrDefault();
            // When the choice would not change, for example null with no zones, setting
            // SelectedZone raises no change hook, so the tables are reloaded directly.
            if (ReferenceEquals(next, SelectedZone)) RefreshTables();
            else SelectedZone = next;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải sơ đồ bàn: " + ex.Message;
        }
    }

    /// <summary>Reloads the categories ("Tất cả" first) and products shown for ordering.</summary>
    public void RefreshCatalog()
    {
        try
        {
            var selectedKey = SelectedCategory?.NodeKey;
            // _catalog holds exactly the products this call returns. Every category node shares
            // view models built from it.
            _catalog = _productRepo.GetByCategory(0, orderVisibleOnly: true).ToList();
            var products = _catalog.Select(product => new CatalogProductNodeViewModel(product)).ToList();
            // A virtual node with key "*" that lists every product and is placed first.
            var all = new CatalogCategoryNodeViewModel(new ProductCategory { Name = "Tất cả" }, isVirtual: true, virtualKey: "*");
            products.ForEach(all.Products.Add);
            Categories.Clear();
            Categories.Add(all);
            foreach (var category in _productRepo.GetCategories(orderVisibleOnly: true))
            {
                var node = new CatalogCategoryNodeViewModel(category);
                // A product goes to the node whose NodeKey equals its CategoryKey. A product that
                // matches no node appears only under the first node.
                foreach (var product in products.Where(product => CategoryKey(product.Product) == node.NodeKey)) node.Products.Add(product);
                Categories.Add(node);
            }

            // Keeps the earlier choice by key, or else falls back to the first node.
            SelectedCategory = Categories.FirstOrDefault(node => node.NodeKey == selectedKey) ?? all;
            // Covers the case where the selection did not change and its hook did not run.
            ApplyProductFilter();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải thực đơn: " + ex.Message;
        }
    }

    partial void OnSelectedZoneChanged(Zone? value) => RefreshTables();

    partial void OnSelectedCategoryChanged(CatalogCategoryNodeViewModel? value) => ApplyProductFilter();

    partial void OnProductSearchTextChanged(string value) => ApplyProductFilter();

    [RelayCommand]
    private void SelectTable(TableSummary? table)
    {
        // A null table leaves the current one as it is.
        if (table is null) return;
        CurrentTable = table;
        ReloadOrder();
    }

    /// <summary>The first product on a free table opens its order.</summary>
    [RelayCommand]
    private async Task AddProduct(CatalogProductNodeViewModel? node)
    {
        if (node is null) return;
        if (CurrentTable is not { } table)
        {
            ErrorMessage = "Vui lòng chọn bàn trước khi gọi món.";
            return;
        }

        var user = UserSession.Instance.CurrentUser;
        // Adding a product takes nothing back, so no kitchen lines are passed.
        await ChangeOrderAsync("Lỗi gọi món: ", [], async () =>
        {
            // A free table is opened first and its new order id is used for the line.
            // ChangeOrderAsync's reload then shows the new order.
            var orderId = CurrentOrder?.Id
                ?? await _orderMutation.OpenTableAsync(new OpenTableRequest(table.TableExternalId, user?.Id ?? 0, user?.ExternalId));
            // Each tap adds one unit. The product key matches the one ToViewModel uses to find the
            // product again.
            await _orderMutation.AddLineAsync(new OrderLine
            {
                OrderId = orderId,
                ProductId = ProductKey(node.Product),
                ProductName = node.Product.Name,
                Quantity = 1,
                UnitPrice = node.Product.Price,
                ProductType = node.Product.ProductType,
                UserExternalId = user?.ExternalId,
            });
        });
    }

    public async Task SetLineQuantityAsync(OrderLineViewModel line, decimal quantity)
    {
        if (CurrentOrder is not { } order) return;
        // Whole units round away from zero (2.5 becomes 3), and decimal units keep two places
        // (1.255 becomes 1.26). A quantity that rounds to 0, such as 0.4 of a whole unit, is
        // rejected below.
        quantity = Math.Round(quantity, line.AllowDecimalQuantity ? 2 : 0, MidpointRounding.AwayFromZero);
        if (quantity <= 0)
        {
            ErrorMessage = "Số lượng phải lớn hơn 0.";
            return;
        }

        // An unchanged quantity makes no call.
        if (quantity == line.Quantity) return;
        // Passing the new quantity lets a reduction take back printed quantity: 5 ordered, 3
        // printed and set to 2 puts 1 on the cancel ticket. An increase takes nothing back.
        await ChangeOrderAsync("Lỗi cập nhật số lượng: ", [(line, quantity)],
            () => _orderMutation.UpdateLineAsync(new UpdateLineRequest(order.Id, line.LineId, Quantity: quantity)));
    }

    public async Task SetLineUnitPriceAsync(OrderLineViewModel line, decimal unitPrice)
    {
        if (CurrentOrder is not { } order) return;
        // Prices are whole currency units and never negative.
        unitPrice = Math.Max(0m, Math.Round(unitPrice, 0, MidpointRounding.AwayFromZero));
        // A price change takes nothing back from the kitchen.
        await ChangeOrderAsync("Lỗi cập nhật đơn giá: ", [],
            () => _orderMutation.UpdateLineAsync(new UpdateLineRequest(order.Id, line.LineId, UnitPrice: unitPrice)));
    }

    [RelayCommand]
    private async Task SaveLineNote(OrderLineViewModel? line)
    {
        if (CurrentOrder is not { } order || line is null) return;
        await ChangeOrderAsync("Lỗi lưu ghi chú món: ", [],
            () => _orderMutation.UpdateLineAsync(new UpdateLineRequest(order.Id, line.LineId, Note: line.Note.Trim())));
    }

    [RelayCommand]
    private async Task SaveOrderNote()
    {
        if (CurrentOrder is not { } order) return;
        // The note is saved as typed; BuildPrintContext trims it when printing.
        await ChangeOrderAsync("Lỗi lưu ghi chú bàn: ", [], () => _orderMutation.UpdateNoteAsync(order.Id, OrderNote));
    }

    [RelayCommand]
    private async Task RemoveLine(OrderLineViewModel? line)
    {
        if (CurrentOrder is not { } order || line is null) return;
        if (!CanModifyOrderLines)
        {
            ErrorMessage = "Bạn không có quyền xóa món.";
            return;
        }

        // Remaining 0 takes back the line's whole printed quantity.
        await ChangeOrderAsync("Lỗi xóa món: ", [(line, 0m)], () => _orderMutation.RemoveLineAsync(order.Id, line.LineId));
    }

    /// <summary>Cancels the table's whole order, after the view confirms when it has lines.</summary>
    [RelayCommand]
    private async Task CancelTable()
    {
        if (CurrentOrder is not { } order) return;
        if (!CanModifyOrderLines)
        {
            ErrorMessage = "Bạn không có quyền hủy bàn.";
            return;
        }

        // Confirmation is only asked when there are lines; an empty order is cancelled at once.
        if (OrderLines.Count > 0 && CancelTableConfirmationRequested?.Invoke() != true) return;
        // Each line is passed with nothing remaining, so everything printed can go on one cancel
        // ticket.
        await ChangeOrderAsync("Lỗi hủy bàn: ", OrderLines.Select(line => (line, 0m)).ToList(), () => _orderMutation.CancelOrderAsync(order.Id));
    }

    /// <summary>
    /// Prints what the kitchen has not had yet: food on a kitchen ticket, drinks on a bar ticket,
    /// each as the kitchen route allows; a printed ticket records its quantities.
    /// </summary>
    [RelayCommand]
    private async Task SendKitchen()
    {
        if (CurrentOrder is not { } order || OrderLines.Count == 0) return;
        try
        {
            ErrorMessage = string.Empty;
            // Printed quantities for this order, keyed by line id.
            var printed = _kitchenStateRepo.GetPrintedQuantities(order.Id);
            var route = PrinterProfiles.GetRoutingSettings().KitchenTicket;
            var sent = false;
            // The false pass sends non-drink lines to the kitchen, then the true pass sends drinks
            // to the bar. Lines the kitchen route does not allow are left out of both.
            foreach (var bar in new[] { false, true })
            {
                // Keeps only what is still to print, counting a negative record as 0: 3 ordered
                // with 1 printed sends 2.
                var pending = OrderLines
                    .Where(line => (line.ProductType == ProductTypes.Drink) == bar && route.AllowsProductType(line.ProductType))
                    .Select(line => (Line: line, Quantity: line.Quantity - Math.Max(0m, printed.GetValueOrDefault(line.LineId))))
                    .Where(item => item.Quantity > 0m)
                    .ToList();
                if (pending.Count == 0) continue;
                var request = new PrintOrderRequest(order.Id, BuildPrintContext(pending.Select(item => CafePrintContexts.ToPrintItem(item.Line, item.Quantity))));
                var result = bar ? await _printService.PrintBarTicketAsync(request) : await _printService.PrintKitchenTicketAsync(request);
                // A ticket that did not print records nothing, so the same quantities go out next
                // time.
                if (!result.Printed) continue;
                // The record holds the quantities just sent, with each line's note.
                _kitchenStateRepo.RecordPrinted(pending.Select(item => ToKitchenRecord(order.Id, item.Line, item.Quantity, item.Line.Note)).ToList());
                sent = true;
            }

            // Shown both when nothing was pending and when no ticket printed.
            if (!sent) ErrorMessage = "Không có món mới cần báo bếp/bar.";
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi in phiếu bếp/bar: " + ex.Message;
        }
    }

    /// <summary>
    /// Cup labels of the lines the cup-label route takes, numbered across the table. The view picks
    /// what to print; when every label is printed it may reprint one line instead.
    /// </summary>
    [RelayCommand]
    private async Task PrintCupLabels()
    {
        if (CurrentOrder is not { } order || CurrentTable is not { } table) return;
        try
        {
            ErrorMessage = string.Empty;
            var route = PrinterProfiles.GetRoutingSettings().CupLabel;
            var printed = _cupLabelRepo.GetPrintedQuantities(order.Id);
            // Lines under one unit get no label.
            var lines = OrderLines.Where(line => route.AllowsProductType(line.ProductType) && line.Quantity >= 1m).ToList();
            // The label count across the whole table, in whole units only.
            var total = lines.Sum(WholeQuantity);
            var items = new List<CupLabelPrintSelectionItem>();
            var offset = 0;
            foreach (var line in lines)
            {
                var quantity = WholeQuantity(line);
                var done = Math.Min(quantity, printed.GetValueOrDefault(line.LineId));
                // Lines A (2 cups, 1 printed) and B (3 cups, none printed) give a total of 5. A
                // starts at 2 with 1 pending and reprints from 1; B starts at 3 with 3 pending and
                // reprints from 3.
                items.Add(new CupLabelPrintSelectionItem
                {
                    Line = line,
                    PrintedQuantity = done,
                    PendingQuantity = quantity - done,
                    StartSequence = offset + done + 1,
                    ReprintStartSequence = offset + 1,
                    TotalSequence = total,
                    IsSelected = quantity > done,
                });
                // Each line's whole quantity moves the numbering on for the next line.
                offset += quantity;
            }

            if (items.Count == 0)
            {
                ErrorMessage = "Bàn chưa có món cần in tem.";
                return;
            }

            var reprint = items.All(item => !item.IsPending);
            // Without a handler, or with any answer but true, a fully printed table prints
            // nothing.
            if (reprint && CupLabelReprintPromptRequested?.Invoke("Các món của bàn đã in đủ tem. Bạn có muốn in lại tem?") != true) return;
            // A null choice means the view cancelled.
            if (CupLabelPrintSelectionRequested?.Invoke(new CupLabelPrintSelectionRequest(table.TableName, items, reprint)) is not { } choice) return;
            foreach (var item in choice.SelectedItems)
            {
                var quantity = choice.IsReprint ? item.ReprintQuantity : item.PendingQuantity;
                if (quantity <= 0) continue;
                // The item carries the line's full quantity; the number of labels to print goes
                // separately in the request.
                var context = BuildPrintContext([CafePrintContexts.ToPrintItem(item.Line, item.Line.Quantity)]);
                // Numbering starts after the labels already printed, or at the line's first label
                // when reprinting.
                context.ItemIndex = choice.IsReprint ? item.ReprintStartSequence : item.StartSequence;
                context.ItemCount = item.TotalSequence;
                var result = await _printService.PrintCupLabelAsync(new PrintOrderRequest(order.Id, context, quantity, Force: true));
                // Reprints and failed prints are not recorded, so pending counts stay as they
                // were.
                if (!result.Printed || choice.IsReprint) continue;
                _cupLabelRepo.RecordPrinted([new CupLabelPrintRecord
                {
                    OrderId = order.Id,
                    OrderLineId = item.Line.LineId,
                    ProductId = item.Line.ProductId,
                    Quantity = quantity,
                    UserExternalId = UserSession.Instance.CurrentUser?.ExternalId,
                    Note = item.Line.Note,
                }]);
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi in tem ly: " + ex.Message;
        }
    }

    /// <summary>The provisional bill of the table's order.</summary>
    [RelayCommand]
    private async Task PrintBill()
    {
        if (CurrentOrder is not { } order || OrderLines.Count == 0) return;
        try
        {
            ErrorMessage = string.Empty;
            // The provisional bill covers every line at full quantity, without a discount.
            await _printService.PrintBillAsync(new PrintOrderRequest(order.Id, BuildPrintContext(OrderLines.Select(line => CafePrintContexts.ToPrintItem(line, line.Quantity)))));
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi in tạm tính: " + ex.Message;
        }
    }

    [RelayCommand]
    private void OpenPayment()
    {
        if (CurrentOrder is not { } order || OrderLines.Count == 0) return;
        if (!CanPay)
        {
            ErrorMessage = "Bạn không có quyền thanh toán.";
            return;
        }

        try
        {
            // ToList copies the lines, so reloads here, which replace the line objects, do not
            // change what the window shows.
            var payment = new PaymentViewModel(order, OrderLines.ToList(), _paymentService, _printService, TableTitle, OrderNote);
            PaymentWindowRequested?.Invoke(payment);
            if (payment.WasPaid) AfterPayment();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi mở thanh toán: " + ex.Message;
        }
    }

    /// <summary>Pays the lines the view ticks on an order of their own; the rest stays on the table.</summary>
    [RelayCommand]
    private void OpenPartialPayment()
    {
        if (CurrentOrder is not { } order || OrderLines.Count == 0) return;
        if (!CanPay)
        {
            ErrorMessage = "Bạn không có quyền thanh toán.";
            return;
        }

        try
        {
            // The partial payment window also gets the order repository.
            var payment = new PartialPaymentViewModel(order, OrderLines.ToList(), _orderRepo, _paymentService, TableTitle);
            PartialPaymentWindowRequested?.Invoke(payment);
            if (payment.WasPaid) AfterPayment();
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi mở thanh toán một phần: " + ex.Message;
        }
    }

    /// <summary>Moves the order to a free table, which becomes the current one.</summary>
    [RelayCommand]
    private async Task MoveTable()
    {
        if (CurrentOrder is not { } order) return;
        // Only free tables other than this one are offered.
        if (ChooseTable("Chuyển bàn", $"Chuyển {TableTitle} sang bàn trống:", table => table.OrderId is null) is not { } target) return;
        await ChangeOrderAsync("Lỗi chuyển bàn: ", [], async () =>
        {
            await _orderMutation.MoveTableAsync(new MoveTableRequest(order.Id, target.TableExternalId));
            // Set inside the change so the reload after it reads the target table's order.
            CurrentTable = target;
        });
    }

    /// <summary>Moves the selected line to another table, opening an order there when it has none.</summary>
    [RelayCommand]
    private async Task SplitOrder()
    {
        if (CurrentOrder is not { } order) return;
        if (SelectedLine is not { } line)
        {
            ErrorMessage = "Vui lòng chọn món cần tách.";
            return;
        }

        // Any other table is offered, free or occupied.
        if (ChooseTable("Tách món", $"Tách {line.ProductName} sang bàn:", _ => true) is not { } target) return;
        var user = UserSession.Instance.CurrentUser;
        // The user id falls back to 0 when nobody is signed in.
        await ChangeOrderAsync("Lỗi tách món: ", [], () => _orderMutation.SplitOrderAsync(
            new SplitOrderRequest(order.Id, target.TableExternalId, [line.LineId], user?.Id ?? 0, user?.ExternalId)));
    }

    /// <summary>Brings another occupied table's order into this table's, freeing that table.</summary>
    [RelayCommand]
    private async Task MergeTable()
    {
        if (CurrentOrder is not { } order) return;
        // Only occupied tables are offered, and the chosen table's order id becomes the merge
        // source.
        if (ChooseTable("Gộp bàn", $"Chọn bàn gộp vào {TableTitle}:", table => table.OrderId is not null) is not { OrderId: { } sourceOrderId }) return;
        await ChangeOrderAsync("Lỗi gộp bàn: ", [], () => _orderMutation.MergeOrderAsync(new MergeOrderRequest(sourceOrderId, order.Id)));
    }

    private string TableTitle => CurrentTable?.TableName ?? string.Empty;

    /// <summary>
    /// Resolved from the app's services each time it is read.
    /// </summary>
    private static PrinterProfileStore PrinterProfiles => App.GetService<PrinterProfileStore>();

    /// <summary>
    /// Runs an order change, then reloads the order and the tables. Lines the change reduces (each
    /// with the quantity it leaves) take back what the kitchen already printed of them, as the view
    /// decides: with a cancel ticket recorded as cancelled, without one, or not at all.
    /// </summary>
    private async Task ChangeOrderAsync(string errorPrefix, IReadOnlyList<(OrderLineViewModel Line, decimal Remaining)> reduced, Func<Task> change)
    {
        try
        {
            ErrorMessage = string.Empty;
            var records = new List<KitchenPrintRecord>();
            // Worked out before the change, while the lines and printed records still hold their
            // old quantities.
            var cancelled = KitchenCancellations(reduced);
            if (cancelled.Count > 0)
            {
                // No handler counts as going on without a ticket.
                var decision = KitchenCancelPrintRequested?.Invoke(new KitchenCancelPrintRequest(cancelled)) ?? KitchenCancelPrintDecision.ContinueWithoutPrint;
                if (decision == KitchenCancelPrintDecision.CancelOperation)
                {
                    // Reloads so the view drops any edit it showed before the change.
                    ReloadOrder();
                    return;
                }

                if (decision == KitchenCancelPrintDecision.PrintCancelTicket)
                {
                    // A null failure means the ticket printed. Otherwise the view may go on
                    // without it, recording nothing as cancelled, while any other answer or no
                    // handler drops the edit.
                    var failure = await PrintKitchenCancelAsync(cancelled);
                    // Cancellations are recorded only after the ticket printed, each at the
                    // quantity taken back.
                    if (failure is null) records.AddRange(cancelled.Select(line => ToKitchenRecord(line.OrderId, line, line.Quantity, CancelledLineNote)));
                    else if (KitchenCancelPrintFailureRequested?.Invoke(failure) != true)
                    {
                        ReloadOrder();
                        return;
                    }
                }
            }

            // If the change throws, the records are not saved.
            await change();
            // Saved only after the change succeeded. The list is empty unless a cancel ticket
            // printed.
            _kitchenStateRepo.RecordCancelled(records);
            ReloadOrder();
            RefreshTables();
            // Listeners reload invoices and reports.
            OrderDataChanged?.Invoke();
        }
        catch (Exception ex)
        {
            // Reloads so the view shows the stored order after a failed change.
            ErrorMessage = errorPrefix + ex.Message;
            ReloadOrder();
        }
    }

    /// <summary>Copies of the reduced lines the kitchen route prints, holding the printed quantity taken back.</summary>
    private List<OrderLineViewModel> KitchenCancellations(IReadOnlyList<(OrderLineViewModel Line, decimal Remaining)> reduced)
    {
        // Nothing is taken back when there are no reduced lines or no open order.
        if (reduced.Count == 0 || CurrentOrder is not { } order) return [];
        var printed = _kitchenStateRepo.GetPrintedQuantities(order.Id);
        var route = PrinterProfiles.GetRoutingSettings().KitchenTicket;
        // Each copy's quantity is the printed part of the line minus what remains: 5 ordered, 3
        // printed and 2 remaining gives 1. With 4 remaining the result is -1, and a line never
        // printed gives zero or less; both are dropped. New view models are built, so the shown
        // lines keep their quantities.
        return reduced
            .Where(item => route.AllowsProductType(item.Line.ProductType))
            .Select(item => (item.Line, Quantity: Math.Min(item.Line.Quantity, printed.GetValueOrDefault(item.Line.LineId)) - item.Remaining))
            .Where(item => item.Quantity > 0m)
            .Select(item => new OrderLineViewModel
            {
                LineId = item.Line.LineId,
                OrderId = order.Id,
                ProductId = item.Line.ProductId,
                ProductName = item.Line.ProductName,
                ProductType = item.Line.ProductType,
                UnitName = item.Line.UnitName,
                Quantity = item.Quantity,
            })
            .ToList();
    }

    /// <summary>The "HỦY MÓN" ticket; null when it printed, otherwise why not.</summary>
    private async Task<string?> PrintKitchenCancelAsync(IReadOnlyList<OrderLineViewModel> cancelled)
    {
        try
        {
            // Each line is marked cancelled and carries the cancel note.
            var context = BuildPrintContext(cancelled.Select(line => new PrintLineItem
            {
                OrderLineId = line.LineId,
                ProductId = line.ProductId,
                ProductName = line.ProductName,
                UnitName = line.UnitName,
                Qty = line.Quantity,
                ProductType = line.ProductType,
                Note = CancelledLineNote,
                IsCancelled = true,
            }));
            context.OrderNote = "HỦY MÓN - " + CancelledLineNote;
            // Callers only pass a non-empty list. The ticket goes with Force set, as the cup
            // labels and the final bill do.
            var result = await _printService.PrintKitchenTicketAsync(new PrintOrderRequest(cancelled[0].OrderId, context, Force: true));
            return result.Printed ? null : "Không in được phiếu hủy món xuống bếp.";
        }
        catch (Exception ex)
        {
            // An exception becomes the failure message shown to the view.
            return ex.Message;
        }
    }

    /// <summary>Asks the view for a target among the other tables the filter keeps.</summary>
    private TableSummary? ChooseTable(string title, string message, Func<TableSummary, bool> filter)
    {
        try
        {
            // All zones are searched, and the current table is excluded.
            var tables = _tableRepo.GetSummariesByZone(null)
                .Where(table => table.TableExternalId != CurrentTable?.TableExternalId && filter(table))
                .ToList();
            if (tables.Count == 0)
            {
                ErrorMessage = "Không có bàn phù hợp.";
                return null;
            }

            var options = tables.Select(table => new TableTransferTargetOption(table.TableExternalId, table.TableName, ZoneName(table.ZoneExternalId), table.OrderId, table.Total)).ToList();
            var chosen = TargetTableSelectionRequested?.Invoke(title, message, options);
            // The chosen option is mapped back to its summary by external id.
            return chosen is null ? null : tables.First(table => table.TableExternalId == chosen.TableExternalId);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải danh sách bàn: " + ex.Message;
            return null;
        }
    }

    private void AfterPayment()
    {
        ReloadOrder();
        RefreshTables();
        InventoryChanged?.Invoke();
        OrderDataChanged?.Invoke();
    }

    /// <summary>Reads the current table's open order and its lines again.</summary>
    private void ReloadOrder()
    {
        try
        {
            var selectedLineId = SelectedLine?.LineId;
            // No table means no order.
            CurrentOrder = CurrentTable is null ? null : _orderRepo.GetOpenOrder(CurrentTable.TableExternalId);
            OrderNote = CurrentOrder?.Note ?? string.Empty;
            OrderLines.Clear();
            if (CurrentOrder is not null)
                foreach (var line in _orderRepo.GetLines(CurrentOrder.Id)) OrderLines.Add(ToViewModel(line));
            // Restores the selection by line id, or null when that line is gone.
            SelectedLine = OrderLines.FirstOrDefault(line => line.LineId == selectedLineId);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải order của bàn: " + ex.Message;
        }
    }

    private void RefreshTables()
    {
        try
        {
            Tables.Clear();
            if (SelectedZone is not null)
                foreach (var table in _tableRepo.GetSummariesByZone(SelectedZone.ExternalId)) Tables.Add(table);
            // The serving figures count occupied tables in every zone.
            var serving = _tableRepo.GetSummariesByZone(null).Where(table => table.OrderId is not null).ToList();
            ServingTableCount = serving.Count;
            ServingTotal = serving.Sum(table => table.Total);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải bàn: " + ex.Message;
        }
    }

    private void ApplyProductFilter()
    {
        // Matches the trimmed text anywhere in the display name, ignoring case in the current
        // culture.
        var keyword = ProductSearchText.Trim();
        Products.Clear();
        foreach (var product in SelectedCategory?.Products ?? [])
            if (keyword.Length == 0 || product.DisplayName.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)) Products.Add(product);
    }

    private OrderLineViewModel ToViewModel(OrderLine line)
    {
        var product = _catalog.FirstOrDefault(product => ProductKey(product) == line.ProductId);
        // The unit and the decimal-quantity flag come from the catalogue product; everything else
        // comes from the stored line.
        return new OrderLineViewModel
        {
            LineId = line.Id,
            OrderId = line.OrderId,
            ProductId = line.ProductId,
            ProductName = line.ProductName,
            ProductType = line.ProductType,
            UnitName = product?.UnitName ?? string.Empty,
            AllowDecimalQuantity = product?.UnitAllowsDecimalQuantity == true,
            UnitPrice = line.UnitPrice,
            Quantity = line.Quantity,
            Note = line.Note ?? string.Empty,
        };
    }

    private PrintContext BuildPrintContext(IEnumerable<PrintLineItem> items)
    {
        var context = CafePrintContexts.ForShop();
        context.Items = items.ToList();
        context.TableName = TableTitle;
        context.ZoneName = ZoneName(CurrentTable?.ZoneExternalId);
        context.OrderId = CurrentOrder?.Id ?? string.Empty;
        // The current time is used when there is no order.
        context.OrderDate = CurrentOrder?.CreatedAt ?? DateTime.Now;
        context.OrderNote = OrderNote.Trim();
        // Subtotal and total are both the sum of the items, as these tickets carry no discount.
        context.Total = context.Subtotal = context.Items.Sum(item => item.LineTotal);
        return context;
    }

    private static KitchenPrintRecord ToKitchenRecord(string orderId, OrderLineViewModel line, decimal quantity, string note) => new()
    {
        OrderId = orderId,
        OrderLineId = line.LineId,
        ProductId = line.ProductId,
        Quantity = quantity,
        UserExternalId = UserSession.Instance.CurrentUser?.ExternalId,
        Note = note,
    };

    /// <summary>
    /// Empty when the zone is unknown or not loaded.
    /// </summary>
    private string ZoneName(string? zoneExternalId) => Zones.FirstOrDefault(zone => zone.ExternalId == zoneExternalId)?.Name ?? string.Empty;

    /// <summary>Labels go one per whole cup.</summary>
    private static int WholeQuantity(OrderLineViewModel line) => (int)decimal.Truncate(line.Quantity);

    /// <summary>
    /// A trimmed external id when present, or else the numeric id in invariant culture: " A1 "
    /// gives "A1", and a blank external id with id 42 gives "42".
    /// </summary>
    private static string ProductKey(Product product) =>
        string.IsNullOrWhiteSpace(product.ExternalId) ? product.Id.ToString(CultureInfo.InvariantCulture) : product.ExternalId.Trim();

    /// <summary>
    /// The same rule for the category, used to place products under category nodes.
    /// </summary>
    private static string CategoryKey(Product product) =>
        string.IsNullOrWhiteSpace(product.CategoryExternalId) ? product.CategoryId.ToString(CultureInfo.InvariantCulture) : product.CategoryExternalId.Trim();

    /// <summary>
    /// False when nobody is signed in.
    /// </summary>
    private static bool HasPermission(string key) => UserSession.Instance.CurrentUser?.HasPermission(key) == true;
}
