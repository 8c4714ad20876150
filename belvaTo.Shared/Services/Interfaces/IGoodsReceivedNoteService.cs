using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

public interface IGoodsReceivedNoteService
{
    Task<List<GoodsReceivedNoteDto>> GetByShopAsync(string shopId);
}
