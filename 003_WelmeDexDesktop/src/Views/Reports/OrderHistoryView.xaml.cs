using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Reports;

/// <summary>Báo cáo chi tiết: tất cả hóa đơn theo khoảng thời gian.</summary>
public partial class OrderHistoryView : UserControl
{
    /// <summary>
    /// The view has no code-behind logic; the layout and bindings live in the XAML, which
    /// InitializeComponent loads.
    /// </summary>
    public OrderHistoryView() => InitializeComponent();
}
