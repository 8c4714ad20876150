namespace belvaTo.Shared.Models.DTOs;

/// <summary>The manager whose PIN authorised something at the till.</summary>
public record ManagerAuthResult(string ManagerId, string ManagerName, string Role, string ApprovalToken);

public record VerifyManagerPinRequest(string ShopId, string Pin);

/// <summary>A manager's approval carried on a sale: who, and the token (or PIN) the server checks.</summary>
public record SaleApproval(string ManagerId, string ManagerName, string ApprovalToken, string? Pin)
{
    public static SaleApproval From(ManagerAuthResult manager, string? pin) =>
        new(manager.ManagerId, manager.ManagerName, manager.ApprovalToken, pin);
}
