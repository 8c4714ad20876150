using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface IGoodsReceivedNoteService
{
    Task<List<GoodsReceivedNoteDto>> GetByShopAsync(string shopId);
    /// <summary>The delivery booked, or null when it was refused.</summary>
    Task<GoodsReceivedNoteDto?> CreateAsync(CreateGrnRequest request);
    /// <summary>Books the delivery into stock; false when refused.</summary>
    Task<bool> ConfirmAsync(string grnId);
}
