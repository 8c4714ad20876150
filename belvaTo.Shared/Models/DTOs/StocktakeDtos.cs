namespace belvaTo.Shared.Models.DTOs;

public record StockCountLineDto(string ProductId, decimal CountedQuantity);

public record StockCountRequest(List<StockCountLineDto> Lines, DateTime CountedAt);
