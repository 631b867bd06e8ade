/*
 * Runs the print endpoints against TestPrinter, a TCP listener on a loopback port that turns each
 * connection's bytes into one job string in a queue. WritePrinterFiles must run before CreateApi
 * so the API starts with printers and routes that point at that port. Each print that sends data
 * is read back in turn with NextJobAsync, so a request that prints nothing must not be followed by
 * a read. Stopping the listener is how the offline case is made.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using static WelmeDex.Mobile.Api.Tests.ApiFixture;
using static WelmeDex.Mobile.Api.Tests.OrderTests;

namespace WelmeDex.Mobile.Api.Tests;

/// <summary>
/// The print endpoints against a network printer on a loopback port of the test's own, set up in
/// printers.json and print-routing.json of the API's config folder as the README does.
/// </summary>
[Collection("api")]
public sealed class PrintTests(ApiFixture fixture) : IDisposable
{
    private readonly TestPrinter _printer = new();

    [Fact]
    public async Task PrintersBillAndCupLabelsAnOfflinePrinterAndADisabledRoute()
    {
        WritePrinterFiles(billEnabled: true);
        using var api = fixture.CreateApi(licensed: true);
        var client = await SignInAsync(api);
        var orderId = await OpenAsync(client, fixture.TableIds[5]);
        await AddAsync(client, orderId, fixture.Coffee, 2);

        var printers = await ReadAsync(await client.GetAsync("/server/printers"));
        // Printers come back in file order: the network entry on the listener is online, and the
        // Windows entry is expected offline.
        Assert.Equal([true, false], printers.GetProperty("printers").EnumerateArray().Select(printer => printer.GetProperty("online").GetBoolean()));
        // All three routes name the network printer, so every role is online.
        Assert.All(printers.GetProperty("roles").EnumerateArray(), role => Assert.True(role.GetProperty("online").GetBoolean()));

        var bill = await PrintAsync(client, orderId, "bill");
        Assert.True(bill.GetProperty("printed").GetBoolean());
        Assert.Contains("Cà phê sữa", await _printer.NextJobAsync());
        // A second bill for an unchanged order is deduplicated and sends nothing, so the next job
        // read belongs to the forced print.
        var again = await PrintAsync(client, orderId, "bill");
        Assert.True(again.GetProperty("deduplicated").GetBoolean());
        Assert.False(again.GetProperty("printed").GetBoolean());
        Assert.True((await PrintAsync(client, orderId, "bill", new { force = true })).GetProperty("printed").GetBoolean());
        Assert.Contains("PHIẾU THANH TOÁN", await _printer.NextJobAsync());

        // Quantity 2 prints two labels in one job, so the coffee name occurs twice; splitting on a
        // word that occurs twice gives three parts, hence Length - 1.
        Assert.True((await PrintAsync(client, orderId, "cup-label", new { quantity = 2 })).GetProperty("printed").GetBoolean());
        var labels = await _printer.NextJobAsync();
        Assert.Equal(2, labels.Split("Cà phê sữa").Length - 1);

        // With the listener stopped, connecting to the printer fails, and the API reports this as
        // a 503 with printer_offline.
        _printer.Dispose();
        var offline = await client.PostAsync($"/orders/{orderId}/print/bill", Json(new { force = true }));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, offline.StatusCode);
        Assert.Equal("printer_offline", (await ReadAsync(offline)).GetProperty("error").GetString());

        // The running API sees the changed routing file (PrinterProfileWatcher drops the cached settings).
        WritePrinterFiles(billEnabled: false);
        // Polls up to 50 times at 100 ms, about five seconds, until the first role reports itself
        // disabled.
        for (var i = 0; i < 50 && (await ReadAsync(await client.GetAsync("/server/printers"))).GetProperty("roles")[0].GetProperty("enabled").GetBoolean(); i++)
            await Task.Delay(100);
        // The disabled bill route gives the same 503 and printer_offline.
        var refused = await client.PostAsync($"/orders/{orderId}/print/bill", Json(new { force = true }));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.StatusCode);
        Assert.Equal("printer_offline", (await ReadAsync(refused)).GetProperty("error").GetString());
        await client.PostAsync($"/orders/{orderId}/cancel", null);
    }

    [Fact]
    public async Task KitchenAndBarPrintWhatIsNotYetPrintedAndCancelTicketsWhatWasPrinted()
    {
        WritePrinterFiles(billEnabled: true);
        using var api = fixture.CreateApi(licensed: true);
        var client = await SignInAsync(api);
        var orderId = await OpenAsync(client, fixture.TableIds[6]);
        await AddAsync(client, orderId, fixture.Coffee, 2);
        var cake = Lines(await AddAsync(client, orderId, fixture.Cake, 1)).Single(line => line.GetProperty("productName").GetString() == "Bánh flan");
        var coffeeLine = await CoffeeLineAsync(client, orderId);

        // The kitchen ticket holds every line, and afterwards the coffee line counts 2 as printed.
        Assert.Equal("Kitchen", (await PrintAsync(client, orderId, "kitchen")).GetProperty("jobType").GetString());
        var ticket = await _printer.NextJobAsync();
        Assert.Contains("Cà phê sữa", ticket);
        Assert.Contains("Bánh flan", ticket);
        Assert.Equal(2m, (await CoffeeLineAsync(client, orderId)).GetProperty("printedQuantity").GetDecimal());

        // Raising the coffee to 3 leaves 1 unprinted. The bar ticket carries the coffee but not
        // the fully printed cake, and a later kitchen print finds nothing left and sends no job.
        await client.PatchAsJsonAsync($"/orders/{orderId}/lines/{coffeeLine.GetProperty("orderLineId").GetString()}", new { quantity = 3, note = "" });
        Assert.True((await PrintAsync(client, orderId, "bar")).GetProperty("printed").GetBoolean());
        ticket = await _printer.NextJobAsync();
        Assert.Contains("Cà phê sữa", ticket);
        Assert.DoesNotContain("Bánh flan", ticket);
        Assert.False((await PrintAsync(client, orderId, "kitchen")).GetProperty("printed").GetBoolean());

        // Lowering the quantity below the printed 2 with printCancelToKitchen prints a cancel
        // ticket for the coffee and brings printedQuantity down to 1.
        await client.PatchAsJsonAsync($"/orders/{orderId}/lines/{coffeeLine.GetProperty("orderLineId").GetString()}", new { quantity = 1, note = "", printCancelToKitchen = true });
        Assert.Contains("Khách hủy món", ticket = await _printer.NextJobAsync());
        Assert.Contains("Cà phê sữa", ticket);
        Assert.Equal(1m, (await CoffeeLineAsync(client, orderId)).GetProperty("printedQuantity").GetDecimal());
        // DeleteAsync has no overload that takes a body, so the delete carrying
        // printCancelToKitchen goes through SendAsync.
        await client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, $"/orders/{orderId}/lines/{cake.GetProperty("orderLineId").GetString()}")
        {
            Content = Json(new { printCancelToKitchen = true })
        });
        Assert.Contains("Bánh flan", await _printer.NextJobAsync());
        await client.PostAsync($"/orders/{orderId}/cancel", null);
    }

    public void Dispose() => _printer.Dispose();

    /// <summary>
    /// Writes two printers, a network one at the listener's port and a Windows one, and routes
    /// bills, kitchen tickets and cup labels all to the network one; billEnabled switches only the
    /// bill route.
    /// </summary>
    private void WritePrinterFiles(bool billEnabled)
    {
        Directory.CreateDirectory(fixture.ConfigDirectory);
        File.WriteAllText(Path.Combine(fixture.ConfigDirectory, "printers.json"), JsonSerializer.Serialize(new object[]
        {
            new { Id = "standin", Name = "Máy in mạng", ConnectionType = "Network", IpAddress = "127.0.0.1", _printer.Port, PaperWidthMm = 80, IsDefault = true },
            new { Id = "quay", Name = "Máy in quầy", ConnectionType = "Windows", PrinterName = "POS-80", PaperWidthMm = 80 }
        }));
        File.WriteAllText(Path.Combine(fixture.ConfigDirectory, "print-routing.json"), JsonSerializer.Serialize(new
        {
            Bill = new { IsEnabled = billEnabled, PrinterId = "standin" },
            KitchenTicket = new { IsEnabled = true, PrinterId = "standin" },
            CupLabel = new { IsEnabled = true, PrinterId = "standin" }
        }));
    }

    private static async Task<JsonElement> CoffeeLineAsync(HttpClient client, string orderId) =>
        (await ReadAsync(await client.GetAsync($"/orders/{orderId}"))).GetProperty("lines").EnumerateArray()
        .Single(line => line.GetProperty("productName").GetString() == "Cà phê sữa");

    /// <summary>The API reads a print or cancel body only when it comes with its length, as StringContent sends it.</summary>
    private static StringContent Json(object body) => new(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

    /// <summary>
    /// A null body posts no content at all; otherwise Json supplies the body together with its
    /// length.
    /// </summary>
    private static async Task<JsonElement> PrintAsync(HttpClient client, string orderId, string job, object? body = null) =>
        await ReadAsync(await client.PostAsync($"/orders/{orderId}/print/{job}", body == null ? null : Json(body)));

    /// <summary>Each connection that sends bytes is one job, decoded from code page 1258 as the printer reads it.</summary>
    private sealed class TestPrinter : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back through Port.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly Channel<string> _jobs = Channel.CreateUnbounded<string>();

        public TestPrinter()
        {
            // Code page 1258 is not built into .NET and must be registered before
            // GetEncoding(1258) can return it.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _listener.Start();
            // The accept loop runs in the background for the listener's whole life.
            _ = AcceptAsync();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public async Task<string> NextJobAsync()
        {
            // A job that never comes fails the test after ten seconds instead of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            return await _jobs.Reader.ReadAsync(timeout.Token);
        }

        public void Dispose() => _listener.Stop();

        private async Task AcceptAsync()
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                using var job = new MemoryStream();
                // CopyToAsync reads until the sender closes the connection, so one connection
                // makes one job.
                await client.GetStream().CopyToAsync(job);
                // Connections that send nothing add no job, and FormC composes the decoded text so
                // that Contains matches the test's precomposed Vietnamese strings.
                if (job.Length > 0) _jobs.Writer.TryWrite(Encoding.GetEncoding(1258).GetString(job.ToArray()).Normalize(NormalizationForm.FormC));
            }
        }
    }
}
