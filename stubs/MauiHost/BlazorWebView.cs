// Stands in for Microsoft.AspNetCore.Components.WebView.Maui (MAUI's BlazorWebView control and AddMauiBlazorWebView),
// which has no build for plain net10.0: MauiHost serves each BlazorWebView over HTTP to a browser instead of a platform web view.
using System.Collections.ObjectModel;
using Microsoft.AspNetCore.Components.WebView.Maui;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    /// <summary>A view that hosts Razor components; <c>MauiHost</c> serves each one on 127.0.0.1, one port per view.</summary>
    public class BlazorWebView : View
    {
        static readonly List<BlazorWebView> _served = [];
        WebViewHost? _host;

        /// <summary>The web views being served now, in the order they started.</summary>
        public static IReadOnlyList<BlazorWebView> Served { get { lock (_served) return [.. _served]; } }

        /// <summary>The host page, relative to the app's folder, e.g. <c>wwwroot/index.html</c>; its folder is the web root.</summary>
        public string? HostPage { get; set; }

        /// <summary>The path the view starts at.</summary>
        public string StartPath { get; set; } = "/";

        /// <summary>The components rendered into the host page.</summary>
        public RootComponentsCollection RootComponents { get; } = [];

        /// <summary>The address the view is served at (<c>http://127.0.0.1:port/</c>), or null while it is not served.</summary>
        public string? Address => _host?.BaseUri.ToString();

        /// <summary>Runs work on the renderer's dispatcher with the attached page's scoped services; false when no page is attached.</summary>
        public Task<bool> TryDispatchAsync(Action<IServiceProvider> workItem) => _host?.TryDispatchAsync(workItem) ?? Task.FromResult(false);

        internal async Task StartAsync(IServiceProvider services)
        {
            _host = await WebViewHost.StartAsync(this, services);
            lock (_served) _served.Add(this);
        }

        internal async Task StopAsync()
        {
            lock (_served) _served.Remove(this);
            if (Interlocked.Exchange(ref _host, null) is { } host) await host.StopAsync();
        }
    }

    /// <summary>The root components of a <see cref="BlazorWebView"/>.</summary>
    public class RootComponentsCollection : ObservableCollection<RootComponent> { }

    /// <summary>A Razor component rendered at a CSS selector of the host page.</summary>
    public class RootComponent
    {
        /// <summary>The CSS selector of the element the component renders into, e.g. <c>#app</c>.</summary>
        public string? Selector { get; set; }

        /// <summary>The component's type.</summary>
        public Type? ComponentType { get; set; }

        /// <summary>Parameters passed to the component.</summary>
        public IDictionary<string, object?>? Parameters { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    /// <summary>Registers what a <see cref="BlazorWebView"/> renders with.</summary>
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Adds the Blazor web view services (navigation, JS runtime, ...) that each served page resolves in its scope.</summary>
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
    }
}
