/*
 * Turns one employee configuration record into a display row. It resolves the employee and shift
 * names from the given lookups and normalizes the salary type and factor, so the bound columns
 * never show an unknown type or a non-positive factor.
 */
using System.Collections.Generic;

using System.Globalization;

using WelmeDex.Desktop.Services;



namespace WelmeDex.Desktop.ViewModels;



public sealed class HrSalaryConfigRow

{

    public HrSalaryConfigRow(

        HrEmployeeConfigRecord record,

        IReadOnlyDictionary<string, string> userNames,

        IReadOnlyDictionary<string, string> shiftNames)

    {

        UserId = record.UserId;

        ShiftId = record.ShiftId;

        // An unknown user id falls back to the id itself as the name.
        EmployeeName = userNames.TryGetValue(record.UserId, out var employeeName) ? employeeName : record.UserId;

        // A blank shift id skips the lookup, and both a blank id and an id missing from the lookup
        // show the placeholder text.
        ShiftName = !string.IsNullOrWhiteSpace(record.ShiftId) && shiftNames.TryGetValue(record.ShiftId, out var shiftName)

            ? shiftName

            : "Chưa chọn ca";

        // The types HrDataService pays: 1 per shift, 2 per hour, any other a monthly salary (shown as 0).
        SalaryType = record.SalaryType is 1 or 2 ? record.SalaryType : 0;

        SalaryTypeName = SalaryType switch { 1 => "Theo ca", 2 => "Theo giờ", _ => "Theo tháng" };

        BaseSalary = record.BaseSalary;

        // A zero or negative factor becomes 1, so -0.5 shows as 1; positive factors pass through
        // unchanged.
        SalaryFactor = record.SalaryFactor <= 0 ? 1m : record.SalaryFactor;

    }



    public string UserId { get; }

    public string ShiftId { get; }

    public string EmployeeName { get; }

    public string ShiftName { get; }

    public int SalaryType { get; }

    public string SalaryTypeName { get; }

    public decimal BaseSalary { get; }

    public decimal SalaryFactor { get; }

    public string BaseSalaryText => BaseSalary.ToString("N0", CultureInfo.CurrentCulture) + "đ";

    /// <summary>
    /// Shows up to four decimals and drops trailing zeros, so 1.2500 shows as "1.25" and 1 shows as
    /// "1".
    /// </summary>
    public string SalaryFactorText => SalaryFactor.ToString("0.####", CultureInfo.CurrentCulture);

}
