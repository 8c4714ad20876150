namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Hire bookings, equipment and venues.</summary>
public interface IHireApi
{
}
