using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Core.Interfaces;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>The reports hub: the day's overview, revenue, best sellers and order history, on the sales tables.</summary>
public partial class ReportsViewModel : ObservableObject
{
    /// <summary>Starts dirty so the first visit loads the shown tab.</summary>
    private bool _isDirty = true;

    [ObservableProperty] private int _selectedTabIndex;

    public OverviewViewModel Overview { get; }
    public RevenueViewModel Revenue { get; }
    public TopProductsViewModel TopProducts { get; }
    public OrderHistoryViewModel History { get; }

    public ReportsViewModel(IReportRepository repo)
    {
        Overview = new OverviewViewModel(repo);
        Revenue = new RevenueViewModel(repo);
        TopProducts = new TopProductsViewModel(repo);
        History = new OrderHistoryViewModel(repo);
    }

    partial void OnSelectedTabIndexChanged(int value) => RefreshCurrentTab(forceRefresh: true);

    public void MarkDirty() => _isDirty = true;

    /// <summary>Reloads only the shown tab, when sales changed or when asked to.</summary>
    public void RefreshCurrentTab(bool forceRefresh = false)
    {
        if (!forceRefresh && !_isDirty) return;
        switch (SelectedTabIndex)
        {
            case 1: Revenue.LoadCommand.Execute(null); break;
            case 2: TopProducts.LoadCommand.Execute(null); break;
            case 3: History.LoadCommand.Execute(null); break;
            default: Overview.LoadCommand.Execute(null); break;
        }

        _isDirty = false;
    }
}
