/*
 * Drives the café's management, stock, report and settings view models against a scratch database,
 * and reads the results back through the repositories and stores. The static constructor points
 * the shared config folder at a temporary one before any instance exists. The constructor logs the
 * admin in and builds one ManagementViewModel over the shared ProductRepository, and Dispose
 * undoes both and deletes the config folder. Tests press commands and catch each edit view model
 * from its EditRequested event. AddCoffeeAndMilk seeds a dish and an ingredient, and Sell settles
 * paid orders, so the stock and report tests read real sales.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using WelmeDex.Application.Caching;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Formatting;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Infrastructure.Repositories;
using WelmeDex.Licensing;
using WelmeDex.Tests;

namespace WelmeDex.Desktop.Tests;

/// <summary>The café's management, stock, reports and settings screens, through their view models on a new database.</summary>
public sealed class CafeBackOfficeTests : IDisposable
{
    /// <summary>
    /// Owned by this instance and disposed in Dispose, so every test starts from its own new
    /// database.
    /// </summary>
    private readonly ScratchDatabase _db = new();
    private readonly ProductRepository _products;
    private readonly ManagementViewModel _management;

    /// <summary>
    /// Runs once for the type, before the first test; an already-set WELMEDEX_CONFIG_DIR is kept,
    /// and the Guid keeps parallel or repeated runs from sharing a folder.
    /// </summary>
    static CafeBackOfficeTests()
    {
        if (Environment.GetEnvironmentVariable("WELMEDEX_CONFIG_DIR") is null)
            Environment.SetEnvironmentVariable("WELMEDEX_CONFIG_DIR", Path.Combine(Path.GetTempPath(), "welmedex-tests", "cafe-office-" + Guid.NewGuid().ToString("N")));
    }

    public CafeBackOfficeTests()
    {
        _products = new ProductRepository(_db.Factory);
        // The admin account logs in with an empty password; the null-forgiving operator makes a
        // failed login throw here rather than later, and UserSession is process-wide, which is why
        // Dispose logs out.
        UserSession.Instance.Login(new UserRepository(_db.Factory).Authenticate("admin", string.Empty)!);
        // Shares _products with the tests, so rows saved through the screen can be read back
        // directly.
        _management = new ManagementViewModel(new ZoneRepository(_db.Factory), new TableRepository(_db.Factory), _products, new UserRepository(_db.Factory), new ShopSettingsStore());
    }

    /// <summary>The settings these tests save would reach the next test class through the shared config folder.</summary>
    public void Dispose()
    {
        UserSession.Instance.Logout();
        _db.Dispose();
        var config = WelmeDex.Core.IO.WelmeDexConfigPaths.DirectoryPath;
        // Deleting the folder removes the licence key file and the settings files that
        // SettingsPagesSaveAndReadBack writes.
        if (Directory.Exists(config)) Directory.Delete(config, true);
    }

    [Fact]
    public void ZonesAndTablesAreAddedRenamedReorderedAndDeletedButAZoneWithTablesStays()
    {
        var m = _management;
        ZoneEditViewModel? zoneEdit = null;
        TableEditViewModel? tableEdit = null;
        // The commands raise these events while Execute runs, so the captured edit view models are
        // set before the next line dereferences them.
        m.Zones.EditRequested += edit => zoneEdit = edit;
        m.Tables.EditRequested += edit => tableEdit = edit;
        m.ShowTableZoneMenuCommand.Execute(null);
        foreach (var name in new[] { "Tầng 1", "Sân vườn" })
        {
            m.AddZoneCommand.Execute(null);
            zoneEdit!.Name = name;
            zoneEdit.SaveCommand.Execute(null);
        }

        m.SelectedZoneNode = m.ZoneNodes.Single(node => node.Name == "Tầng 1");
        m.AddTableCommand.Execute(null);
        tableEdit!.Name = "Bàn 1";
        tableEdit.SelectedZone = tableEdit.Zones.Single(zone => zone.Name == "Tầng 1");
        tableEdit.SaveCommand.Execute(null);
        // Renaming the zone reloads the zone list, so the selection must be set again before its
        // tables are read.
        m.EditSelectedZoneCommand.Execute(null);
        zoneEdit!.Name = "Tầng trệt";
        zoneEdit.SaveCommand.Execute(null);
        // The reload selects the first zone again.
        m.SelectedZoneNode = m.ZoneNodes.Single(node => node.Name == "Tầng trệt");
        m.EditTableCommand.Execute(m.TablesInSelectedZone.Single());
        tableEdit.Name = "Bàn VIP";
        tableEdit.SaveCommand.Execute(null);
        // The process's first reorder on this database.
        m.MoveZoneDownCommand.Execute(null);

        // After one move down, Sân vườn comes first with 0 tables and Tầng trệt second with its
        // one table; the repository returns the same order, so the reorder was saved and not only
        // shown.
        Assert.Equal(string.Empty, m.ZoneTableErrorMessage);
        Assert.Equal([("Sân vườn", 0), ("Tầng trệt", 1)], m.ZoneNodes.Select(node => (node.Name, node.TableCount)));
        Assert.Equal(["Sân vườn", "Tầng trệt"], new ZoneRepository(_db.Factory).GetAll().Select(zone => zone.Name));
        Assert.Equal(("Tầng trệt", "Bàn VIP"), (m.SelectedZone!.Name, m.TablesInSelectedZone.Single().Name));

        // Deletion is refused while the zone holds a table; it keeps both nodes and only sets the
        // error message. Deleting the table first lets the second attempt remove the zone.
        m.DeleteSelectedZoneCommand.Execute(null);
        Assert.Equal("Khu vực còn bàn, không thể xóa.", m.ZoneTableErrorMessage);
        Assert.Equal(2, m.ZoneNodes.Count);
        m.DeleteTableCommand.Execute(m.TablesInSelectedZone.Single());
        m.DeleteSelectedZoneCommand.Execute(null);
        Assert.Equal(["Sân vườn"], m.ZoneNodes.Select(node => node.Name));
    }

    [Fact]
    public void AProductKeepsItsTypeAndPricesWithItsCategoryAndUnit()
    {
        var m = _management;
        CategoryEditViewModel? categoryEdit = null;
        ProductEditViewModel? productEdit = null;
        UnitEditViewModel? unitEdit = null;
        m.Categories.EditRequested += edit => categoryEdit = edit;
        // Each product edit is a new view model, so the unit handler is attached inside, to
        // whichever edit was just raised.
        m.Products.EditRequested += edit => { productEdit = edit; edit.UnitEditRequested += unit => unitEdit = unit; };
        m.ShowCatalogMenuCommand.Execute(null);
        m.AddCategoryCommand.Execute(null);
        categoryEdit!.Name = "Cà phê";
        categoryEdit.SaveCommand.Execute(null);

        m.AddProductCommand.Execute(null);
        productEdit!.AddUnitCommand.Execute(null);
        unitEdit!.Name = "Ly lớn";
        unitEdit.SaveUnitCommand.Execute(null);
        unitEdit.DoneCommand.Execute(null);
        (productEdit.Name, productEdit.ProductType, productEdit.Price, productEdit.Price2, productEdit.Price3, productEdit.ImportPrice) =
            ("Bạc xỉu", ProductTypes.Drink, 29000m, 32000m, 35000m, 12000m);
        productEdit.SelectedCategory = productEdit.Categories.Single(category => category.Name == "Cà phê");
        productEdit.SaveCommand.Execute(null);

        // Selecting the category node filters the product grid to that category's one row, which
        // carries the unit created in the product dialog.
        m.SelectedCatalogNode = m.CatalogTree.Single(node => node.Name == "Cà phê");
        var row = Assert.Single(m.FilteredCatalogProducts);
        Assert.Equal(("Bạc xỉu", "Ly lớn", ProductTypes.Drink, 32000m), (row.DisplayName, row.Product.UnitName, row.Product.ProductType, row.Price2));
        Assert.True(m.ShowPrice3Column && !m.ShowPrice4Column);

        // Reopening the row must load the saved type, second and third prices and unit; only type
        // and Price change before the second save.
        m.EditProductCommand.Execute(row);
        Assert.Equal((ProductTypes.Drink, 32000m, 35000m, "Ly lớn"), (productEdit.ProductType, productEdit.Price2, productEdit.Price3, productEdit.SelectedUnit!.Name));
        (productEdit.ProductType, productEdit.Price) = (ProductTypes.Food, 30000m);
        productEdit.SaveCommand.Execute(null);
        // GetByCategory(0) returns the products of every category here, as AddCoffeeAndMilk also
        // relies on. The read shows the second save kept Price2, Price3, ImportPrice and the
        // category untouched.
        var saved = _products.GetByCategory(0).Single();
        Assert.Equal((ProductTypes.Food, 30000m, 32000m, 35000m, 12000m, "Cà phê"), (saved.ProductType, saved.Price, saved.Price2, saved.Price3, saved.ImportPrice, saved.CategoryName));
    }

    [Fact]
    public void ProductsAreImportedFromAnExcelSheetWithTheirTypesPricesCategoriesAndUnits()
    {
        var file = Path.Combine(Path.GetTempPath(), "welmedex-tests", Guid.NewGuid().ToString("N") + ".xlsx");
        using (var workbook = new XLWorkbook())
        {
            // The products sheet is added after a notes sheet and moved to the first tab.
            workbook.AddWorksheet("Ghi chú");
            var sheet = workbook.AddWorksheet("Món");
            // Moving the sheet to position 1 tests that the import reads the first tab, not the
            // first sheet added.
            sheet.Position = 1;
            object[][] rows =
            [
                ["Tên món", "Nhóm", "Đơn vị tính", "Loại", "Giá bán", "Giá nhập", "Giá 2"],
                ["Trà đào", "Trà", "Ly", "Đồ uống", 35000, 9000, 40000],
                ["Bánh flan", "Tráng miệng", "Cái", "Đồ ăn", 15000, 5000, ""],
                ["Trà đào", "Trà", "Ly", "Đồ uống", 35000, 9000, ""],
            ];
            // ClosedXML cells are 1-based, so row 1 is the header. The empty Giá 2 cell gives Bánh
            // flan a Price2 of 0, and the repeated Trà đào row is the one the preview marks as not
            // importable.
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(rows[r][c]);
            workbook.SaveAs(file);
        }

        ProductImportPreviewViewModel? preview = null;
        _management.ProductImportRequested += requested => preview = requested;
        // The sheet is deleted right after the command, so the preview rows must already hold its
        // data before ImportCommand runs.
        FileDialogStandIn.NextFileName = file;
        _management.ImportProductsCommand.Execute(null);
        File.Delete(file);
        Assert.Equal([true, true, false], preview!.Rows.Select(row => row.CanImport));
        preview.ImportCommand.Execute(null);

        var imported = _products.GetByCategory(0).OrderBy(product => product.Name).ToList();
        Assert.Equal(
            [("Bánh flan", "Tráng miệng", "Cái", ProductTypes.Food, 15000m, 0m), ("Trà đào", "Trà", "Ly", ProductTypes.Drink, 35000m, 40000m)],
            imported.Select(product => (product.Name, product.CategoryName, product.UnitName, product.ProductType, product.Price, product.Price2)));
        // Only the first Trà đào row is imported, so its 9000 import price and 40000 second price
        // are what survive.
        Assert.Equal(9000m, imported[1].ImportPrice);
    }

    [Fact]
    public async Task AnImportDocumentStocksAnIngredientAndASoldDishTakesItOutThroughItsRecipe()
    {
        var (coffee, milk) = AddCoffeeAndMilk();
        var stock = new InventoryViewModel(new InventoryRepository(_db.Factory), new InventorySettingsStore());
        stock.LoadCommand.Execute(null);
        stock.SelectedItem = stock.Items.Single(item => item.ProductExternalId == milk.ExternalId);
        // Saving the ingredient's config with mode 2 and a minimum of 2 also turns stock on for
        // its category and hides that category from ordering, as the next assertion checks.
        stock.SelectedMode = stock.ModeOptions.Single(option => option.Mode == 2);
        stock.MinStockText = "2";
        stock.SaveConfigCommand.Execute(null);
        Assert.Equal((true, false), (_products.GetCategories().Single(c => c.Name == "Nguyên liệu").InventoryEnabled, _products.GetCategories().Single(c => c.Name == "Nguyên liệu").OrderVisible));

        // Directions[0] is the import direction, shown as "Nhập kho" on the saved document.
        stock.SelectedDirection = stock.Directions[0];
        stock.DocumentProduct = stock.Items.Single(item => item.ProductExternalId == milk.ExternalId);
        stock.AddDocumentLineCommand.Execute(null);
        (stock.DocumentLines[0].QuantityText, stock.DocumentLines[0].UnitPrice) = ("10", 30000m);
        stock.SaveDocumentCommand.Execute(null);
        var document = Assert.Single(stock.Documents);
        Assert.Equal(("Nhập kho", MoneyFormatter.FormatCurrency(300000m)), (document.DirectionName, document.TotalAmountDisplay));
        Assert.StartsWith("Đã lưu phiếu PN", stock.StatusMessage);

        stock.SelectedRecipeProduct = stock.RecipeProducts.Single(product => product.ProductExternalId == coffee.ExternalId);
        stock.SelectedIngredient = Assert.Single(stock.Ingredients);
        stock.AddRecipeLineCommand.Execute(null);
        // 0.2 of the ingredient per coffee at the 30000 import price gives the estimated cost 0.2
        // × 30000 = 6000.
        stock.RecipeLines[0].QuantityPerUnit = 0.2m;
        stock.SaveRecipeCommand.Execute(null);
        Assert.Equal((1, 6000m), (stock.SelectedRecipeProduct!.IngredientCount, stock.SelectedRecipeProduct.EstimatedCost));

        // Selling 3 coffees takes 3 × 0.2 = 0.6 out, leaving 10 − 0.6 = 9.4, valued at 9.4 × 30000
        // = 282000 and still above the minimum of 2. LoadCommand is run again because the view
        // model does not see the sale by itself.
        await Sell((coffee, 3m));
        stock.LoadCommand.Execute(null);
        var stocked = stock.Items.Single(item => item.ProductExternalId == milk.ExternalId);
        Assert.Equal((9.4m, "Đủ hàng", 282000m), (stocked.CurrentStock, stocked.StockStatus, stocked.EstimatedValue));
        Assert.Equal(0.6m, stock.TodaySummary.Single().SalesExportQuantity);
    }

    [Fact]
    public async Task RevenueAndBestSellersCoverTheDaysSales()
    {
        var (coffee, _) = AddCoffeeAndMilk();
        _products.AddProduct(new Product { Name = "Trà chanh", Price = 20000m, CategoryExternalId = coffee.CategoryExternalId });
        var tea = _products.GetByCategory(0).Single(product => product.Name == "Trà chanh");
        // Two orders: 2 × 25000 + 1 × 20000 = 70000 and 4 × 20000 = 80000, together 150000. The
        // tea's 5 units worth 100000 rank it above the coffee's 2 worth 50000.
        await Sell((coffee, 2m), (tea, 1m));
        await Sell((tea, 4m));
        var reports = new ReportsViewModel(new ReportRepository(_db.Factory));

        // Switching to the revenue tab loads today's figures without a separate load command.
        reports.SelectedTabIndex = 1;
        Assert.Equal((2, 150000m), (reports.Revenue.TotalOrders, reports.Revenue.Rows.Single().Revenue));
        reports.TopProducts.SetRangeCommand.Execute("today");
        Assert.Equal([("Trà chanh", 5m, 100000m), ("Cà phê sữa", 2m, 50000m)], reports.TopProducts.Items.Select(item => (item.ProductName, item.QtySold, item.Revenue)));
        // A start date after the end date is refused with an error instead of an empty list.
        reports.TopProducts.DateFrom = DateTime.Today.AddDays(1);
        reports.TopProducts.LoadCommand.Execute(null);
        Assert.Equal("Ngày bắt đầu không được lớn hơn ngày kết thúc.", reports.TopProducts.ErrorMessage);
    }

    [Fact]
    public void SettingsPagesSaveAndReadBack()
    {
        var settings = NewSettings();
        settings.ShopInfo.ShopName = "Quán Mộc";
        settings.ShopInfo.SaveCommand.Execute(null);
        settings.SaleSettings.PhoneOrderEnabled = true;
        settings.SaleSettings.SaveCommand.Execute(null);
        var discount = settings.DiscountSettings;
        (discount.AllowDiscount, discount.CategoryDiscountEnabled, discount.CategoryDiscountPercent) = (true, true, 10m);
        discount.SaveCommand.Execute(null);
        Assert.Equal("Cần chọn ít nhất một loại sản phẩm được giảm giá.", discount.ErrorMessage);
        discount.CategoryDiscountDrink = true;
        discount.SaveCommand.Execute(null);
        var printers = settings.PrinterSettings;
        (printers.BillRouteEnabled, printers.CupRouteEnabled, printers.KitchenRouteEnabled) = (false, false, false);
        (printers.KitchenPrintFood, printers.KitchenPrintDrink, printers.KitchenPrintOther) = (true, false, true);
        printers.SaveRoutingCommand.Execute(null);
        Assert.Equal("Đã lưu cài đặt máy in và mẫu in.", printers.StatusMessage);

        // A fresh view model reads only what the stores saved to the config folder, so every
        // assertion below checks persistence.
        var again = NewSettings();
        again.SelectedTabIndex = 3;
        Assert.Same(again.PrinterSettings, again.CurrentPage);
        Assert.Equal(("Quán Mộc", true), (again.ShopInfo.ShopName, again.SaleSettings.PhoneOrderEnabled));
        Assert.Equal((true, 10m, true, false), (again.DiscountSettings.CategoryDiscountEnabled, again.DiscountSettings.CategoryDiscountPercent, again.DiscountSettings.CategoryDiscountDrink, again.DiscountSettings.CategoryDiscountFood));
        // The page can't list Windows printers here, so the kitchen route is read from the store.
        var kitchen = new PrinterProfileStore().GetRoutingSettings().KitchenTicket;
        Assert.Equal((false, true, false, true), (kitchen.IsEnabled, kitchen.PrintFood, kitchen.PrintDrink, kitchen.PrintOther));
    }

    private static SettingsViewModel NewSettings()
    {
        // Null scopes make LicenseStorage use the unscoped file name license.<hardware id>.key,
        // inside the temporary config folder.
        var hardware = new HardwareIdProvider(null);
        var activation = new LicenseActivationService();
        var licence = new LicenseManager(hardware, new LicenseStorage(hardware, null), new LicenseValidator(), new RevocationService(), activation);
        return new SettingsViewModel(new ShopSettingsStore(), new PrinterProfileStore(), new PrintService(), licence, activation);
    }

    private (Product Coffee, Product Milk) AddCoffeeAndMilk()
    {
        _products.AddCategory(new ProductCategory { Name = "Cà phê" });
        _products.AddCategory(new ProductCategory { Name = "Nguyên liệu" });
        var categories = _products.GetCategories();
        _products.AddProduct(new Product { Name = "Cà phê sữa", Price = 25000m, CategoryExternalId = categories.Single(c => c.Name == "Cà phê").ExternalId });
        _products.AddProduct(new Product { Name = "Sữa đặc", ProductType = ProductTypes.Other, CategoryExternalId = categories.Single(c => c.Name == "Nguyên liệu").ExternalId });
        var products = _products.GetByCategory(0);
        return (products.Single(p => p.Name == "Cà phê sữa"), products.Single(p => p.Name == "Sữa đặc"));
    }

    /// <summary>A table's order paid in cash with the shop's stock settings on, as the café's payment settles it.</summary>
    private async Task Sell(params (Product Product, decimal Quantity)[] lines)
    {
        var zones = new ZoneRepository(_db.Factory);
        var tables = new TableRepository(_db.Factory);
        // All sales share one zone, created on the first call.
        if (zones.GetAll().Count == 0) zones.AddZone(new Zone { Name = "Tầng 1" });
        var zone = zones.GetAll().Single();
        // Each sale adds its own table with a random four-character suffix, and the first table
        // without an open order is taken, so a second Sell never joins the first sale's order.
        tables.AddTable(new Table { Name = "Bàn " + Guid.NewGuid().ToString("N")[..4], ZoneId = zone.Id });
        var table = tables.GetSummariesByZone(zone.ExternalId).First(summary => summary.OrderId is null);
        // The order service and the payment service get the same lock service.
        var locks = new OrderLockService();
        var orders = new OrderMutationService(_db.Factory, locks, new FirebirdSchemaResolver());
        var orderId = await orders.OpenTableAsync(new OpenTableRequest(table.TableExternalId));
        var total = 0m;
        foreach (var (product, quantity) in lines)
        {
            // AddLineAsync returns the order's running total, so after the last line this holds
            // the amount the single cash payment must cover.
            total = (await orders.AddLineAsync(new OrderLine { OrderId = orderId, ProductId = product.ExternalId, ProductName = product.Name, Quantity = quantity, UnitPrice = product.Price })).Total;
        }

        await new PaymentService(_db.Factory, locks, new FirebirdSchemaResolver(), new IdempotencyService()).ProcessPaymentAsync(
            new ProcessPaymentRequest(orderId, [new PaymentLine(PaymentMethod.Cash, total)], DiscountSettings: new ShopSettings { InventoryManagementEnabled = true }));
    }
}
