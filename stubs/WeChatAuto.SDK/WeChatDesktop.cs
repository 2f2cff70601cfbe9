/*
 * Stand-in for the WeChat desktop client's chat storage. The folder named by WECHAT_STUB_CHAT_FOLDER
 * (default: <LocalApplicationData>/WeChatStub/Chats) holds one folder per signed-in WeChat name and
 * in it one file per group, "<group name>.jsonl": a JSON object a line,
 * {"who":"张三","text":"福 123 10元","time":"2026-01-05T19:30:00"}; a quoting reply also carries
 * "quote" ("<who>：<text>" of the quoted message).
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WeChatAuto;

internal sealed record ChatLine(string Who, string Text, DateTime Time, string? Quote = null);

internal static class WeChatDesktop
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Read on every call, so the setting can change while the program runs.</summary>
    internal static string AccountFolder(string weChatName)
    {
        var root = Environment.GetEnvironmentVariable("WECHAT_STUB_CHAT_FOLDER");
        if (string.IsNullOrWhiteSpace(root))
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeChatStub", "Chats");
        return Path.Combine(root, weChatName);
    }

    internal static IReadOnlyList<ChatLine> Read(string accountFolder, string groupName) =>
        File.ReadLines(GroupFile(accountFolder, groupName))
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .Select(line => JsonSerializer.Deserialize<ChatLine>(line, JsonOptions)!)
            .ToList();

    internal static void Append(string accountFolder, string groupName, ChatLine line) =>
        File.AppendAllText(GroupFile(accountFolder, groupName), JsonSerializer.Serialize(line, JsonOptions) + "\n");

    /// <summary>Throws when the signed-in WeChat has no such group (no file for it).</summary>
    private static string GroupFile(string accountFolder, string groupName)
    {
        var file = Path.Combine(accountFolder, groupName + ".jsonl");
        if (!File.Exists(file))
            throw new InvalidOperationException($"微信中未找到群聊：{groupName}。");
        return file;
    }
}
