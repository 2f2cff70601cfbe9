using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using UserValidity.Client.Services;
using UserValidity.Server.Stub;

namespace UserValidity.Tests;

/// <summary>
/// The server stand-in (stubs/Server) on 127.0.0.1 with a free port, started once per test class
/// (IClassFixture). Its draws file has yesterday drawn (福彩3D 1 2 3, 排列3 4 5 6) and today not.
/// Marking an account paid goes straight to the stand-in's store and happens only in tests.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    public static readonly DateTime DrawDate = DateTime.Today.AddDays(-1);
    public const string Password = "pw-123";
    private readonly string _drawsFile = Path.Combine(Path.GetTempPath(), $"uv-draws-{Guid.NewGuid():N}.json");

    public ServerFixture()
    {
        File.WriteAllText(_drawsFile, $$"""
            [{ "drawDate": "{{DrawDate:yyyy-MM-dd}}", "fucai3D": { "issue": "1", "result": "1 2 3" }, "pl3": { "issue": "1", "result": "4 5 6" } }]
            """);
        App = StartAsync("http://127.0.0.1:0").GetAwaiter().GetResult();
    }

    public WebApplication App { get; }
    public string Url => App.Urls.First();

    /// <summary>Another stand-in with the same draws file, e.g. to restart on a known address.</summary>
    public Task<WebApplication> StartAsync(string url) =>
        StubServer.StartAsync(["--urls", url, "--Draws", _drawsFile, "--Logging:LogLevel:Default", "Warning"]);

    public ClientApiService NewClient() => new(new ClientApiOptions(Url, "Test"));

    /// <summary>A fresh client signed in as a newly registered user with a unique name and Password.</summary>
    public async Task<ClientApiService> RegisterAsync()
    {
        var api = NewClient();
        await api.RegisterAsync("u" + Guid.NewGuid().ToString("N")[..12], Password, "测试微信");
        return api;
    }

    /// <summary>Gives the signed-in user 30 days of validity and reloads the profile.</summary>
    public async Task PayAsync(ClientApiService api)
    {
        var store = App.Services.GetRequiredService<StubStore>();
        lock (store)
            store.FindAccount(api.Profile!.UserName)!.ExpireAt = DateTime.Now.AddDays(30);
        await api.GetProfileAsync();
    }

    public void Dispose()
    {
        App.StopAsync().GetAwaiter().GetResult();
        App.DisposeAsync().AsTask().GetAwaiter().GetResult();
        File.Delete(_drawsFile);
    }
}
