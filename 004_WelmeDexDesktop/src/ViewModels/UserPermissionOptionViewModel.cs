/*
 * Wraps a permission definition with an editable allowed flag, mapping known keys to fixed
 * Vietnamese display and group names and falling back to the definition's own Name and GroupName
 * for any other key. IsAllowed is generated by the MVVM toolkit and raises change notifications,
 * while Definition, Key, Name and GroupName are read-only.
 */
using WelmeDex.Core.Security;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelmeDex.Desktop.ViewModels
{
    public partial class UserPermissionOptionViewModel : ObservableObject
    {
        private const string ManagementCustomersPermissionKey = "WELMEDEX_MANAGEMENT_TABLE_ZONE";

        public UserPermissionOptionViewModel(UserPermissionDefinition definition, bool isAllowed)
        {
            Definition = definition;
            // Assigning through the generated property raises PropertyChanged here, but no outside
            // handler can be subscribed yet.
            IsAllowed = isAllowed;
        }

        public UserPermissionDefinition Definition { get; }

        public string Key => Definition.Key;

        /// <summary>
        /// Key matching is ordinal and case-sensitive, so a key differing only in case falls
        /// through to Definition.Name.
        /// </summary>
        public string Name => Definition.Key switch
        {
            "WELMEDEX_SALES_ACCESS" => "Vào màn hình bán hàng",
            "WELMEDEX_SALES_REMOVE_LINE" => "Xóa sản phẩm trong đơn",
            "WELMEDEX_SALES_DISCOUNT" => "Giảm giá",
            "WELMEDEX_SALES_PAYMENT" => "Thanh toán",
            "WELMEDEX_INVOICE_REPRINT" => "In lại hóa đơn",
            "WELMEDEX_INVOICE_EDIT_PAID" => "Sửa hóa đơn đã thanh toán",
            "WELMEDEX_INVOICE_DELETE_PAID" => "Hủy/xóa hóa đơn đã thanh toán",
            "WELMEDEX_MANAGEMENT_CATALOG" => "Quản lý danh mục mặt hàng",
            ManagementCustomersPermissionKey => "Quản lý khách hàng",
            "WELMEDEX_USER_MANAGE" => "Quản lý nhân viên và phân quyền",
            "WELMEDEX_INVENTORY_ACCESS" => "Vào màn hình kho",
            "WELMEDEX_INVENTORY_DOC_CREATE" => "Tạo phiếu nhập/xuất kho",
            "WELMEDEX_INVENTORY_DOC_EDIT" => "Sửa phiếu kho",
            "WELMEDEX_INVENTORY_DOC_DELETE" => "Xóa phiếu kho",
            "WELMEDEX_REPORTS_ACCESS" => "Xem thống kê/báo cáo",
            "WELMEDEX_SETTINGS_ACCESS" => "Cài đặt hệ thống",
            _ => Definition.Name
        };

        /// <summary>
        /// The literal "WELMEDEX_MANAGEMENT_TABLE_ZONE" here must match
        /// ManagementCustomersPermissionKey. If only one of them changes, the label and the group
        /// stop applying to the same key. Keys not listed keep Definition.GroupName.
        /// </summary>
        public string GroupName => Definition.Key switch
        {
            "WELMEDEX_SALES_ACCESS" or "WELMEDEX_SALES_REMOVE_LINE" or "WELMEDEX_SALES_DISCOUNT" or "WELMEDEX_SALES_PAYMENT" => "Bán hàng",
            "WELMEDEX_INVOICE_EDIT_PAID" or "WELMEDEX_INVOICE_REPRINT" or "WELMEDEX_INVOICE_DELETE_PAID" => "Hóa đơn",
            "WELMEDEX_MANAGEMENT_CATALOG" or "WELMEDEX_MANAGEMENT_TABLE_ZONE" or "WELMEDEX_USER_MANAGE" => "Quản lý",
            "WELMEDEX_INVENTORY_ACCESS" or "WELMEDEX_INVENTORY_DOC_CREATE" or "WELMEDEX_INVENTORY_DOC_EDIT" or "WELMEDEX_INVENTORY_DOC_DELETE" => "Kho",
            "WELMEDEX_REPORTS_ACCESS" => "Báo cáo",
            "WELMEDEX_SETTINGS_ACCESS" => "Cài đặt",
            _ => Definition.GroupName
        };

        /// <summary>
        /// The toolkit generates the public IsAllowed property with change notification from this
        /// field; nothing here writes the value to any store.
        /// </summary>
        [ObservableProperty] private bool _isAllowed;
    }
}
