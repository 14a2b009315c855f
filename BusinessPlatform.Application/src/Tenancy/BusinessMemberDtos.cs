using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Tenancy;

/// <summary>
/// A member to add to the business: a login with a password creates or finds the sign-in, an
/// e-mail alone links an existing account.
/// </summary>
public sealed record AddMemberInput(
    BusinessRole Role,
    ModuleAccess Permissions,
    string? Email = null,
    string? FullName = null,
    string? Login = null,
    string? Password = null,
    string? Phone = null,
    string? RoleName = null,
    Guid? BranchId = null);

/// <summary>One member of the business as the team page lists it.</summary>
public sealed record BusinessMemberDto(
    Guid Id,
    Guid AegisUserId,
    string Email,
    string? DisplayName,
    BusinessRole Role,
    ModuleAccess Permissions,
    bool IsActive,
    bool IsOwner,
    DateTimeOffset? JoinedAtUtc,
    string? RoleName,
    Guid? BranchId);
