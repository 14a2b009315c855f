namespace BusinessPlatform.Infrastructure.Services;

using System.Text.Json.Serialization;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;

/// <summary>
/// One account's engagement signal — the raw facts classified against
/// <see cref="OutreachCatalog.StageOf"/>: counts, subscription status (incl. trial end),
/// period start, first-sale day and sales figures. Read-only.
/// </summary>
internal sealed record AccountSignal(
    Guid OwnerUserId,
    string Email, string Name, string Phone,
    Guid? BusinessId, string? BusinessName,
    int Businesses, int Products, int SalesDocs, int SalesDocs30d,
    SubscriptionStatus? SubStatus,
    DateTimeOffset? TrialEndUtc,
    DateTimeOffset SignedUpAtUtc,
    DateTimeOffset? PeriodStartUtc = null,
    DateOnly? FirstSaleOn = null,
    decimal SoldYesterday = 0m,
    bool OffCloud = false,
    decimal SalesTotal = 0m,
    DateTimeOffset? LastActivityAt = null)
{
    /// <summary>Headline stage bucket from the outreach catalog.</summary>
    [JsonIgnore]
    public string Stage => OutreachCatalog.StageOf(Businesses > 0, Products, SalesDocs, SalesDocs30d);
}
