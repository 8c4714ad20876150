using Microsoft.AspNetCore.Components;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.POS.Hybrid.Shared.Components;

/// <summary>
/// Wraps feature pages. Renders child content only when the session is authenticated;
/// otherwise redirects to /login.
/// </summary>
public class AuthGuard : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private UserSession UserSession { get; set; } = null!;

    private bool _authorized;
    private bool _checked;

    /// <summary>
    /// The session is read only once, after the first render. The first paint is therefore always
    /// the placeholder.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
            return;

        {
            _authorized = UserSession.IsAuthenticated;
            _checked = true;

            // forceLoad reloads the app at /login. StateHasChanged is needed because
            // OnAfterRenderAsync does not trigger a re-render by itself.
            if (!_authorized)
                Nav.NavigateTo("/login", forceLoad: true);
            else
                StateHasChanged();
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        if (!_checked)
        {
            // Empty placeholder until the check has run.
            builder.AddMarkupContent(0, "<div></div>");
            return;
        }

        if (_authorized)
            builder.AddContent(1, ChildContent);
    }
}
