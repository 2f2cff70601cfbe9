using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace UserValidity.Shared.Contracts;

/// <summary>
/// 批量分析候选项，用于向 AI 发起请求（仅含已匹配到开奖结果的记录）
/// </summary>
public sealed record BettingChatAnalysisItem(
    [Required] string RecordId,
    [Required] string ChatText,
    LotteryGameType? GameType,
    [Required] string DrawResult
);

/// <summary>
/// 按开奖日与群ID查询待分析候选的请求，pageSize 默认 10
/// </summary>
public sealed record BettingAnalysisCandidateQueryRequest(
    DateTime DrawDate,
    [Required] string WeChatGroupId,
    bool ReanalyzeAll = false,
    int Page = 1,
    int PageSize = 10);

/// <summary>
/// 候选记录的单条摘要，用于返回列表
/// </summary>
public sealed record BettingAnalysisCandidateDto(
    string RecordId,
    string WeChatGroupId,
    string? ChatText,
    LotteryGameType? GameType);

/// <summary>
/// 单条投注记录分析结果
/// </summary>
[Description("单条投注记录分析结果")]
public sealed record BettingChatAnalysisResult(
    [Required, Description("记录Id")] string RecordId,
    [Description("是否包含投注内容")] bool IsBet,
    [Description("投注总结")] string? BetSummary,
    [Description("总投注金额")] decimal? TotalAmount,
    [Description("是否中奖")] bool? IsWinning,
    [Description("总中奖金额")] decimal? WinningAmount
);

/// <summary>
/// 批量保存分析结果的请求
/// </summary>
public sealed record BettingAnalysisSaveBatchRequest(
    DateTime DrawDate,
    [Required] string WeChatGroupId,
    IReadOnlyList<BettingChatAnalysisResult> Results);
