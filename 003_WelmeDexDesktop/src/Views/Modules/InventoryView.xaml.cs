using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Modules;

/// <summary>"Kho hàng" — tab chọn sản phẩm / tab công thức.</summary>
public partial class InventoryView : UserControl
{
    /// <summary>
    /// The view has no code-behind logic; the layout and bindings live in the XAML, which
    /// InitializeComponent loads.
    /// </summary>
    public InventoryView() => InitializeComponent();
}
