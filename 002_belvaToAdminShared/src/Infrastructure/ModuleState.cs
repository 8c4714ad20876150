using System.Threading;
using belvaTo.Admin.Shared.Features.Workforce;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.Extensions.DependencyInjection;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>
/// The one place pages and the nav ask "is this the workforce site?".
///
/// The data comes from the backend so it is right the first time, on every
/// device, and follows a change the moment it is saved. It is cached, and the
/// session's own flags answer until it arrives, so a page that acts on it alone
/// can never come up on the wrong screen.
/// </summary>
public sealed class ModuleState
{
    IServiceProvider           sp;
    UserSession                session;
    readonly SemaphoreSlim _gate = new(1, 1);
    string?                _loadedFor;

    public ModuleState(IServiceProvider services, UserSession session)
    {
        sp                = services;
        this.session = session;
        Enabled           = Array.Empty<string>();
        Trials            = Array.Empty<ModuleTrialDto>();
        Trialable         = Array.Empty<string>();
        // The defaults here match the fallbacks in Apply, so an unread shop and a reply with
        // missing fields look alike.
        TrialDays         = 14;
        CountryCode       = "ZA";
        CurrencySymbol    = "R";
    }

    /// <summary>What the shop has switched on, ready to use.</summary>
    public IReadOnlyList<string> Enabled { get; private set; }

    /// <summary>True once the shop's site has been read. Before that the
    /// session's own flags answer, so a page that acts on this alone can never
    /// come up on the wrong screen in the gap between.</summary>
    public bool Loaded => _loadedFor != null;

    public bool Workforce => Has("workforce");
    public bool Payroll   => Has("payroll");
    public bool AiImages  => Has("ai-images");

    /// <summary>True when the shop records and takes sales at a till.</summary>
    public bool Till => Shows("pos");

    /// <summary>What was chosen at registration — Shop, Hire, Laundry, or
    /// Workforce. The site follows this, not merely the modules switched on,
    /// so a hire or laundry shop keeps its own work rather than sharing a
    /// brick one. Null until the site has been read.</summary>
    public string? BusinessType { get; private set; }

    // ── Trials ──── A module the shop switched on but has never paid for runs
    // as a trial for a limited number of days, read everywhere from what the
    // backend says rather than from a clock the app keeps.

    /// <summary>Every module's trial state for this shop, so a screen can show
    /// what is left.</summary>
    public IReadOnlyList<ModuleTrialDto> Trials { get; private set; }

    /// <summary>The modules this shop's country can be offered on a trial.</summary>
    public IReadOnlyList<string> Trialable { get; private set; }

    /// <summary>Days a trial runs, as the backend stamps it.</summary>
    public int TrialDays { get; private set; }

    /// <summary>One module's trial, when it has one.</summary>
    public ModuleTrialDto? Trial(string module) =>
        Trials.FirstOrDefault(t => string.Equals(t.Module, module, StringComparison.OrdinalIgnoreCase));

    /// <summary>True once a module's trial has ended, so the shop pays to keep
    /// using it.</summary>
    public bool TrialEnded(string module) =>
        Trial(module)?.State == "Ended";

    /// <summary>The screen this shop lands on — its switched-on modules and
    /// business type decide.</summary>
    public HomeKind Home
    {
        get
        {
            // Before loading, Shop is the answer, and TimesOnly falls back to the session's kind
            // instead of using this.
            if (!Loaded) return HomeKind.Shop;
            // A shop with the till, or without workforce, is a shop-style site; only workforce
            // without pos lands on Times. The laundry and hire homes need both the chosen kind and
            // its module, e.g. Hire with no "hire" module lands on Shop.
            if (Has("pos") || !Has("workforce"))
            {
                if (BusinessType == "Laundry" && Has("laundry")) return HomeKind.Laundry;
                if (BusinessType == "Hire"    && Has("hire"))    return HomeKind.Hire;
                return HomeKind.Shop;
            }
            return HomeKind.Times;
        }
    }

    public bool TimesOnly => Loaded
        ? Home == HomeKind.Times
        : session.BusinessType == "Workforce";

    public string CountryCode    { get; private set; }

    /// <summary>The shop's money symbol, as chosen from its country.</summary>
    public string CurrencySymbol { get; private set; }

    /// <summary>True when the shop has this module switched on.</summary>
    public bool Has(string module) => Enabled.Contains(module, StringComparer.OrdinalIgnoreCase);

    /// <summary>True when this part of the site should appear — everything
    /// until the shop's site is read, then only what it has switched on. A page
    /// that only checks this self-hides the moment the switch is flicked.</summary>
    public bool Shows(string module) => !Loaded || Has(module);

    /// <summary>Raised when the shop's site changes, so the shell can redraw.</summary>
    public event Action? Changed;

    /// <summary>When the shop itself last changed its site — never when a save
    /// was heard arriving from elsewhere.</summary>
    public DateTime LocalChangeAt { get; private set; }

    public void NoteLocalChange() => LocalChangeAt = DateTime.UtcNow;

    /// <summary>
    /// Six seconds after NoteLocalChange; before any call, LocalChangeAt is DateTime.MinValue, so
    /// this is false.
    /// </summary>
    public bool ChangedHereRecently => DateTime.UtcNow - LocalChangeAt < TimeSpan.FromSeconds(6);

    /// <summary>Read the shop's site once a shop exists. Safe to call as often
    /// as wanted — it asks only the first time, or when <paramref name="force"/> says to.</summary>
    public async Task EnsureLoadedAsync(bool force = false)
    {
        var shopId = session.ShopId;
        if (string.IsNullOrWhiteSpace(shopId)) return;
        // Loaded is keyed to the shop id, so a session that switches shop reads again without
        // being forced.
        if (!force && _loadedFor == shopId) return;

        await _gate.WaitAsync();
        try
        {
            // Checked again under the gate: a second caller that waited here while the first
            // loaded returns without asking the backend twice for the same shop.
            if (!force && _loadedFor == shopId) return;
            using var scope = sp.CreateScope();
            // A fresh scope per load, since this object outlives the scoped services the API
            // client may depend on.
            var response = await scope.ServiceProvider.GetRequiredService<IModulesApi>().GetAsync(shopId);
            if (response.Success && response.Data is not null) Apply(response.Data);
        }
        catch { /* keep what we had; the session's flags answer meanwhile */ }
        finally { _gate.Release(); }
    }

    /// <summary>Take in what the backend says and raise the change.</summary>
    public void Apply(ModulesDto dto)
    {
        CountryCode       = dto.CountryCode    ?? "ZA";
        CurrencySymbol    = string.IsNullOrEmpty(dto.CurrencySymbol) ? "R" : dto.CurrencySymbol;
        // Wf.Symbol is set here as well, so it follows the country of the shop last applied.
        Wf.Symbol         = CurrencySymbol;
        Enabled           = dto.Enabled;
        // A reply without the kind does not unset a kind already learnt of.
        BusinessType      = dto.BusinessType ?? (_loadedFor == dto.ShopId ? BusinessType : null);
        Trials            = dto.Trials    ?? new List<ModuleTrialDto>();
        // An empty or missing list keeps the previous one; unlike Trials, which a null resets to
        // empty.
        Trialable         = dto.Trialable is { Count: > 0 } t     ? t : Trialable;
        TrialDays         = dto.TrialDays > 0                     ? dto.TrialDays : 14;
        // Set last but one, so Loaded turns true only after every field above holds the new shop's
        // values, just before listeners hear of it.
        _loadedFor        = dto.ShopId;
        Changed?.Invoke();
    }

    public enum HomeKind { Shop, Laundry, Times, Hire }
}
