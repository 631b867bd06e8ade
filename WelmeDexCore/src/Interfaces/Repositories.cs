/*
 * Declares the stores behind ordering, reports, tables, zones, users and print state. Orders and
 * their lines are keyed by string ids, and an open order is found by the table's external id,
 * while tables, zones and users are changed by int id. The two print-state stores return, for one
 * order, the quantities already recorded as printed under a string key. Kitchen quantities are
 * decimal, like line quantities, and cup-label counts are int.
 */
using WelmeDex.Core.Enums;
using WelmeDex.Core.Models;
using WelmeDex.Core.Models.Reports;

namespace WelmeDex.Core.Interfaces;

public interface IOrderRepository
{
    Order? GetOpenOrder(string tableExternalId);
    string CreateOrder(Order order);
    void AddLine(OrderLine line);
    /// <summary>
    /// The quantity is decimal because a unit may allow fractional quantities
    /// (ProductUnit.AllowDecimalQuantity).
    /// </summary>
    void UpdateLineQuantity(string lineId, decimal newQty);
    void UpdateLineNote(string lineId, string? note);
    void RemoveLine(string lineId);
    IReadOnlyList<OrderLine> GetLines(string orderId);
    void UpdateOrderTotal(string orderId, decimal total);
    void DeleteOrder(string orderId);
    void CompleteOrder(string orderId, decimal finalTotal, PaymentMethod method, decimal discountAmount);
    void RecordIncome(string description, decimal amount, int userId);
}

public interface IReportRepository
{
    OverviewStats GetOverview(DateTime today);
    IReadOnlyList<DailyRevenue> GetDailyRevenue(DateTime from, DateTime to);
    IReadOnlyList<ProductSales> GetTopProducts(DateTime from, DateTime to, int top = 20);
    IReadOnlyList<OrderSummary> GetOrderHistory(DateTime from, DateTime to, string? search = null);
    IReadOnlyList<OrderLine> GetOrderLines(string orderId);
    IReadOnlyList<InvoiceSummary> GetInvoices(DateTime? from, DateTime? to);
    void CancelInvoice(string orderId);
    IReadOnlyList<InvoiceLine> GetInvoiceLines(string orderId);
}

public interface ITableRepository
{
    IReadOnlyList<Table> GetByZone(int zoneId);
    IReadOnlyList<TableSummary> GetSummariesByZone(string? zoneExternalId = null);
    void AddTable(Table table);
    void UpdateTable(Table table);
    void DeleteTable(int tableId);
    bool HasOpenOrder(int tableId);
}

public interface IZoneRepository
{
    IReadOnlyList<Zone> GetAll();
    void AddZone(Zone zone);
    void UpdateZone(Zone zone);
    void DeleteZone(int zoneId);
    bool HasTables(int zoneId);
    /// <summary>
    /// Takes the full list of zone external ids in their new order, not a single move.
    /// </summary>
    void SaveZoneOrder(IReadOnlyList<string> zoneExternalIdsInOrder);
}

public interface IUserRepository
{
    AppUser? Authenticate(string username, string password);
    IReadOnlyList<AppUser> GetAll();
    /// <summary>
    /// Takes the plain password although AppUser only has a PasswordHash field, so producing the
    /// stored value is left to the store; ChangePassword likewise takes plain text.
    /// </summary>
    void AddUser(AppUser user, string plainPassword);
    void UpdateUser(AppUser user);
    void ChangePassword(int userId, string newPlainPassword);
    void DeleteUser(int userId);
}

public interface IKitchenPrintStateRepository
{
    IReadOnlyDictionary<string, decimal> GetPrintedQuantities(string orderId);
    void RecordPrinted(IReadOnlyList<KitchenPrintRecord> records);
    /// <summary>
    /// Only the kitchen store records cancellations; the cup-label store has no such method.
    /// </summary>
    void RecordCancelled(IReadOnlyList<KitchenPrintRecord> records);
}

public interface ICupLabelPrintStateRepository
{
    IReadOnlyDictionary<string, int> GetPrintedQuantities(string orderId);
    void RecordPrinted(IReadOnlyList<CupLabelPrintRecord> records);
}
