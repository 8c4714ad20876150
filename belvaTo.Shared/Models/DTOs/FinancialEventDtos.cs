/*
 * Carries one financial event's type, status, optional error text and creation time from the API.
 */
namespace belvaTo.Shared.Models.DTOs;

public class FinancialEventDto
{
    public string Id { get; set; } = "";
    public string EventType { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Error { get; set; }
    public DateTime CreatedAt { get; set; }
}
