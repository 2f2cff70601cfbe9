/*
 * Stand-in for the WeChatAuto library (WeAutomation, WeChatClientFactory, WeChatClient) and for the
 * WeChat desktop client it drives. Instead of a running client, each signed-in WeChat name is a
 * folder and each of its groups a chat file in it (see WeChatDesktop.cs); reading a group returns
 * the file's messages in a time window, and quoting a message appends the reply to the same file.
 */
using Microsoft.Extensions.DependencyInjection;
using WeAutoCommon.Configs;
using WeChatAuto.Models;

namespace WeAutoCommon.Configs
{
    /// <summary>Kept only for the settings Form1 passes; the stand-in has no UI automation or OCR.</summary>
    public sealed class WeAutoConfig
    {
        public bool DebugMode { get; set; }
        public bool EnableOCR { get; set; }
    }
}

namespace WeChatAuto.Models
{
    public sealed record ChatSimpleMessage(string Who, string Message, DateTime DateTime);
}

namespace WeChatAuto.Services
{
    public static class WeAutomation
    {
        public static IServiceCollection Initialize(IServiceCollection services, Action<WeAutoConfig>? configure = null)
        {
            var config = new WeAutoConfig();
            configure?.Invoke(config);
            services.AddSingleton(config);
            services.AddSingleton<WeChatClientFactory>();
            return services;
        }
    }
}

namespace WeChatAuto
{
    public sealed class WeChatClientFactory
    {
        /// <summary>Throws when no WeChat is signed in under that name (no folder for it).</summary>
        public WeChatClient GetWeChatClient(string weChatName)
        {
            var folder = WeChatDesktop.AccountFolder(weChatName);
            if (!Directory.Exists(folder))
                throw new InvalidOperationException($"未找到已登录的微信：{weChatName}。");
            return new WeChatClient(weChatName, folder);
        }
    }

    public sealed class WeChatClient
    {
        private readonly string _weChatName;
        private readonly string _folder;

        internal WeChatClient(string weChatName, string folder)
        {
            _weChatName = weChatName;
            _folder = folder;
        }

        /// <summary>Messages with start &lt;= time &lt;= end, in the chat's order.</summary>
        public IReadOnlyList<ChatSimpleMessage> GetChatsByDate(string groupName, DateTime start, DateTime end) =>
            WeChatDesktop.Read(_folder, groupName)
                .Where(line => line.Time >= start && line.Time <= end)
                .Select(line => new ChatSimpleMessage(line.Who, line.Text, line.Time))
                .ToList();

        /// <summary>
        /// Quotes the group's latest message whose text equals quotedText and sends reply under it, as
        /// the signed-in name, at the current time. Throws when the group holds no such message.
        /// </summary>
        public void QuoteSendMessage(string groupName, string quotedText, string reply)
        {
            var quoted = WeChatDesktop.Read(_folder, groupName).LastOrDefault(line => line.Text == quotedText)
                ?? throw new InvalidOperationException($"群聊 {groupName} 中未找到要引用的消息：{quotedText}");
            WeChatDesktop.Append(_folder, groupName, new ChatLine(_weChatName, reply, DateTime.Now, $"{quoted.Who}：{quoted.Text}"));
        }
    }
}
