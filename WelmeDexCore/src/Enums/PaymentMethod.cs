namespace WelmeDex.Core.Enums;

/// <summary>
/// Stored as its number in TDONHANG.PHUONGTHUCTHANHTOAN; the cloud sync reads 1, 2 and 3 back as cash,
/// card and transfer.
/// </summary>
public enum PaymentMethod
{
    Cash = 1,
    Card = 2,
    Transfer = 3,
}
