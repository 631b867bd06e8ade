/*
 * Printer, template and routing settings, and the data a print job renders. PrintRoutingSettings
 * holds one PrintRouteTarget per routed kind, and GetRoute picks it by template type. A target
 * names its printer and template by id and filters lines by product type. ResolvedPrintTarget
 * pairs an actual profile with a template. PrintContext and its PrintLineItem list supply the
 * values that the template sections show.
 */
namespace WelmeDex.Core.Models;

/// <summary>Stored by name in the template and routing files.</summary>
public enum PrintTemplateType
{
    Bill,
    CupLabel,
    KitchenTicket,
    ProductLabel,
}

/// <summary>Stored by name in printers.json.</summary>
public enum PrinterConnectionType
{
    Windows,
    Network,
    Serial,
}

public class PrinterProfile
{
    /// <summary>
    /// Each new profile gets a fresh GUID in the hyphenated "D" form (8-4-4-4-12 hex digits); the
    /// same applies to PrintTemplate.Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = string.Empty;
    public PrinterConnectionType ConnectionType { get; set; }
    public string PrinterName { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public int Port { get; set; } = 9100;
    public string SerialPort { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public int PaperWidthMm { get; set; } = 80;
    /// <summary>
    /// Null means no default template of that kind is set for this printer.
    /// </summary>
    public string? DefaultBillTemplateId { get; set; }
    public string? DefaultCupTemplateId { get; set; }
    public string? DefaultKitchenTemplateId { get; set; }
    public bool IsDefault { get; set; }
}

public class TemplateSection
{
    /// <summary>
    /// Type and Align are free strings, not enums, with defaults "text" and "left", so a misspelt
    /// value compiles and is only caught where it is read.
    /// </summary>
    public string Type { get; set; } = "text";
    public string? Text { get; set; }
    public string Align { get; set; } = "left";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public string? FontFamily { get; set; }
    public int FontSize { get; set; } = 1;
    public string? DividerChar { get; set; }
    public bool ShowPrice { get; set; } = true;
    public bool ShowQty { get; set; } = true;
    public bool ShowUnit { get; set; }
    public bool ShowNote { get; set; } = true;
    public bool ShowTableHeader { get; set; }
    public bool ShowTableGrid { get; set; }
    public string? Data { get; set; }
    public int Size { get; set; } = 4;
    public string? ImagePath { get; set; }
    public decimal ImageWidthMm { get; set; }
    public decimal ImageHeightMm { get; set; }
    /// <summary>
    /// 100 keeps the image at its set size, and 50 would halve it; ContentScalePercent on
    /// PrintTemplate works on the same scale.
    /// </summary>
    public decimal ImageScalePercent { get; set; } = 100m;
    public decimal ImageOffsetXmm { get; set; }
    public int SpacerLines { get; set; } = 1;
}

public class PrintTemplate
{
    public string Id { get; set; } = Guid.NewGuid().ToString("D");
    public string Name { get; set; } = string.Empty;
    public PrintTemplateType Type { get; set; }
    public int PaperWidthMm { get; set; } = 80;
    public decimal PaperHeightMm { get; set; }
    public int LabelColumnCount { get; set; } = 1;
    public decimal LabelHorizontalGapMm { get; set; }
    public decimal LabelVerticalGapMm { get; set; }
    public decimal ContentInsetLeftMm { get; set; }
    public decimal ContentInsetRightMm { get; set; }
    public decimal ContentScalePercent { get; set; } = 100m;
    public bool IsDefault { get; set; }
    /// <summary>
    /// Set to the local clock time when the object is constructed, so a new template is stamped on
    /// creation.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public List<TemplateSection> Sections { get; set; } = new();
}

public class PrintRouteTarget
{
    /// <summary>
    /// A new target starts enabled with all three product-type filters on, so by default it accepts
    /// every line.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public string? PrinterId { get; set; }
    public string? TemplateId { get; set; }
    public bool PrintFood { get; set; } = true;
    public bool PrintDrink { get; set; } = true;
    public bool PrintOther { get; set; } = true;

    /// <summary>
    /// Normalizes first, so an unknown type such as 7 becomes Drink and returns PrintDrink; after
    /// normalizing, the default arm catches only Other (2) and returns PrintOther.
    /// </summary>
    public bool AllowsProductType(int productType) => ProductTypes.Normalize(productType) switch
    {
        ProductTypes.Food => PrintFood,
        ProductTypes.Drink => PrintDrink,
        _ => PrintOther,
    };
}

public class PrintRoutingSettings
{
    public PrintRouteTarget Bill { get; set; } = new();
    public PrintRouteTarget CupLabel { get; set; } = new();
    public PrintRouteTarget KitchenTicket { get; set; } = new();

    /// <summary>
    /// Only CupLabel and KitchenTicket have their own routes; Bill, ProductLabel and any other
    /// value all get the Bill route.
    /// </summary>
    public PrintRouteTarget GetRoute(PrintTemplateType type) => type switch
    {
        PrintTemplateType.CupLabel => CupLabel,
        PrintTemplateType.KitchenTicket => KitchenTicket,
        _ => Bill,
    };
}

/// <summary>
/// Both properties start as new objects, so a fresh instance never holds null.
/// </summary>
public class ResolvedPrintTarget
{
    public PrinterProfile Printer { get; set; } = new();
    public PrintTemplate Template { get; set; } = new();
}

/// <summary>
/// Unlike OrderLine, LineTotal is a stored value, not computed, so it can differ from Qty ×
/// UnitPrice if the filler sets it that way; IsCancelled marks lines shown as cancelled.
/// </summary>
public class PrintLineItem
{
    public string OrderLineId { get; set; } = string.Empty;
    public string ProductId { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? ProductSku { get; set; }
    public string? ProductBarcode { get; set; }
    public string UnitName { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public int ProductType { get; set; } = ProductTypes.Drink;
    public string Note { get; set; } = string.Empty;
    public bool IsCancelled { get; set; }
}

public class PrintContext
{
    public string ShopName { get; set; } = string.Empty;
    public string ShopAddress { get; set; } = string.Empty;
    public string ShopPhone { get; set; } = string.Empty;
    public string TableName { get; set; } = string.Empty;
    public string ZoneName { get; set; } = string.Empty;
    public string OrderId { get; set; } = string.Empty;
    /// <summary>
    /// OrderDate and PrintedAt default to the local time at construction and keep it unless
    /// overwritten.
    /// </summary>
    public DateTime OrderDate { get; set; } = DateTime.Now;
    public DateTime PrintedAt { get; set; } = DateTime.Now;
    public string Cashier { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Discount { get; set; }
    public string DiscountNote { get; set; } = string.Empty;
    public string OrderNote { get; set; } = string.Empty;
    public string TaxCode { get; set; } = string.Empty;
    public string WifiPassword { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerAddress { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public int ItemIndex { get; set; }
    public int ItemCount { get; set; }
    public string ItemSequence { get; set; } = string.Empty;
    public List<PrintLineItem> Items { get; set; } = new();
}
