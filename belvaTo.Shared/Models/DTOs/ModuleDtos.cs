namespace belvaTo.Shared.Models.DTOs;

public class ModulesDto
{
    public string ShopId { get; set; } = "";
    public List<string> Enabled { get; set; } = [];
    public string? BusinessType { get; set; }
    public string? CountryCode { get; set; }
    public string? CurrencySymbol { get; set; }
    public List<ModuleTrialDto>? Trials { get; set; }
    public List<string>? Trialable { get; set; }
    public int TrialDays { get; set; }
}

/// <summary>One module's trial: "Active" until <see cref="EndsAt"/>, then "Ended" unless paid.</summary>
public class ModuleTrialDto
{
    public string Module { get; set; } = "";
    public string State { get; set; } = "";
    public DateTime? StartedAt { get; set; }
    public DateTime? EndsAt { get; set; }
    public int DaysLeft { get; set; }
    /// <summary>The state in words, for a chip: "Trial · 5 days left", "Trial ended", "Kept on".</summary>
    public string Label => State switch
    {
        "Active" => $"Trial · {DaysLeft} day{(DaysLeft == 1 ? "" : "s")} left",
        "Ended" => "Trial ended",
        "Kept" => "Kept on",
        _ => State,
    };
}
