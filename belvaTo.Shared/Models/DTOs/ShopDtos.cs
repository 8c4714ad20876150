namespace belvaTo.Shared.Models.DTOs;

/// <summary>The shop's settings: the margin prices aim for, and how it charges tax.</summary>
public class ShopSettingsDto
{
    public decimal TargetMarginPercent { get; set; }
    public ShopTaxSettingsDto Tax { get; set; } = new();
    public CreditSettingsDto? Credit { get; set; }
}

public class ShopTaxSettingsDto
{
    public bool Registered { get; set; }
    public decimal DefaultTaxRate { get; set; }
    /// <summary>Prices are entered with the tax in them.</summary>
    public bool TaxInclusive { get; set; } = true;
}
