namespace UserValidity.Shared.Contracts;

/// <summary>
/// 分页结果：当前页的数据和符合条件的总数。
/// </summary>
public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Total);

/// <summary>
/// 当前用户资料。ExpireAt 为空表示从未开通有效期。
/// </summary>
public sealed record UserProfileDto(string Id, string UserName, string WeChatName, DateTime? ExpireAt);

public sealed record UserProfileUpdateRequest(string WeChatName);

public sealed record WeChatGroupDto(string Id, string Name);

public sealed record WeChatGroupSaveRequest(string Name);
