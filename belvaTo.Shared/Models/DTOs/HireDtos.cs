namespace belvaTo.Shared.Models.DTOs;

/// <summary>A point on the hire map, with what to call it.</summary>
public class HireLocationDto
{
    public double Lat { get; set; }
    public double Lng { get; set; }
    public string? Label { get; set; }
}

/// <summary>One piece of equipment the shop hires out.</summary>
public class HireAssetDto
{
    public string Id { get; set; } = "";
    /// <summary>"A-0001": written on its sticker.</summary>
    public string AssetNumber { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string? Description { get; set; }
    public string? SerialNumber { get; set; }
    public string? Notes { get; set; }
    public decimal DailyRate { get; set; }
    public decimal Cost { get; set; }
    /// <summary>Available, Out, Workshop, Placed or RentToOwn.</summary>
    public string Status { get; set; } = "Available";
    /// <summary>Why it is due a service, or null.</summary>
    public string? ServiceDue { get; set; }
    /// <summary>The piece's own service plan; null follows the shop's.</summary>
    public int? ServiceEveryDays { get; set; }
    public int? ServiceEveryHires { get; set; }
    public DateTime? LastServicedAt { get; set; }
    public int HiresSinceService { get; set; }
    /// <summary>Hire charged on its closed bookings.</summary>
    public decimal Earned { get; set; }
    /// <summary>Earned as a % of what it cost; null when the cost is not known.</summary>
    public decimal? PaybackPercent { get; set; }
    public bool IsOut { get; set; }
    public string? CurrentBookingNumber { get; set; }
    public HireLocationDto? Location { get; set; }
}

/// <summary>A day an asset is held by a booking.</summary>
public class HireHeldDayDto
{
    public DateOnly Day { get; set; }
    public string BookingNumber { get; set; } = "";
}

/// <summary>Whether an asset is free for a period.</summary>
public class HireAvailabilityDto
{
    public string AssetId { get; set; } = "";
    public string AssetNumber { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public decimal DailyRate { get; set; }
    public string Status { get; set; } = "";
    public string StatusLabel { get; set; } = "";
    public bool FreeAllPeriod { get; set; }
    /// <summary>The days in the period another booking holds it.</summary>
    public List<HireHeldDayDto> Held { get; set; } = [];
}

/// <summary>One piece on a booking.</summary>
public class HireBookingLineDto
{
    public string AssetId { get; set; } = "";
    public string AssetNumber { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal DailyRate { get; set; }
    public int Days { get; set; }
    public decimal LineTotal { get; set; }
    public bool Damaged { get; set; }
    public string? ReturnNote { get; set; }
}

/// <summary>An extra charged on a booking (damage, late return).</summary>
public class HireChargeDto
{
    public string Reason { get; set; } = "";
    public decimal Amount { get; set; }
}

/// <summary>Money taken or given back on a booking.</summary>
public class HirePaymentDto
{
    public decimal Amount { get; set; }
    public string Method { get; set; } = "";
    public string? Note { get; set; }
    public bool IsRefund { get; set; }
    public DateTime At { get; set; }
}

/// <summary>A step in a booking's life.</summary>
public class HireHistoryDto
{
    public DateTime At { get; set; }
    public string Label { get; set; } = "";
    public string? Note { get; set; }
    public string ByName { get; set; } = "";
}

/// <summary>A balance reminder sent, or tried.</summary>
public class HireReminderDto
{
    public DateTime At { get; set; }
    public bool Ok { get; set; }
    public string Channel { get; set; } = "";
    public string? Error { get; set; }
    public string ByName { get; set; } = "";
}

/// <summary>A hire booking: who, when, which pieces, and the money.</summary>
public class HireBookingDto
{
    public string Id { get; set; } = "";
    public string BookingNumber { get; set; } = "";
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string? CustomerPhone { get; set; }
    public DateOnly StartDate { get; set; }
    public DateOnly EndDate { get; set; }
    public int Days { get; set; }
    public string DatesText { get; set; } = "";
    /// <summary>The pieces' numbers, for a list.</summary>
    public string Pieces { get; set; } = "";
    /// <summary>Booked, Out, Returned, Closed or Cancelled.</summary>
    public string Status { get; set; } = "";
    public string StatusLabel { get; set; } = "";
    public bool IsOpen { get; set; }
    /// <summary>Out and its last day has come.</summary>
    public bool DueBack { get; set; }
    public int DaysLate { get; set; }
    /// <summary>Money is owed on a booking whose equipment is back or late.</summary>
    public bool Owing { get; set; }
    public string? CancelReason { get; set; }
    public string? EventAddress { get; set; }
    public HireLocationDto? EventLocation { get; set; }
    public string? Notes { get; set; }
    public List<HireBookingLineDto> Lines { get; set; } = [];
    public List<HireChargeDto> Charges { get; set; } = [];
    public List<HirePaymentDto> Payments { get; set; } = [];
    public List<HireHistoryDto> History { get; set; } = [];
    public List<HireReminderDto> Reminders { get; set; } = [];
    public decimal WaiverPercent { get; set; }
    public decimal WaiverAmount { get; set; }
    public decimal DeliveryFee { get; set; }
    public decimal DiscountAmount { get; set; }
    public string? DiscountReason { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal Total { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal Balance { get; set; }
    public string? SaleTransactionId { get; set; }
    public string? SaleTransactionNumber { get; set; }
}

/// <summary>A page of bookings, with how many match in all.</summary>
public class HireBookingPageDto
{
    public List<HireBookingDto> Items { get; set; } = [];
    public long Total { get; set; }
}

/// <summary>The shop's hire settings.</summary>
public class HireSettingsDto
{
    public decimal WaiverPercent { get; set; }
    public int? ServiceEveryDays { get; set; }
    public int? ServiceEveryHires { get; set; }
    /// <summary>The workshop or yard.</summary>
    public HireLocationDto? Base { get; set; }
    public string? MapsKey { get; set; }
}

/// <summary>What the hire map shows: the base and the pieces away from it.</summary>
public class HireMapDto
{
    public HireLocationDto? Base { get; set; }
    public List<HireMapPinDto> Pins { get; set; } = [];
}

/// <summary>A pin on the hire map.</summary>
public class HireMapPinDto
{
    public string Label { get; set; } = "";
    public string? Href { get; set; }
    public HireLocationDto Location { get; set; } = new();
}

/// <summary>A place found by an address search.</summary>
public class PlaceFoundDto
{
    public string Address { get; set; } = "";
    public double Lat { get; set; }
    public double Lng { get; set; }
}

/// <summary>A printable sticker: the asset's number and its QR code.</summary>
public class HireStickerDto
{
    public string AssetId { get; set; } = "";
    public string AssetNumber { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The QR code (to the asset's scan address) as SVG markup.</summary>
    public string Svg { get; set; } = "";
}

/// <summary>A stock item the workshop measures in a unit.</summary>
public class HireMaterialDto
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "ea";
    public decimal PackSize { get; set; } = 1m;
}

/// <summary>A piece placed at a venue.</summary>
public class HirePlacedItemDto
{
    public string AssetId { get; set; } = "";
    public string AssetNumber { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Taken back from the venue.</summary>
    public bool Removed { get; set; }
}

/// <summary>Equipment placed at a venue on a coin share or a rent.</summary>
public class HirePlacementDto
{
    public string Id { get; set; } = "";
    public string PlacementNumber { get; set; } = "";
    public string VenueName { get; set; } = "";
    public string? ContactName { get; set; }
    public string? ContactPhone { get; set; }
    public string? Address { get; set; }
    public HireLocationDto? Location { get; set; }
    /// <summary>CoinShare or Rent.</summary>
    public string Kind { get; set; } = "CoinShare";
    public bool IsCoinShare => Kind == "CoinShare";
    public decimal OurSharePercent { get; set; }
    public decimal RentAmount { get; set; }
    /// <summary>Month or Week.</summary>
    public string RentEvery { get; set; } = "Month";
    public int CollectEveryDays { get; set; }
    public decimal RentOwing { get; set; }
    public decimal Collected { get; set; }
    public string? Notes { get; set; }
    public bool Ended { get; set; }
    public List<HirePlacedItemDto> Items { get; set; } = [];
    /// <summary>The pieces still at the venue.</summary>
    public IEnumerable<HirePlacedItemDto> Here => Items.Where(i => !i.Removed);
}

/// <summary>A rent-to-own agreement on one piece.</summary>
public class HireAgreementDto
{
    public string Id { get; set; } = "";
    public string AgreementNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string AssetNumber { get; set; } = "";
    public decimal Price { get; set; }
    public decimal Instalment { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal Balance { get; set; }
    public decimal Arrears { get; set; }
    public string Status { get; set; } = "";
}

public record HireLocationInput(double Lat, double Lng, string? Label);
public record HireOutInput(HireLocationInput? Location, string? Note);
public record HirePaymentInput(string OperationId, decimal Amount, string Method, string? Reference, string? DrawerId);
public record HireCreateInput(string OperationId, string CustomerId, DateOnly StartDate, DateOnly EndDate, List<string> AssetIds,
    string? EventAddress, HireLocationInput? EventLocation, string? Notes, decimal DeliveryFee, bool Waiver,
    decimal DiscountAmount, string? DiscountReason, HirePaymentInput? Deposit, string? ApprovedBy);
public record HireReturnItemInput(string AssetId, bool Damaged, string? Note);
public record HireChargeInput(string Reason, decimal Amount, string? AssetNumber);
public record HireReturnInput(List<HireReturnItemInput> Items, List<HireChargeInput> Charges, string? Note);
public record HireCancelInput(string OperationId, string Reason, string? ApprovedBy, string? DrawerId);
public record HireAssetInput(string? Id, string Name, string Category, string? Description, string? SerialNumber,
    decimal Cost, decimal DailyRate, string? Notes, int? Quantity);
public record HireMaterialUnitInput(string Unit, decimal PackSize);
public record HireServicePlanInput(int? EveryDays, int? EveryHires);
public record HireServicedInput(string Note, decimal Cost, bool Ready);
public record HireSettingsInput(decimal WaiverPercent, HireLocationInput? Base, int ServiceEveryDays, int ServiceEveryHires);
public record HirePlacementInput(string? OperationId, string VenueName, string? ContactName, string? ContactPhone, string? Address,
    HireLocationInput? Location, string Kind, decimal OurSharePercent, decimal RentAmount, string RentEvery, int CollectEveryDays,
    DateOnly? StartDate, List<string>? AssetIds, string? Notes);
public record HireCollectLineInput(string AssetId, decimal Gross);
public record HireCollectInput(string OperationId, DateOnly? On, List<HireCollectLineInput>? Lines, decimal Amount, string Method,
    string? Note, string? DrawerId);
public record HireTakeBackInput(List<string> AssetIds, bool Workshop, string? Note);
public record HireAgreementEndInput(string Reason, string? ApprovedBy);
