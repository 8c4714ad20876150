namespace belvaTo.Shared.Services.Interfaces;

/// <summary>The shop's audit trail.</summary>
public interface IAuditService
{
}
