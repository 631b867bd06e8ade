/*
 * Runs the café sale flow end to end on a scratch database. The constructor seeds one zone, three
 * tables and two products, then builds SalesViewModel and OrdersViewModel over shared repositories
 * and services. StartPrinter registers a default network printer aimed at a loopback listener, and
 * a background loop stores the bytes of each received job in _jobs; WaitForJobs counts those jobs
 * to check what was printed. Dialogs are answered by handlers attached to the view models' request
 * events, and these run synchronously inside the command that raises them. Dispose stops the
 * listener, deletes the printer profiles, logs out and drops the database.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using WelmeDex.Application.Caching;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Application.Invoices;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Application.Printing;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Infrastructure.Repositories;
using WelmeDex.Tests;
using static WelmeDex.Desktop.ViewModels.SalesViewModel;

namespace WelmeDex.Desktop.Tests;

/// <summary>
/// Tables, kitchen, payment and paid invoices on a new café database, through the view models joined
/// as MainViewModel joins them, with a network printer on a local port. Bàn 1-3 in one zone; a
/// coffee (drink, 25.000) and a bánh mì (food, 20.000).
/// </summary>
public sealed class CafeSalesTests : IDisposable
{
    private readonly ScratchDatabase _db = new();
    /// <summary>
    /// The same instance is handed to SalesViewModel, so the tests read the printed quantities that
    /// the view model records.
    /// </summary>
    private readonly KitchenPrintStateRepository _kitchen;
    private readonly CupLabelPrintStateRepository _cupLabels;
    private readonly SalesViewModel _sales;
    private readonly OrdersViewModel _orders;
    /// <summary>
    /// Registered in App.Services by the constructor. Dispose deletes every profile it holds
    /// because the config folder outlives each test.
    /// </summary>
    private readonly PrinterProfileStore _printers = new();
    /// <summary>
    /// Port 0 lets the OS pick a free port; StartPrinter reads the real port from LocalEndpoint
    /// after Start.
    /// </summary>
    private readonly TcpListener _printerPort = new(IPAddress.Loopback, 0);
    /// <summary>
    /// Guarded by a lock because the accept loop adds to it on a thread-pool thread while
    /// WaitForJobs reads it from the test thread.
    /// </summary>
    private readonly List<byte[]> _jobs = [];

    static CafeSalesTests()
    {
        // The café start tests choose the config folder the whole run shares.
        RuntimeHelpers.RunClassConstructor(typeof(CafeStartTests).TypeHandle);
        // These stores are created only after the line above has run, so they are built once the
        // shared config folder is set.
        App.Services[typeof(IPrintService)] = new PrintService();
        App.Services[typeof(ShopSettingsStore)] = new ShopSettingsStore();
    }

    public CafeSalesTests()
    {
        var factory = _db.Factory;
        UserSession.Instance.SetDatabase(_db.DatabasePath);
        // Signs in the seeded admin account with an empty password; every view model below runs
        // under this session.
        UserSession.Instance.Login(new UserRepository(factory).Authenticate("admin", string.Empty)!);
        App.Services[typeof(PrinterProfileStore)] = _printers;
        StartPrinter();

        var zones = new ZoneRepository(factory);
        zones.AddZone(new Zone { Name = "Trong nhà" });
        var tables = new TableRepository(factory);
        // Each table takes the id of the only zone, and Single would throw if a second zone
        // existed.
        foreach (var name in new[] { "Bàn 1", "Bàn 2", "Bàn 3" }) tables.AddTable(new Table { Name = name, ZoneId = zones.GetAll().Single().Id });
        var products = new ProductRepository(factory);
        products.AddCategory(new ProductCategory { Name = "Quán" });
        var category = products.GetCategories().Single();
        // With two coffees and one bánh mì, the total is 2 × 25000 + 20000 = 70000, which the
        // first test checks.
        products.AddProduct(new Product { Name = "Cà phê sữa", Price = 25000m, ProductType = ProductTypes.Drink, CategoryId = category.Id, CategoryExternalId = category.ExternalId });
        products.AddProduct(new Product { Name = "Bánh mì", Price = 20000m, ProductType = ProductTypes.Food, CategoryId = category.Id, CategoryExternalId = category.ExternalId });

        // As MainViewModel joins them.
        var locks = new OrderLockService();
        var schema = new FirebirdSchemaResolver();
        _kitchen = new KitchenPrintStateRepository(factory);
        _cupLabels = new CupLabelPrintStateRepository(factory);
        // One OrderLockService and one schema resolver are shared by the mutation, payment and
        // print services.
        _sales = new SalesViewModel(zones, tables, products, new OrderRepository(factory), _cupLabels, _kitchen,
            new OrderMutationService(factory, locks, schema), new PaymentService(factory, locks, schema, new IdempotencyService()),
            new PrintServiceFacade(factory, locks, schema, _printers, new PrintService()));
        _orders = new OrdersViewModel(new ReportRepository(factory), products, new InvoiceEditService(factory, schema));
        // An empty message shows that the view model loaded its tables and products without error.
        Assert.Equal(string.Empty, _sales.ErrorMessage);
    }

    public void Dispose()
    {
        _printerPort.Stop();
        // The profiles sit in the shared config folder, so removing them keeps the next test's
        // StartPrinter from finding this test's printer.
        _printers.GetAll().ForEach(printer => _printers.Delete(printer.Id));
        UserSession.Instance.Logout();
        _db.Dispose();
    }

    [Fact]
    public async Task TableOrderGoesToTheKitchenMovesSplitsMergesIsPaidThenItsInvoiceIsEditedAndCancelled()
    {
        var orderId = await OpenTableWithCoffeesAndBanhMiAsync("Bàn 1", coffees: 2m);
        Assert.Equal(70000m, Table("Bàn 1").Total);

        // The kitchen gets the bánh mì, the bar the coffees; a second send has nothing new.
        await _sales.SendKitchenCommand.ExecuteAsync(null);
        // Two jobs, a kitchen ticket and a bar ticket. Printed then reads [2, 1]: two coffees and
        // one bánh mì, largest first.
        WaitForJobs(2);
        Assert.Equal([2m, 1m], Printed(orderId));
        // Nothing is left unprinted, so no job is sent; the later WaitForJobs(3) needs exactly
        // three, which confirms it.
        await _sales.SendKitchenCommand.ExecuteAsync(null);
        Assert.Equal("Không có món mới cần báo bếp/bar.", _sales.ErrorMessage);

        // One printed coffee taken back prints a cancel ticket for one.
        KitchenCancelPrintRequest? asked = null;
        // The request carries the difference: going from 2 to 1 asks to cancel 1, and the coffee's
        // net printed quantity drops to 1.
        _sales.KitchenCancelPrintRequested += request => { asked = request; return KitchenCancelPrintDecision.PrintCancelTicket; };
        await _sales.SetLineQuantityAsync(Line("Cà phê sữa"), 1m);
        Assert.Equal(1m, Assert.Single(asked!.Lines).Quantity);
        WaitForJobs(3);
        Assert.Equal([1m, 1m], Printed(orderId));

        // Moved to Bàn 2, the bánh mì split to Bàn 3 (its printed mark goes along), then merged back.
        var target = "Bàn 2";
        // The handler reads the captured variable each time it runs, so changing target later
        // sends the split and the merge to Bàn 3.
        _sales.TargetTableSelectionRequested += (_, _, options) => options.Single(option => option.TableName == target);
        await _sales.MoveTableCommand.ExecuteAsync(null);
        Assert.Equal(("Bàn 2", orderId), (_sales.CurrentTable!.TableName, _sales.CurrentOrder!.Id));
        Assert.Null(Table("Bàn 1").OrderId);
        target = "Bàn 3";
        _sales.SelectedLine = Line("Bánh mì");
        // The split moves the selected bánh mì line to the table the handler picks.
        await _sales.SplitOrderCommand.ExecuteAsync(null);
        Assert.Equal("Cà phê sữa", Assert.Single(_sales.OrderLines).ProductName);
        Assert.Equal([1m], Printed(Table("Bàn 3").OrderId!));
        // The merge also targets Bàn 3 through the handler, giving 25000 + 20000 = 45000 over two
        // lines.
        await _sales.MergeTableCommand.ExecuteAsync(null);
        Assert.Equal((2, 45000m), (_sales.OrderLines.Count, _sales.OrderTotal));
        Assert.Null(Table("Bàn 3").OrderId);

        // The provisional bill; then short cash and a short split are refused, and cash and card
        // that make the total are taken, with the paid bill.
        await _sales.PrintBillCommand.ExecuteAsync(null);
        // The fourth job is the provisional bill.
        WaitForJobs(4);
        var refusals = new List<string>();
        // Runs inside OpenPaymentCommand.Execute and blocks on each async command, so both
        // refusals are recorded before Execute returns. Cash of 40000 is below 45000. A single
        // split row of 20000 does not match 45000. After a second row set to card is added, the
        // assertion on PaymentRows shows it carried the remaining 25000.
        _sales.PaymentWindowRequested += payment =>
        {
            payment.CashReceivedText = "40000";
            payment.ConfirmWithoutPrintCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            refusals.Add(payment.ErrorMessage);
            payment.IsSplitPayment = true;
            payment.SplitPayments[0].AmountText = "20000";
            payment.ConfirmWithoutPrintCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            refusals.Add(payment.ErrorMessage);
            payment.AddSplitPaymentCommand.Execute(null);
            payment.SplitPayments[1].Method = PaymentMethod.Card;
            payment.ConfirmAndPrintCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        };
        _sales.OpenPaymentCommand.Execute(null);
        // Amounts in the messages use dot thousands separators and a trailing đ.
        Assert.Equal(["Tiền khách đưa chưa đủ 45.000đ.", "Tổng các khoản thanh toán 20.000đ chưa khớp số khách phải trả 45.000đ."], refusals);
        Assert.Null(_sales.CurrentOrder);
        // Rows come back ordered by amount, so cash:20000 comes before card:25000.
        Assert.Equal("cash:20000 card:25000", string.Join(" ", PaymentRows(orderId)));
        // The fifth job is the paid bill from ConfirmAndPrint.
        WaitForJobs(5);

        // Listed, reprinted, edited to two bánh mì and cancelled.
        _orders.EnsureLoaded();
        var invoice = Assert.Single(_orders.Invoices);
        // Two lines: the coffee and the bánh mì left after the merge.
        Assert.Equal(("Bàn 2", 45000m, 2), (invoice.TableName, invoice.Total, _orders.SelectedLines.Count));
        await _orders.ReprintCommand.ExecuteAsync(null);
        WaitForJobs(6);
        _orders.EditInvoiceRequested += editor =>
        {
            // Raising the bánh mì from 1 to 2 adds 20000, so 45000 becomes 65000.
            editor.IncreaseLineCommand.Execute(editor.Lines.Single(line => line.ProductName == "Bánh mì"));
            editor.SaveCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            // The handler's return value reports whether the save went through.
            return editor.WasSaved;
        };
        await _orders.EditInvoiceCommand.ExecuteAsync(null);
        Assert.Equal(65000m, _orders.SelectedInvoice!.Total);
        _orders.CancelInvoiceConfirmationRequested += _ => true;
        _orders.CancelInvoiceCommand.Execute(null);
        Assert.Equal(string.Empty, _orders.ErrorMessage);
        // Once the only invoice is cancelled, the list is empty.
        Assert.Empty(_orders.Invoices);
    }

    [Fact]
    public async Task CupLabelsPrintOnceThenOnlyAsAReprintAndPartOfTheBillIsPaidBeforeTheTableIsCancelled()
    {
        var routing = _printers.GetRoutingSettings();
        // With food labels off, only the coffee line should get cup labels.
        routing.CupLabel.PrintFood = false;
        _printers.SaveRoutingSettings(routing);
        var orderId = await OpenTableWithCoffeesAndBanhMiAsync("Bàn 1", coffees: 2m);

        // The drinks' labels: two pending, numbered 1-2 of 2; once printed only a reprint is offered.
        CupLabelPrintSelectionRequest? offered = null;
        // The assignment inside the parentheses records the request before only its pending items
        // are chosen.
        _sales.CupLabelPrintSelectionRequested += request => new CupLabelPrintSelectionResult((offered = request).Items.Where(item => item.IsPending).ToList());
        await _sales.PrintCupLabelsCommand.ExecuteAsync(null);
        WaitForJobs(1);
        // Two pending labels are offered as one item numbered 1-2 of 2.
        Assert.Equal((2, "1-2/2"), (offered!.PendingLabelCount, offered.Items.Single().SequenceDisplay));
        Assert.Equal(2, _cupLabels.GetPrintedQuantities(orderId).Values.Single());
        var reprintAsked = false;
        // The reprint is declined, so no job is sent. The later WaitForJobs(4) counts the label,
        // the kitchen and bar tickets, and the cancel ticket.
        _sales.CupLabelReprintPromptRequested += _ => { reprintAsked = true; return false; };
        await _sales.PrintCupLabelsCommand.ExecuteAsync(null);
        Assert.True(reprintAsked);

        // The bánh mì paid on its own; cancelling the table after the kitchen printed asks first,
        // then takes back the printed coffees.
        await _sales.SendKitchenCommand.ExecuteAsync(null);
        var coffee = Line("Cà phê sữa").LineId;
        _sales.PartialPaymentWindowRequested += payment =>
        {
            // Paying only the bánh mì leaves the coffees, 2 × 25000 = 50000, on the table.
            payment.Lines.Single(line => line.ProductName == "Bánh mì").IsSelected = true;
            payment.ConfirmWithoutPrintCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        };
        _sales.OpenPartialPaymentCommand.Execute(null);
        Assert.Equal((coffee, 50000m), (Assert.Single(_sales.OrderLines).LineId, Table("Bàn 1").Total));
        _orders.EnsureLoaded();
        // The partial payment became a 20000 invoice of its own.
        Assert.Equal(20000m, Assert.Single(_orders.Invoices).Total);
        _sales.CancelTableConfirmationRequested += () => true;
        // A cancel ticket is printed only when the single line offered holds both printed coffees.
        // Any other request cancels the operation, so the assertions below also check that
        // request.
        _sales.KitchenCancelPrintRequested += request => request.Lines.Single().Quantity == 2m ? KitchenCancelPrintDecision.PrintCancelTicket : KitchenCancelPrintDecision.CancelOperation;
        await _sales.CancelTableCommand.ExecuteAsync(null);
        Assert.Equal(string.Empty, _sales.ErrorMessage);
        Assert.Null(_sales.CurrentOrder);
        Assert.Null(Table("Bàn 1").OrderId);
        WaitForJobs(4);
        // The coffee's net printed quantity returns to 0 after the cancel ticket.
        Assert.Equal(0m, _kitchen.GetPrintedQuantities(orderId)[coffee]);
    }

    [Fact]
    public async Task APartialPaymentRefusedPutsItsLinesBackAndTwoLinesArePaidTogether()
    {
        var orderId = await OpenTableWithCoffeesAndBanhMiAsync("Bàn 2", coffees: 2m);
        // The ids are sorted so the later comparison does not depend on order.
        var lineIds = _sales.OrderLines.Select(line => line.LineId).Order().ToList();
        var errors = new List<string>();
        _sales.PartialPaymentWindowRequested += payment =>
        {
            // Every line is selected, so a successful payment settles the whole order.
            foreach (var line in payment.Lines) line.IsSelected = true;
            payment.ConfirmWithoutPrintCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            errors.Add(payment.ErrorMessage);
        };

        // The shop keeps stock of the products' category and refuses sales below zero: none is in stock.
        var products = new ProductRepository(_db.Factory);
        var category = products.GetCategories().Single();
        category.InventoryEnabled = true;
        products.UpdateCategory(category);
        var shop = App.GetService<ShopSettingsStore>();
        var settings = shop.Load();
        // Only InventoryManagementEnabled is set and everything else takes its defaults. The
        // finally block restores the previous settings, which sit in the shared config folder.
        shop.Save(new ShopSettings { InventoryManagementEnabled = true });
        try
        {
            _sales.OpenPartialPaymentCommand.Execute(null);
        }
        finally
        {
            shop.Save(settings);
        }

        Assert.StartsWith("Lỗi xử lý thanh toán một phần: Không đủ tồn kho", errors.Single());
        // Refused, the order still holds the same line ids, so no line was left split off.
        Assert.Equal(lineIds, new OrderRepository(_db.Factory).GetLines(orderId).Select(line => line.Id).Order());
        // The queried table still has one row, so the refusal added nothing to it.
        Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM TDONHANG")));

        // With the settings restored, the same handler pays every line; the message is empty and
        // the table is freed.
        _sales.OpenPartialPaymentCommand.Execute(null);
        Assert.Equal(string.Empty, errors.Last());
        Assert.Null(Table("Bàn 2").OrderId);
        _orders.EnsureLoaded();
        Assert.Single(_orders.Invoices);
    }

    /// <summary>Bàn chosen on the sale screen, a coffee and a bánh mì added, the coffees typed.</summary>
    private async Task<string> OpenTableWithCoffeesAndBanhMiAsync(string table, decimal coffees)
    {
        _sales.SelectTableCommand.Execute(Table(table));
        // Adds each product once, in the order Products lists them, iterating over a copy of the
        // list.
        foreach (var product in _sales.Products.ToList()) await _sales.AddProductCommand.ExecuteAsync(product);
        await _sales.SetLineQuantityAsync(Line("Cà phê sữa"), coffees);
        Assert.Equal(string.Empty, _sales.ErrorMessage);
        return _sales.CurrentOrder!.Id;
    }

    private TableSummary Table(string name) => _sales.Tables.Single(table => table.TableName == name);

    private OrderLineViewModel Line(string productName) => _sales.OrderLines.Single(line => line.ProductName == productName);

    /// <summary>The kitchen's net printed quantities of the order's lines, largest first.</summary>
    private decimal[] Printed(string orderId) => _kitchen.GetPrintedQuantities(orderId).Values.OrderDescending().ToArray();

    private IEnumerable<string> PaymentRows(string orderId)
    {
        using var connection = _db.Factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT METHOD, AMOUNT FROM WELMEDEX_PAYMENT WHERE ORDERID = @id ORDER BY AMOUNT";
        command.Parameters.AddWithValue("@id", orderId);
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add($"{reader.GetValue(0)}:{Convert.ToDecimal(reader.GetValue(1)):0}");
        return rows;
    }

    /// <summary>
    /// A network printer on a free local port, set as the default with every route on (the settings
    /// tests share the config folder); it keeps each job's bytes.
    /// </summary>
    private void StartPrinter()
    {
        _printerPort.Start();
        // Resets the routing to its defaults, undoing any route change, such as PrintFood off,
        // that an earlier test saved to the shared folder.
        _printers.SaveRoutingSettings(new PrintRoutingSettings());
        _printers.Save(new PrinterProfile { Name = "Quầy", ConnectionType = PrinterConnectionType.Network, IpAddress = "127.0.0.1", Port = ((IPEndPoint)_printerPort.LocalEndpoint).Port, IsDefault = true });
        // Fire-and-forget accept loop that reads each connection until the sender closes it.
        // Connections that send no bytes are not counted.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await _printerPort.AcceptTcpClientAsync();
                using var job = new MemoryStream();
                await client.GetStream().CopyToAsync(job);
                if (job.Length > 0) lock (_jobs) _jobs.Add(job.ToArray());
            }
        });
    }

    /// <summary>
    /// Waits up to 5000 ms for exactly count jobs, not at least count. On failure it reports the
    /// count and the sales error message.
    /// </summary>
    private void WaitForJobs(int count) => Assert.True(SpinWait.SpinUntil(() => { lock (_jobs) return _jobs.Count == count; }, 5000), $"{_jobs.Count} print jobs; {_sales.ErrorMessage}");
}
