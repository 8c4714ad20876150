namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The shop's audit trail.</summary>
public interface IAuditApi
{
}
