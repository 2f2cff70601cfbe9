using System.ComponentModel.DataAnnotations;

namespace UserValidity.Shared.Contracts;

/// <summary>
/// 查询待生成回复的候选记录的请求
/// </summary>
public sealed record BettingReplyCandidateQueryRequest(
    DateTime DrawDate,
    [Required] string WeChatGroupId,
    int Page = 1,
    int PageSize = 100);
