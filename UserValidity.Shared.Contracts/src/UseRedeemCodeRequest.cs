/*
 * Request carrying one code string, which data-annotation validation treats as required.
 */
using System.ComponentModel.DataAnnotations;

namespace UserValidity.Shared.Contracts;

public sealed record UseRedeemCodeRequest([Required] string Code);
