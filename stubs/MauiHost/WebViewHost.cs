// Stands in for the platform web view under BlazorWebView (WebView2, WKWebView, Android WebView): Kestrel on 127.0.0.1 serves
// the app's files through the WebViewManager, and a WebSocket carries the page's messages both ways.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>Renders one BlazorWebView for one browser page at a time, as a real web view shows one page.</summary>
sealed partial class WebViewHost : WebViewManager
{
    // Put before blazor.webview.js: the page's end of the message channel, which a platform web view would provide.
    const string Bridge = """
        <script>(() => {
          let queue = [], listeners = [], ws = new WebSocket(`ws://${location.host}/_ws`);
          ws.onopen = () => { queue.forEach(m => ws.send(m)); queue = null; };
          ws.onmessage = e => e.data.startsWith('__nav:') ? location.href = e.data.slice(6) : listeners.forEach(f => f(e.data));
          ws.onclose = () => document.body.insertAdjacentHTML('afterbegin',
            '<p style="position:fixed;top:0;left:0;right:0;z-index:99999;margin:0;padding:6px;background:#fdd">Disconnected: reload the page.</p>');
          window.external = { sendMessage: m => queue ? queue.push(m) : ws.send(m), receiveMessage: f => listeners.push(f) };
        })();</script>
        """;
    const string AttachPage = "__bwv:[\"AttachPage\"";
    static readonly object PortGate = new();
    static int _nextPort = int.TryParse(Environment.GetEnvironmentVariable("BELVATO_PORT"), out var port) ? port : 5200;

    readonly Channel<(WebSocket? To, string Text)> _outbox = Channel.CreateUnbounded<(WebSocket?, string)>(new() { SingleReader = true });
    WebApplication _web = null!;
    WebSocket? _socket; // the newest connection
    WebSocket? _page;   // the connection whose page attached last: what the renderer talks to

    WebViewHost(IServiceProvider services, Uri baseUri, IFileProvider files, string hostPage)
        : base(services, Dispatcher.CreateDefault(), baseUri, files, new JSComponentConfigurationStore(), hostPage) => BaseUri = baseUri;

    public Uri BaseUri { get; }

    [GeneratedRegex("<script[^>]*_framework/blazor\\.webview\\.js", RegexOptions.IgnoreCase)]
    private static partial Regex BlazorScript();

    public static async Task<WebViewHost> StartAsync(BlazorWebView view, IServiceProvider services)
    {
        var hostPage = view.HostPage ?? "wwwroot/index.html";
        var webRoot = Path.GetDirectoryName(hostPage) ?? "";
        var appAssembly = Microsoft.Maui.Controls.Application.Current?.GetType().Assembly ?? System.Reflection.Assembly.GetEntryAssembly()!;
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = appAssembly.GetName().Name, // names <app>.staticwebassets.runtime.json, which maps _content/* and _framework/*
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = webRoot,
        });
        builder.WebHost.UseStaticWebAssets();
        var port = FreePort();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddHttpForwarder();
        var web = builder.Build();
        var host = new WebViewHost(services, new Uri($"http://127.0.0.1:{port}/"), web.Environment.WebRootFileProvider,
            Path.GetRelativePath(webRoot, hostPage)) { _web = web };
        web.UseWebSockets();
        web.Map("/_ws", host.AcceptAsync);
        // Pages that open a hub at their own origin (the Smart Dine screens) reach the cloud's hubs, as the web host of
        // those pages would serve them.
        if (Environment.GetEnvironmentVariable("BELVATO_API") is { Length: > 0 } api) web.MapForwarder("/hubs/{**path}", api);
        web.MapFallback("{**path}", host.RespondAsync);
        await web.StartAsync();
        _ = host.PumpAsync();
        foreach (var c in view.RootComponents)
        {
            var parameters = c.Parameters is null ? ParameterView.Empty : ParameterView.FromDictionary(c.Parameters);
            await host.Dispatcher.InvokeAsync(() => host.AddRootComponentAsync(c.ComponentType!, c.Selector!, parameters));
        }
        host.Navigate(view.StartPath);
        return host;
    }

    public async Task StopAsync()
    {
        await _web.DisposeAsync();
        _outbox.Writer.TryComplete();
        await DisposeAsync();
    }

    static int FreePort()
    {
        lock (PortGate)
            for (; ; _nextPort++)
            {
                try
                {
                    var probe = new TcpListener(IPAddress.Loopback, _nextPort);
                    probe.Start();
                    probe.Stop();
                    return _nextPort++;
                }
                catch (SocketException) { }
            }
    }

    async Task RespondAsync(HttpContext http)
    {
        var url = new Uri(BaseUri, http.Request.Path.ToUriComponent() + http.Request.QueryString.ToUriComponent()).ToString();
        // As a web view does, only a page load (not a script, style or image) falls back to the host page.
        var isDocument = http.Request.Headers["Sec-Fetch-Dest"] is var dest && (dest.Count == 0 || dest == "document");
        if (!TryGetResponseContent(url, isDocument, out var status, out _, out var content, out var headers))
        {
            http.Response.StatusCode = 404;
            return;
        }
        await using var body = content;
        http.Response.StatusCode = status;
        foreach (var (name, value) in headers)
            if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) http.Response.Headers[name] = value;
        if (http.Response.ContentType?.StartsWith("text/html") == true)
        {
            var html = await new StreamReader(content).ReadToEndAsync();
            await http.Response.WriteAsync(BlazorScript().Replace(html, m => Bridge + m.Value, 1));
        }
        else await content.CopyToAsync(http.Response.Body);
    }

    async Task AcceptAsync(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest) { http.Response.StatusCode = 400; return; }
        using var ws = await http.WebSockets.AcceptWebSocketAsync();
        Interlocked.Exchange(ref _socket, ws)?.Abort(); // a new page replaces the old one; its AttachPage re-attaches the renderer
        var buffer = new byte[64 * 1024];
        var text = new MemoryStream();
        try
        {
            while (true)
            {
                var received = await ws.ReceiveAsync(buffer, http.RequestAborted);
                if (received.MessageType == WebSocketMessageType.Close) break;
                text.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                var message = Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length);
                text.SetLength(0);
                _ = Dispatcher.InvokeAsync(() =>
                {
                    if (message.StartsWith(AttachPage, StringComparison.Ordinal)) _page = ws;
                    MessageReceived(BaseUri, message);
                }).ContinueWith(t => Console.Error.WriteLine("[MauiHost] page message: " + t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        Interlocked.CompareExchange(ref _socket, null, ws);
    }

    // One writer in one order: frames sent from parallel tasks would arrive reordered and break the page.
    async Task PumpAsync()
    {
        await foreach (var (to, text) in _outbox.Reader.ReadAllAsync())
        {
            if (to?.State != WebSocketState.Open) continue;
            try { await to.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException) { }
        }
    }

    protected override void SendMessage(string message) => _outbox.Writer.TryWrite((_page, message));

    protected override void NavigateCore(Uri absoluteUri) => _outbox.Writer.TryWrite((_page, "__nav:" + absoluteUri));
}
