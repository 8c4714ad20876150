namespace belvaTo.Shared.Models.DTOs;

public enum PayRunStatus { Draft, Calculated, Approved, Finalised, Paid, Cancelled }

public class PayRunDto
{
    public string Id { get; set; } = "";
    public string Reference { get; set; } = "";
    public PayRunStatus Status { get; set; }
    public DateTime PayDate { get; set; }
    public DateTime CreatedAt { get; set; }
}
