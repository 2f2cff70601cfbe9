/*
 * Turns off WeChat's own auto-update by blocking its updater programs in Windows Firewall. Adding
 * rules needs administrator rights, so PowerShell's Start-Process -Verb RunAs (the UAC prompt)
 * starts an elevated cmd window that adds one outbound block rule per updater program with netsh
 * and stays open (/k) so the user sees netsh's result. Every program is found on PATH, so
 * stubs/windows-commands stands in for all three off Windows.
 */
using System.Diagnostics;

namespace UserValidity.Client.Services;

public sealed class WeChatUpdateFirewallService
{
    /// <summary>
    /// PowerShell's exit code when the elevation prompt is declined: not the 0 or 1 it uses itself,
    /// and under 256 so every platform's exit status carries it.
    /// </summary>
    private const int DeclinedExitCode = 3;

    /// <summary>WeChat's updater programs, one outbound block rule each (%...% is expanded by cmd).</summary>
    private static readonly string[] UpdaterPrograms =
    [
        @"%ProgramFiles(x86)%\Tencent\WeChat\WeChatUpdate.exe",
        @"%ProgramFiles%\Tencent\Weixin\WeixinUpdate.exe"
    ];

    /// <summary>
    /// True once the elevated helper has started, false when the user declines the elevation
    /// prompt. Any other failure (PowerShell missing or failing) throws.
    /// </summary>
    public bool DisableAutoUpdate()
    {
        var helper = "/k " + string.Join(" & ", UpdaterPrograms.Select(program =>
            $"netsh advfirewall firewall add rule name=\"禁止微信自动更新 {program[(program.LastIndexOf('\\') + 1)..]}\" " +
            $"dir=out action=block program=\"{program}\" enable=yes"));
        // Start-Process fails only when elevation is refused here; the catch turns that into the
        // exit code, since its error text is localized.
        var script = $"try {{ Start-Process -FilePath 'cmd.exe' -ArgumentList '{helper.Replace("'", "''")}' " +
                     $"-Verb RunAs -ErrorAction Stop }} catch {{ exit {DeclinedExitCode} }}";
        var startInfo = new ProcessStartInfo("powershell")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-Command", script })
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode switch
        {
            0 => true,
            DeclinedExitCode => false,
            _ => throw new InvalidOperationException($"关闭微信自动更新失败：{error.Trim()}")
        };
    }
}
