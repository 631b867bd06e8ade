/*
 * Tests the retail edition's reports and settings pages on a scratch database made for each test.
 * The report test stocks two products with an opening stock document in AddStockedProduct. It
 * sells them with Sell, which settles each sale as the payment screen does and records a customer
 * debt when less than the total is paid. Then it reads every report tab and the Excel export. The
 * settings tests save through view models and check the result through new view models or stores
 * over the same files in the folder named by WELMEDEX_CONFIG_DIR.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using WelmeDex.Application.Data;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;
using WelmeDex.Desktop.ViewModels;
using WelmeDex.Infrastructure.Printing;
using WelmeDex.Infrastructure.Repositories;
using WelmeDex.Tests;

namespace WelmeDex.Retail.Tests;

/// <summary>The retail reports over sales made through the edition's own services, and its settings pages.</summary>
public sealed class RetailReportsAndSettingsTests : IDisposable
{
    /// <summary>
    /// Each test gets its own database, removed in Dispose, while the settings folder is shared
    /// across the run.
    /// </summary>
    private readonly ScratchDatabase _db = new();
    private readonly ProductRepository _products;
    private readonly ProductVariantDataService _variants;
    private readonly RetailFifoCostService _fifo;
    private readonly RetailDebtDataService _debts;
    private readonly RetailSalesDataService _sales;

    /// <summary>
    /// This runs before the first instance is built, so the folder is fixed before any store
    /// exists; a variable that is already set is left alone.
    /// </summary>
    static RetailReportsAndSettingsTests()
    {
        // The stores keep their files in the config folder; the run's other tests may have chosen it.
        if (Environment.GetEnvironmentVariable("WELMEDEX_CONFIG_DIR") is null)
            Environment.SetEnvironmentVariable("WELMEDEX_CONFIG_DIR", Path.Combine(Path.GetTempPath(), "welmedex-tests", "retail-config-" + Guid.NewGuid().ToString("N")));
    }

    public RetailReportsAndSettingsTests()
    {
        _products = new ProductRepository(_db.Factory);
        _variants = new ProductVariantDataService(_db.Factory);
        _fifo = new RetailFifoCostService(_db.Factory);
        _debts = new RetailDebtDataService(_db.Factory);
        _sales = new RetailSalesDataService(_db.Factory);
        // AddStockedProduct puts products into the only category, so exactly one must exist when
        // it runs.
        _products.AddCategory(new ProductCategory { Name = "Gia dụng" });
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public void ReportTabsShowTheSalesByPaymentKindWithCostProfitBestSellersAndHistory()
    {
        // Opened before anything is sold: each tab reloads when it is opened.
        var reports = new ReportsViewModel(new RetailReportRepository(new ReportRepository(_db.Factory), _db.Factory));
        // The sales below are 2 bottles and 1 cup paid 250000 in cash, 3 cups paid 150000 by
        // transfer, and 1 bottle of 100000 with 40000 paid. That gives revenue 500000, cash 250000
        // + 40000 = 290000, cost 3 × 60000 + 4 × 15000 = 240000 and profit 260000.
        var bottle = AddStockedProduct("Bình giữ nhiệt", 10m, unitCost: 60000m, salePrice: 100000m);
        var cup = AddStockedProduct("Ly sứ", 20m, unitCost: 15000m, salePrice: 50000m);
        Sell(PaymentMethod.Cash, paid: 250000m, (bottle, 2m, 100000m), (cup, 1m, 50000m));
        Sell(PaymentMethod.Transfer, paid: 150000m, (cup, 3m, 50000m));
        Sell(PaymentMethod.Cash, paid: 40000m, (bottle, 1m, 100000m)); // on credit: 60,000 owed

        reports.SelectedTabIndex = 1;
        var revenue = reports.Revenue;
        Assert.Equal((3, 500000m, 290000m, 150000m, 60000m), (revenue.TotalOrders, revenue.TotalRevenue, revenue.TotalCashAmount, revenue.TotalTransferAmount, revenue.TotalDebtAmount));
        Assert.Equal((3 * 60000m + 4 * 15000m, 500000m - 240000m), (revenue.TotalCostOfGoods, revenue.TotalGrossProfit));

        reports.SelectedTabIndex = 2;
        // The cup leads with 4 sold although its 200000 is below the bottle's 300000, so best
        // sellers are ranked by quantity.
        Assert.Equal([("Ly sứ", 4m, 200000m), ("Bình giữ nhiệt", 3m, 300000m)], reports.TopProducts.Items.Select(item => (item.ProductName, item.QtySold, item.GrossSales)));

        reports.SelectedTabIndex = 3;
        var history = reports.History;
        Assert.Equal(3, history.Items.Count);
        history.SelectedOrder = history.Items.Single(order => order.Total == 250000m);
        // The lines are sorted before comparing, so the order in which they are returned doesn't
        // matter.
        Assert.Equal(["Bình giữ nhiệt", "Ly sứ"], history.SelectedLines.Select(line => line.ProductName).Order());

        reports.SelectedTabIndex = 0;
        Assert.Equal((500000m, 3), (reports.Overview.TodayRevenue, reports.Overview.TodayOrders));
        Assert.Equal("Ly sứ", reports.Overview.TopTodayItems[0].Name);

        // The export writes to the path set in FileDialogStandIn.NextFileName, which the test then
        // opens.
        var file = Path.Combine(Path.GetTempPath(), "welmedex-tests", Guid.NewGuid().ToString("N") + ".xlsx");
        FileDialogStandIn.NextFileName = file;
        revenue.ExportExcelCommand.Execute(null);
        using (var workbook = new XLWorkbook(file))
        {
            var sheet = workbook.Worksheet(1);
            // Row 4 is today's row: the date as dd/MM/yyyy in column 1, then orders, revenue,
            // cash, transfer, debt, cost of goods and gross profit in columns 2 to 8.
            Assert.Equal(DateTime.Today.ToString("dd/MM/yyyy"), sheet.Cell(4, 1).GetString());
            Assert.Equal((3m, 500000m, 290000m, 150000m, 60000m, 240000m, 260000m),
                (sheet.Cell(4, 2).GetValue<decimal>(), sheet.Cell(4, 3).GetValue<decimal>(), sheet.Cell(4, 4).GetValue<decimal>(), sheet.Cell(4, 5).GetValue<decimal>(),
                 sheet.Cell(4, 6).GetValue<decimal>(), sheet.Cell(4, 7).GetValue<decimal>(), sheet.Cell(4, 8).GetValue<decimal>()));
        }

        File.Delete(file);
        Assert.StartsWith("Đã xuất báo cáo", revenue.StatusMessage);
    }

    [Fact]
    public void SettingsPagesSaveAndReadBack()
    {
        var shopStore = new ShopSettingsStore();
        // Padded text is saved trimmed, as the read-back shows, and the sale page saves through
        // the same store without clearing the shop fields.
        var shop = new ShopInfoViewModel(shopStore) { ShopName = "  Cửa hàng Minh An ", ShopPhone = "0903 123 456", WifiPassword = "minhan2024" };
        shop.SaveCommand.Execute(null);
        var sale = new SaleSettingsViewModel(shopStore) { AllowNegativeInventorySale = true, VatPercent = 8m, DefaultGuestName = "Khách lẻ " };
        sale.SaveCommand.Execute(null);
        Assert.True(shop.IsSaved && sale.IsSaved);
        var shopAgain = new ShopInfoViewModel(shopStore);
        var saleAgain = new SaleSettingsViewModel(shopStore);
        Assert.Equal(("Cửa hàng Minh An", "0903 123 456", "minhan2024"), (shopAgain.ShopName, shopAgain.ShopPhone, shopAgain.WifiPassword));
        Assert.Equal((true, 8m, "Khách lẻ"), (saleAgain.AllowNegativeInventorySale, saleAgain.VatPercent, saleAgain.DefaultGuestName));

        _products.AddCategory(new ProductCategory { Name = "Văn phòng phẩm" });
        var categoryStore = new RetailCategoryDiscountSettingsStore();
        // Save checks first that the maximum lies in 0–100 and then, with category discount on,
        // that at least one category is chosen; each failure sets ErrorMessage.
        var discount = new DiscountSettingsViewModel(shopStore, categoryStore, _products, _db.DatabasePath)
        {
            AllowDiscount = true, MaxDiscountPercent = 120m, CategoryDiscountEnabled = true, CategoryDiscountPercent = 10m,
        };
        discount.SaveCommand.Execute(null);
        Assert.Equal("Giảm tối đa phải nằm trong khoảng 0-100%.", discount.ErrorMessage);
        discount.MaxDiscountPercent = 30m;
        discount.SaveCommand.Execute(null);
        Assert.Equal("Cần chọn ít nhất một danh mục sản phẩm được giảm giá.", discount.ErrorMessage);
        discount.Categories.Single(category => category.Name == "Gia dụng").IsSelected = true;
        discount.SaveCommand.Execute(null);
        Assert.True(discount.IsSaved);
        // A new view model over the same stores and database reads every value back, with only the
        // chosen category selected.
        var discountAgain = new DiscountSettingsViewModel(shopStore, categoryStore, _products, _db.DatabasePath);
        Assert.Equal((true, 30m, true, 10m), (discountAgain.AllowDiscount, discountAgain.MaxDiscountPercent, discountAgain.CategoryDiscountEnabled, discountAgain.CategoryDiscountPercent));
        Assert.Equal(["Gia dụng"], discountAgain.Categories.Where(category => category.IsSelected).Select(category => category.Name));
        // The discount save went into the same shop store without clearing the shop name saved
        // earlier.
        Assert.Equal("Cửa hàng Minh An", shopStore.Load().ShopName);
        // The Mobile API reads the shop's settings from shop.json in the same folder.
        Assert.Equal(30m, System.Text.Json.JsonSerializer.Deserialize<ShopSettings>(File.ReadAllText(WelmeDex.Core.IO.WelmeDexConfigPaths.GetFilePath("shop.json")))!.MaxDiscountPercent);

        var theme = new ThemeSettingsViewModel(new AppThemeService(new ThemeSettingsStore()));
        // Applying a preset changes the brush in the WPF application's resources at once and also
        // saves the choice.
        theme.SelectedPreset = theme.Presets.Single(preset => preset.Id == "fashion");
        theme.ApplyThemeCommand.Execute(null);
        Assert.Equal("Đã áp dụng giao diện Thời trang.", theme.StatusMessage);
        Assert.Equal(new System.Windows.Media.Color(0xFF, 0xBE, 0x18, 0x5D), ((System.Windows.Media.SolidColorBrush)System.Windows.Application.Current.Resources["RetailThemePrimaryBrush"]!).Color);
        // A new service over a new store applies the saved theme, so the preset survives a
        // restart.
        var restarted = new AppThemeService(new ThemeSettingsStore());
        restarted.ApplySavedTheme();
        Assert.Equal("fashion", new ThemeSettingsViewModel(restarted).SelectedPreset!.Id);
    }

    [Fact]
    public void BillTemplateOpenedFromPrinterSettingsIsEditedAndSaved()
    {
        var store = new PrinterProfileStore();
        var shopStore = new ShopSettingsStore();
        var printers = new PrinterSettingsViewModel(store, new PrintService(), shopStore);
        TemplateEditorViewModel? editor = null;
        // The printer page hands out its template editor through TemplateEditorRequested, and the
        // handler captures it for the steps below.
        printers.TemplateEditorRequested += requested => editor = requested;
        var bill = store.GetTemplates(PrintTemplateType.Bill).First();

        printers.EditTemplateCommand.Execute(bill);
        var saved = false;
        editor!.Saved += () => saved = true;
        editor.TemplateName = "Bill Minh An";
        // The wifi section is appended last, holding the {{SHOP_WIFI}} placeholder rather than a
        // value.
        editor.AddShopInfoSectionCommand.Execute("wifi");
        editor.SaveTemplateCommand.Execute(null);

        Assert.True(saved);
        // A fresh PrinterProfileStore reads the template from disk, so this checks the save
        // itself.
        var stored = new PrinterProfileStore().GetTemplate(bill.Id)!;
        Assert.Equal(("Bill Minh An", "Wifi: {{SHOP_WIFI}}"), (stored.Name, stored.Sections[^1].Text));
    }

    /// <summary>
    /// Adds the product to the only category, finds its catalog entry for the product and variant
    /// codes, and books the quantity into stock with an opening document at unitCost, the cost the
    /// reports later charge per unit sold. Returns the default variant that sales are made against.
    /// </summary>
    private ProductVariantRecord AddStockedProduct(string name, decimal quantity, decimal unitCost, decimal salePrice)
    {
        _products.AddProduct(new Product { Name = name, ProductType = ProductTypes.Other, CategoryExternalId = _products.GetCategories().Single().ExternalId });
        // The stock service is built on each call over the shared repositories and services.
        var stock = new RetailStockDataService(_db.Factory, _products, _variants, _fifo, _debts);
        var item = stock.GetCatalogItems().Single(entry => entry.ProductName == name);
        stock.SaveDocument(new RetailStockDocument
        {
            DocumentType = RetailStockDataService.OpeningType,
            Direction = 30,
            Lines =
            [
                new RetailStockDocumentLine
                {
                    ProductId = item.ProductId, VariantId = item.VariantId, ProductCode = item.ProductCode, VariantCode = item.VariantCode,
                    ProductName = name, Quantity = quantity, UnitCost = unitCost, SalePrice = salePrice,
                },
            ],
        });
        return _variants.GetDefaultVariant(item.ProductId)!;
    }

    /// <summary>A sale as the payment screen settles it; paying less than the total leaves the rest owed by a customer.</summary>
    private void Sell(PaymentMethod method, decimal paid, params (ProductVariantRecord Variant, decimal Quantity, decimal Price)[] lines)
    {
        var order = _sales.CreateRetailOrder(1, "1", null);
        var request = new RetailSaleSettlementRequest
        {
            OrderId = order.Id, PaymentMethod = method, PaidAmount = paid, CashReceived = paid,
            DiscountSettings = new ShopSettings(), CategoryDiscountSettings = new RetailCategoryDiscountSettings(),
        };
        foreach (var (variant, quantity, price) in lines)
        {
            // The line's name comes from the product whose ExternalId equals the variant's
            // ProductId.
            var name = _products.GetByCategory(0).Single(product => product.ExternalId == variant.ProductId).Name;
            _sales.AddRetailLine(new OrderLine { OrderId = order.Id, ProductId = variant.ProductId, ProductName = name, Quantity = quantity, UnitPrice = price }, variant);
            // Each line is added to the order and also listed in InventoryLines, so the settlement
            // moves stock for that variant.
            request.InventoryLines.Add(new RetailVariantMovementInput(variant.ProductId, quantity, price, variant.Id));
        }

        // The third sale pays 40000 on 1 × 100000, so it gets a customer and becomes a debt sale;
        // the 60000 left is the debt the report shows.
        if (paid < lines.Sum(line => line.Quantity * line.Price))
        {
            _sales.SaveOrderCustomer(order.Id, "Chị Lan", "0901 234 567", "12 Lê Lợi", null);
            request.IsDebtSale = true;
        }

        // Settlement runs through the variant movement service and the shared FIFO and debt
        // services, so stock, cost and debt all reflect the sale.
        var movements = new RetailInventoryVariantMovementService(_db.Factory, _variants, _fifo);
        new RetailSaleSettlementService(_db.Factory, new FirebirdSchemaResolver(), movements, _debts).CompleteSale(request);
    }
}
