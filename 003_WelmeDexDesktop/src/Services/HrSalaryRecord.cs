namespace WelmeDex.Desktop.Services;

/// <summary>One employee's pay for a month (WELMEDEX_HR_SALARY_RECORD); Status above 0 means finalised.</summary>
public sealed record HrSalaryRecord(
    string RecordId,
    string UserId,
    int Year,
    int Month,
    decimal WorkDays,
    int WorkMins,
    int LateMins,
    int OtMins,
    decimal GrossSalary,
    decimal Deductions,
    decimal NetSalary,
    string Note,
    int Status);
