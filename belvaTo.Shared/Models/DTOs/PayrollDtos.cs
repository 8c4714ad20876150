namespace belvaTo.Shared.Models.DTOs;

public enum PayRunStatus { Draft, Calculated, Approved, Finalised, Paid, Cancelled }

public enum PayRunKind { Regular }

public class PayRunDto
{
    public string Id { get; set; } = "";
    public string Reference { get; set; } = "";
    public PayRunStatus Status { get; set; }
    public PayFrequency Frequency { get; set; }
    public PayRunKind Kind { get; set; }
    /// <summary>The period and the pay date, yyyy-MM-dd.</summary>
    public string PeriodStart { get; set; } = "";
    public string PeriodEnd { get; set; } = "";
    public string PayDate { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public PayTotalsDto Totals { get; set; } = new();
    /// <summary>Payslips with a problem to fix before the run can be approved.</summary>
    public int Blockers { get; set; }
}

/// <summary>What a payslip, or a whole run, adds up to.</summary>
public class PayTotalsDto
{
    /// <summary>The people a run pays.</summary>
    public int EmployeeCount { get; set; }
    public decimal Gross { get; set; }
    public decimal TaxableIncome { get; set; }
    public decimal Paye { get; set; }
    public decimal UifEmployee { get; set; }
    public decimal UifEmployer { get; set; }
    public decimal Sdl { get; set; }
    public decimal TotalDeductions { get; set; }
    public decimal Net { get; set; }
    public decimal EmployerCost { get; set; }
}

/// <summary>The next period to pay at a frequency, and how many are paid at it.</summary>
public class PeriodSuggestionDto
{
    public DateOnly PeriodStart { get; set; }
    public DateOnly PeriodEnd { get; set; }
    public DateOnly PayDate { get; set; }
    public int EmployeeCount { get; set; }
}

/// <summary>A pay run for everyone at a frequency, or for the people named.</summary>
public record CreatePayRunRequest(string ShopId, PayFrequency Frequency, DateOnly PeriodStart, DateOnly PeriodEnd, DateOnly PayDate,
    List<string>? EmployeeIds, string? Note);

public enum PayLineCategory { Earning, Deduction }

public class PayLineDto
{
    public PayLineCategory Category { get; set; }
    public string Description { get; set; } = "";
    /// <summary>Hours or days, with their unit and rate, where the line is one.</summary>
    public decimal? Quantity { get; set; }
    public string? Unit { get; set; }
    public decimal? Rate { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>Time in the period, in minutes.</summary>
public class PayslipHoursDto
{
    public int Ordinary { get; set; }
    public int Saturday { get; set; }
    public int Overtime { get; set; }
    public int Sunday { get; set; }
    public int PublicHoliday { get; set; }
    public int DaysWorked { get; set; }
    public decimal PaidLeaveDays { get; set; }
}

/// <summary>One person's pay in a run.</summary>
public class PayslipDto
{
    public string Id { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string EmployeeNumber { get; set; } = "";
    public string PayRunId { get; set; } = "";
    public string PayRunReference { get; set; } = "";
    public string PeriodStart { get; set; } = "";
    public string PeriodEnd { get; set; } = "";
    public string PayDate { get; set; } = "";
    public string TaxYear { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
    public List<PayLineDto> Lines { get; set; } = [];
    public PayTotalsDto Totals { get; set; } = new();
    public PayslipHoursDto Hours { get; set; } = new();
    public List<LeaveBalanceDto> Leave { get; set; } = [];
    public string RuleSetVersion { get; set; } = "";
    /// <summary>A hash of what the slip was computed from.</summary>
    public string InputHash { get; set; } = "";
    public bool Finalised { get; set; }
}

/// <summary>The month's EMP201 figures, from its finalised runs.</summary>
public class Emp201Dto
{
    public decimal Paye { get; set; }
    public decimal UifTotal { get; set; }
    public decimal Sdl { get; set; }
    public decimal TotalDue { get; set; }
    public int Employees { get; set; }
    public decimal Gross { get; set; }
    public List<string> PayRunReferences { get; set; } = [];
}

/// <summary>A country's payroll rule pack: its tax authority and the names of its statutory funds ("—" where it has none).</summary>
public class PayrollCountryDto
{
    public string CountryCode { get; set; } = "";
    public string CountryName { get; set; } = "";
    public string TaxAuthority { get; set; } = "";
    public string CurrencySymbol { get; set; } = "";
    public string? SocialSecurityName { get; set; }
    public string? PayrollLevyName { get; set; }
    public bool Verified { get; set; }
    public string RuleSetVersion { get; set; } = "";
    public string TaxYearStart { get; set; } = "";
    public string TaxYearEnd { get; set; } = "";
}

public record SupplierPayoutLine(string SupplierId, decimal Amount, string? Reference, string? Note);

/// <summary>One batch of supplier payments.</summary>
public record SupplierPayoutRequest(string ShopId, List<SupplierPayoutLine> Lines, string? Note);

public class SupplierPayoutBatchDto
{
    public string Id { get; set; } = "";
    public List<SupplierPayoutLine> Lines { get; set; } = [];
    public decimal Total { get; set; }
    /// <summary>Suppliers left out for having no bank details on file.</summary>
    public List<string> Skipped { get; set; } = [];
}

/// <summary>A shop's suppliers, as one list.</summary>
public class SupplierListDto
{
    public List<SupplierDto> Suppliers { get; set; } = [];
}
