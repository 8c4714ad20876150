/*
 * Root component that shows a splash placeholder until the auth service has restored any saved
 * session, and only then renders the router. The MudBlazor theme, popover, dialog and snackbar
 * providers are always rendered, so the splash and every page share them. After the session is
 * restored, a visitor who is not signed in is redirected to /login, unless they are already on a
 * register, login or QR-scanner route. After every render and on every AppState change, the
 * dark-mode flag is copied to the page's data-theme attribute and to device preferences, but only
 * when it differs from the last value written.
 */
using System.Reflection;
using System.Threading.Tasks;
using belvaTo.POS.Hybrid.Shared.Layouts;
using belvaTo.Shared;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using MudBlazor;

namespace belvaTo.POS.Hybrid.Components;

/// <summary>
/// The Blazor root component.
/// </summary>
public class App : ComponentBase, IDisposable
{
    [Inject] IJSRuntime JS { get; set; } = null!;
    [Inject] NavigationManager Nav { get; set; } = null!;
    [Inject] IDeviceIdentityService DeviceIdentity { get; set; } = null!;
    [Inject] IAuthService AuthService { get; set; } = null!;
    [Inject] AppState AppState { get; set; } = null!;
    [Inject] UserSession UserSession { get; set; } = null!;

    /// <summary>
    /// Stays false until AuthService.InitializeAsync returns, and BuildRenderTree uses it to choose
    /// between the splash markup and the router.
    /// </summary>
    bool _initialized;
    /// <summary>
    /// Holds the last theme value written to the DOM. Null means nothing has been written yet or
    /// the last write failed, and null never equals a bool, so the next call always retries.
    /// </summary>
    bool? _mirroredDark;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Outermost: Mud theming + dialog/snackbar/popover hosts.
        __builder.OpenComponent<MudThemeProvider>(0);
        __builder.AddComponentParameter(1, "Theme", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.MudTheme>(PosTheme.Default));
        // Read fresh on every render, so the re-render triggered by an AppState change also
        // updates MudBlazor's dark mode.
        __builder.AddComponentParameter(2, "IsDarkMode", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(AppState.IsDarkMode));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n");
        __builder.OpenComponent<MudPopoverProvider>(4);
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\n");
        __builder.OpenComponent<MudDialogProvider>(6);
        __builder.AddComponentParameter(7, "FullWidth", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool?>(true));
        __builder.AddComponentParameter(8, "MaxWidth", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.MaxWidth?>(MudBlazor.MaxWidth.Medium));
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, "\n");
        __builder.OpenComponent<MudSnackbarProvider>(10);
        __builder.CloseComponent();

        // While the session is still being restored, the router is not rendered, so no routed page
        // can show before the sign-in state is known.
        if (!_initialized)
        {
            __builder.AddMarkupContent(11, "<div class=\"pos-root\" style=\"display:flex;align-items:center;justify-content:center;height:100vh;flex-direction:column;gap:16px;background:var(--pos-navy)\"><div class=\"pos-logo-disc pos-logo-disc--xl pos-logo-disc--white\" style=\"width:64px;height:64px\"><img src=\"img/belvato-mark.jpg\" alt=\"iNdex\" style=\"width:70%;height:70%\"></div>\n        <div class=\"pos-spinner\" style=\"border-color:rgba(255,255,255,.2);border-top-color:#fff\"></div>\n        <div class=\"t-sm\" style=\"color:rgba(255,255,255,.5)\">belvaTo • restoring session</div></div>");
        }
        else
        {
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(12);
            __builder.AddComponentParameter(13, "AppAssembly", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Reflection.Assembly>(typeof(belvaTo.POS.Hybrid.Components.App).Assembly));
            // A matched route renders inside PosLayout unless the page sets its own layout.
            // FocusOnNavigate then moves focus to the page's first h1 after each navigation.
            __builder.AddAttribute(14, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(15);
                __builder2.AddComponentParameter(16, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                __builder2.AddComponentParameter(17, "DefaultLayout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(belvaTo.POS.Hybrid.Shared.Layouts.PosLayout)));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(18, "\n            ");
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(19);
                __builder2.AddComponentParameter(20, "RouteData", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.RouteData>(routeData));
                __builder2.AddComponentParameter(21, "Selector", (object)"h1");
                __builder2.CloseComponent();
            })));
            // An unmatched URL still gets the normal PosLayout chrome, with an empty-state message
            // and a link back to /pos.
            __builder.AddAttribute(22, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(23);
                __builder2.AddComponentParameter(24, "Layout", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Type>(typeof(belvaTo.POS.Hybrid.Shared.Layouts.PosLayout)));
                __builder2.AddAttribute(25, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenElement(26, "div");
                    __builder3.AddAttribute(27, "class", "pos-root pos-page");
                    __builder3.OpenComponent<belvaTo.POS.Hybrid.Shared.Pos.PosEmptyState>(28);
                    __builder3.AddComponentParameter(29, "Icon", (object)"search");
                    __builder3.AddComponentParameter(30, "Title", (object)"Page not found");
                    __builder3.AddComponentParameter(31, "Text", (object)"That screen does not exist on this till.");
                    __builder3.AddComponentParameter(32, "Large", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder3.AddAttribute(33, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(34, "<a class=\"pos-btn pos-btn--primary\" href=\"/pos\">Back to Sell</a>");
                    }));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first await, so theme changes made while the session is being
        // restored still reach this component.
        AppState.OnChange += OnAppStateChanged;
        await AuthService.InitializeAsync();   // restore a saved session
        // Blazor renders once when the awaited call yields, which shows the splash, and again when
        // this method completes, which swaps in the router.
        _initialized = true;

        // Nav.Uri is the absolute URL, and the checks look for substrings anywhere in it. A URL
        // ending in "/pos" matches none of them, so a signed-out user is redirected, while
        // "/login?x=1" matches "/login" and stays put.
        var path = Nav.Uri;
        var onAuthOrScan = path.Contains("/register") || path.Contains("/login") || path.Contains("/qr-scanner");
        if (!onAuthOrScan && !UserSession.IsAuthenticated)
        {
            await DeviceIdentity.IsPairedAsync();
            // The replace flag overwrites the current history entry, so pressing back does not
            // return to the guarded page.
            Nav.NavigateTo("/login", replace: true);
        }

        // Hide the splash; a failure here is ignored.
        try { await JS.InvokeVoidAsync("hideSplash"); } catch { }
    }

    /// <summary>
    /// Runs after every render. It is cheap in the usual case because MirrorThemeAsync returns
    /// immediately when the theme has not changed.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender) => MirrorThemeAsync();

    /// <summary>
    /// Mirror the C# theme decision onto the document root's <c>data-theme</c> attribute
    /// and remember it in the preferences.
    /// </summary>
    async Task MirrorThemeAsync()
    {
        if (_mirroredDark == AppState.IsDarkMode) return;
        _mirroredDark = AppState.IsDarkMode;
        try
        {
            await JS.InvokeVoidAsync("document.documentElement.setAttribute",
                "data-theme", AppState.IsDarkMode ? "navy" : "light");
            // Placed after the JS call, so an interop failure jumps to the catch block and the
            // preference is not saved for a theme the page never applied.
            Preferences.Default.Set("pos_theme_navy", AppState.IsDarkMode);
        }
        catch
        {
            // Reset the cache so the next state change or render tries again.
            _mirroredDark = null;
        }
    }

    /// <summary>
    /// InvokeAsync moves the work onto the renderer's dispatcher, because OnChange may be raised
    /// from outside it. The component re-renders first and then mirrors the new theme.
    /// </summary>
    void OnAppStateChanged() => _ = InvokeAsync(async () => { StateHasChanged(); await MirrorThemeAsync(); });

    /// <summary>
    /// Removes the handler so AppState stops calling into this component once it is torn down.
    /// </summary>
    public void Dispose() => AppState.OnChange -= OnAppStateChanged;
}
