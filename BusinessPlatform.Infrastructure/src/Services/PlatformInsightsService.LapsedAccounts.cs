/*
 * Enriches a list of lapsed subscriptions with contact, plan and activity details. Owner and plan
 * ids are deduplicated, then profiles, directory names and emails, plan names and last-active
 * times are each fetched in one batch and keyed by id. Each input row is then mapped, in order, to
 * a DTO, with missing lookups becoming null or empty strings.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;

using Microsoft.EntityFrameworkCore;

using Npgsql;


namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformInsightsService : IPlatformInsightsService
{
    public async Task<IReadOnlyList<LapsedAccountDto>> ListLapsedAccountsAsync(
        IReadOnlyList<(Guid OwnerUserId, Guid PlanId, BillingCycle Interval, decimal AmountMinor, DateTimeOffset PeriodEndUtc, DateTimeOffset? CancelledAt)> lapsed,
        CancellationToken ct)
    {
        // Returns early so that no queries or directory calls run for an empty input.
        if (lapsed.Count == 0) return Array.Empty<LapsedAccountDto>();

        var ownerIds = lapsed.Select(l => l.OwnerUserId).Distinct().ToList();
        var planIds = lapsed.Select(l => l.PlanId).Distinct().ToList();

        var profiles = await _db.AccountProfiles.AsNoTracking()
            .Where(p => ownerIds.Contains(p.UserId))
            .Select(p => new { p.UserId, p.Email, p.FullName, p.Phone })
            .ToDictionaryAsync(p => p.UserId, ct);

        // Directory lookups cover only owners that have a profile, so an owner without one gets an
        // empty email and a null name.
        var existing = ownerIds.Where(profiles.ContainsKey).ToList();
        var names = existing.Count == 0 ? new Dictionary<Guid, string?>() : await _directory.GetDisplayNamesAsync(existing, ct);
        var emails = existing.Count == 0 ? new Dictionary<Guid, string?>() : await _directory.GetEmailsAsync(existing, ct);
        var planNames = await _db.Plans.AsNoTracking()
            .Where(p => planIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var lastActive = await _db.UserLastActive.AsNoTracking()
            .Where(x => ownerIds.Contains(x.UserId))
            .ToDictionaryAsync(x => x.UserId, x => x.LastActiveAtUtc, ct);

        return lapsed.Select(l =>
        {
            profiles.TryGetValue(l.OwnerUserId, out var p);
            names.TryGetValue(l.OwnerUserId, out var displayName);
            emails.TryGetValue(l.OwnerUserId, out var userEmail);
            // A non-blank profile email wins; otherwise the directory email is used, else an empty
            // string.
            var email = !string.IsNullOrWhiteSpace(p?.Email) ? p!.Email! : (userEmail ?? string.Empty);
            planNames.TryGetValue(l.PlanId, out var planName);
            lastActive.TryGetValue(l.OwnerUserId, out var lastActiveAt);
            // A missing last-active entry comes back from TryGetValue as default and is reported
            // as null.
            return new LapsedAccountDto(
                l.OwnerUserId, email, string.IsNullOrWhiteSpace(displayName) ? null : displayName,
                p?.Phone, planName ?? string.Empty, l.Interval, l.AmountMinor,
                l.PeriodEndUtc, l.CancelledAt, lastActiveAt == default ? null : lastActiveAt);
        }).ToList();
    }
}
