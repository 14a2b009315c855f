using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// 백오피스 어카운트 상세 — 어카운트 정체, catalog Subscription, 사업장, engagement 목록, 최근
/// 이메일 로그를 묶는다.
/// </summary>
public sealed record PlatformAccountDetailDto(
    PlatformAccountIdentityDto Account,
    AdminSubscriptionDto Subscription,
    IReadOnlyList<AccountBusinessDto> Businesses,
    AccountEngagementDto Engagement,
    IReadOnlyList<OutreachLogRowDto> RecentEmails,
    AccountAttributionDto? Attribution = null);

/// <summary>
/// 상세 화면 "방문 출처" 카드 레코드. 첫 도착(first-touch) 주체의 nullable 필드와 직전 도착(last-touch)
/// 주체의 nullable 필드를 한 쌍으로 묶는다.
/// </summary>
public sealed record AccountAttributionDto(
    string? FirstSource,
    string? FirstMedium,
    string? FirstCampaign,
    string? FirstContent,
    string? FirstTerm,
    string? FirstClickType,
    string? FirstReferrer,
    string? FirstLandingPage,
    DateTimeOffset? FirstSeenAtUtc,
    string? LastSource,
    string? LastMedium,
    string? LastCampaign,
    string? LastClickType,
    DateTimeOffset? LastSeenAtUtc);
