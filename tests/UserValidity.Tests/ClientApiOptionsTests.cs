using UserValidity.Client.Services;

namespace UserValidity.Tests;

public class ClientApiOptionsTests
{
    [Fact]
    public void Load_TakesTheEnvironmentVariableOverTheBuiltInAddressAndTrimsIt()
    {
        var saved = Environment.GetEnvironmentVariable("USERVALIDITY_CLIENT_SERVER_URL");
        try
        {
            Environment.SetEnvironmentVariable("USERVALIDITY_CLIENT_SERVER_URL", "  http://127.0.0.1:5080// ");
            Assert.Equal("http://127.0.0.1:5080", ClientApiOptions.Load().ServerUrl);
        }
        finally
        {
            Environment.SetEnvironmentVariable("USERVALIDITY_CLIENT_SERVER_URL", saved);
        }
    }

    [Fact]
    public void Constructor_RefusesARelativeAddress()
    {
        var error = Assert.Throws<InvalidOperationException>(() => new ClientApiOptions("server/api", "Production"));
        Assert.Equal("客户端服务端地址配置无效。", error.Message);
    }
}
