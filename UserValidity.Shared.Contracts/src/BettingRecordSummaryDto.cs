using System.Collections.Generic;

namespace UserValidity.Shared.Contracts;

/// <summary>
/// 投注记录统计摘要DTO（仅统计，不含列表数据）
/// </summary>
public sealed record BettingRecordSummaryDto(
    int TotalCount,
    decimal TotalBetAmount,
    int BetCount,
    int FucaiCount,
    int Pl3Count,
    int BothCount,
    decimal TotalWinningAmount,
    int WinningCount,
    int RepliedCount,
    int PendingAnalysisCount,
    int PendingReplyCount)
{
    /// <summary>
    /// 分人统计列表（Who字段去重分组）
    /// </summary>
    public IReadOnlyList<BettingSenderSummaryDto> SenderSummaries { get; init; } = System.Array.Empty<BettingSenderSummaryDto>();
}

/// <summary>
/// 投注人统计摘要DTO
/// </summary>
public sealed record BettingSenderSummaryDto(
    string Who,
    int TotalCount,
    decimal TotalBetAmount,
    int BetCount,
    int FucaiCount,
    int Pl3Count,
    int BothCount,
    decimal TotalWinningAmount,
    int WinningCount,
    int RepliedCount,
    int PendingAnalysisCount,
    int PendingReplyCount);
