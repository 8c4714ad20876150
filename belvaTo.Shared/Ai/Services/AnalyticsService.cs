namespace belvaTo.Shared.Ai.Services;

/// <summary>Sales analytics and what sells together.</summary>
public interface IAnalyticsService
{
}

public sealed class AnalyticsService : IAnalyticsService
{
}
