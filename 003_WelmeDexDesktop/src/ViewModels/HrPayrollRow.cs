/*
 * Turns one salary record into a read-only payroll row. The employee name is looked up by user id,
 * and the text properties preformat the numbers, showing a dash where a value is zero or there is
 * no value to show.
 */
using System.Collections.Generic;

using System.Globalization;

using WelmeDex.Desktop.Services;



namespace WelmeDex.Desktop.ViewModels;



public sealed class HrPayrollRow

{

    public HrPayrollRow(HrSalaryRecord record, IReadOnlyDictionary<string, string> userNames)

    {

        UserId = record.UserId;

        // Users missing from the lookup show their raw user id instead of a name.
        EmployeeName = userNames.TryGetValue(record.UserId, out var employeeName) ? employeeName : record.UserId;

        WorkDays = record.WorkDays;

        // Integer division truncates, so 135 minutes gives 2 hours and the leftover 15 minutes are
        // dropped.
        WorkHours = record.WorkMins / 60;

        LateMins = record.LateMins;

        OtMins = record.OtMins;

        GrossSalary = record.GrossSalary;

        Deductions = record.Deductions;

        NetSalary = record.NetSalary;

    }



    public string UserId { get; }

    public string EmployeeName { get; }

    public decimal WorkDays { get; }

    public int WorkHours { get; }

    public int LateMins { get; }

    public int OtMins { get; }

    public decimal GrossSalary { get; }

    public decimal Deductions { get; }

    public decimal NetSalary { get; }

    public string WorkDaysText => WorkDays.ToString("0.#", CultureInfo.CurrentCulture);

    /// <summary>
    /// Zero or negative minutes both show a dash; only positive counts get the unit suffix.
    /// </summary>
    public string LateText => LateMins > 0 ? $"{LateMins} phút" : "-";

    public string OtText => OtMins > 0 ? $"{OtMins} phút" : "-";

    public string GrossText => GrossSalary.ToString("N0", CultureInfo.CurrentCulture) + "đ";

    /// <summary>
    /// Only positive deductions get the leading minus; zero or negative shows a plain dash.
    /// </summary>
    public string DeductionsText => Deductions > 0 ? "-" + Deductions.ToString("N0", CultureInfo.CurrentCulture) + "đ" : "-";

    public string NetText => NetSalary.ToString("N0", CultureInfo.CurrentCulture) + "đ";

}
