/*
 * Shop-wide settings: shop details also carried by PrintContext, printing after payment, VAT and
 * discount limits, inventory switches, and a date-bounded discount chosen by product type.
 */
namespace WelmeDex.Core.Models;

/// <summary>
/// The property names are a storage format: 006 writes them into WELMEDEX_ORDER_DISCOUNT.SETTINGS_SNAPSHOT
/// and reads them back.
/// </summary>
public class ShopSettings
{
    public string ShopName { get; set; } = string.Empty;
    public string ShopAddress { get; set; } = string.Empty;
    public string ShopPhone { get; set; } = string.Empty;
    public string LogoPath { get; set; } = string.Empty;
    public string TaxCode { get; set; } = string.Empty;
    public string WifiPassword { get; set; } = string.Empty;
    public bool AutoPrintAfterPayment { get; set; } = true;
    public bool PhoneOrderEnabled { get; set; }
    public decimal VatPercent { get; set; }
    public string DefaultGuestName { get; set; } = "Khách lẻ";
    public bool AllowDiscount { get; set; }
    public decimal DefaultDiscountPercent { get; set; }
    /// <summary>
    /// The default of 100 leaves discounts uncapped until it is lowered.
    /// </summary>
    public decimal MaxDiscountPercent { get; set; } = 100m;
    public bool InventoryManagementEnabled { get; set; }
    public bool AllowNegativeInventorySale { get; set; }
    public bool CategoryDiscountEnabled { get; set; }
    public decimal CategoryDiscountPercent { get; set; }
    /// <summary>
    /// One flag for each ProductTypes value (Food, Drink, Other), choosing which types the category
    /// discount covers.
    /// </summary>
    public bool CategoryDiscountFood { get; set; }
    public bool CategoryDiscountDrink { get; set; }
    public bool CategoryDiscountOther { get; set; }
    /// <summary>
    /// Both bounds are nullable, so either end of the discount period can be left open.
    /// </summary>
    public DateTime? CategoryDiscountStartDate { get; set; }
    public DateTime? CategoryDiscountEndDate { get; set; }
    public string CategoryDiscountNote { get; set; } = string.Empty;
}
