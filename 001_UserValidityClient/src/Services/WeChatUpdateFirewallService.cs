/*
 * Turns off WeChat's own auto-update. (skeleton: to be finished under the auto-update issue)
 */
namespace UserValidity.Client.Services;

public sealed class WeChatUpdateFirewallService
{
    public bool DisableAutoUpdate() => throw new NotImplementedException();
}
