namespace belvaTo.Shared.Models.DTOs;

/// <summary>A customer's laundry brought in: its lines, when it is due and what is still owed.</summary>
public class LaundryOrderDto
{
    public string Id { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string Status { get; set; } = "";
    public List<LaundryLineDto> Lines { get; set; } = [];
    public DateTime ReceivedAt { get; set; }
    public DateTime DueAt { get; set; }
    public decimal Total { get; set; }
    public decimal Balance { get; set; }
    public decimal AmountPaid { get; set; }
    public List<LaundryPaymentDto> Payments { get; set; } = [];
    public string? CancelReason { get; set; }
    public string? CollectedBy { get; set; }
    public DateTime? CollectedAt { get; set; }
    /// <summary>The stage messages sent to the customer, oldest first.</summary>
    public List<LaundryMessageDto> Messages { get; set; } = [];
    public int Pieces => Lines.Sum(l => l.Pieces);
    /// <summary>Still at the shop: neither collected nor cancelled.</summary>
    public bool IsOpen => Status is not ("Collected" or "Cancelled");
    public bool IsReady => Status == "Ready";
    /// <summary>Still open after its ready-by time.</summary>
    public bool Overdue => IsOpen && DueAt < DateTime.UtcNow;
}

/// <summary>The headline counts of the laundry list: open orders now, and what came in and went out in the period.</summary>
public class LaundrySummaryDto
{
    public int InProgress { get; set; }
    public int Ready { get; set; }
    public int Overdue { get; set; }
    public int ReceivedInPeriod { get; set; }
    public int CollectedInPeriod { get; set; }
}

/// <summary>The stages an order goes through, as the customer is told them.</summary>
public static class LaundryStages
{
    public static string Label(string stage) => stage == "Ready" ? "Ready to collect" : stage;

    /// <summary>The stage as a list's pill shows it.</summary>
    public static string Short(string stage) => stage;

    /// <summary>The stages the shop moves an order through, in order; collection and cancelling end it.</summary>
    public static readonly string[] Flow = ["Received", "Tagged", "Washing", "Ready"];

    /// <summary>The stage after <paramref name="stage"/>, or null where the shop can't move it on (ready waits for collection).</summary>
    public static string? Next(string stage) => Array.IndexOf(Flow, stage) is var i && i >= 0 && i < Flow.Length - 1 ? Flow[i + 1] : null;
}

public class LaundryLineDto
{
    public string Name { get; set; } = "";
    public int Pieces { get; set; }
    public decimal? Kg { get; set; }
    public string? Notes { get; set; }
    public decimal Price { get; set; }
}

/// <summary>Money taken on an order, or given back when it was cancelled.</summary>
public class LaundryPaymentDto
{
    public decimal Amount { get; set; }
    public string Method { get; set; } = "";
    public string? Reference { get; set; }
    public bool IsRefund { get; set; }
    public DateTime At { get; set; }
}

/// <summary>A stage message sent to the customer, and by which channel.</summary>
public record LaundryMessageDto(string Stage, string Channel, string Text, DateTime At);

/// <summary>A service the shop offers, priced per piece or per kg.</summary>
public class LaundryServiceDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
    public bool PerKg { get; set; }
    public bool Active { get; set; } = true;
    /// <summary>The garment the service is for ("Shirt"), or null for a general service.</summary>
    public string? Garment { get; set; }
    /// <summary>The price as a tile shows it: "R30.00 / kg", "R25.00 each".</summary>
    public string PriceText => belvaTo.Shared.Infrastructure.State.PosLocale.Current.CurrencySymbol
        + Price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + (PerKg ? " / kg" : " each");
}

/// <summary>Which stages message the customer, and the approved WhatsApp template.</summary>
public class LaundryMessagesDto
{
    public List<LaundryStageDto> Stages { get; set; } = [];
    public List<string> NotifyOn { get; set; } = [];
    public string? WhatsAppTemplate { get; set; }
    public bool WhatsAppConnected { get; set; }
    public string? WhatsAppNumber { get; set; }
    public string TemplateExample { get; set; } = "";
}

public record LaundryStageDto(string Key, string Label);

public record LaundryMessagesInput(List<string> NotifyOn, string? WhatsAppTemplate);

/// <summary>Money taken on an order; <paramref name="OperationId"/> makes a repeat the same payment.</summary>
public record LaundryPaymentInput(string OperationId, decimal Amount, string Method, string? Reference, string? DrawerId);

/// <summary>Handing the order over: the customer's ticket number or the last digits of their phone, and the balance.</summary>
public record LaundryCollectInput(string OperationId, string Check, string CheckValue, LaundryPaymentInput? Payment, string? CollectedBy);

public record LaundryCancelInput(string OperationId, string Reason, string? RefundMethod, string? DrawerId);

public record LaundryLineInput(string ServiceId, decimal Quantity, int? Pieces, string? Notes);

/// <summary>An order taken in at the till, with an optional deposit.</summary>
public record LaundryCreateInput(string OperationId, string CustomerId, List<LaundryLineInput> Lines, DateTime DueAt, string? Instructions,
    decimal Discount, string? DiscountReason, LaundryPaymentInput? Deposit, string? Reference);
