namespace belvaTo.Shared.Models.DTOs;

/// <summary>A staff member of a shop.</summary>
public class StaffDto
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string? FullName { get; set; }
    public string? Role { get; set; }
    public bool IsActive { get; set; } = true;
}
