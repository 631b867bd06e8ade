using WelmeDex.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>
/// Đóng vai trò ViewModel namespace WelmeDex.Desktop.ViewModels.ReportsViewModel, quản lý trạng thái cho báo cáo quản trị.
/// Mục đích sử dụng: kiểm soát state UI và dữ liệu cục bộ cho Reports.
/// Đầu vào phụ thuộc: repository báo cáo bán lẻ dùng chung cho các tab báo cáo.
/// Đầu ra / Side effect: cập nhật property binding, nạp dữ liệu cho tab báo cáo đang chọn.
/// </summary>
public partial class ReportsViewModel : ObservableObject
{
    [ObservableProperty] private int _selectedTabIndex;

    public OverviewViewModel Overview { get; }
    public RevenueViewModel Revenue { get; }
    public TopProductsViewModel TopProducts { get; }
    public OrderHistoryViewModel History { get; }

    /// <summary>
    /// Starts as true so the first RefreshCurrentTab call loads data even without force.
    /// </summary>
    private bool _isDirty = true;

    public ReportsViewModel(RetailReportRepository repo)
    {
        Overview = new OverviewViewModel(repo);
        Revenue = new RevenueViewModel(repo);
        TopProducts = new TopProductsViewModel(repo);
        History = new OrderHistoryViewModel(repo);
    }

    /// <summary>
    /// Opening a tab always reloads it, whether or not the data was marked dirty.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        RefreshCurrentTab(force: true);
    }

    public void MarkDirty()
    {
        _isDirty = true;
    }

    /// <summary>
    /// Only the visible tab is loaded, and clearing the flag afterwards means other tabs are
    /// refreshed only when they are next opened.
    /// </summary>
    public void RefreshCurrentTab(bool force = false)
    {
        if (!force && !_isDirty)
        {
            return;
        }

        switch (SelectedTabIndex)
        {
            case 0:
                Overview.LoadCommand.Execute(null);
                break;
            case 1:
                Revenue.LoadCommand.Execute(null);
                break;
            case 2:
                TopProducts.LoadCommand.Execute(null);
                break;
            case 3:
                History.LoadCommand.Execute(null);
                break;
            // Any index outside 0 to 3 loads the overview.
            default:
                Overview.LoadCommand.Execute(null);
                break;
        }

        _isDirty = false;
    }
}
