/*
 * Declares the stock store: per-product stock for a business day and as of now, stock mode and
 * minimum per product, stock documents built from lines and listed by date range, and per-dish
 * recipes.
 */
using WelmeDex.Core.Models.Inventory;

namespace WelmeDex.Core.Interfaces;

public interface IInventoryRepository
{
    IReadOnlyList<InventoryTodayStockSummary> GetTodayStockSummary(DateTime businessDate);
    IReadOnlyList<InventoryStockItem> GetStockItems();
    void SaveStockConfig(string productExternalId, int stockMode, decimal minStock);
    string CreateDocument(int direction, string note, IReadOnlyList<InventoryDocumentLine> lines);
    IReadOnlyList<InventoryDocumentSummary> GetDocuments(DateTime from, DateTime to);
    IReadOnlyList<InventoryRecipeLine> GetRecipeLines();
    void SaveRecipe(string dishProductExternalId, IReadOnlyList<InventoryRecipeLine> lines);
}
