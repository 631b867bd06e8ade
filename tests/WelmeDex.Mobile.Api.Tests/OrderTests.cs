/*
 * Exercises the table-service endpoints end to end through a signed-in client: zones, tables and
 * the catalog, then order editing, moving lines between tables, payment and printed bills. Each
 * test takes its own fixture table by index, so orders on the shared database don't collide. Each
 * test ends with its table either free or paid. OpenAsync, AddAsync and Lines are internal static
 * so that the print tests can reuse them.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using static WelmeDex.Mobile.Api.Tests.ApiFixture;

namespace WelmeDex.Mobile.Api.Tests;

/// <summary>Behind the licence check: the test's own licence server answers the online check as allowed.</summary>
[Collection("api")]
public sealed class OrderTests(ApiFixture fixture)
{
    [Fact]
    public async Task ZonesTablesAndCatalogAreServed()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = await SignInAsync(api);

        var zones = await ReadAsync(await client.GetAsync("/zones"));
        var tables = await ReadAsync(await client.GetAsync($"/tables?zoneId={fixture.ZoneId}"));
        // No test here opens TableIds[4], so its status shows no order.
        var status = await ReadAsync(await client.GetAsync($"/tables/{fixture.TableIds[4]}/status"));
        var categories = await ReadAsync(await client.GetAsync("/catalog/categories"));
        var category = categories.GetProperty("categories")[0];
        // The products filter takes either the category's externalId or its numeric id, and both
        // must give the same two products in the same order.
        var byExternalId = await ReadAsync(await client.GetAsync($"/catalog/products?categoryId={category.GetProperty("externalId").GetString()}"));
        var byId = await ReadAsync(await client.GetAsync($"/catalog/products?categoryId={category.GetProperty("id").GetInt32()}"));

        Assert.Equal("Tầng 1", zones.GetProperty("zones")[0].GetProperty("name").GetString());
        Assert.Equal(7, tables.GetProperty("tables").GetArrayLength());
        Assert.False(status.GetProperty("hasOrder").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/tables/khong-co/status")).StatusCode);
        Assert.Equal("Đồ uống", category.GetProperty("name").GetString());
        Assert.Equal(["Bánh flan", "Cà phê sữa"], Names(byExternalId));
        Assert.Equal(["Bánh flan", "Cà phê sữa"], Names(byId));
        // The second product is the coffee at 25000, the price the totals below are built from.
        Assert.Equal(25000m, byId.GetProperty("products")[1].GetProperty("price").GetDecimal());
    }

    [Fact]
    public async Task AnOrderIsOpenedEditedAndCancelled()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = await SignInAsync(api);
        var table = fixture.TableIds[0];

        var orderId = await OpenAsync(client, table);
        // Opening a table that already has an order returns that order instead of a new one.
        Assert.Equal(orderId, await OpenAsync(client, table));
        Assert.Equal(orderId, (await ReadAsync(await client.GetAsync($"/orders/by-table/{table}"))).GetProperty("orderId").GetString());

        var coffee = await AddAsync(client, orderId, fixture.Coffee, 2);
        // Two coffees at 25000 give 50000.
        Assert.Equal(50000m, coffee.GetProperty("total").GetDecimal());
        var lineId = Lines(coffee)[0].GetProperty("orderLineId").GetString();
        // A zero quantity is refused with invalid_line.
        var invalid = await client.PostAsJsonAsync($"/orders/{orderId}/lines", new { productId = "x", productName = "x", quantity = 0, unitPrice = 1, note = "" });
        Assert.Equal("invalid_line", (await ReadAsync(invalid)).GetProperty("error").GetString());

        // Raising the line to three coffees gives 3 × 25000 = 75000.
        var updated = await ReadAsync(await client.PatchAsJsonAsync($"/orders/{orderId}/lines/{lineId}", new { quantity = 3, note = "ít đường" }));
        Assert.Equal(75000m, updated.GetProperty("total").GetDecimal());
        await client.PatchAsJsonAsync($"/orders/{orderId}/note", new { note = "mang đi" });
        var order = await ReadAsync(await client.GetAsync($"/orders/{orderId}"));
        Assert.Equal("mang đi", order.GetProperty("note").GetString());
        Assert.Equal("ít đường", order.GetProperty("lines")[0].GetProperty("note").GetString());
        Assert.True((await ReadAsync(await client.GetAsync($"/orders/{orderId}/version"))).GetProperty("version").GetInt64() > 0);
        Assert.True((await ReadAsync(await client.GetAsync($"/tables/{table}/status"))).GetProperty("hasOrder").GetBoolean());

        // The cake is added twice to try both ways of taking a line off: a DELETE on the line and
        // a POST to its cancel route each leave only the coffee line.
        var cake = Lines(await AddAsync(client, orderId, fixture.Cake, 1)).Single(line => line.GetProperty("productName").GetString() == "Bánh flan");
        Assert.Single(Lines(await ReadAsync(await client.DeleteAsync($"/orders/{orderId}/lines/{cake.GetProperty("orderLineId").GetString()}"))));
        cake = Lines(await AddAsync(client, orderId, fixture.Cake, 1)).Single(line => line.GetProperty("productName").GetString() == "Bánh flan");
        Assert.Single(Lines(await ReadAsync(await client.PostAsync($"/orders/{orderId}/lines/{cake.GetProperty("orderLineId").GetString()}/cancel", null))));

        // Cancelling the order frees the table, so the lookup by table finds nothing.
        Assert.True((await ReadAsync(await client.PostAsync($"/orders/{orderId}/cancel", null))).GetProperty("ok").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/orders/by-table/{table}")).StatusCode);
    }

    [Fact]
    public async Task OrdersAreTransferredSplitAndMerged()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = await SignInAsync(api);
        var (first, second) = (fixture.TableIds[1], fixture.TableIds[2]);
        var orderId = await OpenAsync(client, first);
        // This adds one coffee at 25000 and then two cakes; the split total of 30000 below puts
        // each cake at 15000.
        await AddAsync(client, orderId, fixture.Coffee, 1);
        var cakeLine = Lines(await AddAsync(client, orderId, fixture.Cake, 2))
            .Single(line => line.GetProperty("productName").GetString() == "Bánh flan").GetProperty("orderLineId").GetString();

        // The transfer moves the order to the second table and leaves the first with none.
        await client.PostAsJsonAsync($"/orders/{orderId}/transfer", new { targetTableExternalId = second });
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/orders/by-table/{first}")).StatusCode);
        // Splitting the cake line off to the now free first table creates a new order there and
        // leaves the source with only its coffee line.
        var split = await ReadAsync(await client.PostAsJsonAsync($"/orders/{orderId}/split", new { targetTableExternalId = first, lineIds = new[] { cakeLine } }));
        var splitOrderId = split.GetProperty("orderId").GetString()!;
        Assert.Equal(30000m, split.GetProperty("total").GetDecimal());
        Assert.Single((await ReadAsync(await client.GetAsync($"/orders/{orderId}"))).GetProperty("lines").EnumerateArray());

        // Merging the split order into the original puts both lines back on the second table, at
        // 25000 + 30000 = 55000, and frees the first table again.
        await client.PostAsJsonAsync($"/orders/{splitOrderId}/merge", new { targetOrderId = orderId });

        var merged = await ReadAsync(await client.GetAsync($"/orders/by-table/{second}"));
        Assert.Equal(2, merged.GetProperty("order").GetProperty("lines").GetArrayLength());
        Assert.Equal(55000m, merged.GetProperty("order").GetProperty("total").GetDecimal());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/orders/by-table/{first}")).StatusCode);

        // A split onto the table the order already stands on is refused and keeps every line.
        var lineIds = merged.GetProperty("order").GetProperty("lines").EnumerateArray().Select(line => line.GetProperty("orderLineId").GetString()).ToArray();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/orders/{orderId}/split", new { targetTableExternalId = second, lineIds })).StatusCode);
        Assert.Equal(55000m, (await ReadAsync(await client.GetAsync($"/orders/{orderId}"))).GetProperty("total").GetDecimal());
        // The cancel frees the second table.
        await client.PostAsync($"/orders/{orderId}/cancel", null);
    }

    [Fact]
    public async Task PaymentNeedsAnIdempotencyKeyAndARetryPaysOnce()
    {
        using var api = fixture.CreateApi(licensed: true);
        var client = await SignInAsync(api);
        var orderId = await OpenAsync(client, fixture.TableIds[3]);
        await AddAsync(client, orderId, fixture.Coffee, 2);
        // TTHUCHI rows are counted first so the test can tell how many the payment adds.
        var incomeBefore = Convert.ToInt32(fixture.Db.Scalar("SELECT COUNT(*) FROM TTHUCHI"));
        // 50000 due against 100000 of cash received should give 50000 in change.
        var payment = new { payments = new[] { new { method = "cash", amount = 50000m } }, idempotencyKey = "pay-" + orderId, cashReceived = 100000m };

        // A with expression on an anonymous type copies payment with only the key emptied, so the
        // missing key is the only cause of the 400.
        var withoutKey = await client.PostAsJsonAsync($"/orders/{orderId}/pay", payment with { idempotencyKey = "" });
        var paid = await ReadAsync(await client.PostAsJsonAsync($"/orders/{orderId}/pay", payment));
        // The same key sent again is answered as the first payment, with the same paidAt, and adds
        // no second TTHUCHI row.
        var retried = await ReadAsync(await client.PostAsJsonAsync($"/orders/{orderId}/pay", payment));

        Assert.Equal(HttpStatusCode.BadRequest, withoutKey.StatusCode);
        Assert.Equal("idempotency_key_required", (await ReadAsync(withoutKey)).GetProperty("error").GetString());
        Assert.Equal(50000m, paid.GetProperty("total").GetDecimal());
        Assert.Equal(50000m, paid.GetProperty("changeAmount").GetDecimal());
        Assert.Null(paid.GetProperty("incomeWarning").GetString());
        Assert.Equal(paid.GetProperty("paidAt").GetString(), retried.GetProperty("paidAt").GetString());
        Assert.Equal(incomeBefore + 1, Convert.ToInt32(fixture.Db.Scalar("SELECT COUNT(*) FROM TTHUCHI")));
        Assert.True((await ReadAsync(await client.GetAsync($"/orders/{orderId}/version"))).GetProperty("isPaid").GetBoolean());

        // Once paid, the order appears in today's printed bills and can be read back by its id,
        // while an unknown id gives a 404.
        var today = await ReadAsync(await client.GetAsync("/printed-bills/today"));
        var bill = await ReadAsync(await client.GetAsync($"/printed-bills/{orderId}"));
        Assert.Contains(today.GetProperty("invoices").EnumerateArray(), invoice => invoice.GetProperty("orderId").GetString() == orderId);
        Assert.Equal(50000m, bill.GetProperty("invoice").GetProperty("total").GetDecimal());
        Assert.Equal("Cà phê sữa", bill.GetProperty("lines")[0].GetProperty("productName").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/printed-bills/khong-co")).StatusCode);
    }

    /// <summary>
    /// Opens the order on the table named by its external id, or reuses the order already there,
    /// and returns the order id.
    /// </summary>
    internal static async Task<string> OpenAsync(HttpClient client, string table) =>
        (await ReadAsync(await client.PostAsJsonAsync("/orders/open-table", new { tableId = "", tableExternalId = table, note = "" })))
        .GetProperty("orderId").GetString()!;

    /// <summary>
    /// Adds the quantity of the product at its catalog price and returns the mutation body, which
    /// carries the whole order under order.
    /// </summary>
    internal static async Task<JsonElement> AddAsync(HttpClient client, string orderId, WelmeDex.Core.Models.Product product, decimal quantity) =>
        await ReadAsync(await client.PostAsJsonAsync($"/orders/{orderId}/lines", new
        {
            productId = product.ExternalId,
            productName = product.Name,
            quantity,
            unitPrice = product.Price,
            note = ""
        }));

    /// <summary>
    /// Mutation bodies nest the lines under order, while GET /orders/{id} has them at the top
    /// level, so Lines fits only the former.
    /// </summary>
    internal static JsonElement[] Lines(JsonElement mutation) =>
        mutation.GetProperty("order").GetProperty("lines").EnumerateArray().ToArray();

    /// <summary>
    /// Returns the product names in the order the API gave them.
    /// </summary>
    private static string[] Names(JsonElement products) =>
        products.GetProperty("products").EnumerateArray().Select(product => product.GetProperty("name").GetString()!).ToArray();
}
