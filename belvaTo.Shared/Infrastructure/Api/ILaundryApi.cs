namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Laundry orders and services.</summary>
public interface ILaundryApi
{
}
