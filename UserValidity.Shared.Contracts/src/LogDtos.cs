/*
 * Immutable records carrying login, operation and exception log entries as plain data; nullable
 * fields mark values an entry may lack.
 */
namespace UserValidity.Shared.Contracts;

public sealed record LoginLogDto(
    string Id,
    AccountType AccountType,
    string UserName,
    bool IsSuccess,
    string? FailureReason,
    string IpAddress,
    DateTime CreatedAt);

/// <summary>
/// Only OperatorType is required to say who acted; OperatorName may be null.
/// </summary>
public sealed record OperationLogDto(
    string Id,
    string OperatorType,
    string? OperatorName,
    string OperationType,
    string TargetType,
    string? TargetId,
    string? Detail,
    string IpAddress,
    DateTime CreatedAt);

public sealed record ExceptionLogDto(
    string Id,
    string? TraceId,
    string Path,
    string Method,
    string? StackTrace,
    DateTime CreatedAt);
