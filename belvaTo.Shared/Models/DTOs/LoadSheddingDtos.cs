namespace belvaTo.Shared.Models.DTOs;

/// <summary>The load-shedding state of the shop's area.</summary>
public class LoadSheddingStatusDto
{
    public bool IsActive { get; set; }
    public int Stage { get; set; }
    public DateTime EndsAt { get; set; }
}
