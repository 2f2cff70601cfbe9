/*
 * Immutable positional records that carry lottery draw results, import tallies, per-day pricing
 * and recharge data; being records, they compare by value rather than by reference.
 */
namespace UserValidity.Shared.Contracts;

public sealed record LotteryDrawDto(DateTime DrawDate, LotteryGameResultDto Fucai3D, LotteryGameResultDto Pl3, DateTime? UpdatedAt);

public sealed record LotteryImportResultDto(
    int RequestedIssueCount,
    int Fucai3DCount,
    int Pl3Count,
    int InsertedCount,
    int UpdatedCount,
    int UnchangedCount,
    DateTime ImportedAt);

public sealed record PricingDto(decimal PricePerDay);

public sealed record UpdatePricingRequest(decimal PricePerDay);

public sealed record ManualRechargeRequest(string UserId, int Days, decimal Amount, string? Remark);

/// <summary>
/// BeforeExpireAt is nullable but AfterExpireAt is not, so a recharge record may lack a prior
/// expiry yet always carries the resulting one.
/// </summary>
public sealed record RechargeRecordDto(
    string Id,
    string UserName,
    RechargeSourceType SourceType,
    string? RedeemCode,
    decimal Amount,
    int Days,
    DateTime? BeforeExpireAt,
    DateTime AfterExpireAt,
    DateTime CreatedAt,
    string? Remark);
