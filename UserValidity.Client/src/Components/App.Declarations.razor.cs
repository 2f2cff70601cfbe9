/*
 * Declares the root component's injected services and two private helper types: an edit model for
 * one betting record, with its amounts held as text, and the states a betting-reply progress
 * display can take.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using UserValidity.Client.Services;
using UserValidity.Shared.Contracts;

namespace UserValidity.Client.Components;
public partial class App : ComponentBase
{
    /// <summary>
    /// The framework assigns injected properties before lifecycle methods run; default! only
    /// silences nullable warnings, so these are still null inside a constructor.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private WeChatUpdateFirewallService WeChatUpdateFirewall { get; set; } = default!;
    [Inject] private BettingAnalysisService BettingAnalysis { get; set; } = default!;
    [Inject] private ClientBusinessStateService LocalState { get; set; } = default!;
    [Inject] private ClientApiService Api { get; set; } = default!;

    private sealed class BettingRecordEditModel
    {
        public BetPlacedStatus BetPlacedStatus { get; set; }
        public bool IsWinning { get; set; }
        public BettingReplyStatus ReplyStatus { get; set; }
        public string ChatText { get; set; } = "";
        /// <summary>
        /// A newly created model starts on XingYun28 unless another game is assigned.
        /// </summary>
        public LotteryGameType GameType { get; set; } = LotteryGameType.XingYun28;
        public string BetSummary { get; set; } = "";
        public string TotalAmountText { get; set; } = "";
        public string WinningAmountText { get; set; } = "";
    }

    /// <summary>
    /// Hidden is the first member, so a default value of this enum is Hidden.
    /// </summary>
    private enum BettingReplyProgressState
    {
        Hidden,
        Confirming,
        Running,
        Completed,
        Cancelled,
        Failed
    }
}
