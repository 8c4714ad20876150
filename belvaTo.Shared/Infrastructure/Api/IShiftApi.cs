namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Staff shifts at the till.</summary>
public interface IShiftApi
{
}
