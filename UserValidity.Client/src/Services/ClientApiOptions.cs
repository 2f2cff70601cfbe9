/*
 * Resolves the client's server address and environment name once. The address starts from a
 * built-in default and is overridden in turn by appsettings.json, the environment-specific
 * settings file and an environment variable. It is then trimmed and checked to be an absolute URI.
 * Later sources win, and a missing or blank source leaves the earlier value in place.
 */
using System.Text.Json;

namespace UserValidity.Client.Services;

public sealed class ClientApiOptions
{
    private const string DefaultProductionServerUrl = "http://server.example";

    public ClientApiOptions(string serverUrl, string environmentName)
    {
        ServerUrl = NormalizeServerUrl(serverUrl);
        EnvironmentName = environmentName;
    }

    public string ServerUrl { get; }

    public string EnvironmentName { get; }

    public static ClientApiOptions Load()
    {
        // The environment is resolved first because it names the second settings file, e.g.
        // Staging reads appsettings.Staging.json.
        var environmentName = ResolveEnvironmentName();
        var serverUrl = DefaultProductionServerUrl;

        ApplyJsonFile("appsettings.json", ref serverUrl);
        ApplyJsonFile($"appsettings.{environmentName}.json", ref serverUrl);

        // A whitespace-only variable is ignored instead of overriding the file value.
        var overrideUrl = Environment.GetEnvironmentVariable("USERVALIDITY_CLIENT_SERVER_URL");
        if (!string.IsNullOrWhiteSpace(overrideUrl))
        {
            serverUrl = overrideUrl;
        }

        return new ClientApiOptions(serverUrl, environmentName);
    }

    private static string ResolveEnvironmentName()
    {
        // The client-specific variable takes precedence; ?? falls through only on null, so an
        // empty client variable yields Production rather than the DOTNET_ENVIRONMENT value.
        var environmentName =
            Environment.GetEnvironmentVariable("USERVALIDITY_CLIENT_ENVIRONMENT") ??
            Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT");
        return string.IsNullOrWhiteSpace(environmentName) ? "Production" : environmentName.Trim();
    }

    private static void ApplyJsonFile(string fileName, ref string serverUrl)
    {
        // Files are looked up beside the application binaries, not in the working directory; a
        // missing file is skipped.
        var filePath = Path.Combine(AppContext.BaseDirectory, fileName);
        if (!File.Exists(filePath))
        {
            return;
        }

        // Comments in the JSON are tolerated, but malformed JSON throws from Parse and stops Load.
        using var document = JsonDocument.Parse(File.ReadAllText(filePath), new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip
        });

        // Only a non-blank string at ClientApi.ServerUrl replaces the value; other value kinds or
        // missing keys leave it unchanged.
        if (document.RootElement.TryGetProperty("ClientApi", out var clientApi) &&
            clientApi.TryGetProperty("ServerUrl", out var configuredUrl) &&
            configuredUrl.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(configuredUrl.GetString()))
        {
            serverUrl = configuredUrl.GetString()!;
        }
    }

    private static string NormalizeServerUrl(string serverUrl)
    {
        // Surrounding whitespace and every trailing slash are removed, so a value ending in two
        // slashes ends in none; a relative or unparsable address throws.
        var normalized = serverUrl.Trim().TrimEnd('/');
        if (!Uri.TryCreate(normalized, UriKind.Absolute, out _))
        {
            throw new InvalidOperationException("客户端服务端地址配置无效。");
        }
        return normalized;
    }
}
