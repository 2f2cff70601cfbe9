namespace UserValidity.Shared.Contracts;

/// <summary>
/// 登录响应传输对象。
/// 返回登录令牌、会话过期时间和基础账号资料。
/// </summary>
public sealed record LoginResponse(
    string Token,
    DateTime ExpiresAt,
    string AccountId,
    string DisplayName,
    AccountType AccountType);
