using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Customers.Pages;

/// <summary>
/// The shop's own loyalty programme: switch it on and set what earns points, what a point is worth, when they expire, bonuses, and the tiers that earn faster.
///
/// Shows the programme's figures and a preview of what customers get before the owner saves.</summary>
public partial class LoyaltyPage : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; }
    [Inject] private UserSession Session { get; set; }
    [Inject] private ILoyaltyService Loyalty { get; set; }

    private string ShopId => Session.ShopId ?? "";
    private static string Sym => PosLocale.Current.CurrencySymbol;

    private bool _loading = true, _on = true, _birthday = true;
    private string _name = "";
    private decimal _earn = 1m, _minEarn = 10m, _maxPct = 50m;
    private int _worth = 100, _minUse = 100, _expire = 12, _signup = 50, _birthdayPoints = 100;
    private List<LoyaltyTierDto> _tiers = [];
    private LoyaltyProgramDto _p;
    private bool _saving;
    private string _error, _formError;

    /// <summary>What a customer gets back as a share of their spend. This is the level-one rate.</summary>
    private decimal GiveBack => _worth > 0 ? Math.Round(_earn * 100m / _worth, 2) : 0m;

    /// <summary>How many points one purchase earns at the first tier — whole points, nothing below the minimum.</summary>
    private int Earned(decimal spend)
    {
        if (spend < _minEarn) return 0;
        // Uses the first tier, which Fill keeps sorted lowest first, so the preview shows the base
        // rate. With no tiers the multiplier is 1.
        var multiplier = _tiers.FirstOrDefault()?.EarnMultiplier ?? 1m;
        // Base points are floored before the tier multiplier and floored again after. For example,
        // 100 spent at 1.5 points gives 150, and ×1.25 gives 187.5, so 187 points.
        return (int)Math.Floor(Math.Floor(spend * _earn) * multiplier);
    }

    /// <summary>
    /// A preset chip shows as selected only while 100 points are worth one unit.
    /// </summary>
    private bool IsPreset(int pct) => _worth == 100 && _earn == pct;

    private string Subtitle => _p is null ? "Points customers earn and spend"
        : _p.Running ? $"On · customers get back {_p.GiveBackPercent:0.##}% of what they spend"
        : _p.Configured ? "Off · customers don't earn or spend points"
        : "Give customers points they spend on their next visit";

    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true; _error = null;
        var res = await Loyalty.GetProgramAsync(ShopId);
        _loading = false;
        // _p stays as it was on failure. On a first load this shows the error state; on a refresh
        // the form stays.
        if (!res.Ok || res.Data is null) { _error = res.Error ?? "Couldn't load rewards."; return; }
        Fill(res.Data);
    }

    private void Fill(LoyaltyProgramDto p)
    {
        _p = p;
        // A programme that was never configured starts switched on, ready to save.
        _on = p.Configured ? p.IsActive : true;
        _name = string.IsNullOrWhiteSpace(p.ProgramName) || p.ProgramName == "iNdex Rewards"
            ? (Session.ShopName + " Rewards").Trim() : p.ProgramName;
        _earn = p.PointsPerRand; _minEarn = p.MinimumEarnAmount;
        _worth = p.PointsPerRandRedemption; _minUse = p.MinimumRedemptionPoints;
        _maxPct = p.MaxRedemptionPct; _expire = p.PointsExpireAfterMonths;
        _signup = p.SignupBonusPoints; _birthday = p.BirthdayBonusEnabled;
        _birthdayPoints = p.BirthdayBonusPoints;
        // New tier objects are built, so edits on the page don't change _p's tiers until a save
        // succeeds.
        _tiers = p.Tiers.OrderBy(t => t.MinimumPoints)
            .Select(t => new LoyaltyTierDto { Name = t.Name, MinimumPoints = t.MinimumPoints, EarnMultiplier = t.EarnMultiplier }).ToList();
        if (_tiers.Count == 0) _tiers.Add(new LoyaltyTierDto { Name = "Member", MinimumPoints = 0, EarnMultiplier = 1m });
    }

    private void Preset(int pct)
    {
        _earn = pct; _worth = 100;
        if (_minUse < 100) _minUse = 100; // 100 points are worth one unit, so the floor is 100 points
    }

    private void AddTier()
    {
        var last = _tiers.OrderBy(t => t.MinimumPoints).Last();
        // A new tier starts at double the highest tier's points, and at least 500. Its multiplier
        // is 0.25 above that tier's, capped at 10×. For example, after a base tier at 0 and 1×,
        // the new tier is 500 and 1.25×.
        _tiers.Add(new LoyaltyTierDto { Name = "", MinimumPoints = Math.Max(500, last.MinimumPoints * 2),
            EarnMultiplier = Math.Min(10m, last.EarnMultiplier + 0.25m) });
    }

    private async Task SaveAsync()
    {
        _formError = null;
        // This runs before the duplicate check, so another tier also set to 0 points is reported
        // as a clash.
        if (_tiers.Count > 0) _tiers[0].MinimumPoints = 0; // the base tier starts at zero, always
        if (_tiers.Any(t => string.IsNullOrWhiteSpace(t.Name))) { _formError = "Give every tier a name (or remove it)."; return; }
        if (_tiers.GroupBy(t => t.MinimumPoints).Any(g => g.Count() > 1)) { _formError = "Two tiers can't start at the same points."; return; }

        _saving = true;
        var req = new ConfigureLoyaltyRequest(_on, _name.Trim(), _earn, _minEarn, _worth, _minUse, _maxPct,
            _signup, _birthday, _birthdayPoints, null,
            _tiers.Select(t => new TierRequest(t.Name.Trim(), t.MinimumPoints, t.EarnMultiplier)).ToList(), _expire);
        var res = await Loyalty.ConfigureAsync(ShopId, req);
        _saving = false;
        if (!res.Ok || res.Data is null) { _formError = res.Error ?? "Couldn't save."; return; }
        // The saved programme replaces the edited fields and re-sorts the tiers, so the form shows
        // what was actually stored.
        Fill(res.Data);
        Snackbar.Add(res.Data.Running ? "Saved. The tills use the new rules within a few seconds." : "Saved. Rewards are off.", Severity.Success);
    }
}
