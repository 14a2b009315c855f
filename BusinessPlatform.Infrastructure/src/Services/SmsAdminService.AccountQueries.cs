/*
 * Read-only admin queries for SMS accounts. Every query skips EF Core global filters and tracks
 * nothing, so it can see businesses and employees in any tenant. Usage ranks businesses by SMS
 * credits logged since a given time. Account lookups join each business to its tenant, then add an
 * employee count and a label built from the default SMS setting. The phone search lists one
 * business's staff.
 */
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SmsAdminService(
    ApplicationDbContext db,
    IClock clock,
    DefaultSmsGatewayService defaultSms,
    ISmsGatewayService gateway) : ISmsAdminService
{
    /// <summary>
    /// Returns at most ten businesses, ordered by summed credits from SMS log rows created at or
    /// after from, each with its message count and its count of failed rows.
    /// </summary>
    public async Task<IReadOnlyList<SmsAccountUsageDto>> GetAccountUsageAsync(DateTimeOffset from, CancellationToken ct)
    {
        var rows = await db.NotificationLogs.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.Channel == NotificationChannel.Sms && l.CreatedAtUtc >= from)
            .GroupBy(l => l.BusinessId)
            .Select(g => new
            {
                BusinessId = g.Key,
                Messages = g.Count(),
                Credits = g.Sum(x => x.Credits),
                Failed = g.Count(x => x.Status == NotificationStatus.Failed),
            })
            .OrderByDescending(x => x.Credits)
            .Take(10)
            .ToListAsync(ct);

        // Returning here means the name lookup never runs with an empty id list.
        if (rows.Count == 0) return Array.Empty<SmsAccountUsageDto>();

        var ids = rows.Select(r => r.BusinessId).ToList();
        var names = await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => ids.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // A business with no matching Businesses row is shown by its Guid string, so every usage
        // row is kept.
        return rows.Select(r => new SmsAccountUsageDto(
            r.BusinessId, names.TryGetValue(r.BusinessId, out var n) ? n : r.BusinessId.ToString(),
            r.Messages, r.Credits, r.Failed)).ToList();
    }

    /// <summary>
    /// The query and the compared fields all pass through TurkishText.Fold, so matching compares
    /// folded forms. A hit on the business name, tenant code or tenant display name counts, and at
    /// most 25 matches are returned, sorted by business name.
    /// </summary>
    public async Task<IReadOnlyList<SmsAccountMatchDto>> QueryAccountsAsync(string query, CancellationToken ct)
    {
        var norm = TurkishText.Fold(query.Trim());
        var rows = await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Join(db.Tenants.AsNoTracking(), b => b.TenantId, t => t.Id, (b, t) => new { b, t })
            .Where(x => TurkishText.Fold(x.b.Name).Contains(norm)
                || TurkishText.Fold(x.t.Code).Contains(norm)
                || (x.t.DisplayName != null && TurkishText.Fold(x.t.DisplayName).Contains(norm)))
            .OrderBy(x => x.b.Name).Take(25)
            .Select(x => new { x.b.Id, x.b.Name, x.t.Code, x.t.DisplayName, x.b.IsSuspended, x.b.SmsCreditOverride })
            .ToListAsync(ct);

        var ids = rows.Select(r => r.Id).ToList();
        // Employee counts come from one grouped query. A business with no employees has no entry
        // and gets 0 below.
        var counts = ids.Count == 0 ? new Dictionary<Guid, int>() : (await db.Employees.IgnoreQueryFilters().AsNoTracking()
            .Where(e => ids.Contains(e.BusinessId))
            .GroupBy(e => e.BusinessId)
            .Select(g => new { Id = g.Key, C = g.Count() })
            .ToListAsync(ct)).ToDictionary(x => x.Id, x => x.C);

        var defT = defaultSms.Get();
        // The display name falls back to the business name when the tenant has no DisplayName. If
        // Get returns 5, the label is "5 Kredi"; if it returns 0 or less, the fixed default text
        // is used.
        return rows.Select(r => new SmsAccountMatchDto(
            r.Id, r.Code, r.DisplayName ?? r.Name,
            counts.TryGetValue(r.Id, out var c) ? c : 0,
            r.IsSuspended, r.SmsCreditOverride,
            defT > 0 ? $"{defT} Kredi" : "Sınırsız (varsayılan)")).ToList();
    }

    public async Task<SmsAccountMatchDto?> GetAccountByBusinessIdAsync(Guid businessId, CancellationToken ct)
    {
        var r = await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Join(db.Tenants.AsNoTracking(), b => b.TenantId, t => t.Id, (b, t) => new { b, t })
            .Where(x => x.b.Id == businessId)
            .Select(x => new { x.b.Id, x.b.Name, x.t.Code, x.t.DisplayName, x.b.IsSuspended, x.b.SmsCreditOverride })
            .FirstOrDefaultAsync(ct);
        // An unknown business id, or one whose tenant row is not found by the join, returns null.
        if (r is null) return null;

        var count = await db.Employees.IgnoreQueryFilters().AsNoTracking()
            .CountAsync(e => e.BusinessId == businessId, ct);
        var defT = defaultSms.Get();
        return new SmsAccountMatchDto(
            r.Id, r.Code, r.DisplayName ?? r.Name, count, r.IsSuspended, r.SmsCreditOverride,
            defT > 0 ? $"{defT} Kredi" : "Sınırsız (varsayılan)");
    }

    public async Task<IReadOnlyList<SmsEmployeePhoneDto>> GetEmployeePhonesAsync(Guid businessId, string? query, CancellationToken ct)
    {
        var q = db.Employees.IgnoreQueryFilters().AsNoTracking().Where(e => e.BusinessId == businessId);
        // A null or whitespace query leaves the list unfiltered.
        var norm = string.IsNullOrWhiteSpace(query) ? null : TurkishText.Fold(query.Trim());
        // The folded query is also matched as a substring of the raw PrimaryPhone, so digit
        // fragments match phone numbers.
        if (norm != null)
            q = q.Where(e => TurkishText.Fold(e.FirstName).Contains(norm)
                          || TurkishText.Fold(e.LastName).Contains(norm)
                          || (e.PrimaryPhone != null && e.PrimaryPhone.Contains(norm)));

        // Sorted by last name, then first name, and capped at 200 rows. The name is "First Last"
        // with a single space.
        return await q.OrderBy(e => e.LastName).ThenBy(e => e.FirstName).Take(200)
            .Select(e => new SmsEmployeePhoneDto(e.Id, e.FirstName + " " + e.LastName, e.PrimaryPhone))
            .ToListAsync(ct);
    }
}
