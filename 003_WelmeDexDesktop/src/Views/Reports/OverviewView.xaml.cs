using System.Windows.Controls;

namespace WelmeDex.Desktop.Views.Reports;

/// <summary>Tổng quan báo cáo trong ngày: doanh thu, KPI, top bán chạy theo ngày.</summary>
public partial class OverviewView : UserControl
{
    /// <summary>
    /// The view has no code-behind logic; the layout and bindings live in the XAML, which
    /// InitializeComponent loads.
    /// </summary>
    public OverviewView() => InitializeComponent();
}
