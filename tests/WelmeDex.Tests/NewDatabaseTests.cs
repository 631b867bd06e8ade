/*
 * Runs order and payment jobs against a scratch database created fresh for each test and checks
 * the stored rows directly. The jobs are a table order paid in two tenders with a manual discount,
 * a part quantity in a narrowed quantity column, and the presence and version of the retail
 * schema. In the payment test, orders and payments share one lock service and one schema resolver.
 */
using WelmeDex.Application.Caching;
using WelmeDex.Application.Concurrency;
using WelmeDex.Application.Data;
using WelmeDex.Application.Orders;
using WelmeDex.Application.Payments;
using WelmeDex.Core.Enums;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Repositories;

namespace WelmeDex.Tests;

/// <summary>Jobs run on a database as DatabaseCreator.CreateNew makes it, with no template.</summary>
public sealed class NewDatabaseTests : IDisposable
{
    private readonly ScratchDatabase _db = new();

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task ATableIsOpenedFilledAndPaidInTwoTenders()
    {
        var zones = new ZoneRepository(_db.Factory);
        var tables = new TableRepository(_db.Factory);
        zones.AddZone(new Zone { Name = "Tầng 1" });
        var zone = zones.GetAll().Single();
        tables.AddTable(new Table { Name = "Bàn 1", ZoneId = zone.Id });
        var tableId = tables.GetSummariesByZone(zone.ExternalId).Single().TableExternalId;
        var locks = new OrderLockService();
        var resolver = new FirebirdSchemaResolver();
        var orders = new OrderMutationService(_db.Factory, locks, resolver);
        var payments = new PaymentService(_db.Factory, locks, resolver, new IdempotencyService());

        var orderId = await orders.OpenTableAsync(new OpenTableRequest(tableId));
        // The coffee lines add 2 and 0.5 at 25.000, and the bread adds 20.000: 50.000 + 12.500 +
        // 20.000 = 82.500, the total returned by the last add.
        await orders.AddLineAsync(new OrderLine { OrderId = orderId, ProductId = "CF", ProductName = "Cà phê sữa", Quantity = 2m, UnitPrice = 25000m });
        await orders.AddLineAsync(new OrderLine { OrderId = orderId, ProductId = "CF", ProductName = "Cà phê sữa", Quantity = 0.5m, UnitPrice = 25000m });
        var added = await orders.AddLineAsync(new OrderLine { OrderId = orderId, ProductId = "BM", ProductName = "Bánh mì", Quantity = 1m, UnitPrice = 20000m });
        var paid = await payments.ProcessPaymentAsync(new ProcessPaymentRequest(
            orderId,
            [new PaymentLine(PaymentMethod.Cash, 50000m), new PaymentLine(PaymentMethod.Transfer, 30000m)],
            DiscountAmount: 2500m,
            CashReceived: 50000m,
            DiscountSettings: new ShopSettings { AllowDiscount = true }));

        Assert.Equal(82500m, added.Total);
        // The 2.500 discount takes 82.500 down to 80.000, which the cash 50.000 and the transfer
        // 30.000 cover exactly.
        Assert.Equal(80000m, paid.Total);
        // The two coffee lines end up as one detail row, so the table holds two rows, one for each
        // product.
        Assert.Equal(2, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM TDONHANGCHITIET")));
        Assert.Equal(50000m, _db.Scalar("SELECT AMOUNT FROM WELMEDEX_PAYMENT WHERE METHOD = 'cash'"));
        Assert.Equal(30000m, _db.Scalar("SELECT AMOUNT FROM WELMEDEX_PAYMENT WHERE METHOD = 'transfer'"));
        Assert.Equal("MANUAL|2500.00|82500.00|80000.00", _db.Scalar(
            "SELECT DISCOUNTTYPE || '|' || DISCOUNTAMOUNT || '|' || SUBTOTAL || '|' || TOTALAFTERDISCOUNT FROM WELMEDEX_ORDER_DISCOUNT"));
        Assert.Equal("30|80000.00|2500.00|1", _db.Scalar(
            "SELECT DATHANHTOAN || '|' || TONGCONG || '|' || GIAMGIA || '|' || PHUONGTHUCTHANHTOAN FROM TDONHANG"));
        // Paying frees the table, and the invoice falls within the one-day range that starts on
        // the payment date.
        Assert.Null(tables.GetSummariesByZone(zone.ExternalId).Single().OrderId);
        var invoice = Assert.Single(new ReportRepository(_db.Factory).GetInvoices(paid.PaidAt.Date, paid.PaidAt.Date.AddDays(1)));
        Assert.Equal(("Bàn 1", 80000m), (invoice.TableName, invoice.Total));
    }

    [Fact]
    public async Task AQuantityColumnDeclaredNumericNineThreeTakesPartQuantities()
    {
        // NUMERIC(9,3) is stored as a 32-bit integer with scale -3.
        _db.Scalar("ALTER TABLE TDONHANGCHITIET DROP SOLUONG");
        _db.Scalar("ALTER TABLE TDONHANGCHITIET ADD SOLUONG NUMERIC(9, 3) DEFAULT 1");
        var zones = new ZoneRepository(_db.Factory);
        zones.AddZone(new Zone { Name = "Tầng 1" });
        var zone = zones.GetAll().Single();
        var tables = new TableRepository(_db.Factory);
        tables.AddTable(new Table { Name = "Bàn 1", ZoneId = zone.Id });
        var tableId = tables.GetSummariesByZone(zone.ExternalId).Single().TableExternalId;
        var orders = new OrderMutationService(_db.Factory, new OrderLockService(), new FirebirdSchemaResolver());

        var orderId = await orders.OpenTableAsync(new OpenTableRequest(tableId));
        var added = await orders.AddLineAsync(new OrderLine { OrderId = orderId, ProductId = "CF", ProductName = "Cà phê sữa", Quantity = 1.5m, UnitPrice = 20000m });

        // 1.5 at 20.000 gives 30.000, and reading the line back has to return 1.5 despite the
        // column's scale.
        Assert.Equal(30000m, added.Total);
        Assert.Equal(1.5m, new OrderRepository(_db.Factory).GetLines(orderId).Single().Quantity);
    }

    [Fact]
    public void RetailSchemaIsThereAtVersionSix()
    {
        // The tables the retail edition's RetailSchemaUpdateGuard requires before its main window opens.
        string[] retailTables =
        [
            "WELMEDEX_RETAIL_DB_VERSION", "WELMEDEX_RETAIL_COST_LAYER", "WELMEDEX_RETAIL_COST_ALLOC",
            "WELMEDEX_RETAIL_PRICE_HISTORY", "WELMEDEX_RETAIL_SUPPLIER", "WELMEDEX_RETAIL_SUPPLIER_GROUP",
            "WELMEDEX_RETAIL_STOCK_DOC", "WELMEDEX_RETAIL_STOCK_DOC_LINE", "WELMEDEX_RETAIL_STOCK_CONFIG",
            "WELMEDEX_RETAIL_DEBT_DOCUMENT", "WELMEDEX_RETAIL_DEBT_ENTRY", "WELMEDEX_RETAIL_DEBT_ALLOC",
            "WELMEDEX_PRODUCT_VARIANT", "WELMEDEX_INV_VARIANT_MOVE", "WELMEDEX_RETAIL_ORDER_INFO",
            "WELMEDEX_RETAIL_LINE_VARIANT", "WELMEDEX_PAYMENT", "WELMEDEX_ORDER_DISCOUNT",
        ];

        // TRIM is needed because Firebird pads relation names with spaces to a fixed width, and
        // the count has to equal the 18 names listed.
        var found = _db.Scalar(
            $"SELECT COUNT(*) FROM RDB$RELATIONS WHERE TRIM(RDB$RELATION_NAME) IN ('{string.Join("', '", retailTables)}')");

        Assert.Equal(retailTables.Length, Convert.ToInt32(found));
        Assert.Equal(6, _db.Scalar("SELECT FIRST 1 VERSION_NO FROM WELMEDEX_RETAIL_DB_VERSION ORDER BY APPLIED_AT DESC"));
        // A single version row shows that the new database records version 6 once rather than once
        // for each step.
        Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM WELMEDEX_RETAIL_DB_VERSION")));
    }
}
