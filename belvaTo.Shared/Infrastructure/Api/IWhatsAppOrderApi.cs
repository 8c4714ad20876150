using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Orders that customers send in on WhatsApp.</summary>
public interface IWhatsAppOrderApi
{
    /// <summary>Orders not yet collected or cancelled.</summary>
    [Get("/api/shops/{shopId}/whatsapp-orders/pending")]
    Task<ApiResponse<List<WhatsAppOrderDto>>> GetPendingAsync(string shopId);
}
