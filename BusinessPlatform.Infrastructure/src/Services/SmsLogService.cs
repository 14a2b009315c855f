/*
 * Builds one page of recent SMS log entries with per-source totals. ListAsync narrows the log by
 * age, owner and search text, takes the source statistics, then applies the source and failure
 * filters, counts and pages the rows. Owner and business names are fetched only for the rows on
 * the page, and each destination number passes through Mask.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Read-only view over <see cref="SmsLog"/>.
///
/// <para>The destination number is masked in the response; the raw value stays in the DB.</para>
/// </summary>
public sealed class SmsLogService : ISmsLogService
{
    private AppDbContext db;
    private IUserDirectory directory;

    public SmsLogService(AppDbContext db, IUserDirectory directory)
    {
        this.db = db;
        this.directory = directory;
    }

    public async Task<SmsLogPageDto> ListAsync(SmsLogQuery query, CancellationToken ct)
    {
        // Out-of-range windows are clamped rather than rejected: 0 days becomes 1 and 365 becomes
        // 180.
        int days = Math.Clamp(query.Days, 1, 180);
        DateTimeOffset since = DateTimeOffset.UtcNow.AddDays(-days);
        // Page size is clamped to 1–100 before it reaches PageRequest; the other optional
        // arguments are passed as null.
        PageRequest page = new PageRequest(query.Page, Math.Clamp(query.PageSize, 1, 100), null, null, null, null, null, null, null);

        IQueryable<SmsLog> q = db.SmsLogs.AsNoTracking().Where(l => l.CreatedAtUtc >= since);

        Guid? owner = query.OwnerUserId;
        if (owner.HasValue)
            q = q.Where(l => l.OwnerUserId == owner);

        string? raw = query.Search?.Trim();
        if (!string.IsNullOrEmpty(raw))
        {
            // A search that normalizes to a valid mobile number is compared by exact equality with
            // ToPhone, so only rows stored in that normalized form match.
            string? msisdn = Msisdn.Normalize(raw!, "880");
            if (msisdn is not null && Msisdn.IsValidBdMobile(msisdn))
            {
                q = q.Where(l => l.ToPhone == msisdn);
            }
            else if (raw!.Count(char.IsDigit) * 2 >= raw.Length)
            {
                // Digit-heavy search that is not a valid phone number: match nothing rather than
                // falling through to the name lookup.
                q = q.Where(_ => false);
            }
            else
            {
                // Reached only when fewer than half the characters are digits: "abc1" (2 < 4) is
                // looked up by name, while "ab12" (4 >= 4) matches nothing. Logs without an owner
                // never match a name search.
                IReadOnlyList<Guid> ids = await directory.SearchUserIdsAsync(raw!, 50, ct);
                q = q.Where(l => l.OwnerUserId != null && ids.Contains(l.OwnerUserId.Value));
            }
        }

        // The statistics are taken before the Source and Failed filters, so they cover every
        // source and both outcomes within the date, owner and search filters.
        var grouped = q.GroupBy(l => l.Source);
        List<SmsLogSourceStatDto> bySource = await grouped.Select(g => new SmsLogSourceStatDto(
            g.Key,
            g.Count(),
            g.Sum(l => l.Segments),
            g.Count(l => !l.Success))).ToListAsync(ct);

        SmsLogSource? source = query.Source;
        if (source.HasValue)
            q = q.Where(l => l.Source == source.Value);
        bool? failed = query.Failed;
        if (failed.HasValue)
            q = q.Where(l => l.Success != failed.Value);

        int total = await q.CountAsync(ct);
        // Id breaks ties between rows with equal timestamps, so page boundaries stay stable.
        List<SmsLog> rows = await q.OrderByDescending(l => l.CreatedAtUtc).ThenByDescending(l => l.Id).Skip(page.Skip).Take(page.NormalizedSize).ToListAsync(ct);

        List<Guid> ownerIds = rows.Where(r => r.OwnerUserId.HasValue).Select(r => r.OwnerUserId!.Value).Distinct().ToList();
        IReadOnlyDictionary<Guid, string> names = ownerIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await directory.GetDisplayNamesAsync(ownerIds, ct);

        List<Guid> shopIds = rows.Where(r => r.BusinessId.HasValue).Select(r => r.BusinessId!.Value).Distinct().ToList();
        // IgnoreQueryFilters bypasses the context's global query filters, so a business is still
        // named when such a filter would hide it. An owner or business with no name found gets a
        // null name.
        Dictionary<Guid, string> shops = shopIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Businesses.IgnoreQueryFilters().AsNoTracking().Where(b => shopIds.Contains(b.Id)).ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        List<SmsLogRowDto> items = rows.Select(r => new SmsLogRowDto(
            r.Id, r.CreatedAtUtc, r.Source,
            r.OwnerUserId, r.OwnerUserId is null ? null : names.GetValueOrDefault(r.OwnerUserId.Value),
            r.BusinessId, r.BusinessId is null ? null : shops.GetValueOrDefault(r.BusinessId.Value),
            Mask(r.ToPhone), r.Body, r.Segments, r.Success, r.Error, r.ErrorCode)).ToList();

        return new SmsLogPageDto(new PagedResult<SmsLogRowDto>(items, total, page.Page, page.NormalizedSize), bySource, days);
    }

    /// <summary>
    /// Keeps everything except the last six characters, replaces the next three with <c>•••</c>
    /// and keeps the last three. Values of 7 characters or fewer are returned unchanged.
    /// </summary>
    private static string Mask(string phone)
    {
        // For example, 8801712345678 (13 characters) becomes 8801712•••678.
        return phone.Length <= 7 ? phone : phone[..^6] + "•••" + phone[^3..];
    }
}
