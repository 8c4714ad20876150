namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Load-shedding schedules.</summary>
public interface ILoadSheddingService
{
}
