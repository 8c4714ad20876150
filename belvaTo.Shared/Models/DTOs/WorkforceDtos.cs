namespace belvaTo.Shared.Models.DTOs;

/// <summary>Where someone is on the clock. The till's kiosk names In and Out ClockedIn and ClockedOut.</summary>
public enum ClockState { Out, In, OnBreak, ClockedOut = Out, ClockedIn = In }

/// <summary>What a person does at the clocking kiosk.</summary>
public enum ClockAction { ClockIn, StartBreak, EndBreak, ClockOut }

/// <summary>Unpaid, maternity and paternity leave add no pay line and take nothing from a balance.</summary>
public enum LeaveType { Annual, Sick, FamilyResponsibility, Unpaid, Maternity, Paternity }

public enum LeaveRequestStatus { Pending, Approved, Declined, Cancelled }

/// <summary>Requested: an employee asked and the manager has not decided.</summary>
public enum LoanStatus { Active, Settled, WrittenOff, Requested }

public enum AttendanceExceptionType
{
    MissingClockOut, OutsideGeofence, OutOfSchedule, Late, EarlyDeparture, ExtendedShift,
    OvertimeExceeded, AddedByManager, EditedByManager, Duplicate, SelfReportedTime,
}

/// <summary>An id and a display name: a person, a department, a position.</summary>
public class NamedItemDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The name, where the item is a person.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string FullName { get => Name; set => Name = value; }
}

/// <summary>The attendance board: where everyone is right now.</summary>
public class BoardDto
{
    public List<BoardRowDto> Rows { get; set; } = [];
    /// <summary>Time entries with an exception a manager has not looked at.</summary>
    public int NeedsReview { get; set; }
}

public class BoardRowDto
{
    public NamedItemDto Employee { get; set; } = new();
    public ClockState State { get; set; }
    public DateTime? Since { get; set; }
    public bool HasException { get; set; }
}

public class LeaveRequestDto
{
    public string Id { get; set; } = "";
    public NamedItemDto Employee { get; set; } = new();
    public LeaveType Type { get; set; }
    public LeaveRequestStatus Status { get; set; }
    public DateTime From { get; set; }
    public DateTime To { get; set; }
    public decimal Days { get; set; }
}

public class LoanDto
{
    public string Id { get; set; } = "";
    public NamedItemDto Employee { get; set; } = new();
    public decimal Amount { get; set; }
    public decimal Balance { get; set; }
    /// <summary>The pay runs it is repaid over.</summary>
    public int Instalments { get; set; } = 1;
    public LoanStatus Status { get; set; }
}

/// <summary>One stretch of work: clocked in, breaks, clocked out, and what a manager should look at.</summary>
public class TimeEntryDto
{
    public string Id { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    /// <summary>The day worked, yyyy-MM-dd.</summary>
    public string WorkDate { get; set; } = "";
    public DateTime ClockIn { get; set; }
    public DateTime? ClockOut { get; set; }
    public string? ShiftTemplateId { get; set; }
    public List<BreakPeriodDto> Breaks { get; set; } = [];
    public List<AttendanceExceptionDto> Exceptions { get; set; } = [];
    /// <summary>Where a phone clocked in or out, with the selfie sent with it.</summary>
    public GeoPointDto? ClockInLocation { get; set; }
    public GeoPointDto? ClockOutLocation { get; set; }
}

public class BreakPeriodDto
{
    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
    public bool Paid { get; set; }
}

public class AttendanceExceptionDto
{
    public AttendanceExceptionType Type { get; set; }
    public string? Detail { get; set; }
    public DateTime? ResolvedAt { get; set; }
}

/// <summary>The shift someone is rostered on today.</summary>
public class RosteredShiftDto
{
    public string Name { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
}

/// <summary>Where someone is on the clock, and their day so far.</summary>
public class AttendanceStatusDto
{
    public ClockState State { get; set; }
    public TimeEntryDto? OpenEntry { get; set; }
    public RosteredShiftDto? TodayShift { get; set; }
    public int TodayWorkedMinutes { get; set; }
}

public class KioskEmployeeDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string EmployeeNumber { get; set; } = "";
}

/// <summary>The clocking kiosk: who typed their employee number and PIN.</summary>
public record KioskIdentifyRequest(string ShopId, string EmployeeNumber, string Pin);

public class KioskIdentifyResponse
{
    public KioskEmployeeDto Employee { get; set; } = new();
    public AttendanceStatusDto Status { get; set; } = new();
}

/// <summary>A clock action at the kiosk; the client reference makes a retried tap count once.</summary>
public record KioskClockRequest(string ShopId, string EmployeeNumber, string Pin, ClockAction Action, string DeviceId, string ClientRef, DateTime At);

public class ClockResultDto
{
    public ClockState State { get; set; }
    public string Message { get; set; } = "";
    public TimeEntryDto? Entry { get; set; }
}

/// <summary>A selfie sent with a WhatsApp clocking.</summary>
public class ClockPhotoDto
{
    public string ContentType { get; set; } = "";
    public string Base64 { get; set; } = "";
    public DateTime ReceivedAt { get; set; }
}

/// <summary>A manager's own time entry for someone, with the reason kept on it.</summary>
public record ManualEntryRequest(string ShopId, string EmployeeId, DateTime ClockIn, DateTime? ClockOut, string? ShiftTemplateId, string? SiteId,
    string Reason, List<BreakPeriodDto>? Breaks);

/// <summary>A manager's correction of an entry; saving it approves the entry.</summary>
public record EditEntryRequest(DateTime? ClockIn, DateTime? ClockOut, List<BreakPeriodDto>? Breaks, string? ShiftTemplateId, string Reason);

public enum PayFrequency { Weekly, Fortnightly, Monthly }

public class EmployeeDto
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string EmployeeNumber { get; set; } = "";
    public EmployeePayDto Pay { get; set; } = new();
    /// <summary>Each paid kind of leave as it stands today.</summary>
    public List<LeaveBalanceDto> Leave { get; set; } = [];
}

