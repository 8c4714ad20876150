namespace belvaTo.Shared.Specials;

/// <summary>What a special applies to.</summary>
public static class SpecialScope
{
    public const string SpecificProducts = "SpecificProducts";
    public const string Brands = "Brands";
    public const string Categories = "Categories";
}

/// <summary>How a special prices what it applies to.</summary>
public static class SpecialDiscountType
{
    /// <summary>One set price (only for chosen products).</summary>
    public const string FixedPrice = "FixedPrice";
    public const string PercentageOff = "PercentageOff";
    /// <summary>An amount off each.</summary>
    public const string FixedAmountOff = "FixedAmountOff";
}

/// <summary>Where a special stands now; the server works it out from the dates and the paused and cancelled flags.</summary>
public static class SpecialPhase
{
    public const string Running = "Running";
    public const string Scheduled = "Scheduled";
    public const string Paused = "Paused";
    public const string Ended = "Ended";
    public const string Cancelled = "Cancelled";
}
