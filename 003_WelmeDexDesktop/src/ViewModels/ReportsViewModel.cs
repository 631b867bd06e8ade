using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Core.Interfaces;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>The reports hub: the day's overview and the order history, on the sales tables.</summary>
public partial class ReportsViewModel : ObservableObject
{
    /// <summary>Starts dirty so the first visit loads the shown tab.</summary>
    private bool _isDirty = true;

    [ObservableProperty] private int _selectedTabIndex;

    public OverviewViewModel Overview { get; }
    public OrderHistoryViewModel History { get; }

    public ReportsViewModel(IReportRepository repo)
    {
        Overview = new OverviewViewModel(repo);
        History = new OrderHistoryViewModel(repo);
    }

    partial void OnSelectedTabIndexChanged(int value) => RefreshCurrentTab(forceRefresh: true);

    public void MarkDirty() => _isDirty = true;

    /// <summary>Reloads only the shown tab, when sales changed or when asked to.</summary>
    public void RefreshCurrentTab(bool forceRefresh = false)
    {
        if (!forceRefresh && !_isDirty) return;
        if (SelectedTabIndex == 1) History.LoadCommand.Execute(null);
        else Overview.LoadCommand.Execute(null);
        _isDirty = false;
    }
}
