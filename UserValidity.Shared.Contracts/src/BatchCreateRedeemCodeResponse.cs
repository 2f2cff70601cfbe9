/*
 * Immutable result pairing a batch number, which may be null, with a read-only list of code
 * strings.
 */
namespace UserValidity.Shared.Contracts;

public sealed record BatchCreateRedeemCodeResponse(
    string? BatchNo,
    IReadOnlyList<string> Codes);
