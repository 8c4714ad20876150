using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>
/// The tills' requests waiting on this phone: read when the layout starts, kept live through the
/// hub, and rung until a manager answers one or says they are going to the till.
/// </summary>
public sealed class ApprovalCenter(IApprovalsApi api, AdminHubService hub, UserSession session, IApprovalAlertSound sound) : IDisposable
{
    private readonly List<ApprovalDto> _pending = [];
    private readonly HashSet<string> _goingToTill = [];
    private bool _started;

    /// <summary>Raised whenever a request arrives, is answered or stops ringing.</summary>
    public event Action? Changed;

    public IReadOnlyList<ApprovalDto> Pending { get { lock (_pending) return _pending.Where(a => a.IsPending).OrderBy(a => a.CreatedAt).ToList(); } }

    /// <summary>The waiting requests nobody has said they are going to the till for.</summary>
    public IReadOnlyList<ApprovalDto> Ringing => Pending.Where(a => !IsGoingToTill(a.Id)).ToList();

    public bool IsGoingToTill(string id) { lock (_pending) return _goingToTill.Contains(id); }

    /// <summary>Only a manager's phone rings; a second call does nothing.</summary>
    public async Task StartAsync()
    {
        if (_started || !session.IsManager || string.IsNullOrEmpty(session.ShopId)) return;
        _started = true;
        hub.OnApproval += OnApproval;
        try
        {
            await hub.EnsureStartedAsync();
            var r = await api.ListAsync(session.ShopId, true);
            lock (_pending) _pending.AddRange((r.Data ?? []).Where(a => _pending.All(p => p.Id != a.Id)));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or Refit.ApiException) { }
        await ChangedAsync();
    }

    public async Task GoingToTillAsync(string id)
    {
        lock (_pending) _goingToTill.Add(id);
        await ChangedAsync();
    }

    /// <summary>Approves, or declines with the reason the cashier sees; the till is told by the server.</summary>
    public async Task<(bool Ok, string? Error)> DecideAsync(string id, bool approve, string? reason)
    {
        try
        {
            var r = await api.DecideAsync(id, new DecideApprovalRequest(approve, reason));
            if (!r.Success) return (false, r.Message);
            Keep(r.Data!);
            await ChangedAsync();
            return (true, null);
        }
        catch (Exception ex) { return (false, ex.ToUserMessage()); }
    }

    private void OnApproval(ApprovalDto a)
    {
        Keep(a);
        _ = ChangedAsync();
    }

    /// <summary>Holds a request while it waits; an answered, cancelled or expired one is let go.</summary>
    private void Keep(ApprovalDto a)
    {
        lock (_pending)
        {
            _pending.RemoveAll(p => p.Id == a.Id);
            if (a.IsPending) _pending.Add(a);
        }
    }

    private async Task ChangedAsync()
    {
        await (Ringing.Count > 0 ? sound.StartAsync() : sound.StopAsync());
        Changed?.Invoke();
    }

    public void Dispose() => hub.OnApproval -= OnApproval;
}
