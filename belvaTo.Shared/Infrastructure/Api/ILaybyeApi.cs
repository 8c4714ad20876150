namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Lay-byes: goods put away against instalments.</summary>
public interface ILaybyeApi
{
}
