/*
 * Permission keys and the default key lists for the seeded groups. All pairs each key with a label
 * and a group name, and AllKeys holds the same keys as a case-insensitive set, using the same
 * comparer as AppUser.Permissions. ManagerDefaults is built from All, so it always holds every
 * listed key, while the cashier and inventory lists are fixed subsets.
 */
namespace WelmeDex.Core.Security;

/// <summary>A permission: its key (SFUNCTION.NOTE), its label and its group.</summary>
public sealed record UserPermissionDefinition(string Key, string Name, string GroupName);

/// <summary>
/// Every permission the editions check, in the order the screens list them, and the defaults of the
/// three seeded groups (cashier, manager, stock keeper).
/// </summary>
public static class UserPermissionCatalog
{
    /// <summary>
    /// A new constant must also get an entry in All, or it stays out of AllKeys and
    /// ManagerDefaults.
    /// </summary>
    public const string SalesAccess = "WELMEDEX_SALES_ACCESS";
    public const string SalesRemoveLine = "WELMEDEX_SALES_REMOVE_LINE";
    public const string SalesDiscount = "WELMEDEX_SALES_DISCOUNT";
    public const string SalesPayment = "WELMEDEX_SALES_PAYMENT";
    public const string InvoiceReprint = "WELMEDEX_INVOICE_REPRINT";
    public const string InvoiceEditPaid = "WELMEDEX_INVOICE_EDIT_PAID";
    public const string InvoiceDeletePaid = "WELMEDEX_INVOICE_DELETE_PAID";
    public const string ManagementCatalog = "WELMEDEX_MANAGEMENT_CATALOG";
    public const string ManagementTableZone = "WELMEDEX_MANAGEMENT_TABLE_ZONE";
    public const string UserManage = "WELMEDEX_USER_MANAGE";
    public const string InventoryAccess = "WELMEDEX_INVENTORY_ACCESS";
    public const string InventoryDocCreate = "WELMEDEX_INVENTORY_DOC_CREATE";
    public const string InventoryDocEdit = "WELMEDEX_INVENTORY_DOC_EDIT";
    public const string InventoryDocDelete = "WELMEDEX_INVENTORY_DOC_DELETE";
    public const string ReportsAccess = "WELMEDEX_REPORTS_ACCESS";
    public const string SettingsAccess = "WELMEDEX_SETTINGS_ACCESS";

    /// <summary>
    /// All must stay above AllKeys and ManagerDefaults: static initializers run in text order, and
    /// moving it below them would leave it null when they read it, failing the type's
    /// initialization.
    /// </summary>
    public static IReadOnlyList<UserPermissionDefinition> All { get; } =
    [
        new(SalesAccess, "Vào màn hình bán hàng", "Bán hàng"),
        new(SalesRemoveLine, "Xóa sản phẩm trong đơn", "Bán hàng"),
        new(SalesDiscount, "Giảm giá", "Bán hàng"),
        new(SalesPayment, "Thanh toán", "Bán hàng"),
        new(InvoiceReprint, "In lại hóa đơn", "Hóa đơn"),
        new(InvoiceEditPaid, "Sửa hóa đơn đã thanh toán", "Hóa đơn"),
        new(InvoiceDeletePaid, "Hủy/xóa hóa đơn đã thanh toán", "Hóa đơn"),
        new(ManagementCatalog, "Quản lý danh mục mặt hàng", "Quản lý"),
        new(ManagementTableZone, "Quản lý bàn/khu vực", "Quản lý"),
        new(UserManage, "Quản lý nhân viên và phân quyền", "Quản lý"),
        new(InventoryAccess, "Vào màn hình kho", "Kho"),
        new(InventoryDocCreate, "Tạo phiếu nhập/xuất kho", "Kho"),
        new(InventoryDocEdit, "Sửa phiếu kho", "Kho"),
        new(InventoryDocDelete, "Xóa phiếu kho", "Kho"),
        new(ReportsAccess, "Xem thống kê/báo cáo", "Báo cáo"),
        new(SettingsAccess, "Cài đặt hệ thống", "Cài đặt"),
    ];

    /// <summary>
    /// Built once at type initialization; a lookup such as "welmedex_reports_access" is found
    /// whatever its case.
    /// </summary>
    public static IReadOnlySet<string> AllKeys { get; } = All.Select(p => p.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cashiers can sell, take payment and reprint, but cannot remove lines or give discounts
    /// unless granted.
    /// </summary>
    public static IReadOnlyList<string> CashierDefaults { get; } = [SalesAccess, SalesPayment, InvoiceReprint];

    public static IReadOnlyList<string> ManagerDefaults { get; } = All.Select(p => p.Key).ToArray();

    /// <summary>
    /// Stock keepers can open the stock screen and create and edit documents, but cannot delete
    /// them.
    /// </summary>
    public static IReadOnlyList<string> InventoryDefaults { get; } = [InventoryAccess, InventoryDocCreate, InventoryDocEdit];
}
