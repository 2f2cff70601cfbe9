/*
 * Immutable records carry betting chat data: a single record save, a batched chat import for one
 * draw date and group with its result, and a batch analysis request. Required marks the group
 * fields and chat text for data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;

namespace UserValidity.Shared.Contracts;

/// <summary>
/// Status defaults to PendingAnalysis and the other optional fields to null, so raw chat text can
/// be saved before analysis fills them in.
/// </summary>
public sealed record BettingRecordSaveRequest(
    DateTime DrawDate,
    [property: Required] string WeChatGroupId,
    [property: Required] string WeChatGroupName,
    [property: Required] string ChatText,
    BetPlacedStatus BetPlacedStatus = BetPlacedStatus.PendingAnalysis,
    LotteryGameType? GameType = null,
    string? BetSummary = null,
    decimal? TotalAmount = null,
    bool? IsWinning = null,
    decimal? WinningAmount = null,
    BettingReplyStatus? ReplyStatus = null);

/// <summary>
/// Items carry no group, so the draw date and group given here apply to the whole batch.
/// </summary>
public sealed record BettingChatImportRequest(
    DateTime DrawDate,
    [property: Required] string WeChatGroupId,
    [property: Required] string WeChatGroupName,
    IReadOnlyList<BettingChatImportItem> Items);

public sealed record BettingChatImportResult(
    DateTime DrawDate,
    string? WeChatGroupId,
    int ImportedCount,
    BettingRecordSummaryDto Summary);

/// <summary>
/// 本地微信插件读取到的原始聊天文本。服务端负责判断其中是否为下注。
/// </summary>
public sealed record BettingChatImportItem(
    [property: Required] string ChatText,
    DateTime SentAt,
    string? Who,
    LotteryGameType? GameType);

public sealed record BettingChatAnalysisRequest(
    IReadOnlyList<BettingChatAnalysisItem> Items);
