namespace belvaTo.Shared.Loyalty;

/// <summary>The shop's loyalty programme as the till uses it: what a point is worth and how many may pay for a sale.</summary>
public class LoyaltyLocaleDto
{
    /// <summary>Points earned for each unit of money spent.</summary>
    public decimal PointsPerRand { get; set; }
    /// <summary>Points that pay one unit of money.</summary>
    public int PointsPerRandRedemption { get; set; } = 100;
    public int MinimumRedemptionPoints { get; set; }
    /// <summary>The largest share of a sale, in percent, that points may pay.</summary>
    public decimal MaxRedemptionPct { get; set; }
}

public static class LoyaltyMath
{
    public static decimal ValueOf(LoyaltyLocaleDto s, int points) =>
        s.PointsPerRandRedemption <= 0 ? 0 : Math.Round((decimal)points / s.PointsPerRandRedemption, 2, MidpointRounding.ToZero);

    /// <summary>What the customer's points may pay of a sale: nothing under the minimum, never more than the share allowed.</summary>
    public static decimal MaxPointsPayment(LoyaltyLocaleDto s, decimal total, int points) =>
        points < s.MinimumRedemptionPoints ? 0 : Math.Min(ValueOf(s, points), Math.Round(total * s.MaxRedemptionPct / 100, 2));
}
