namespace WelmeDex.Core.Models;

/// <summary>The sale settings of the desktop's settings page.</summary>
public partial class ShopSettings
{
    public bool AutoPrintAfterPayment { get; set; } = true;
    public bool PhoneOrderEnabled { get; set; }
    public decimal VatPercent { get; set; }
    public string DefaultGuestName { get; set; } = "Khách lẻ";
}
