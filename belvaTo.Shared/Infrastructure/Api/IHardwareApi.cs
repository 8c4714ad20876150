namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's registered till hardware.</summary>
public interface IHardwareApi
{
}
