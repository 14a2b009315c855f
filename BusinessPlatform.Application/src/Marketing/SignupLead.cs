using BusinessPlatform.Domain.Marketing;

namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Egy regisztrációs lead aktuális állapotát mutató DTO.
/// </summary>
public sealed record SignupLeadDto(
    Guid Id,
    string? Phone,
    string? Email,
    string? FullName,
    string Kind,
    string? Locale,
    SignupLeadStatus Status,
    string? IpAddress,
    string? Country,
    string? City,
    string? Source,
    string? Medium,
    string? Campaign,
    string? ReferralCode,
    int Visits,
    DateTimeOffset FirstSeenAtUtc,
    DateTimeOffset LastSeenAtUtc,
    Guid? RegisteredUserId,
    DateTimeOffset? RegisteredAtUtc,
    bool Paid,
    int ContactCount,
    DateTimeOffset? LastContactedAtUtc,
    string? LastChannel,
    string? Note);

/// <summary>Összefoglaló statisztika a leadekről.</summary>
public sealed record SignupLeadStatsDto(
    int Total,
    int Open,
    int Contacted,
    int Registered,
    int Recovered,
    int Paid,
    int Dismissed,
    int Last7Days);

/// <summary>Manuális elérés bejegyzésének bemenete.</summary>
public sealed record ContactLeadInput(
    string Channel,
    string? Message,
    string? Subject = null);
