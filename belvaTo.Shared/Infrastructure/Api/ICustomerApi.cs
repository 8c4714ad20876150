namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's customers.</summary>
public interface ICustomerApi
{
}
