namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Customer credit accounts.</summary>
public interface ICreditService
{
}
