namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Instant EFT payments.</summary>
public interface IOzowApi
{
}
