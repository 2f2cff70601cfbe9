using System.ComponentModel.DataAnnotations;

namespace UserValidity.Shared.Contracts;

/// <summary>
/// 下注记录范围请求传输对象。
/// 以开奖日期和微信平台 ID 限定下注记录的范围。
/// </summary>
public sealed record BettingRecordScopeRequest(
    DateTime DrawDate,
    [Required] string WeChatGroupId);
