namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Stokvel (savings club) group purchases.</summary>
public interface IStokvelApi
{
}
