using System.ComponentModel.DataAnnotations;

namespace UserValidity.Shared.Contracts;

/// <summary>
/// 下注记录查询请求传输对象。
/// 支持按日期、微信平台 ID、关键词、下注状态、游戏类型、中奖状态和回复状态分页检索。
/// </summary>
public sealed record BettingRecordQueryRequest(
    DateTime DrawDate,
    [Required] string WeChatGroupId,
    int Page = 1,
    int PageSize = 100,
    string? Keyword = null,
    BetPlacedStatus? BetPlacedStatus = null,
    LotteryGameType? GameType = null,
    bool? IsWinning = null,
    BettingReplyStatus? ReplyStatus = null);
