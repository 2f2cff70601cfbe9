/*
 * Immutable request carrying a count of codes, plus shared days, optional price, batch number and
 * remark.
 */
namespace UserValidity.Shared.Contracts;

public sealed record BatchCreateRedeemCodeRequest(
    int Count,
    int Days,
    decimal? Price,
    string? BatchNo,
    string? Remark);
