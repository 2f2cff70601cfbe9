/*
 * Declares immutable record types that serve as shared contracts for betting records, reply
 * candidates, a reply-marking request, an error shape and paging input.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace UserValidity.Shared.Contracts;

public sealed record BettingReplyCandidateDto(
    string RecordId,
    string ChatText,
    decimal? WinningAmount);

/// <summary>
/// Only WeChatGroupId carries a Required attribute, so annotation-based validation checks the group
/// id alone.
/// </summary>
public sealed record BettingReplyMarkRequest(
    DateTime DrawDate,
    [Required] string WeChatGroupId,
    IReadOnlyList<string> RecordIds);

public sealed record BettingRecordDto(
    string Id,
    DateTime DrawDate,
    string WeChatGroupId,
    string? WeChatGroupName,
    string ChatText,
    string Who,
    BetPlacedStatus BetPlacedStatus,
    LotteryGameType? GameType,
    string? GameName,
    string? BetSummary,
    decimal? TotalAmount,
    bool? IsWinning,
    decimal? WinningAmount,
    BettingReplyStatus? ReplyStatus,
    DateTime CreatedAt,
    DateTime? UpdatedAt);

public sealed record ApiError(string Code, string Message, string? TraceId = null);

/// <summary>
/// Omitted arguments give page 1 with 20 items and a null Keyword.
/// </summary>
public sealed record PagedRequest(int Page = 1, int PageSize = 20, string? Keyword = null);
