namespace belvaTo.Shared.Models.DTOs;

public enum ClockState { Out, In, OnBreak }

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
