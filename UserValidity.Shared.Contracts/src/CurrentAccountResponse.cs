namespace UserValidity.Shared.Contracts;

/// <summary>
/// 当前账号响应传输对象。
/// 返回用户登录后的账号基础资料。
/// </summary>
public sealed record CurrentAccountResponse(
    string AccountId,
    string UserName,
    string DisplayName,
    AccountType AccountType);
