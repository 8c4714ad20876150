using Microsoft.AspNetCore.Components.WebView.Maui;

namespace belvaTo.POS.Hybrid;

/// <summary>The till's page: the web view rooting <see cref="Components.App"/> at <c>#app</c>.</summary>
public class MainPage : ContentPage
{
    public MainPage()
    {
        var web = new BlazorWebView { HostPage = "wwwroot/index.html" };
        web.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Components.App) });
        Content = web;
    }
}
