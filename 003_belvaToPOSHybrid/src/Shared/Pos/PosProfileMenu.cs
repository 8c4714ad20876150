/*
 * Shows the signed-in user's profile panel as a dialog over a scrim, drawn only while
 * PosUiService.IsProfileOpen is true. The panel reads name, role, shop, and drawer and shift state
 * from UserSession, and reads the open drawer from PosLiveState. It offers navigation to profile
 * and settings, plus either cash-up or sign-out depending on whether the session has a drawer.
 * Choosing a navigation item or tapping the scrim clears IsProfileOpen. It subscribes Refresh to
 * the OnChange events of PosUiService and UserSession in OnInitialized and removes both in
 * Dispose.
 */
using belvaTo.Shared.Infrastructure.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The who/where panel for this till: avatar, name, role, the shop, and
/// what the till is doing right now, plus the account actions (profile,
/// settings, end shift or sign out).
/// </summary>
public class PosProfileMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only by the sign-out item, which appears when the session has no active drawer.
    /// </summary>
    [Inject] private PosSignOut SignOut { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private PosLiveState Live { get; set; } = null!;
    [Inject] private PosUiService Ui { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;

    /// <summary>
    /// First letter of the trimmed full name, upper-cased; a null, empty or whitespace-only name
    /// gives "?".
    /// </summary>
    private string Initial => string.IsNullOrWhiteSpace(Session.FullName) ? "?" : Session.FullName.Trim()[0].ToString().ToUpperInvariant();

    /// <summary>
    /// Maps the role codes "Admin" and "Inventory" to shop-floor titles. Any other non-empty role
    /// is shown as it stands, and a null or empty role becomes "Staff".
    /// </summary>
    private string RoleName => Session.Role switch
    {
        "Admin" => "Owner",
        "Inventory" => "Stock controller",
        _ => Session.Role is { Length: > 0 } r ? r : "Staff",
    };

    /// <summary>
    /// The till's state: the live drawer when there is one, otherwise what
    /// the session knows about the drawer and shift.
    /// </summary>
    private string StatusLine
    {
        get
        {
            // The live drawer is preferred because it carries the register and opening time. The
            // time is converted with ToLocalTime and shown as 24-hour HH:mm, and the register
            // number goes through TillPoints.Name.
            if (Live.Drawer is { } d)
                return $"Drawer {TillPoints.Name(d.RegisterNumber)} open since {d.OpenedAt.ToLocalTime():HH:mm}";
            // The remaining fallbacks come from the session in order: a drawer, then a shift
            // without a drawer, then nothing open.
            if (Session.HasActiveDrawer)
                return "Your drawer is open on this till";
            if (Session.HasActiveShift)
                return "Shop shift open • no drawer on this till";
            return "No shift open on this till";
        }
    }

    /// <summary>
    /// Unhooks the Refresh handlers added in OnInitialized, so the services no longer hold a
    /// delegate to this component and no redraw is requested after it is removed.
    /// </summary>
    public void Dispose()
    {
        Ui.OnChange -= Refresh;
        Session.OnChange -= Refresh;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // A closed menu renders nothing, but the component stays subscribed, so an OnChange from
        // PosUiService redraws it and picks up the new IsProfileOpen.
        if (Ui.IsProfileOpen)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "pos-profmenu__scrim");
            // Tapping the backdrop closes the panel.
            __builder.AddAttribute(2, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Close));
            __builder.CloseElement();
            __builder.AddMarkupContent(3, "\n    ");
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "pos-profmenu");
            __builder.AddAttribute(6, "role", "dialog");
            __builder.AddAttribute(7, "aria-label", "Your profile");

            __builder.OpenElement(8, "div");
            __builder.AddAttribute(9, "class", "row gap-3");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "pos-avatar pos-avatar--lg");
            __builder.AddContent(12, Initial);
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\n            ");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "grow");
            __builder.AddAttribute(16, "style", "min-width:0");
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "t-base fw-600 truncate");
            // The session name can be null, in which case a generic label is shown instead.
            __builder.AddContent(19, Session.FullName ?? "Signed in");
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\n                ");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "t-sm muted truncate");
            __builder.AddContent(23, RoleName);
            __builder.AddMarkupContent(24, " • ");
            __builder.AddContent(25, Session.ShopName);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(26, "\n        ");

            __builder.OpenElement(27, "div");
            __builder.AddAttribute(28, "class", "pos-profmenu__status");
            __builder.OpenElement(29, "span");
            // The dot colour follows the session's HasActiveDrawer: success when true, warning
            // otherwise.
            __builder.AddAttribute(30, "class", "pos-dot pos-dot--sm " + (global::System.String)(global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(Session.HasActiveDrawer ? "pos-dot--success" : "pos-dot--warning")));
            __builder.CloseElement();
            __builder.AddMarkupContent(31, "\n            ");
            __builder.OpenElement(32, "span");
            __builder.AddAttribute(33, "class", "t-sm");
            __builder.AddContent(34, StatusLine);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(35, "\n        ");

            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "pos-profmenu__list");
            __builder.OpenElement(38, "button");
            __builder.AddAttribute(39, "type", "button");
            __builder.AddAttribute(40, "class", "pos-profmenu__item");
            __builder.AddAttribute(41, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Go("/people")));
            __builder.OpenComponent<global::belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(42);
            __builder.AddComponentParameter(43, "Name", "user");
            __builder.AddComponentParameter(44, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(16));
            __builder.CloseComponent();
            __builder.AddContent(45, " My profile & PIN");
            __builder.CloseElement();
            __builder.AddMarkupContent(46, "\n            ");
            __builder.OpenElement(47, "button");
            __builder.AddAttribute(48, "type", "button");
            __builder.AddAttribute(49, "class", "pos-profmenu__item");
            __builder.AddAttribute(50, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Go("/settings")));
            __builder.OpenComponent<global::belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(51);
            __builder.AddComponentParameter(52, "Name", "settings");
            __builder.AddComponentParameter(53, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(16));
            __builder.CloseComponent();
            __builder.AddContent(54, " Settings & printer");
            __builder.CloseElement();
            // With a drawer open, the only exit offered is cash-up at /shift/close, together with
            // a reminder to count the drawer. Sign-out appears only when the session has no active
            // drawer.
            if (Session.HasActiveDrawer)
            {
                __builder.OpenElement(55, "button");
                __builder.AddAttribute(56, "type", "button");
                __builder.AddAttribute(57, "class", "pos-profmenu__item");
                __builder.AddAttribute(58, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Go("/shift/close")));
                __builder.OpenComponent<global::belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(59);
                __builder.AddComponentParameter(60, "Name", "wallet");
                __builder.AddComponentParameter(61, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(16));
                __builder.CloseComponent();
                __builder.AddContent(62, " End my shift & cash up");
                __builder.CloseElement();
                __builder.AddMarkupContent(63, "\n                ");
                __builder.AddMarkupContent(64, "<div class=\"t-xs muted\" style=\"padding:2px 10px 6px\">Count your drawer before you sign out — the next cashier opens their own.</div>");
            }
            else
            {
                __builder.OpenElement(65, "button");
                __builder.AddAttribute(66, "type", "button");
                __builder.AddAttribute(67, "class", "pos-profmenu__item pos-profmenu__item--danger");
                // Sign-out goes straight to PosSignOut and does not clear IsProfileOpen first,
                // unlike the items that use Go.
                __builder.AddAttribute(68, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SignOut.SignOutAsync));
                __builder.OpenComponent<global::belvaTo.POS.Hybrid.Shared.Pos.PosIcon>(69);
                __builder.AddComponentParameter(70, "Name", "log-out");
                __builder.AddComponentParameter(71, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(16));
                __builder.CloseComponent();
                __builder.AddContent(72, " Sign out");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Clears the open flag first and then navigates, so the panel is closed when the component
    /// next renders.
    /// </summary>
    private void Go(string href)
    {
        Ui.IsProfileOpen = false;
        Nav.NavigateTo(href);
    }

    /// <summary>
    /// Only flips the flag. The scrim click is an event callback on this component, so the redraw
    /// that hides the panel follows the handler.
    /// </summary>
    private void Close() => Ui.IsProfileOpen = false;

    /// <summary>
    /// Paired with Dispose; both events route to Refresh.
    /// </summary>
    protected override void OnInitialized()
    {
        Ui.OnChange += Refresh;
        Session.OnChange += Refresh;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher whichever thread raised
    /// OnChange; the returned task is discarded.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
}
