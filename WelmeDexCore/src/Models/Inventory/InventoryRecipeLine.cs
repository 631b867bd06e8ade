namespace WelmeDex.Core.Models.Inventory;

/// <summary>One ingredient of a dish's recipe (DDINHLUONG): how much of it one dish uses.</summary>
public class InventoryRecipeLine
{
    public string RecipeId { get; set; } = string.Empty;
    public string DishProductExternalId { get; set; } = string.Empty;
    public string DishProductName { get; set; } = string.Empty;
    public string IngredientProductExternalId { get; set; } = string.Empty;
    public string IngredientProductName { get; set; } = string.Empty;
    public string IngredientUnitName { get; set; } = string.Empty;
    public decimal QuantityPerUnit { get; set; }
    public decimal IngredientLastImportPrice { get; set; }
    public decimal LineCost => QuantityPerUnit * IngredientLastImportPrice;
}
