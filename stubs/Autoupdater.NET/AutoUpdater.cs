/*
 * Stand-in for Autoupdater.NET.Official (namespace AutoUpdaterDotNET), which no registry here
 * serves; called members only. Start fetches the update XML with HttpUserAgent. Its <item> holds
 * <version> and <url>; when that version is newer than the program's, the file at <url> is
 * downloaded into the temp folder and started in InstallationPath (as administrator when
 * RunUpdateAsAdmin is on), and the program then exits so the update can replace it. ForcedDownload
 * asks nothing first. Errors show a message box only when ReportErrors is on.
 */
using System.Diagnostics;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET;

public enum Mode
{
    ForcedDownload
}

public static class AutoUpdater
{
    private static Form? _owner;

    public static bool ReportErrors { get; set; } = true;
    public static bool RunUpdateAsAdmin { get; set; } = true;
    public static bool ShowSkipButton { get; set; } = true;
    public static bool ShowRemindLaterButton { get; set; } = true;
    public static bool Mandatory { get; set; }
    public static Mode UpdateMode { get; set; } = Mode.ForcedDownload;
    public static string? HttpUserAgent { get; set; }
    public static string? InstallationPath { get; set; }

    public static void SetOwner(Form form) => _owner = form;

    /// <summary>
    /// Returns at once; the check runs in the background.
    /// </summary>
    public static void Start(string appCast) => _ = CheckAsync(appCast);

    private static async Task CheckAsync(string appCast)
    {
        try
        {
            using var http = new HttpClient();
            if (!string.IsNullOrWhiteSpace(HttpUserAgent))
                http.DefaultRequestHeaders.UserAgent.ParseAdd(HttpUserAgent);
            var item = XDocument.Parse(await http.GetStringAsync(appCast)).Descendants("item").First();
            var version = Version.Parse(item.Element("version")!.Value.Trim());
            var current = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
            if (version <= current)
                return;

            var url = new Uri(new Uri(appCast), item.Element("url")!.Value.Trim());
            var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
            await File.WriteAllBytesAsync(file, await http.GetByteArrayAsync(url));
            Process.Start(new ProcessStartInfo(file)
            {
                UseShellExecute = true,
                Verb = RunUpdateAsAdmin ? "runas" : "",
                WorkingDirectory = InstallationPath ?? AppContext.BaseDirectory
            });
            Application.Exit();
        }
        catch (Exception ex)
        {
            if (ReportErrors)
                _owner?.Invoke(() => MessageBox.Show(_owner, ex.Message, "更新检查失败"));
        }
    }
}
