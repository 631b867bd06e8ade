using System.Net;
using System.Net.Sockets;
using System.Text;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Printing;

namespace WelmeDex.Tests;

public sealed class PrintServiceTests
{
    static PrintServiceTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static readonly PrintContext Order = new()
    {
        TableName = "Bàn 3",
        Total = 65000m,
        Items =
        [
            new PrintLineItem { ProductName = "Trà đào", Qty = 2, UnitPrice = 20000m, LineTotal = 40000m },
            new PrintLineItem { ProductName = "Bạc xỉu", Qty = 1, UnitPrice = 25000m, LineTotal = 25000m },
        ],
    };

    [Fact]
    public async Task BillReachesTheNetworkPrinterWithTheOrderLines()
    {
        var template = new PrintTemplate
        {
            Type = PrintTemplateType.Bill,
            Sections = [new TemplateSection { Type = "text", Text = "{{TABLE_NAME}}" }, new TemplateSection { Type = "lineItems" }, new TemplateSection { Type = "total" }],
        };

        var text = await ReceiveAsync(printer => new PrintService().PrintBillAsync(printer, template, Order));

        Assert.Contains("Bàn 3", text);
        Assert.Contains("Trà đào", text);
        Assert.Contains("Bạc xỉu", text);
        Assert.Contains("65.000", text);
    }

    [Fact]
    public async Task CupLabelQuantityTwoPrintsTwoNumberedLabels()
    {
        var template = new PrintTemplate
        {
            Type = PrintTemplateType.CupLabel,
            PaperWidthMm = 50,
            Sections = [new TemplateSection { Type = "text", Text = "{{PRODUCT_NAME}} {{ITEM_INDEX}}/{{ITEM_COUNT}}" }],
        };

        var text = await ReceiveAsync(printer => new PrintService().PrintCupLabelAsync(printer, template, Order, 2));

        Assert.Equal(2, text.Split("\u001dV").Length - 1);
        Assert.Contains("Trà đào 1/2", text);
        Assert.Contains("Trà đào 2/2", text);
    }

    [Fact]
    public async Task TestPrintToAClosedPortReturnsFalse()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Assert.False(await new PrintService().TestPrintAsync(NetworkPrinter(port)));
    }

    private static PrinterProfile NetworkPrinter(int port) =>
        new() { Name = "Quầy", ConnectionType = PrinterConnectionType.Network, IpAddress = IPAddress.Loopback.ToString(), Port = port };

    private static async Task<string> ReceiveAsync(Func<PrinterProfile, Task> print)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var accept = listener.AcceptTcpClientAsync();
            await print(NetworkPrinter(((IPEndPoint)listener.LocalEndpoint).Port));
            using var client = await accept;
            using var job = new MemoryStream();
            await client.GetStream().CopyToAsync(job);
            return Encoding.GetEncoding(1258).GetString(job.ToArray()).Normalize(NormalizationForm.FormC);
        }
        finally
        {
            listener.Stop();
        }
    }
}
