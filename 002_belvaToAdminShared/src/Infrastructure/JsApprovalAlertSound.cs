using Microsoft.JSInterop;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>Owner's synthesized approval alarm — drives the JS helper inlined in the host page.</summary>
public sealed class JsApprovalAlertSound(IJSRuntime js) : IApprovalAlertSound
{
    private readonly IJSRuntime _js = js;

    public async Task StartAsync()
    {
        // Any JS failure is swallowed, including a missing helper or no page yet, so an approval
        // never fails because of sound.
        try { await _js.InvokeVoidAsync("ixApprovalSound.start"); } catch { /* sound is best-effort */ }
    }

    public async Task StopAsync()
    {
        // Stopping is best-effort as well, and errors are ignored.
        try { await _js.InvokeVoidAsync("ixApprovalSound.stop"); } catch { }
    }
}
