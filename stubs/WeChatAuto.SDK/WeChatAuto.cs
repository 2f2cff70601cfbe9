/*
 * Stand-in for the WeChatAuto library and the WeChat desktop client it drives. (skeleton: to be
 * finished under the WeChat issue)
 */
using Microsoft.Extensions.DependencyInjection;
using WeAutoCommon.Configs;
using WeChatAuto.Models;

namespace WeAutoCommon.Configs
{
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
        public WeChatClient GetWeChatClient(string weChatName) => throw new NotImplementedException();
    }

    public sealed class WeChatClient
    {
        public IReadOnlyList<ChatSimpleMessage> GetChatsByDate(string groupName, DateTime start, DateTime end) => throw new NotImplementedException();

        public void QuoteSendMessage(string groupName, ChatSimpleMessage quoted, string reply) => throw new NotImplementedException();
    }
}
