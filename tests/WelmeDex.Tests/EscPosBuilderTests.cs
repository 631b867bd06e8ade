using System.Text;
using WelmeDex.Core.Models;
using WelmeDex.Infrastructure.Printing;

namespace WelmeDex.Tests;

public sealed class EscPosBuilderTests
{
    static EscPosBuilderTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    private static readonly PrintTemplate Bill = new()
    {
        Type = PrintTemplateType.Bill,
        PaperWidthMm = 80,
        Sections =
        [
            new TemplateSection { Type = "text", Text = "{{SHOP_NAME}}", Align = "center", Bold = true, FontSize = 2 },
            new TemplateSection { Type = "text", Text = "Bàn: {{TABLE_NAME}}" },
            new TemplateSection { Type = "divider", DividerChar = "-" },
            new TemplateSection { Type = "lineItems", ShowQty = true, ShowPrice = true },
            new TemplateSection { Type = "total" },
            new TemplateSection { Type = "qrcode", Data = "{{ORDER_ID}}" },
            new TemplateSection { Type = "barcode", Data = "HD001" },
        ],
    };

    private static readonly PrintContext Context = new()
    {
        ShopName = "Quán Mộc",
        TableName = "Bàn 5",
        OrderId = "HD001",
        Total = 75000m,
        Subtotal = 75000m,
        Items =
        [
            new PrintLineItem { ProductName = "Cà phê sữa", Qty = 2, UnitPrice = 25000m, LineTotal = 50000m },
            new PrintLineItem { ProductName = "Bánh mì", Qty = 1, UnitPrice = 25000m, LineTotal = 25000m },
        ],
    };

    [Fact]
    public void BillTemplateBecomesEscPosWithVietnameseTextInCodePage1258()
    {
        var bytes = EscPosBuilder.BuildBytes(Bill, Context);
        var cp1258 = Encoding.GetEncoding(1258);

        Assert.Equal(new byte[] { 0x1B, 0x40 }, bytes[..2]);
        Assert.True(Contains(bytes, [0x1B, (byte)'t', 52]));
        Assert.True(Contains(bytes, [0x1D, (byte)'V']));
        Assert.True(Contains(bytes, [0x1D, (byte)'(', (byte)'k']));
        Assert.True(Contains(bytes, [0x1D, (byte)'k', 0x49]));
        var text = cp1258.GetString(bytes).Normalize(NormalizationForm.FormC);
        Assert.Contains("Quán Mộc", text);
        Assert.Contains("Cà phê sữa", text);
        Assert.Contains("Bàn: Bàn 5", text);
        Assert.Contains("75.000", text);
    }

    private static bool Contains(byte[] haystack, byte[] needle) =>
        Enumerable.Range(0, haystack.Length - needle.Length + 1).Any(i => haystack.AsSpan(i, needle.Length).SequenceEqual(needle));
}
