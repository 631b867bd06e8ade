using WelmeDex.Core.Models.Inventory;

namespace WelmeDex.Core.Interfaces;

public interface IInventoryRepository
{
    IReadOnlyList<InventoryTodayStockSummary> GetTodayStockSummary(DateTime businessDate);
}
