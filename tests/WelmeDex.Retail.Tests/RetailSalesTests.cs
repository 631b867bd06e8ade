/*
 * Drives a full retail sale against a fresh Firebird database: each test builds its own database
 * file, logs in as admin and wires the repositories, data services and view models, then receives
 * two opening stock documents of the shirt. Tests act through SalesViewModel and then
 * OrdersViewModel, handling their window events synchronously inside the handler, and check stock,
 * FIFO cost, debts and invoices through the shared data services. Printing goes to a local TCP
 * listener that records each job. Shared statics such as App.Services and UserSession are set
 * here, and Dispose undoes what each test leaves behind.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using WelmeDex.Application.Caching;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Application.Printing;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;
using WelmeDex.Desktop;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Data;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Infrastructure.Repositories;

namespace WelmeDex.Retail.Tests;

/// <summary>
/// Selling, payment and paid invoices on a new retail database, through the view models and services
/// joined as MainViewModel joins them. A shirt is received twice (2 at 50.000, then 5 at 60.000) and
/// sells at 100.000.
/// </summary>
public sealed class RetailSalesTests : IDisposable
{
    private readonly string _path;
    private readonly DbConnectionFactory _factory;
    private readonly RetailProductRepository _products;
    private readonly ProductVariantDataService _variants;
    private readonly RetailFifoCostService _fifo;
    private readonly RetailDebtDataService _debts;
    private readonly RetailSalesDataService _salesData;
    private readonly RetailInvoiceEditService _invoiceEdit;
    private readonly SalesViewModel _sales;
    private readonly ProductVariantRecord _shirt;
    private readonly PrinterProfileStore _printers = new();
    private readonly TcpListener _printerPort = new(IPAddress.Loopback, 0);

    /// <summary>
    /// Runs once, before any instance: the config folder variable is set before the stores below
    /// are created, and the services registered here are the ones the view models fetch through
    /// App.GetService.
    /// </summary>
    static RetailSalesTests()
    {
        // The folder name carries a fresh GUID, so settings saved during this run land in a folder
        // no earlier run used.
        Environment.SetEnvironmentVariable("WELMEDEX_CONFIG_DIR", Path.Combine(Path.GetTempPath(), "welmedex-tests", "retail-config-" + Guid.NewGuid().ToString("N")));
        App.Services[typeof(IPrintService)] = new PrintService();
        App.Services[typeof(ShopSettingsStore)] = new ShopSettingsStore();
        App.Services[typeof(RetailCategoryDiscountSettingsStore)] = new RetailCategoryDiscountSettingsStore();
    }

    public RetailSalesTests()
    {
        var folder = Path.Combine(Path.GetTempPath(), "welmedex-tests");
        Directory.CreateDirectory(folder);
        // Sets the folder's Unix permission bits so the database server, which creates the file
        // under its own account, can write into it.
        File.SetUnixFileMode(folder, (UnixFileMode)0x1FF);
        _path = Path.Combine(folder, $"{Guid.NewGuid():N}.fdb");
        // xUnit makes a new instance for each test, so every test starts on its own empty
        // database.
        DatabaseCreator.CreateNew(_path);
        UserSession.Instance.SetDatabase(_path);
        _factory = new DbConnectionFactory(_path);
        // The new database has an admin account that authenticates with an empty password; the
        // null-forgiving operator turns a failed login into a null passed to Login.
        UserSession.Instance.Login(new UserRepository(_factory).Authenticate("admin", string.Empty)!);
        // Registered per instance so the print path uses this test's profile store, which
        // StartPrinter fills and Dispose empties.
        App.Services[typeof(PrinterProfileStore)] = _printers;

        _products = new RetailProductRepository(new ProductRepository(_factory), _factory);
        _variants = new ProductVariantDataService(_factory);
        _fifo = new RetailFifoCostService(_factory);
        // One movement service is shared by invoice editing and sale settlement, so both move
        // stock through the same variant and FIFO services.
        var movement = new RetailInventoryVariantMovementService(_factory, _variants, _fifo);
        // The same lock service goes to order mutation, payment and printing, so all three take
        // their order locks from one place.
        var locks = new OrderLockService();
        var schema = new FirebirdSchemaResolver();
        _debts = new RetailDebtDataService(_factory);
        _salesData = new RetailSalesDataService(_factory);
        _invoiceEdit = new RetailInvoiceEditService(_factory, schema, movement, _salesData, _debts);
        var stock = new RetailStockDataService(_factory, _products, _variants, _fifo, _debts);
        _sales = new SalesViewModel(_products, new OrderRepository(_factory), new OrderMutationService(_factory, locks, schema),
            new PaymentService(_factory, locks, schema, new IdempotencyService()), new RetailSaleSettlementService(_factory, schema, movement, _debts),
            new PrintServiceFacade(_factory, locks, schema, _printers, new PrintService()), _salesData, _variants, _fifo);

        _products.AddCategory(new ProductCategory { Name = "Áo" });
        var category = _products.GetCategories().Single();
        _products.AddUnit(new ProductUnit { Name = "Cái" });
        _products.AddProduct(new Product { Name = "Áo thun", CategoryId = category.Id, CategoryExternalId = category.ExternalId, UnitExternalId = _products.GetUnits().Single().ExternalId });
        // The database holds only this product, so Single both finds it and checks that nothing
        // else was created.
        var product = _products.GetByCategory(0).Single();
        _shirt = _variants.SaveDefaultVariant(product.ExternalId, "AOTHUN", null, null);
        // Two documents in this order give FIFO layers of 2 at 50,000 then 5 at 60,000, 7 units in
        // stock; every stock figure in the tests starts from 7.
        foreach (var (quantity, cost) in new[] { (2m, 50000m), (5m, 60000m) })
        {
            stock.SaveDocument(new RetailStockDocument
            {
                DocumentType = RetailStockDataService.OpeningType,
                Direction = 30,
                Lines = { new RetailStockDocumentLine { ProductId = product.ExternalId, VariantId = _shirt.Id, ProductCode = "AOTHUN", VariantCode = "AOTHUN", ProductName = product.Name, Quantity = quantity, UnitCost = cost, SalePrice = 100000m } },
            });
        }
    }

    public void Dispose()
    {
        _printerPort.Stop();
        // Profiles saved by StartPrinter are removed so a default network printer does not outlive
        // its test.
        _printers.GetAll().ForEach(printer => _printers.Delete(printer.Id));
        UserSession.Instance.Logout();
        // Pooled connections keep the database attached; clearing them first lets the drop
        // proceed.
        FbConnection.ClearAllPools();
        // The password comes from WELMEDEX_FIREBIRD_PASSWORD, with a fixed fallback when the
        // variable is unset.
        FbConnection.DropDatabase(new FbConnectionStringBuilder { DataSource = "localhost", Database = _path, UserID = "SYSDBA", Password = Environment.GetEnvironmentVariable("WELMEDEX_FIREBIRD_PASSWORD") ?? "masterkey" }.ToString());
    }

    [Fact]
    public async Task ScannedSaleWithCustomerPaidInCashMovesStockAndFifoCost()
    {
        var orderId = await StartOrderAsync("Chị Lan", quantity: 3m);
        // Started before payment so the printer profile exists when the payment window prints.
        var bills = StartPrinter();
        string? change = null;
        // The handler runs inside OpenPaymentCommand, so it blocks on each command to finish the
        // payment before that command returns.
        _sales.PaymentWindowRequested += payment =>
        {
            payment.PrintTrialCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            payment.CashReceivedText = "500000";
            // Read after the cash is typed: 3 × 100,000 = 300,000 due, 500,000 given, change
            // 200,000.
            change = payment.ChangeDisplay;
            payment.ConfirmAndPrintCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        };

        await _sales.OpenPaymentCommand.ExecuteAsync(null);

        Assert.Equal(MoneyFormatter.FormatCurrency(200000m), change);
        // A confirmed payment clears the current order from the sales screen.
        Assert.Null(_sales.CurrentOrder);
        Assert.Equal(4m, StockLeft());
        // Selling 3 takes both units of the 50,000 layer and one of the 60,000 layer: 100,000 +
        // 60,000 = 160,000.
        Assert.Equal(2 * 50000m + 60000m, _fifo.GetSalesCost(orderId).CostAmount);
        var orders = NewOrders();
        var invoice = Assert.Single(orders.Invoices);
        Assert.Equal((orderId, "Chị Lan", 300000m), (invoice.OrderId, invoice.CustomerName, invoice.Total));
        orders.SelectedInvoice = invoice;
        Assert.Equal(3m, Assert.Single(orders.SelectedLines).Quantity);
        await orders.ReprintCommand.ExecuteAsync(null);
        // The provisional bill, the paid bill right after it, and the reprint.
        Assert.True(SpinWait.SpinUntil(() => bills.Count == 3, 5000), $"{bills.Count} bills");
        // Bills are bytes in code page 1258; normalising to form C recomposes the accented letters
        // so the product name can match.
        Assert.All(bills, bill => Assert.Contains("Áo thun", Encoding.GetEncoding(1258).GetString(bill).Normalize(NormalizationForm.FormC)));
        orders.SelectedDate = DateTime.Today.AddDays(-1);
        // Invoices are listed by date, and the sale belongs to today only.
        Assert.Empty(orders.Invoices);
    }

    [Fact]
    public async Task SaleOnCreditLeavesAReceivable()
    {
        var orderId = await StartOrderAsync("Anh Minh", quantity: 2m);
        _sales.PaymentWindowRequested += payment =>
        {
            // A debt sale with 50,000 paid up front on 2 × 100,000 leaves 150,000 outstanding; the
            // due date is not set here, and the assertion expects seven days from today.
            payment.IsDebtSale = true;
            payment.AdvancePaymentText = "50000";
            payment.DebtNote = "Trả cuối tháng";
            payment.ConfirmWithoutPrintCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        };

        await _sales.OpenPaymentCommand.ExecuteAsync(null);

        var debt = _debts.GetBySource(RetailDebtDataService.ReceivableType, RetailDebtDataService.SalesOrderSourceType, orderId);
        Assert.Equal(("Anh Minh", 200000m, 50000m, 150000m, DateTime.Today.AddDays(7)), (debt.PartyName, debt.SourceTotalAmount, debt.InitialPaidAmount, debt.OutstandingAmount, debt.DueDate));
        // Stock falls from 7 to 5 even though the sale is not fully paid.
        Assert.Equal(5m, StockLeft());
    }

    [Fact]
    public async Task EditedAndCancelledInvoicesRestoreStock()
    {
        var orderId = await StartOrderAsync("Cô Hoa", quantity: 3m);
        _sales.PaymentWindowRequested += payment => payment.ConfirmWithoutPrintCommand.ExecuteAsync(null).GetAwaiter().GetResult();
        await _sales.OpenPaymentCommand.ExecuteAsync(null);
        var orders = NewOrders();
        var inventoryChanges = 0;
        orders.InventoryChanged += () => inventoryChanges++;
        orders.EditInvoiceRequested += editor =>
        {
            // Lowers the only line from 3 to 2; returning WasSaved tells the orders view whether
            // the edit went through.
            editor.DecreaseLineCommand.Execute(editor.Lines.Single());
            editor.SaveCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            return editor.WasSaved;
        };
        // Confirms the cancel only for the invoice this test created.
        orders.CancelInvoiceConfirmationRequested += invoice => invoice.OrderId == orderId;

        orders.SelectedInvoice = orders.Invoices.Single();
        await orders.EditInvoiceCommand.ExecuteAsync(null);
        // After the edit, 5 units are left (7 − 2) and the total is 2 × 100,000.
        Assert.Equal((5m, 200000m), (StockLeft(), orders.SelectedInvoice!.Total));
        Assert.Equal(2m, orders.SelectedLines.Single().Quantity);
        // A variant without SKU, barcode or attributes is taken as blank ones.
        _salesData.ReplaceOrderLineVariants(orderId, [new(_shirt.ProductId, orders.SelectedLines[0].ProductName, 2m, 100000m, _shirt.Id, null, null, null, null)]);
        Assert.Equal(string.Empty, _salesData.GetOrderLineVariants(orderId).Values.Single().Sku);

        orders.CancelInvoiceCommand.Execute(null);
        Assert.Equal(string.Empty, orders.ErrorMessage);
        Assert.Empty(orders.Invoices);
        // Cancelling returns the remaining 2 units, bringing stock back to 7.
        Assert.Equal(7m, StockLeft());
        // One inventory change for the edit and one for the cancel.
        Assert.Equal(2, inventoryChanges);
    }

    [Fact]
    public async Task InvoiceEditedAgainAndAgainKeepsItsCategoryDiscount()
    {
        // The shop settings store is shared through App.Services for the whole run, so the finally
        // block switches the discount off again.
        var shop = App.GetService<ShopSettingsStore>();
        var settings = shop.Load();
        (settings.AllowDiscount, settings.CategoryDiscountEnabled, settings.CategoryDiscountPercent) = (true, true, 10m);
        shop.Save(settings);
        // Category discount scope is saved against this test's database path, so later tests, each
        // on a new path, do not pick it up.
        App.GetService<RetailCategoryDiscountSettingsStore>().Save(_path, new RetailCategoryDiscountSettings { ApplyAllCategories = true });
        try
        {
            await StartOrderAsync("Chú Ba", quantity: 3m);
            _sales.PaymentWindowRequested += payment => payment.ConfirmWithoutPrintCommand.ExecuteAsync(null).GetAwaiter().GetResult();
            await _sales.OpenPaymentCommand.ExecuteAsync(null);
            var orders = NewOrders();
            var decrease = true;
            orders.EditInvoiceRequested += editor =>
            {
                (decrease ? editor.DecreaseLineCommand : editor.IncreaseLineCommand).Execute(editor.Lines.Single());
                editor.SaveCommand.ExecuteAsync(null).GetAwaiter().GetResult();
                return editor.WasSaved;
            };
            orders.SelectedInvoice = orders.Invoices.Single();
            // 10% off 3 × 100,000 gives 270,000.
            Assert.Equal(270000m, orders.SelectedInvoice.Total);

            // The step line runs after each edit and flips the direction, so the edits alternate
            // decrease, increase, starting with a decrease: 2 units give 180,000 and 3 give
            // 270,000, and the discount must hold on every save.
            for (var edit = 0; edit < 6; edit++, decrease = !decrease)
            {
                await orders.EditInvoiceCommand.ExecuteAsync(null);
                Assert.Equal(decrease ? 180000m : 270000m, orders.SelectedInvoice!.Total);
            }
        }
        finally
        {
            (settings.AllowDiscount, settings.CategoryDiscountEnabled) = (false, false);
            shop.Save(settings);
        }
    }

    [Fact]
    public async Task EmptyCustomerNameIsRefused()
    {
        await StartOrderAsync(" ", quantity: 1m);
        var requested = false;
        _sales.PaymentWindowRequested += _ => requested = true;

        // A name of only whitespace counts as empty, so the command reports it cannot run.
        Assert.False(_sales.OpenPaymentCommand.CanExecute(null));
        // Executing it anyway must not open the payment window and sets the error message instead.
        await _sales.OpenPaymentCommand.ExecuteAsync(null);

        Assert.False(requested);
        Assert.Equal("Tên khách hàng là bắt buộc.", _sales.ErrorMessage);
        // The data service refuses the same blank name on its own, without the view model.
        Assert.ThrowsAny<Exception>(() => _salesData.SaveOrderCustomer(_sales.CurrentOrder!.Id, " ", "0901", null, null));
    }

    /// <summary>A new order with the shirt scanned by its barcode, the quantity typed and the customer entered.</summary>
    private async Task<string> StartOrderAsync(string customer, decimal quantity)
    {
        // The catalog must load before the shirt's barcode can be scanned; the view model's error
        // message becomes the assertion message.
        Assert.True(await _sales.RefreshCatalogAsync(), _sales.ErrorMessage);
        await _sales.CreateOrderCommand.ExecuteAsync(null);
        await _sales.AddProductByScanCodeAsync(_shirt.Barcode);
        await _sales.SetLineQuantityAsync(Assert.Single(_sales.OrderLines), quantity);
        _sales.CustomerSearchText = customer;
        _sales.CustomerPhone = "0901234567";
        // An empty error message confirms scan, quantity and customer were all accepted.
        Assert.Equal(string.Empty, _sales.ErrorMessage);
        return _sales.CurrentOrder!.Id;
    }

    private OrdersViewModel NewOrders()
    {
        // A new view model per call, so each one loads the invoices as they are at that moment.
        var orders = new OrdersViewModel(new RetailReportRepository(new ReportRepository(_factory), _factory), _products, _invoiceEdit, _variants, _salesData, _fifo);
        orders.EnsureLoaded();
        return orders;
    }

    /// <summary>A network printer on a free local port, set as the default; it keeps each job's bytes.</summary>
    private List<byte[]> StartPrinter()
    {
        _printerPort.Start();
        // Port 0 in the listener's constructor let the system choose a free port; the profile
        // reads back the port actually bound.
        _printers.Save(new PrinterProfile { Name = "Quầy", ConnectionType = PrinterConnectionType.Network, IpAddress = "127.0.0.1", Port = ((IPEndPoint)_printerPort.LocalEndpoint).Port, IsDefault = true });
        var jobs = new List<byte[]>();
        // The accept loop never exits by itself; stopping the listener in Dispose makes the
        // pending accept throw, which ends the task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await _printerPort.AcceptTcpClientAsync();
                using var job = new MemoryStream();
                // Copies until the client closes the connection, so each connection is one whole
                // job.
                await client.GetStream().CopyToAsync(job);
                // Connections that send nothing are not counted; the lock guards the list, which
                // the test also reads.
                if (job.Length > 0) lock (jobs) jobs.Add(job.ToArray());
            }
        });
        return jobs;
    }

    /// <summary>
    /// Looks up the shirt's variant in the FIFO service's sellable stock; the indexer throws if the
    /// variant is missing.
    /// </summary>
    private decimal StockLeft() => _fifo.GetSellableStocks()[_shirt.Id].CurrentStock;
}
