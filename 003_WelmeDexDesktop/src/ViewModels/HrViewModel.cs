using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using WelmeDex.Core.Interfaces;
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

/// <summary>HR and attendance: the work shifts and employees of the database's HR tables.</summary>
public partial class HrViewModel : ObservableObject
{
    private readonly HrDataService _hr;
    private readonly IUserRepository _users;
    private bool _loaded;

    public ObservableCollection<HrWorkShiftRecord> Shifts { get; } = [];
    public ObservableCollection<HrEmployeeRecord> Employees { get; } = [];

    [ObservableProperty] private string _errorMessage = string.Empty;

    public HrViewModel(HrDataService hr, IUserRepository users)
    {
        _hr = hr;
        _users = users;
    }

    /// <summary>Reads shifts and employees on the first visit; a failed read is tried again next time.</summary>
    public void EnsureLoaded()
    {
        if (_loaded) return;
        ErrorMessage = string.Empty;
        try
        {
            Shifts.Clear();
            foreach (var shift in _hr.GetShifts()) Shifts.Add(shift);
            Employees.Clear();
            foreach (var employee in _hr.GetEmployees()) Employees.Add(employee);
            _loaded = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Lỗi tải dữ liệu nhân sự: " + ex.Message;
        }
    }
}
