using System.ComponentModel.DataAnnotations;

namespace UserValidity.Shared.Contracts;

/// <summary>
/// 用户注册请求传输对象。
/// </summary>
public sealed record UserRegisterRequest(
    [Required] string UserName,
    [Required] string Password,
    [Required] string WeChatName);
