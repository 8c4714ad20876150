namespace belvaTo.Shared.Models.DTOs;

/// <summary>The manager whose PIN authorised something at the till.</summary>
public record ManagerAuthResult(string ManagerId, string ManagerName, string Role, string ApprovalToken);

public record VerifyManagerPinRequest(string ShopId, string Pin);
