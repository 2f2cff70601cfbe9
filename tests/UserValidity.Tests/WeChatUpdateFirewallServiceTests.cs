using UserValidity.Client.Services;

namespace UserValidity.Tests;

/// <summary>Runs the service against the Windows commands' stand-ins (stubs/windows-commands) put first on PATH.</summary>
public class WeChatUpdateFirewallServiceTests
{
    [Fact]
    public void DisableAutoUpdate_AddsOneBlockRulePerUpdaterOnceElevated_AndReturnsFalseWhenDeclined()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs")))
            root = root.Parent!;
        var rules = Path.Combine(Path.GetTempPath(), "uv-rules-" + Guid.NewGuid().ToString("N") + ".txt");
        var savedPath = Environment.GetEnvironmentVariable("PATH");
        try
        {
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root.FullName, "stubs", "windows-commands") + ":" + savedPath);
            Environment.SetEnvironmentVariable("WINDOWS_STUB_FIREWALL_RULES", rules);
            var service = new WeChatUpdateFirewallService();

            Assert.True(service.DisableAutoUpdate());
            Assert.Collection(File.ReadAllLines(rules),
                rule => Assert.Equal("name=禁止微信自动更新 WeChatUpdate.exe\tdir=out\taction=block\tprogram=%ProgramFiles(x86)%\\Tencent\\WeChat\\WeChatUpdate.exe\tenable=yes", rule),
                rule => Assert.Equal("name=禁止微信自动更新 WeixinUpdate.exe\tdir=out\taction=block\tprogram=%ProgramFiles%\\Tencent\\Weixin\\WeixinUpdate.exe\tenable=yes", rule));

            Environment.SetEnvironmentVariable("WINDOWS_STUB_ELEVATION", "decline");
            Assert.False(service.DisableAutoUpdate());
            Assert.Equal(2, File.ReadAllLines(rules).Length);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", savedPath);
            Environment.SetEnvironmentVariable("WINDOWS_STUB_FIREWALL_RULES", null);
            Environment.SetEnvironmentVariable("WINDOWS_STUB_ELEVATION", null);
        }
    }
}