public class EmployeePayDto
{
    public PayFrequency Frequency { get; set; } = PayFrequency.Monthly;
    public decimal HourlyRate { get; set; }
    public List<RecurringPayItemDto> Earnings { get; set; } = [];
    public List<RecurringPayItemDto> Deductions { get; set; } = [];
}

/// <summary>An earning or deduction on every payslip: an amount, or a percentage of gross.</summary>
public class RecurringPayItemDto
{
    public string Description { get; set; } = "";
    public string Code { get; set; } = "";
    public decimal Amount { get; set; }
    public bool IsPercentOfGross { get; set; }
    /// <summary>On an earning: taxed. On a deduction: taken before tax (a retirement fund).</summary>
    public bool Taxable { get; set; }
}

/// <summary>A place staff clock in at; phone clock-ins must be within its radius.</summary>
public class WorkSiteDto
{
    public string Name { get; set; } = "";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public int RadiusMetres { get; set; } = 100;
}

/// <summary>A shift, in minutes from midnight; an end before the start runs past midnight.</summary>
public class ShiftTemplateDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int StartMinutes { get; set; } = 8 * 60;
    public int EndMinutes { get; set; } = 17 * 60;
    public int UnpaidBreakMinutes { get; set; }
    public bool Active { get; set; } = true;
    public string Label => $"{Name} {StartMinutes / 60:00}:{StartMinutes % 60:00}–{EndMinutes / 60:00}:{EndMinutes % 60:00}";
}

public enum GeofenceMode { Block, Flag }

public class ClockingRulesDto
{
    public int EarlyClockInMinutes { get; set; } = 15;
    public int LateGraceMinutes { get; set; } = 5;
    public int LateClockOutMinutes { get; set; } = 30;
    public int AutoCloseAfterMinutes { get; set; } = 720;
    public int LongShiftHours { get; set; } = 12;
    public int RoundToMinutes { get; set; }
    public GeofenceMode GeofenceMode { get; set; } = GeofenceMode.Flag;
    public bool RequireGeofenceForMobile { get; set; } = true;
    public bool AllowUnscheduledClockIn { get; set; } = true;
    public bool RequireApprovalBeforePay { get; set; }
    public bool BreaksPaidByDefault { get; set; }
    public bool AllowWhatsAppClocking { get; set; }
    public bool ClockLinkInsteadOfShare { get; set; }
    public bool RequireWhatsAppSelfie { get; set; }
}

/// <summary>A shop's sites, shifts, departments, clocking rules and payroll registration.</summary>
public class WorkforceSettingsDto
{
    public string ShopId { get; set; } = "";
    public List<WorkSiteDto> Sites { get; set; } = [];
    public List<ShiftTemplateDto> ShiftTemplates { get; set; } = [];
    public List<NamedItemDto> Departments { get; set; } = [];
    public List<NamedItemDto> Positions { get; set; } = [];
    public ClockingRulesDto Clocking { get; set; } = new();
    public string CountryCode { get; set; } = "ZA";
    public string? PayeReference { get; set; }
    public string? UifReference { get; set; }
    public string? SdlReference { get; set; }
    public bool SdlExempt { get; set; }
    public string EmployeeNumberPrefix { get; set; } = "";
    public string TimeZone { get; set; } = "Africa/Johannesburg";
    /// <summary>Days, yyyy-MM-dd, paid at the public-holiday rate.</summary>
    public List<string> ExtraHolidays { get; set; } = [];
}

/// <summary>Leave asked for or given: AutoApprove approves it as it is saved.</summary>
public record LeaveRequestBody(string? EmployeeId, LeaveType Type, DateOnly Start, DateOnly End, decimal? Days, string? Reason, string? AttachmentId,
    bool AutoApprove);

/// <summary>Days added to (or, negative, taken from) a leave balance, with the reason.</summary>
public record LeaveAdjustRequest(string EmployeeId, LeaveType Type, decimal Days, string Note);

public class WorkingDaysDto
{
    public decimal Days { get; set; }
}

/// <summary>One kind of leave over a pay period: opening + accrued − taken = closing.</summary>
public class LeaveBalanceDto
{
    public LeaveType Type { get; set; }
    public decimal Opening { get; set; }
    public decimal Accrued { get; set; }
    public decimal Taken { get; set; }
    public decimal Closing { get; set; }
}

/// <summary>A loan or advance, repaid over a number of pay runs.</summary>
public record LoanRequestBody(string? EmployeeId, decimal Amount, int Instalments, string? Reason);
