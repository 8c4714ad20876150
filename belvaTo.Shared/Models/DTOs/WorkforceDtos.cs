namespace belvaTo.Shared.Models.DTOs;

/// <summary>Where someone is on the clock. The till's kiosk names In and Out ClockedIn and ClockedOut.</summary>
public enum ClockState { Out, In, OnBreak, ClockedOut = Out, ClockedIn = In }

/// <summary>What a person does at the clocking kiosk.</summary>
public enum ClockAction { ClockIn, StartBreak, EndBreak, ClockOut }

public enum LeaveType { Annual, Sick, FamilyResponsibility }

public enum LeaveRequestStatus { Pending, Approved, Declined, Cancelled }

public enum LoanStatus { Active, Settled, WrittenOff }

public enum AttendanceExceptionType
{
    MissingClockOut, OutsideGeofence, OutOfSchedule, Late, EarlyDeparture, ExtendedShift,
    OvertimeExceeded, AddedByManager, EditedByManager, Duplicate, SelfReportedTime,
}

/// <summary>An id and a display name.</summary>
public class NamedItemDto
{
    public string Id { get; set; } = "";
    public string FullName { get; set; } = "";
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
}

public class LoanDto
{
    public string Id { get; set; } = "";
    public NamedItemDto Employee { get; set; } = new();
    public decimal Amount { get; set; }
    public decimal Balance { get; set; }
    public LoanStatus Status { get; set; }
}

/// <summary>One stretch of work: clocked in, breaks, clocked out, and what a manager should look at.</summary>
public class TimeEntryDto
{
    public string Id { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string EmployeeName { get; set; } = "";
    public DateTime WorkDate { get; set; }
    public DateTime ClockIn { get; set; }
    public DateTime? ClockOut { get; set; }
    public List<TimeBreakDto> Breaks { get; set; } = [];
    public List<AttendanceExceptionDto> Exceptions { get; set; } = [];
}

public class TimeBreakDto
{
    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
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
