using System.ComponentModel.DataAnnotations;

namespace UserValidity.Shared.Contracts;

/// <summary>
/// 登录请求传输对象。
/// 用于承载账号验证所需的用户身份信息。
/// </summary>
public sealed record LoginRequest(
    [Required] string UserName,
    [Required] string Password);
