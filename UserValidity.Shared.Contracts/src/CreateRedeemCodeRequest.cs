/*
 * Immutable request for a single code: days plus optional price, batch number and remark, with no
 * count.
 */
namespace UserValidity.Shared.Contracts;

public sealed record CreateRedeemCodeRequest(
    int Days,
    decimal? Price,
    string? BatchNo,
    string? Remark);
