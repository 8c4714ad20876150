/*
 * Collects pairing requests that arrive from the BLE discovery service once Start subscribes,
 * keeping at most one pending entry per till device id. Approvals recorded with MarkApproved are
 * replayed when the same device announces again, so those tills never reach the pending list. Both
 * collections are guarded by the lock on the pending list, and Changed fires after a request is
 * added or removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using belvaTo.Shared.Services.Ble;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Sync;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>
/// Manager-side queue of "till wants to join this branch" requests. Each request
/// parks here until the manager handles it on Cashier Pairing.
/// </summary>
public sealed class PairingInbox : IDisposable
{
    private readonly IBleDiscoveryService _ble;
    private readonly ISyncKeepAlive _keepAlive;
    private readonly IHotspotService _hotspot;
    private readonly List<IncomingPairingRequest> _pending = new();
    /// <summary>
    /// Keyed by cashier device id, ignoring case; a later MarkApproved for the same device
    /// overwrites the earlier approval, and entries are never removed here.
    /// </summary>
    private readonly Dictionary<string, Approval> _approved = new(StringComparer.OrdinalIgnoreCase);
    private bool _subscribed;
    public sealed record Approval(string CashierId, string CashierName, string OfflineToken);

    public PairingInbox(IBleDiscoveryService ble, ISyncKeepAlive keepAlive, IHotspotService hotspot)
    {
        _ble = ble;
        _keepAlive = keepAlive;
        _hotspot = hotspot;
    }

    public event Action? Changed;

    public IReadOnlyList<IncomingPairingRequest> Pending
    {
        // Returns a copy taken under the lock, so callers can enumerate it while events add or
        // remove entries.
        get { lock (_pending) return _pending.ToList(); }
    }

    public int Count { get { lock (_pending) return _pending.Count; } }

    public void Start()
    {
        // Guards against subscribing OnRequest twice, which would handle every request twice.
        if (_subscribed) return;
        _subscribed = true;
        _ble.OnPairingRequestReceived += OnRequest;
    }

    private void OnRequest(IncomingPairingRequest req)
    {
        // Once the manager has approved this exact till, a re-announce means the till
        // never got its code back: replay the approval instead of prompting again.
        Approval? prior;
        lock (_pending) _approved.TryGetValue(req.CashierDeviceId, out prior);
        if (prior is not null)
        {
            // Fire-and-forget: the handler returns without waiting, and a missing hotspot password
            // is sent as an empty string.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _ble.ApprovePairingAsync(req.RequestId, req.CashierDeviceId, prior.CashierId,
                        prior.CashierName, prior.OfflineToken, _hotspot.HotspotPassword ?? "",
                        cancellationToken: CancellationToken.None);
                }
                catch (Exception)
                {
                    // This runs off an event nothing awaits, so a throw would be fatal.
                }
            });
            return;
        }

        lock (_pending)
        {
            // A re-announce from the same till replaces its earlier entry rather than stacking.
            _pending.RemoveAll(r => r.CashierDeviceId == req.CashierDeviceId);
            _pending.Add(req);
        }

        // Show the waiting count on the keep-alive notification.
        try { _keepAlive.Update($"{Count} till(s) waiting for approval — open Cashier Pairing"); }
        catch { /* platform without a foreground service */ }

        Changed?.Invoke();
    }

    /// <summary>The manager approved this exact till via the in-app pairing drawer, so the
    /// inbox has no live request for it. Remember the code: if the till re-announces because
    /// it missed its code-back, the inbox replays it instead of prompting again and again.</summary>
    public void MarkApproved(string cashierDeviceId, Approval approval)
    {
        lock (_pending) _approved[cashierDeviceId] = approval;
    }

    /// <summary>Drop a request once handled (approved elsewhere, or withdrawn).</summary>
    public void Remove(string requestId)
    {
        // Changed is raised whether or not a request with that id existed.
        lock (_pending) _pending.RemoveAll(r => r.RequestId == requestId);
        Changed?.Invoke();
    }

    public void Dispose()
    {
        if (_subscribed) _ble.OnPairingRequestReceived -= OnRequest;
    }
}
