/*
 * One shape for inbox orders from WhatsApp and SmartDine; the factories map each channel's fields
 * and flag the orders that are new.
 */
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>An order in the till's inbox, whichever channel it came in on.</summary>
public sealed record LiveOrder(string Id, string Source, string Number, string Customer, string? Phone, string Status,
    int ItemCount, List<string> Preview, decimal Total, DateTime CreatedAt, bool IsNew, string? SessionState = null)
{
    /// <summary>How long ago it came in, e.g. "5 min".</summary>
    public string Age => (DateTime.UtcNow - CreatedAt) switch
    {
        { TotalMinutes: < 1 } => "now",
        { TotalHours: < 1 } s => $"{(int)s.TotalMinutes} min",
        { TotalDays: < 1 } s => $"{(int)s.TotalHours} h",
        var s => $"{(int)s.TotalDays} d",
    };

    /// <summary>
    /// Customer falls back from name to phone to "WhatsApp customer"; quantities are summed and cut
    /// to a whole count, so 1.5 + 1 gives 2; status New marks the order new.
    /// </summary>
    public static LiveOrder FromWhatsApp(WhatsAppOrderDto o) => new(o.Id, "WhatsApp", o.OrderNumber, o.CustomerName ?? o.Phone ?? "WhatsApp customer",
        o.Phone, o.Status, (int)o.Items.Sum(i => i.Quantity), Summary(o.Items), o.Total, o.CreatedAt, o.Status == "New");

    /// <summary>
    /// Table 5 becomes "Table 5"; without a table number the customer name is used, else "Kiosk".
    /// Status Pending marks the order new.
    /// </summary>
    public static LiveOrder FromSmartDine(SmartDineOrderDto o) => new(o.Id, "SmartDine", o.OrderNumber,
        o.TableNumber is { Length: > 0 } t ? "Table " + t : o.CustomerName ?? "Kiosk", null, o.Status,
        o.Items.Sum(i => i.Quantity), Summary(o.Items.Select(i => new OrderLineDto { Name = i.ProductName, Quantity = i.Quantity }).ToList()),
        o.TotalAmount, o.PlacedAt, o.Status == "Pending");

    /// <summary>
    /// The first three lines as "2× Coke", with at most two decimals in the quantity, then "…" when
    /// more lines follow.
    /// </summary>
    private static List<string> Summary(List<OrderLineDto> items) =>
        [.. items.Take(3).Select(i => $"{i.Quantity:0.##}× {i.Name}"), .. items.Count > 3 ? new[] { "…" } : []];
}
