using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Application.Orders;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Repositories;

namespace WelmeDex.Tests;

public sealed class CatalogTests : IDisposable
{
    private readonly ScratchDatabase _db = new();
    private readonly ProductRepository _products;

    public CatalogTests() => _products = new ProductRepository(_db.Factory);

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task CatalogueIsSavedListedForOrderScreensAndRetired()
    {
        _products.AddUnit(new ProductUnit { Name = "Ly" });
        var unit = _products.GetUnits().Single(item => item.Name == "Ly");
        var (drinks, stock) = AddCategories();
        _products.AddProduct(new Product { Name = "Cà phê sữa", Price = 25000m, CategoryExternalId = drinks.ExternalId, UnitExternalId = unit.ExternalId });
        _products.AddProduct(new Product { Name = "Sữa đặc", ProductType = ProductTypes.Other, CategoryId = stock.Id });
        var coffee = _products.GetByCategory(drinks.Id).Single();
        coffee.Price = 27000m;
        _products.UpdateProduct(coffee);
        _products.SaveCategoryOrder([stock.ExternalId, drinks.ExternalId]);

        Assert.Equal(["Nguyên liệu", "Đồ uống"], _products.GetCategories().Select(category => category.Name));
        Assert.Equal(["Đồ uống"], _products.GetCategories(orderVisibleOnly: true).Select(category => category.Name));
        var sold = Assert.Single(_products.GetByCategory(0, orderVisibleOnly: true));
        Assert.Equal((27000m, "Ly", "Đồ uống", ProductTypes.Drink), (sold.Price, sold.UnitName, sold.CategoryName, sold.ProductType));
        var milk = Assert.Single(_products.GetByCategory(stock.Id));
        Assert.Equal(("Sữa đặc", true, false, ProductTypes.Other), (milk.Name, milk.CategoryInventoryEnabled, milk.CategoryOrderVisible, milk.ProductType));
        Assert.True(_products.UnitHasProducts(unit.ExternalId));

        var zones = new ZoneRepository(_db.Factory);
        zones.AddZone(new Zone { Name = "Tầng 1" });
        var zone = zones.GetAll().Single();
        var tables = new TableRepository(_db.Factory);
        tables.AddTable(new Table { Name = "Bàn 1", ZoneId = zone.Id });
        var orders = new OrderMutationService(_db.Factory, new OrderLockService(), new FirebirdSchemaResolver());
        var orderId = await orders.OpenTableAsync(new OpenTableRequest(tables.GetSummariesByZone(zone.ExternalId).Single().TableExternalId));
        await orders.AddLineAsync(new OrderLine { OrderId = orderId, ProductId = coffee.ExternalId, ProductName = coffee.Name, Quantity = 1m, UnitPrice = coffee.Price });
        Assert.True(_products.ProductHasOpenOrders(coffee.ExternalId));
        Assert.False(_products.ProductHasOpenOrders(milk.ExternalId));

        _products.DeleteProduct(milk.ExternalId);
        Assert.False(_products.CategoryHasProducts(stock.ExternalId));
        _products.DeleteCategory(stock.ExternalId);
        Assert.Equal(["Đồ uống"], _products.GetCategories().Select(category => category.Name));
    }

    [Fact]
    public void StockOfADayCountsWhatCameBeforeItAndNothingAfter()
    {
        var (drinks, stock) = AddCategories();
        _products.AddProduct(new Product { Name = "Cà phê sữa", CategoryExternalId = drinks.ExternalId });
        _products.AddProduct(new Product { Name = "Sữa đặc", ImportPrice = 28000m, CategoryExternalId = stock.ExternalId });
        var milk = _products.GetByCategory(stock.Id).Single().ExternalId;
        var yesterday = DateTime.Today.AddDays(-1);
        Document("N1", 30, yesterday.AddHours(9), milk, 10m, 30000m);
        Document("N2", 30, DateTime.Today.AddHours(8), milk, 5m, 32000m);
        Document("X1", 20, DateTime.Today.AddHours(10), milk, 1m, 0m);
        Sale("S1", yesterday.AddHours(12), milk, 2m);
        Sale("S2", DateTime.Today.AddHours(11), milk, 3m);
        var inventory = new InventoryRepository(_db.Factory);

        var today = Assert.Single(inventory.GetTodayStockSummary(DateTime.Today));
        var before = Assert.Single(inventory.GetTodayStockSummary(yesterday));

        Assert.Equal(("Sữa đặc", 8m, 5m, 1m, 3m, 4m, 9m, 32000m),
            (today.ProductName, today.OpeningStock, today.ImportQuantity, today.ManualExportQuantity, today.SalesExportQuantity, today.TotalExportQuantity, today.ClosingStock, today.LastImportPrice));
        Assert.Equal((0m, 10m, 2m, 8m, 30000m), (before.OpeningStock, before.ImportQuantity, before.SalesExportQuantity, before.ClosingStock, before.LastImportPrice));
    }

    private (ProductCategory Drinks, ProductCategory Stock) AddCategories()
    {
        _products.AddCategory(new ProductCategory { Name = "Đồ uống" });
        _products.AddCategory(new ProductCategory { Name = "Nguyên liệu", InventoryEnabled = true, OrderVisible = false });
        var categories = _products.GetCategories();
        return (categories.Single(category => category.Name == "Đồ uống"), categories.Single(category => category.Name == "Nguyên liệu"));
    }

    private void Document(string id, int direction, DateTime date, string productId, decimal quantity, decimal price)
    {
        Execute("INSERT INTO TNHAPXUAT (ID, LAPHIEUNHAP, NGAYLAP) VALUES (@p0, @p1, @p2)", id, direction, date);
        Execute("INSERT INTO TNHAPXUATCHITIET (ID, TNHAPXUATID, DMATHANGID, SOLUONG, DONGIA) VALUES (@p0, @p1, @p2, @p3, @p4)", id + "-1", id, productId, quantity, price);
    }

    private void Sale(string id, DateTime date, string productId, decimal quantity) =>
        Execute("INSERT INTO TXUATVATTU (ID, TDONHANGID, DMATHANGID, SOLUONG, TIMECREATED) VALUES (@p0, @p1, @p2, @p3, @p4)", id, "O-" + id, productId, quantity, date);

    private void Execute(string sql, params object[] values)
    {
        using var connection = _db.Factory.CreateConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue($"@p{i}", values[i]);
        command.ExecuteNonQuery();
    }
}
