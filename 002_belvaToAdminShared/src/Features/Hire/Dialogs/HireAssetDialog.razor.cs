using Microsoft.AspNetCore.Components;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs;

public partial class HireAssetDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>null = adding.</summary>
    [Parameter] public HireAssetDto? Asset { get; set; }

    /// <summary>Kinds already in use. Only used to offer quick pick-ups —
    /// the user can always type their own (a company may hire
    /// something we never thought of), which is why this is a combo
    /// box, not a fixed list.</summary>
    [Parameter] public IReadOnlyList<string> Kinds { get; set; } = [];

    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;

    private string _name = "";
    private string _category = "";
    private string _description = "";
    private string _serial = "";
    private string _notes = "";
    private decimal _rate;
    private decimal _cost;
    private int _copies = 1;
    private bool _busy;
    private string? _error;

    /// <summary>Obvious first, so a first-time user is never at a loss.</summary>
    private static readonly string[] CommonKinds =
    {
        "Pool table", "Foosball", "Arcade game", "Air hockey", "Tent",
        "Chairs", "Tables", "Jumping castle", "Sound system", "Generator"
    };

    protected override void OnInitialized()
    {
        // Editing starts from the saved values; adding keeps the field defaults, one copy and zero
        // prices.
        if (Asset is null) return;
        _name = Asset.Name; _category = Asset.Category;
        // Missing optional text becomes empty so the bound fields never hold null.
        _description = Asset.Description ?? ""; _serial = Asset.SerialNumber ?? "";
        _notes = Asset.Notes ?? "";
        _rate = Asset.DailyRate; _cost = Asset.Cost;
    }

    /// MudAutocomplete's SearchFunc shape: (text, token) → matches
    private Task<IEnumerable<string>> FindKinds(string text, CancellationToken _)
        => Task.FromResult(Kinds.Concat(CommonKinds).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(k => string.IsNullOrWhiteSpace(text) || k.Contains(text, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// The button is disabled while busy or while the name is blank, so the name sent is never
    /// empty after trimming.
    /// </summary>
    private async Task SaveAsync()
    {
        _busy = true; _error = null;
        // A missing shop id is sent as an empty string rather than null.
        var r = await Hire.SaveAssetAsync(Session.ShopId ?? "", new HireAssetInput(
            Id:           Asset?.Id,
            Name:         _name.Trim(),
            Category:     string.IsNullOrWhiteSpace(_category) ? "Equipment" : _category.Trim(),
            Description:  Blank(_description),
            // A serial only makes sense for one item — several of the
            // same pool table is several rows, not one row with a list.
            SerialNumber: _copies == 1 ? Blank(_serial) : null,
            Cost:         _cost,
            DailyRate:    _rate,
            Notes:        Blank(_notes),
            Quantity:     Asset is null ? _copies : null));
        _busy = false;

        // A failed result or one without data keeps the dialog open and shows the error instead.
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog.Close(DialogResult.Ok(r.Data));
    }

    /// <summary>
    /// Whitespace-only input is stored as null, so "  " and "" both mean absent.
    /// </summary>
    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
