namespace BusinessPlatform.Application.Reports;

/// <summary>Per-employee payroll-cost grouping line.</summary>
public sealed record PayrollReportRow(Guid EmployeeId, string EmployeeName, string EmployeeCode,
    string Designation, int Payslips, decimal Earnings, decimal Deductions, decimal Gross, decimal Net);

/// <summary>Payroll for one <c>(Year, Month)</c> period.</summary>
public sealed record PayrollReportPeriod(int Year, int Month, int Employees, decimal Gross, decimal Deductions, decimal Net);

/// <summary>Company salary cost report for the range.</summary>
public sealed record PayrollReport(DateOnly From, DateOnly To,
    IReadOnlyList<PayrollReportRow> Rows, IReadOnlyList<PayrollReportPeriod> Periods, int Runs,
    decimal TotalGross, decimal TotalDeductions, decimal TotalNet);
