namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's customers.</summary>
public interface ICustomerService
{
}
