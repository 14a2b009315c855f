/*
 * Immutable records carrying a support session's end reason and the account data shown to support
 * staff, with accounts nested under a business and businesses nested under a matched account.
 */
using System.Text.Json;
using BusinessPlatform.Api.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

public sealed record EndSupportSessionInput(string Reason);

public sealed record SupportAccountDto(
    Guid UserId,
    string Name,
    string Email,
    string Role,
    bool IsOwner,
    string Status);

public sealed record SupportBusinessAccountsDto(
    Guid BusinessId,
    string BusinessName,
    IReadOnlyList<SupportAccountDto> Accounts);

/// <summary>
/// The reverse view of SupportAccountDto: one business as seen from an account's memberships.
/// </summary>
public sealed record SupportAccountBusinessDto(
    Guid BusinessId,
    string Name,
    bool IsOwner,
    string Role,
    bool IsActive);

/// <summary>
/// Phone, SubscriptionStatus and LastLoginAtUtc are nullable and may be absent, while Businesses
/// carries the account's memberships.
/// </summary>
public sealed record SupportAccountMatchDto(
    Guid UserId,
    string Name,
    string Email,
    string? Phone,
    string Status,
    bool EmailConfirmed,
    string AccountType,
    string PlanName,
    BusinessPlatform.Domain.Enums.SubscriptionStatus? SubscriptionStatus,
    bool HasActiveAccess,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastLoginAtUtc,
    IReadOnlyList<SupportAccountBusinessDto> Businesses);
