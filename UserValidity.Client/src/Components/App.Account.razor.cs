/*
 * Code-behind for the root Blazor component. It restores the saved session, then loads chat groups
 * and draw data through the injected Api service. It also handles code redemption, top-up history
 * and chat-group create, rename and delete, and reports results in MudBlazor snackbars. Most user
 * actions go through RunAsync, which holds the shared _busy flag while the action runs and turns
 * any exception into an error snackbar. The group list is always replaced with a new list rather
 * than changed in place, and _activeBettingGroupIndex resets to 0 whenever it points past the end
 * of that list.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;
using UserValidity.Client.Models;
using UserValidity.Client.Services;
using UserValidity.Shared.Contracts;
using WeAutoCommon;
using WeChatAuto;

namespace UserValidity.Client.Components;

public partial class App : ComponentBase
{
    [Inject] private IJSRuntime Js { get; set; } = default!;

    /// <summary>
    /// The profile's WeChat name, or "-" when none is set.
    /// </summary>
    private string DisplayWeChatName =>
        string.IsNullOrWhiteSpace(Api.Profile?.WeChatName) ? "-" : Api.Profile.WeChatName;

    /// <summary>
    /// The track uses the complete style once the reply run has finished and the active style at
    /// all other times.
    /// </summary>
    private string BettingReplyProgressTrackClass => BettingReplyProgressFinished ? "betting-analysis-progress-track betting-analysis-progress-track-complete" : "betting-analysis-progress-track betting-analysis-progress-track-active";

    /// <summary>
    /// While a run is in progress, the title switches to the aborting text as soon as
    /// _bettingReplyCancelling is set; an unlisted state gives an empty title.
    /// </summary>
    private string BettingReplyProgressTitle => _bettingReplyProgressState switch
    {
        BettingReplyProgressState.Confirming => "确认发送",
        BettingReplyProgressState.Running => _bettingReplyCancelling ? "正在中止，请稍候……" : "正在发送回复，请耐心等待……",
        BettingReplyProgressState.Completed => "发送完毕",
        BettingReplyProgressState.Cancelled => "发送已中止",
        BettingReplyProgressState.Failed => "发送失败",
        _ => ""
    };

    /// <summary>
    /// The last user name and password fill the login fields before the session is restored, and
    /// the data loads run only when the restored session is authenticated.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _loginUserName = Api.LastUserName;
        _loginPassword = Api.LastPassword;
        await Api.RestoreSessionAsync();
        SyncProfileForm();
        if (Api.IsAuthenticated)
        {
            LoadBettingChatTimeRangeSetting();
            await RunAsync(LoadWeChatGroupsAsync);
            await QueryTodayLotteryAsync(showError: false);
            await LoadLotteryHistoryAsync();
        }
        // This is cleared only after every awaited load above has completed.
        _initializing = false;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This flag fires once: it is cleared before the script call, so later renders do not
        // scroll again unless the flag is set once more.
        if (!_scrollBettingPageToBottomAfterRender) return;
        _scrollBettingPageToBottomAfterRender = false;
        await Js.InvokeVoidAsync("userValidityClient.scrollBettingPageToBottom");
    }

    /// <summary>
    /// Tab 0 reloads draw history, tab 2 reloads top-up records and tab 3 reloads groups; any other
    /// tab only changes the index.
    /// </summary>
    private async Task HandleActivePanelChanged(int index)
    {
        _activePanelIndex = index;
        if (index == 0)
            await LoadLotteryHistoryAsync();
        if (index == 2)
            await LoadRecordsAsync();
        if (index == 3)
            await RunAsync(LoadWeChatGroupsAsync);
    }

    /// <summary>
    /// This throws when nobody is signed in, and RunAsync shows that message as a snackbar.
    /// </summary>
    private string CurrentUserId() => Api.Profile?.Id ?? throw new InvalidOperationException("请先登录。");

    /// <summary>
    /// A missing profile or expiry counts as not valid, and an expiry equal to local now is also
    /// not valid.
    /// </summary>
    private bool IsUserInValidityPeriod => Api.Profile?.ExpireAt is { } expireAt && expireAt > DateTime.Now;

    private string BettingRecordsEntryTooltip => IsUserInValidityPeriod ? "投注记录" : "账号不在有效期，请先充值。";

    /// <summary>
    /// Errors are not rethrown, so the caller carries on as though the action had ended normally.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            _busy = true;
            await action();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task RedeemAsync()
    {
        await RunAsync(async () =>
        {
            await Api.RedeemAsync(_redeemCode);
            // The code is cleared only after a successful redeem, so a rejected code stays in the
            // box for another try.
            _redeemCode = "";
            SyncProfileForm();
            if (_activePanelIndex == 1)
                await LoadRecordsAsync();
            Snackbar.Add("兑换成功，有效期已更新。", Severity.Success);
        });
    }

    /// <summary>
    /// This does not use RunAsync, so _busy is untouched; if the call fails, _records keeps its
    /// previous contents.
    /// </summary>
    private async Task LoadRecordsAsync()
    {
        try
        {
            _recordsLoading = true;
            _records = await Api.GetRechargeRecordsAsync();
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _recordsLoading = false;
        }
    }

    private static string SourceText(RechargeSourceType sourceType) => sourceType switch
    {
        RechargeSourceType.Manual => "手动充值",
        RechargeSourceType.RedeemCode => "兑换码",
        RechargeSourceType.NewUserGift => "首次登录赠送",
        _ => sourceType.ToString()
    };

    private async Task DisableWeChatAutoUpdateAsync()
    {
        await RunAsync(() =>
        {
            // A false result becomes a warning rather than an error. The synchronous call is
            // wrapped in RunAsync only so its exceptions are caught.
            var started = WeChatUpdateFirewall.DisableAutoUpdate();
            Snackbar.Add(started ? "已启动管理员 helper，请在弹出的窗口中确认执行结果。" : "已取消关闭微信自动更新。",
                started ? Severity.Info : Severity.Warning);
            return Task.CompletedTask;
        });
    }

    private async Task LoadWeChatGroupsAsync()
    {
        // With no profile, the list is emptied without calling the API.
        if (Api.Profile is null)
        {
            _weChatGroups = [];
            _activeBettingGroupIndex = 0;
            return;
        }

        _weChatGroups = await Api.GetWeChatGroupsAsync();
        // For example, an index of 3 with two groups loaded resets to 0.
        if (_activeBettingGroupIndex >= _weChatGroups.Count)
            _activeBettingGroupIndex = 0;
    }

    private async Task AddWeChatGroupAsync()
    {
        await RunAsync(async () =>
        {
            var group = await Api.CreateWeChatGroupAsync(_newWeChatGroupName);
            _weChatGroups = _weChatGroups.Append(group).ToList();
            _newWeChatGroupName = "";
            Snackbar.Add("微信群已添加。", Severity.Success);
        });
    }

    private void BeginEditWeChatGroup(WeChatGroupDto group)
    {
        _editingWeChatGroupId = group.Id;
        _editingWeChatGroupName = group.Name;
    }

    private async Task SaveWeChatGroupAsync(string groupId)
    {
        await RunAsync(async () =>
        {
            var group = await Api.UpdateWeChatGroupAsync(groupId, _editingWeChatGroupName);
            // The server-returned group replaces the entry that has the same Id, and every other
            // entry keeps its place.
            _weChatGroups = _weChatGroups.Select(x => x.Id == group.Id ? group : x).ToList();
            _editingWeChatGroupId = null;
            _editingWeChatGroupName = "";
            Snackbar.Add("微信群已保存。", Severity.Success);
        });
    }

    private void CancelEditWeChatGroup()
    {
        _editingWeChatGroupId = null;
        _editingWeChatGroupName = "";
    }

    private async Task DeleteWeChatGroupAsync(string groupId)
    {
        await RunAsync(async () =>
        {
            await Api.DeleteWeChatGroupAsync(groupId);
            _weChatGroups = _weChatGroups.Where(x => x.Id != groupId).ToList();
            // For example, with three groups and index 2, deleting any one group leaves a count of
            // 2, so the index resets to 0 even if a different group was deleted.
            if (_activeBettingGroupIndex >= _weChatGroups.Count)
                _activeBettingGroupIndex = 0;
            Snackbar.Add("微信群已删除。", Severity.Success);
        });
    }
    /// <summary>
    /// A failure clears today's draw; its message is shown only when showError is set, so the
    /// loads after sign-in stay quiet.
    /// </summary>
    private async Task QueryTodayLotteryAsync(bool showError)
    {
        try
        {
            _lotteryToday = await Api.QueryTodayLotteryAsync();
        }
        catch (Exception ex)
        {
            _lotteryToday = null;
            if (showError)
                Snackbar.Add(ex.Message, Severity.Error);
        }
    }

    /// <summary>
    /// Loads the history page in _lotteryPage; on failure the previous page stays on screen.
    /// </summary>
    private async Task LoadLotteryHistoryAsync()
    {
        try
        {
            _lotteryLoading = true;
            var result = await Api.GetLotteryHistoryAsync(_lotteryPage, LotteryPageSize);
            _lotteryHistory = result.Items;
            _lotteryTotal = result.Total;
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        finally
        {
            _lotteryLoading = false;
        }
    }

    private async Task HandleLotteryPageChanged(int page)
    {
        _lotteryPage = page;
        await LoadLotteryHistoryAsync();
    }
}
