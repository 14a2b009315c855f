/*
 * Serves platform-admin views of subscriptions and announcement broadcasts, reading across tenants
 * with query filters bypassed and no change tracking. The paged subscription list narrows rows
 * filter by filter, joins owner profile and plan, pages the result and hands the projected SubRow
 * records to MapRowsAsync, which the single-subscription lookup also uses. The announcement
 * summary pairs recent broadcasts with per-broadcast read counts to derive a read percentage.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Audit;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Platform-admin operations over the cross-tenant <see cref="AppDbContext"/>.</summary>
public sealed partial class PlatformAdminService : IPlatformAdminService
{
    public async Task<PagedResult<AdminSubscriptionDto>> GetSubscriptionsAsync(
        AdminSubscriptionFilter filter, PageRequest page, CancellationToken ct)
    {
        // An explicit empty plan id can match no plan, so an empty page is returned before any
        // query runs.
        if (filter.PlanId is { } planId && planId == Guid.Empty)
        {
            return PagedResult<AdminSubscriptionDto>.Empty(page);
        }

        var status = BillingRules.Normalize(filter.Status);
        // A null result leaves the search unrestricted, while an empty list means the search
        // matched no account, so the page is empty.
        var matchedAccountIds = await FindMatchingAccountIdsAsync(filter.Search, ct);
        if (matchedAccountIds is not null && matchedAccountIds.Count == 0)
        {
            return PagedResult<AdminSubscriptionDto>.Empty(page);
        }

        // Keeps only subscriptions whose owner has a non-deleted profile; imported profiles are
        // dropped unless IncludeImported is set.
        var rows = _db.Subscriptions.IgnoreQueryFilters().AsNoTracking()
            .Where(s => _db.AccountProfiles.AsNoTracking().Any(a =>
                a.UserId == s.UserId && !a.IsDeleted && (filter.IncludeImported || !a.IsImported)));

        if (status is not null)
        {
            rows = rows.Where(s => s.Status == status);
        }

        if (filter.PlanId is { } pid)
        {
            rows = rows.Where(s => s.PlanId == pid);
        }

        // ShowUnassigned takes precedence, so PartnerId is ignored whenever it is set.
        if (filter.ShowUnassigned)
        {
            rows = rows.Where(s => s.PartnerId == null);
        }
        else if (filter.PartnerId is { } partnerId)
        {
            rows = rows.Where(s => s.PartnerId == partnerId);
        }

        if (matchedAccountIds is not null)
        {
            var ids = matchedAccountIds;
            rows = rows.Where(s => ids.Contains(s.UserId));
        }

        var now = DateTimeOffset.UtcNow;
        // Queue windows use a seven-day horizon: ExpiringSoon keeps active subscriptions ending
        // between now and seven days ahead, while DueForRenewal has no lower bound and so also
        // keeps auto-renewing subscriptions whose period already ended.
        var soon = now.AddDays(7);
        rows = filter.QueueFilter switch
        {
            SubscriptionQueueFilter.ActiveNow => rows.Where(s => s.Status == BillingRules.Active && s.CurrentPeriodEnd >= now),
            SubscriptionQueueFilter.ExpiringSoon => rows.Where(s => s.Status == BillingRules.Active && s.CurrentPeriodEnd >= now && s.CurrentPeriodEnd <= soon),
            SubscriptionQueueFilter.DueForRenewal => rows.Where(s => s.AutoRenew && s.CurrentPeriodEnd <= soon),
            SubscriptionQueueFilter.NeedsReview => rows.Where(s => s.Status == BillingRules.PendingPayment
                || s.Status == BillingRules.PendingSetup || s.Status == BillingRules.PastDue),
            SubscriptionQueueFilter.Expired => rows.Where(s => s.Status == BillingRules.Cancelled || s.CurrentPeriodEnd < now),
            _ => rows,
        };

        var joined = from s in rows
                     join a in _db.AccountProfiles.IgnoreQueryFilters().AsNoTracking() on s.UserId equals a.UserId
                     join p in _db.Plans.IgnoreQueryFilters().AsNoTracking() on s.PlanId equals p.Id
                     select new { s, p, a };

        // The total is counted over the full filtered join before Skip and Take, so it reflects
        // every matching row.
        var total = await joined.CountAsync(ct);
        // Page is one-based: page 3 with a page size of 20 skips 40 rows.
        var skip = (page.Page - 1) * page.PageSize;
        var results = await joined
            .OrderBy(x => x.s.Status == BillingRules.PendingPayment
                || x.s.Status == BillingRules.PendingSetup || x.s.Status == BillingRules.PastDue ? 0 : 1)
            .ThenBy(x => x.s.CurrentPeriodEnd)
            .Skip(skip).Take(page.PageSize)
            .Select(x => new SubRow(
                x.s.Id, x.s.UserId, x.a.LegalName ?? "", x.s.PlanId, x.p.Name, x.s.Status,
                x.s.AutoRenew, x.s.CurrentPeriodEnd, x.s.Processor, x.s.ProcessorReference,
                x.s.FailedPaymentCount, x.s.PastDueSinceUtc))
            .ToListAsync(ct);

        var items = await MapRowsAsync(results, ct);
        return new PagedResult<AdminSubscriptionDto>(items, total, page.Page, page.PageSize);
    }

    public async Task<AdminSubscriptionDto> GetSubscriptionAsync(Guid ownerUserId, CancellationToken ct)
    {
        // Inner joins to profile and plan mean a subscription whose profile or plan row is missing
        // yields null and leads to the exception below.
        var row = await _db.Subscriptions.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.UserId == ownerUserId)
            .Join(_db.AccountProfiles.IgnoreQueryFilters().AsNoTracking(),
                s => s.UserId, a => a.UserId, (s, a) => new { s, a })
            .Join(_db.Plans.IgnoreQueryFilters().AsNoTracking(),
                x => x.s.PlanId, p => p.Id,
                (x, p) => new SubRow(x.s.Id, x.s.UserId, x.a.LegalName ?? "", x.s.PlanId, p.Name,
                    x.s.Status, x.s.AutoRenew, x.s.CurrentPeriodEnd,
                    x.s.Processor, x.s.ProcessorReference, x.s.FailedPaymentCount, x.s.PastDueSinceUtc))
            .FirstOrDefaultAsync(ct);

        if (row is null)
        {
            throw new ArgumentException($"No subscription for account {ownerUserId}.");
        }

        // The single row is wrapped in a one-element list so the same mapping as the paged list
        // applies.
        var mapped = await MapRowsAsync([row], ct);
        return mapped[0];
    }

    public async Task<IReadOnlyList<AnnouncementSummaryDto>> GetRecentAnnouncementsAsync(
        int take, CancellationToken ct)
    {
        // Most-recent broadcasts, newest first.
        var broadcasts = await _db.AnnouncementBroadcasts.AsNoTracking()
            .OrderByDescending(b => b.SentAtUtc)
            .Take(Math.Clamp(take, 1, SearchMatchLimit))
            .ToListAsync(ct);

        if (broadcasts.Count == 0)
        {
            return [];
        }

        // Read counts in one grouped query over just these broadcasts' read rows.
        var ids = broadcasts.Select(b => b.Id).ToList();
        // Only notifications with a read time count, grouped by broadcast id into a dictionary.
        var readCounts = await _db.UserNotifications.IgnoreQueryFilters().AsNoTracking()
            .Where(n => n.BroadcastId != null && ids.Contains(n.BroadcastId.Value) && n.ReadAtUtc != null)
            .GroupBy(n => n.BroadcastId!.Value)
            .Select(g => new { BroadcastId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(g => g.BroadcastId, g => g.Count, ct);

        return broadcasts.Select(b => new AnnouncementSummaryDto(
            b.Id, b.Title, b.Body, b.Severity, b.ActionUrl, b.ImageDocumentId, b.TargetPlanId,
            b.Processors, b.SentAtUtc, b.RecipientCount,
            b.RecipientCount == 0 ? 0m : decimal.Round(100m * readCounts.GetValueOrDefault(b.Id) / b.RecipientCount, 1),
            d => $"/v1/document-attachments/{d}/content")).ToList();
    }
}
