namespace belvaTo.Shared.Models.DTOs;

public record LoginRequest(string Username, string Password, string? DeviceId = null);

public record PinLoginRequest(string Pin, string ShopId, string? DeviceId = null);

public record RefreshTokenRequest(string RefreshToken);

public class LoginResponse
{
    public string AccessToken { get; set; } = "";
    public string? RefreshToken { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public UserDto User { get; set; } = new();
}

public class UserDto
{
    public string Id { get; set; } = "";
    public string Username { get; set; } = "";
    public string? FullName { get; set; }
    public string? Role { get; set; }
    public string? ShopId { get; set; }
    public string? ShopName { get; set; }
    public string? BusinessType { get; set; }
    /// <summary>The organisation whose branches the shop is one of; null for a shop on its own.</summary>
    public string? OrganisationId { get; set; }
    public bool IsPlatformAdmin { get; set; }
    public bool IsHospitality { get; set; }
    public bool EnableSmartDine { get; set; }
    public bool EnableTabs { get; set; }
    public bool AllowNegativeStock { get; set; }
    public int PaperSalesMaxDays { get; set; }
    public bool MustChangePassword { get; set; }
    public bool MustChangePin { get; set; }
}

/// <summary>The shop's country, money and tax, as the till and admin show them.</summary>
public class ShopLocaleDto
{
    public string CountryIsoCode { get; set; } = "ZA";
    public string CurrencyCode { get; set; } = "ZAR";
    public string CurrencySymbol { get; set; } = "R";
    public bool TaxRegistered { get; set; }
    public string TaxName { get; set; } = "VAT";
    /// <summary>The tax line's caption, e.g. "VAT 15%".</summary>
    public string TaxLabel => $"{TaxName} {TaxRate:0.##}%";
    public decimal TaxRate { get; set; }
    /// <summary>Prices include the tax (as the shop's tax settings default).</summary>
    public bool TaxInclusive { get; set; } = true;
    /// <summary>Whether the shop gives customers credit (sales on account).</summary>
    public bool CreditEnabled { get; set; }
    /// <summary>Whether customers keep stored value (a wallet) at the shop.</summary>
    public bool WalletEnabled { get; set; }
    /// <summary>The symbol goes after the amount (e.g. "100 kr").</summary>
    public bool SymbolAfter { get; set; }
    /// <summary>The shop's loyalty programme; null when it has none.</summary>
    public belvaTo.Shared.Loyalty.LoyaltyLocaleDto? Loyalty { get; set; }
    /// <summary>The ways the shop takes money, as it set them; empty for the defaults.</summary>
    public List<PaymentMethodDto> PaymentMethods { get; set; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<PaymentMethodDto> PaymentMethodsOrDefault => PaymentMethods.Count > 0 ? PaymentMethods :
    [
        new("cash", "Cash", "Cash", false, null),
        new("card", "Card", "Card", false, null),
        new("account", "On account", "OnAccount", false, null),
    ];

    /// <summary>The currency's notes and coins, largest first, for counting a drawer.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IReadOnlyList<(string Label, decimal Value)> Denominations =>
        [.. new[] { 200m, 100m, 50m, 20m, 10m, 5m, 2m, 1m, 0.5m, 0.2m, 0.1m }
            .Select(v => (v >= 1 ? $"{CurrencySymbol}{v:0}" : $"{v * 100:0}c", v))];
}

/// <summary>Someone who can't sign in asked for help ("user name or email", an optional note, from which app).</summary>
public record PasswordHelpAskRequest(string Who, string? Note, string App);

public class PasswordHelpRequestDto
{
    public string Id { get; set; } = "";
    public string Who { get; set; } = "";
    public string? Note { get; set; }
    public string? App { get; set; }
    public string? ShopId { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>For the platform team (a shop owner asked), not the shop's managers.</summary>
    public bool Platform { get; set; }
    public bool Handled { get; set; }
}

/// <summary>The live "help me sign in" event the owner's phone hears.</summary>
public class PasswordHelpEventDto
{
    public string Id { get; set; } = "";
    public string Who { get; set; } = "";
    public string? Note { get; set; }
    public string? ShopId { get; set; }
    public bool Platform { get; set; }
}
