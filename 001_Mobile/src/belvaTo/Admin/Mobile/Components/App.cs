/*
 * Hosts the admin app's root: a Router that finds routable pages in this assembly and in the one
 * holding AdminLayout, and renders matched pages inside AdminLayout. Until OnInitializedAsync has
 * awaited the auth service's startup, every matched route shows a centered splash with a fixed
 * dark theme and an indeterminate progress bar instead of the page. After that, the MudBlazor
 * theme, popover, dialog and snackbar providers render ahead of the routed view. Changes raised by
 * AppState or ModuleState re-render the component, so dark mode and the module-based theme follow
 * those objects, and Dispose detaches those handlers.
 */
using System;
using System.Threading.Tasks;
using belvaTo.Admin.Shared;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Admin.Shared.Shared.Layouts;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Mobile.Components;

public class App : ComponentBase, IDisposable
{
    /// <summary>
    /// Stays false until auth initialization finishes or throws; the Found branch reads it on each
    /// render to choose between the splash and the page.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// The integer passed to each builder call is a sequence number that Blazor uses to diff
    /// renders; each must stay a fixed constant, so none should be reused when editing.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
        __builder.AddComponentParameter(1, "AppAssembly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Reflection.Assembly>(typeof(App).Assembly));
        // Pages declared in the assembly containing AdminLayout are routable here as well as those
        // in this one.
        __builder.AddComponentParameter(2, "AdditionalAssemblies", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Collections.Generic.IEnumerable<global::System.Reflection.Assembly>>((global::System.Collections.Generic.IEnumerable<global::System.Reflection.Assembly>)new global::System.Reflection.Assembly[] { typeof(AdminLayout).Assembly }));
        __builder.AddAttribute(3, "Found", (global::Microsoft.AspNetCore.Components.RenderFragment<global::Microsoft.AspNetCore.Components.RouteData>)((global::Microsoft.AspNetCore.Components.RouteData routeData) => (__builder2) =>
        {
            // Any matched route, whatever its path, gets the splash while initialization is
            // pending; the page behind it is not created until _initialized becomes true.
            if (!_initialized)
            {
                __builder2.OpenElement(4, "div");
                __builder2.AddAttribute(5, "style", "display:flex;align-items:center;justify-content:center;height:100vh;flex-direction:column;gap:16px;background:#0A1929");
                // The splash uses AdminTheme.Default with dark mode forced on, so it does not
                // depend on AppState or ModuleState.
                __builder2.OpenComponent<global::MudBlazor.MudThemeProvider>(6);
                __builder2.AddComponentParameter(7, "Theme", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.MudTheme>(AdminTheme.Default));
                __builder2.AddComponentParameter(8, "IsDarkMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(9, "\n                ");
                __builder2.AddMarkupContent(10, "<div style=\"width:64px;height:64px;border-radius:16px;background:rgba(255,107,0,.15);border:2px solid rgba(255,107,0,.35);display:flex;align-items:center;justify-content:center;font-size:1.8rem;font-weight:900;color:#FF6B00\">A</div>\n                ");
                __builder2.OpenComponent<global::MudBlazor.MudProgressLinear>(11);
                __builder2.AddComponentParameter(12, "Indeterminate", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder2.AddComponentParameter(13, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Color>(global::MudBlazor.Color.Primary));
                __builder2.AddComponentParameter(14, "Style", (object)"width:160px;border-radius:8px");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(15, "\n                ");
                __builder2.AddMarkupContent(16, "<span style=\"font-size:.72rem;color:#64748B;letter-spacing:.1em\">iNDEX ADMIN</span>");
                __builder2.CloseElement();
            }
            else
            {
                __builder2.OpenComponent<global::MudBlazor.MudThemeProvider>(17);
                // The theme is rebuilt from Modules.TimesOnly on each render, and the Changed
                // subscription triggers those renders.
                __builder2.AddComponentParameter(18, "Theme", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.MudTheme>(AdminTheme.For(Modules.TimesOnly)));
                __builder2.AddComponentParameter(19, "IsDarkMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(AppState.IsDarkMode));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(20, "\n            ");
                // These providers are present only after initialization, so popovers, dialogs and
                // snackbars requested during the splash have no host to appear in.
                __builder2.OpenComponent<global::MudBlazor.MudPopoverProvider>(21);
                __builder2.CloseComponent();
                __builder2.OpenComponent<global::MudBlazor.MudDialogProvider>(22);
                // Dialogs default to full width, capped at the Small size, unless a dialog
                // overrides it.
                __builder2.AddComponentParameter(23, "FullWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<bool>>(true));
                __builder2.AddComponentParameter(24, "MaxWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Nullable<global::MudBlazor.MaxWidth>>(global::MudBlazor.MaxWidth.Small));
                __builder2.CloseComponent();
                __builder2.OpenComponent<global::MudBlazor.MudSnackbarProvider>(25);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(26, "\n            ");
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.RouteView>(27);
                __builder2.AddComponentParameter(28, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
                __builder2.AddComponentParameter(29, "DefaultLayout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(AdminLayout)));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(30, "\n            ");
                // After a navigation, focus moves to the first element matching h1 on the new
                // page.
                __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(31);
                __builder2.AddComponentParameter(32, "RouteData", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.RouteData>(routeData));
                __builder2.AddComponentParameter(33, "Selector", (object)"h1");
                __builder2.CloseComponent();
            }
        }));
        // The not-found view is not gated by _initialized, so an unknown URL shows the layout and
        // message even before auth startup ends.
        __builder.AddAttribute(34, "NotFound", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<global::MudBlazor.MudThemeProvider>(35);
            __builder2.AddComponentParameter(36, "Theme", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.MudTheme>(AdminTheme.For(Modules.TimesOnly)));
            __builder2.AddComponentParameter(37, "IsDarkMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(AppState.IsDarkMode));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(38, "\n        ");
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.LayoutView>(39);
            __builder2.AddComponentParameter(40, "Layout", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::System.Type>(typeof(AdminLayout)));
            __builder2.AddAttribute(41, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<global::MudBlazor.MudText>(42);
                __builder3.AddComponentParameter(43, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::MudBlazor.Typo>(global::MudBlazor.Typo.h5));
                __builder3.AddAttribute(44, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                {
                    __builder4.AddContent(45, "Page not found");
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    [Inject] private IAuthService AuthService { get; set; } = default!;
    [Inject] private ModuleState Modules { get; set; } = default!;
    [Inject] private AppState AppState { get; set; } = default!;

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the await means state changes raised during auth startup already
        // cause a re-render.
        AppState.OnChange += OnAppStateChanged;
        Modules.Changed += OnAppStateChanged;
        try
        {
            // Blazor renders once when this await yields, which is when the splash appears, and
            // again after the method returns with _initialized set.
            await AuthService.InitializeAsync();
        }
        catch (System.IO.FileNotFoundException)
        {
        }
        catch (Exception ex)
        {
            // A FileNotFoundException from auth startup is dropped without output; any other
            // exception is written to the console. In both cases startup continues and the app
            // leaves the splash.
            System.Console.WriteLine($"[App] Init warning: {ex.GetType().Name}: {ex.Message}");
        }
        // This is set whether or not initialization succeeded, so a thrown exception does not keep
        // the app on the splash.
        _initialized = true;
    }

    /// <summary>
    /// The state events may be raised off the renderer's context; InvokeAsync dispatches
    /// StateHasChanged onto it.
    /// </summary>
    private void OnAppStateChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removing the handlers stops the state objects from holding delegates to this component and
    /// calling StateHasChanged after it is disposed.
    /// </summary>
    public void Dispose()
    {
        AppState.OnChange -= OnAppStateChanged;
        Modules.Changed -= OnAppStateChanged;
    }
}
