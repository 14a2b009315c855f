/*
 * Immutable read record of one account's identity, contact, status and login timestamps.
 */
namespace BusinessPlatform.Application.Abstractions;

public sealed record DirectoryAccount(Guid UserId,
    string UserName, string Email, string? DisplayName, string? Phone,
    string Status, bool EmailConfirmed,
    DateTimeOffset CreatedAtUtc, DateTimeOffset? LastLoginAtUtc);
