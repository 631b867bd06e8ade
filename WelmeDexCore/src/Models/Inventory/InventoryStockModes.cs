namespace WelmeDex.Core.Models.Inventory;

/// <summary>
/// How a product is stock-tracked: 0 not at all, 1 sold as a whole item (the sale takes it out),
/// 2 an ingredient (a sale takes it out through the dish's recipe).
/// </summary>
public static class InventoryStockModes
{
    public const int Unmanaged = 0;
    public const int WholeItem = 1;
    public const int Ingredient = 2;

    /// <summary>An unknown value counts as not tracked.</summary>
    public static int Normalize(int value) => value is WholeItem or Ingredient ? value : Unmanaged;

    public static string GetName(int value) => Normalize(value) switch
    {
        WholeItem => "Hàng bán nguyên chiếc",
        Ingredient => "Nguyên liệu chế biến",
        _ => "Không quản lý kho",
    };
}
