/*
 * Builds the main window. The constructor registers the app's singleton services, lets
 * WeAutomation add its own with debug off and OCR on, builds a single provider and gives it to a
 * BlazorWebView that fills the form and renders App into #app. On first display the form starts a
 * mandatory forced-download update check once. Closing or disposing the form releases the web view
 * and then the provider, and a flag keeps that teardown to one run whichever event fires first.
 */
using System.ComponentModel;
using AutoUpdaterDotNET;
using Microsoft.AspNetCore.Components.WebView.WindowsForms;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Services;
using UserValidity.Client.Domain;
using UserValidity.Client.Services;
using WeAutoCommon.Configs;
using WeChatAuto.Services;

namespace UserValidity.Client;

/// <summary>
/// 原生 WinForm 窗口，用于承载 Blazor WebView 客户端。
/// </summary>
public class Form1 : Form
{
    private const string UpdateXmlUrl = "https://updates.example/wechat/update.xml";

    private BlazorWebView? _blazorWebView;

    private ServiceProvider? _serviceProvider;

    private bool _applicationResourcesDisposed;

    private bool _autoUpdateStarted;

    private IContainer? components;

    /// <summary>
    /// 初始化 WinForm 窗口并装配 Blazor WebView 运行时服务。
    /// </summary>
    public Form1()
    {
        InitializeComponent();

        Icon? executableIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        if (executableIcon is not null)
        {
            Icon = executableIcon;
        }

        ServiceCollection services = new ServiceCollection();
        services.AddWindowsFormsBlazorWebView();
        services.AddMudServices();
        // ClientApiOptions.Load() runs once here, so its result stays fixed for the provider's
        // lifetime.
        services.AddSingleton(ClientApiOptions.Load());
        services.AddSingleton<ClientApiService>();
        services.AddSingleton<ClientBusinessStateService>();
        services.AddSingleton<WeChatUpdateFirewallService>();
        services.AddSingleton<WechatManager>();
        services.AddSingleton<BettingAnalysisService>();
        // This runs before BuildServiceProvider so that whatever WeAutomation registers lands in
        // the same provider.
        WeAutomation.Initialize(services, options =>
        {
            options.DebugMode = false;
            options.EnableOCR = true;
        });
        _serviceProvider = services.BuildServiceProvider();

        _blazorWebView = new BlazorWebView
        {
            Dock = DockStyle.Fill,
            HostPage = @"wwwroot\index.html",
            Services = _serviceProvider
        };
        _blazorWebView.RootComponents.Add<Components.App>("#app");
        Controls.Add(_blazorWebView);
        // Handles disposal that happens without a FormClosed event; the guard flag stops a second
        // teardown.
        Disposed += (_, _) => DisposeApplicationResources();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        StartAutoUpdateCheck();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        DisposeApplicationResources();
    }

    private void StartAutoUpdateCheck()
    {
        // The guard makes the update check start at most once per form instance.
        if (_autoUpdateStarted)
        {
            return;
        }

        _autoUpdateStarted = true;
        try
        {
            // These settings are applied before Start, which reads them. Mandatory plus
            // ForcedDownload leaves the user no skip or remind-later choice, and update errors are
            // not reported.
            AutoUpdater.SetOwner(this);
            AutoUpdater.ReportErrors = false;
            AutoUpdater.RunUpdateAsAdmin = false;
            AutoUpdater.ShowSkipButton = false;
            AutoUpdater.ShowRemindLaterButton = false;
            AutoUpdater.Mandatory = true;
            AutoUpdater.UpdateMode = Mode.ForcedDownload;
            AutoUpdater.HttpUserAgent = "UserValidity.Client";
            AutoUpdater.InstallationPath = Application.StartupPath;
            AutoUpdater.Start(UpdateXmlUrl);
        }
        catch
        {
        }
    }

    private void DisposeApplicationResources()
    {
        if (_applicationResourcesDisposed)
        {
            return;
        }

        _applicationResourcesDisposed = true;
        if (_blazorWebView is not null)
        {
            // Removal is skipped once the form is disposed, as when teardown comes from the
            // Disposed event.
            if (!IsDisposed && Controls.Contains(_blazorWebView))
            {
                Controls.Remove(_blazorWebView);
            }

            _blazorWebView.Dispose();
            _blazorWebView = null;
        }

        // The provider is disposed after the web view, which used it as its service source.
        _serviceProvider?.Dispose();
        _serviceProvider = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1180, 760);
        MinimumSize = new System.Drawing.Size(980, 640);
        Text = "微信统计机器人";
    }
}
