namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Lay-byes and their instalments.</summary>
public interface ILaybyeService
{
}
