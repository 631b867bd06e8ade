using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Reports;

/// <summary>Báo cáo doanh thu: tổng quan, so sánh kỳ, nhóm theo thời gian.</summary>
public partial class RevenueView : UserControl
{
    /// <summary>
    /// The view has no code-behind logic; the layout and bindings live in the XAML, which
    /// InitializeComponent loads.
    /// </summary>
    public RevenueView() => InitializeComponent();
}
