namespace WelmeDex.Core.Models;

/// <summary>Product types as stored: 0 food, 1 drink, 2 other.</summary>
public static class ProductTypes
{
    public const int Food = 0;
    public const int Drink = 1;
    public const int Other = 2;

    /// <summary>An unknown value counts as a drink, as the importer and every fallback assume.</summary>
    public static int Normalize(int value) => value is Food or Drink or Other ? value : Drink;

    public static string GetName(int value) => Normalize(value) switch
    {
        Food => "Đồ ăn",
        Drink => "Đồ uống",
        _ => "Đồ khác",
    };
}
