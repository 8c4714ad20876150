// Stands in for the Bluetooth radio that pairs a till with its shop's admin phone: the admin app
// "advertises" on a loopback port (BELVATO_BLE_PORT, else 8764) and a till "scans" by reading it,
// so pairing really runs between the two programs on this machine.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using belvaTo.Shared.Services.Ble;

namespace Microsoft.Maui.Hosting;

public sealed class LoopbackBle : IBleDiscoveryService, IDisposable
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);
    private static string Address => $"http://127.0.0.1:{(int.TryParse(Environment.GetEnvironmentVariable("BELVATO_BLE_PORT"), out var p) ? p : 8764)}/";
    private readonly ConcurrentDictionary<string, PairingResult> _answers = new();
    private HttpListener? _listener;
    private NearbyShopInfo? _advertised;
    private CancellationTokenSource? _scan;

    public bool IsSupported => true;
    public string? SyncKeyToShare { get; set; }
    public string? WifiPasswordToShare { get; set; }
    public event Action<IncomingPairingRequest>? OnPairingRequestReceived;
    public event Action<PairingResult>? OnPairingResultReceived;

    public Task<bool> RequestPermissionsAsync() => Task.FromResult(true);

    public Task<bool> StartAdvertisingShopAsync(string shopId, string shopName, string adminDeviceId, string adminName, CancellationToken ct = default)
    {
        _advertised = new NearbyShopInfo(shopId, shopName, adminDeviceId, adminName);
        if (_listener is not null) return Task.FromResult(true);
        var listener = new HttpListener();
        listener.Prefixes.Add(Address);
        // Only one program on this machine can hold the port, so a second admin app that tries to
        // advertise gets false here; over Bluetooth, several phones nearby can advertise at the
        // same time.
        try { listener.Start(); } catch (HttpListenerException) { return Task.FromResult(false); }
        _listener = listener;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => AnswerAsync(ctx));
            }
        });
        return Task.FromResult(true);
    }

    private async Task AnswerAsync(HttpListenerContext ctx)
    {
        var path = ctx.Request.Url!.AbsolutePath.Trim('/').Split('/');
        object? body = null;
        if (path is ["shop"]) body = _advertised;
        else if (path is ["pair"] && ctx.Request.HttpMethod == "POST"
                 && await System.Text.Json.JsonSerializer.DeserializeAsync<IncomingPairingRequest>(ctx.Request.InputStream, Json) is { } req)
        {
            OnPairingRequestReceived?.Invoke(req with { ReceivedAt = DateTime.UtcNow });
            body = true;
        }
        else if (path is ["pair", var id] && _answers.TryGetValue(id, out var answer)) body = answer;
        ctx.Response.StatusCode = body is null ? 204 : 200;
        if (body is not null) await System.Text.Json.JsonSerializer.SerializeAsync(ctx.Response.OutputStream, body, body.GetType(), Json);
        ctx.Response.Close();
    }

    public void StopAdvertisingShop() { _listener?.Close(); _listener = null; }

    public Task<bool> ApprovePairingAsync(string requestId, string cashierDeviceId, string cashierId, string cashierName,
        string offlineToken, string wifiPassword, CancellationToken cancellationToken = default)
    {
        _answers[requestId] = new PairingResult(true, _advertised?.ShopId, _advertised?.ShopName, cashierId, cashierName, offlineToken,
            SyncKeyToShare, string.IsNullOrEmpty(wifiPassword) ? WifiPasswordToShare : wifiPassword, null);
        return Task.FromResult(true);
    }

    public Task<bool> RejectPairingAsync(string requestId, string cashierDeviceId, string reason, CancellationToken ct = default)
    {
        _answers[requestId] = new PairingResult(false, null, null, null, null, null, null, null, reason);
        return Task.FromResult(true);
    }

    public async Task<NearbyShopInfo?> ReadShopInfoAsync(string adminDeviceId, CancellationToken ct = default)
    {
        try
        {
            using var res = await Http.GetAsync(Address + "shop", ct);
            return res.StatusCode == HttpStatusCode.OK && await res.Content.ReadFromJsonAsync<NearbyShopInfo>(ct) is { } info
                && (adminDeviceId == "" || info.AdminDeviceId == adminDeviceId) ? info : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    public void StartScanningShops(Action<IReadOnlyList<NearbyShop>> onChange, bool acceptNearbyPhones = false)
    {
        StopScanningShops();
        var scan = _scan = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!scan.IsCancellationRequested)
            {
                var info = await ReadShopInfoAsync("", scan.Token);
                if (!scan.IsCancellationRequested)
                    onChange(info is null ? [] : [new NearbyShop(info.AdminDeviceId, info.ShopId, info.ShopName, -48, DateTime.UtcNow)]);
                try { await Task.Delay(1500, scan.Token); } catch (TaskCanceledException) { }
            }
        });
    }

    public void StopScanningShops() => _scan?.Cancel();

    public async Task<bool> SendPairingRequestAsync(string requestId, string cashierDeviceId, string deviceName, string adminDeviceId, CancellationToken ct = default)
    {
        try
        {
            using var res = await Http.PostAsJsonAsync(Address + "pair", new IncomingPairingRequest(requestId, cashierDeviceId, deviceName, DateTime.UtcNow), ct);
            if (!res.IsSuccessStatusCode) return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return false; }
        // The admin's answer comes back over the same link once the manager decides.
        _ = Task.Run(async () =>
        {
            for (var i = 0; i < 600; i++)
            {
                await Task.Delay(1000);
                try
                {
                    using var res = await Http.GetAsync(Address + "pair/" + requestId);
                    if (res.StatusCode == HttpStatusCode.OK && await res.Content.ReadFromJsonAsync<PairingResult>() is { } answer)
                    {
                        OnPairingResultReceived?.Invoke(answer);
                        return;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
            }
        });
        return true;
    }

    public void Dispose() { StopScanningShops(); StopAdvertisingShop(); }
}
