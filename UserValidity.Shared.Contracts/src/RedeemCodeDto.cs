/*
 * Immutable view of one redeem code; price is never null here, while batch number, user name, use
 * time and remark may be.
 */
namespace UserValidity.Shared.Contracts;

public sealed record RedeemCodeDto(
    string Id,
    string Code,
    string? BatchNo,
    decimal Price,
    int Days,
    RedeemCodeStatus Status,
    string? UsedByUserName,
    DateTime CreatedAt,
    DateTime? UsedAt,
    string? Remark);
