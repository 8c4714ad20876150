namespace belvaTo.Shared.Models.DTOs;

/// <summary>A shop's trading shift: started by the first opener of the day, joined by the staff who clock onto it.</summary>
public class ShiftDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    public string ManagerId { get; set; } = "";
    public string? ManagerName { get; set; }
    /// <summary>"Open" or "Closed".</summary>
    public string Status { get; set; } = "Open";
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public decimal OpeningFloat { get; set; }
    public decimal? ClosingCash { get; set; }
    public string? Notes { get; set; }
    public decimal TotalSales { get; set; }
    public int TransactionCount { get; set; }
    public List<ShiftStaffDto> Staff { get; set; } = [];
    public List<ShiftIncidentDto> Incidents { get; set; } = [];
}

/// <summary>Something that went wrong on a shift (theft, a cash discrepancy, a broken device…), logged by a manager.</summary>
public class ShiftIncidentDto
{
    public string Id { get; set; } = "";
    /// <summary>"Theft", "Discrepancy", "Equipment", "Customer", "Staff" or "Other".</summary>
    public string Type { get; set; } = "";
    /// <summary>"Low", "Medium" or "High".</summary>
    public string Severity { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsResolved { get; set; }
}

/// <summary>Someone working a shift, on a till.</summary>
public class ShiftStaffDto
{
    public string UserId { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Role { get; set; } = "";
    public string? RegisterNumber { get; set; }
    public bool IsClockedIn { get; set; }
    public DateTime ClockedInAt { get; set; }
    public DateTime? ClockedOutAt { get; set; }
}

public record StartShiftRequest(string ShopId, string ManagerId, string ManagerName, string Name, decimal OpeningFloat);

public record AddStaffToShiftRequest(string UserId, string FullName, string Role, string? RegisterNumber);

public record CloseShiftRequest(string ShiftId, decimal ClosingCash, string? Notes);

public record AddIncidentRequest(string ShiftId, string Type, string Severity, string Description);
