using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Reports;

/// <summary>Top sản phẩm bán chạy theo khoảng thời gian.</summary>
public partial class TopProductsView : UserControl
{
    /// <summary>
    /// The view has no code-behind logic; the layout and bindings live in the XAML, which
    /// InitializeComponent loads.
    /// </summary>
    public TopProductsView() => InitializeComponent();
}
