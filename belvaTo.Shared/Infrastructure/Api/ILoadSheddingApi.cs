namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Load-shedding schedules for the shop's area.</summary>
public interface ILoadSheddingApi
{
}
