namespace belvaTo.Shared.Models.DTOs;

/// <summary>One thing someone did in the shop: who, what (e.g. "ProductUpdated"), to which record, when.</summary>
public class AuditLogDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string? UserId { get; set; }
    public string? Username { get; set; }
    public string Action { get; set; } = "";
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}
