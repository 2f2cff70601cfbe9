/*
 * Stands in for the WebView2 window of Form1, which cannot run on Linux. It registers the same
 * services as Form1 (with WeAutomation's options) and serves the real App as the page's root
 * component through interactive server rendering on 127.0.0.1, for a browser to open.
 */
using MudBlazor.Services;
using UserValidity.Client.Domain;
using UserValidity.Client.Services;
using UserValidity.Host;
using WeChatAuto.Services;

var builder = WebApplication.CreateBuilder(args);
// Static web assets (the client's wwwroot, MudBlazor's files) are served from the build output in
// every environment, not only in Development.
builder.WebHost.UseStaticWebAssets();
// Only this machine can reach it: 127.0.0.1, port 5090 unless --urls names another.
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5090");

var services = builder.Services;
services.AddRazorComponents().AddInteractiveServerComponents();
services.AddMudServices();
services.AddSingleton(ClientApiOptions.Load());
services.AddSingleton<ClientApiService>();
services.AddSingleton<ClientBusinessStateService>();
services.AddSingleton<WeChatUpdateFirewallService>();
services.AddSingleton<WechatManager>();
services.AddSingleton<BettingAnalysisService>();
WeAutomation.Initialize(services, options =>
{
    options.DebugMode = false;
    options.EnableOCR = true;
});

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostPage>().AddInteractiveServerRenderMode();
app.Run();
