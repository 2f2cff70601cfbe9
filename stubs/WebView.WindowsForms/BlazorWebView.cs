/*
 * Plain stand-in for Microsoft.AspNetCore.Components.WebView.WindowsForms: the WebView2 renderer
 * is not rebuilt here. The control keeps the host page, the services and the root components it is
 * given and shows a note where the web view would render them; off Windows, stubs/Host serves the
 * same App in a browser instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.WindowsForms;

public class BlazorWebView : Control
{
    public BlazorWebView()
    {
        Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = "WebView2 stand-in: App is not rendered in this build."
        });
    }

    public string? HostPage { get; set; }

    public IServiceProvider? Services { get; set; }

    public RootComponentsCollection RootComponents { get; } = new();
}

public sealed class RootComponentsCollection : List<(Type ComponentType, string Selector)>
{
    public void Add<TComponent>(string selector) where TComponent : IComponent => Add((typeof(TComponent), selector));
}

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddWindowsFormsBlazorWebView(this IServiceCollection services) => services;
}
