using WelmeDex.Core.Models;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>What the café's bills, tickets and labels share: the shop header and an order line as printed.</summary>
internal static class CafePrintContexts
{
    /// <summary>A context with the shop's saved details and the signed-in cashier.</summary>
    public static PrintContext ForShop()
    {
        var shop = App.GetService<ShopSettingsStore>().Load();
        return new PrintContext
        {
            ShopName = shop.ShopName,
            ShopAddress = shop.ShopAddress,
            ShopPhone = shop.ShopPhone,
            TaxCode = shop.TaxCode,
            WifiPassword = shop.WifiPassword,
            LogoPath = shop.LogoPath,
            Cashier = UserSession.Instance.CurrentUser?.DisplayName ?? string.Empty,
        };
    }

    public static PrintLineItem ToPrintItem(OrderLineViewModel line, decimal quantity) => new()
    {
        OrderLineId = line.LineId,
        ProductId = line.ProductId,
        ProductName = line.ProductName,
        UnitName = line.UnitName,
        Qty = quantity,
        UnitPrice = line.UnitPrice,
        LineTotal = line.UnitPrice * quantity,
        ProductType = line.ProductType,
        Note = line.Note,
    };
}
