using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Orders that customers send in on WhatsApp.</summary>
public interface IWhatsAppOrderApi
{
    /// <summary>Orders not yet collected or cancelled.</summary>
    [Get("/api/shops/{shopId}/whatsapp-orders/pending")]
    Task<ApiResponse<List<WhatsAppOrderDto>>> GetPendingAsync(string shopId);

    /// <summary>Accepts the order and opens a tab with its lines.</summary>
    [Post("/api/shops/{shopId}/whatsapp-orders/{orderId}/confirm")]
    Task<ApiResponse<TabDto>> ConfirmOrderAsync(string shopId, string orderId);

    [Post("/api/shops/{shopId}/whatsapp-orders/{orderId}/reject")]
    Task<ApiResponse<WhatsAppOrderDto>> RejectOrderAsync(string shopId, string orderId, [Body] RejectOrderRequest request);
}
