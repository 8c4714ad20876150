// Stand-in for the cloud API's lay-byes: a lay-bye's paid total is the sum of its stored payments.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class LaybyeRoutes
{
    public static void Map(RouteGroupBuilder api) =>
        api.MapPost("/laybyes/{contractId}/instalments", (string contractId, LaybyeInstalmentRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.Laybyes, l => l.Id == contractId, "Lay-bye", (s, l) =>
            {
                if (l.Status != "Active") return Api.Fail($"Lay-bye {l.ContractNumber} is already paid up.");
                if (req.Amount <= 0) return Api.Fail("Enter an instalment above zero.");
                if (req.Amount > l.Balance) return Api.Fail($"That is more than the {l.Balance:0.00} still owed.");
                s.LaybyePayments.Add((l.Id, req.Amount, req.PaymentMethod, DateTime.UtcNow));
                l.TotalPaid = s.LaybyePayments.Where(p => p.ContractId == l.Id).Sum(p => p.Amount);
                if (l.Balance == 0) l.Status = "Completed";
                ShiftRoutes.TakeCash(s, req.PaymentMethod, req.DrawerSessionId, req.Amount);
                AuditRoutes.Log(s, ctx.User(), "LaybyeInstalment", "Laybye", l.Id);
                return Api.Ok(l);
            }));
}
