/*
 * Handles affiliate referral links: it creates each partner's code, ties a tenant to the partner
 * whose code it used, and records a commission when a referred tenant's invoice is paid. It also
 * totals those commissions for reports. Each write against _ownerDb follows one pattern: look for
 * an existing row, add a new one, and save. On DbUpdateException it clears the change tracker and
 * then either retries or re-reads the row by its key. Attribution has to come before accrual,
 * because accrual needs the tenant's TenantReferrer row and its AttributedAt. Every total is split
 * by status into per-currency dictionaries through Add.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Subscription;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Affiliate business logic: per-tenant code generation, referral attribution,
/// commission accrual on paid subscription invoices.
/// </summary>
public sealed partial class AffiliateService : IAffiliateService
{
    /// <summary>
    /// Number of new codes GetOrCreateLinkAsync tries before it throws; each failed save uses up
    /// one attempt.
    /// </summary>
    private const int MaxCodeRetries = 5;

    /// <summary>
    /// Returns the partner's first stored link if there is one; otherwise it creates a link with a
    /// generated code and saves it.
    /// </summary>
    public async Task<AffiliateLink> GetOrCreateLinkAsync(Guid partnerId, CancellationToken ct)
    {
        var existing = await _ownerDb.AffiliateLinks.FirstOrDefaultAsync(l => l.PartnerId == partnerId, ct);
        if (existing != null) return existing;

        for (var i = 0; i < MaxCodeRetries; i++)
        {
            // A new entity is built on each attempt, because the catch below clears the tracker
            // and that drops the previous attempt's link.
            var link = new AffiliateLink
            {
                PartnerId = partnerId,
                Code = RepCodeGenerator.Generate(),
            };
            _ownerDb.AffiliateLinks.Add(link);
            // ChangeTracker.Clear detaches every entity tracked by _ownerDb, not only this link,
            // so unsaved changes the caller staged on the same context are discarded too.
            try
            {
                await _ownerDb.SaveChangesAsync(ct);
                return link;
            }
            catch (DbUpdateException)
            {
                // Code collision; detach and retry with a fresh code.
                _ownerDb.ChangeTracker.Clear();
            }
        }
        // Reached only after MaxCodeRetries saves have all failed.
        throw new InvalidOperationException("Could not allocate a unique referral code.");
    }

    /// <summary>
    /// Returns null for a blank code, an unknown code, a code belonging to the tenant's own firm,
    /// or a tenant id with no Tenants row.
    /// </summary>
    public async Task<TenantReferrer?> TryAttributeAsync(Guid tenantId, string code, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Trims and upper-cases the code, then strips RepCodeGenerator.Prefix if it leads, so "
        // <prefix>abc " and "ABC" look up the same stored Code.
        var normalized = NormalizeCode(code);

        // Idempotent: a tenant only ever gets attributed once.
        var existing = await _ownerDb.TenantReferrers.FirstOrDefaultAsync(r => r.TenantId == tenantId, ct);
        // This check runs before the code is looked up, so an already-attributed tenant gets its
        // existing referrer back even when the code is different or invalid.
        if (existing != null) return existing;

        // Partner is loaded eagerly because the self-referral check reads
        // link.Partner.AccountingFirmTenantId.
        var link = await _ownerDb.AffiliateLinks
            .Include(l => l.Partner)
            .FirstOrDefaultAsync(l => l.Code == normalized, ct);
        if (link == null) return null;

        // No self-referral.
        if (link.Partner.AccountingFirmTenantId == tenantId) return null;

        // Tenant must exist (FK), so no point throwing later.
        var tenantExists = await _ownerDb.Tenants.AnyAsync(t => t.Id == tenantId, ct);
        if (!tenantExists) return null;

        var referrer = new TenantReferrer { TenantId = tenantId, PartnerId = link.PartnerId };
        _ownerDb.TenantReferrers.Add(referrer);
        try
        {
            await _ownerDb.SaveChangesAsync(ct);
            return referrer;
        }
        catch (DbUpdateException)
        {
            // After a failed save, returns whatever referrer row now exists for the tenant; this
            // is null if the failure had some other cause.
            _ownerDb.ChangeTracker.Clear();
            return await _ownerDb.TenantReferrers.FirstOrDefaultAsync(r => r.TenantId == tenantId, ct);
        }
    }

    /// <summary>
    /// Hooked from SubscriptionService's stripe.invoice.paid handling. Idempotent
    /// via the unique (StripeInvoiceId) index on AffiliateCommissions.
    ///
    /// Owner context — called from webhooks where the caller doesn't yet know the
    /// tenant of the invoice.
    /// </summary>
    public async Task<AffiliateCommission?> AccrueForInvoiceAsync(string stripeInvoiceId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(stripeInvoiceId)) return null;

        // Checked first so that a repeated paid-invoice event returns the stored commission
        // without recomputing the amount or the window.
        var existingCommission = await _ownerDb.AffiliateCommissions
            .FirstOrDefaultAsync(c => c.StripeInvoiceId == stripeInvoiceId, ct);
        if (existingCommission != null) return existingCommission;

        var invoice = await _ownerDb.Invoices
            .FirstOrDefaultAsync(i => i.StripeInvoiceId == stripeInvoiceId, ct);
        // The invoice must already be stored locally. If the webhook runs this before the Invoices
        // row is saved, nothing accrues.
        if (invoice == null) return null;

        var referrer = await _ownerDb.TenantReferrers
            .Include(r => r.Partner)
            .FirstOrDefaultAsync(r => r.TenantId == invoice.TenantId, ct);
        if (referrer == null) return null;
        // Commission accrues only for partners with Active status.
        if (referrer.Partner.Status != AffiliatePartnerStatus.Active) return null;

        // Skip accruals outside the commission window.
        var monthsSince = CalendarMonthsBetween(referrer.AttributedAt, invoice.PaidAt ?? DateTime.UtcNow);
        // Days are ignored, so with CommissionMonths = 12, differences 0 through 11 accrue and 12
        // does not. An invoice with no PaidAt is measured against the current UTC time.
        if (monthsSince < 0 || monthsSince >= referrer.Partner.CommissionMonths) return null;

        // Amount = invoice amount × basis points / 10000, rounded to 2 places with decimal.Round's
        // default banker's rounding. For example, 49.99 at 1500 bp gives 7.4985, which becomes
        // 7.50.
        var commission = new AffiliateCommission
        {
            PartnerId = referrer.PartnerId,
            TenantId = invoice.TenantId,
            StripeInvoiceId = stripeInvoiceId,
            Amount = decimal.Round(invoice.Amount * (referrer.Partner.CommissionBasisPoints / 10000m), 2),
            Currency = invoice.Currency,
            Status = AffiliateCommissionStatus.Accrued,
            AccruedAt = invoice.PaidAt ?? DateTime.UtcNow,
        };
        _ownerDb.AffiliateCommissions.Add(commission);
        try
        {
            await _ownerDb.SaveChangesAsync(ct);
            return commission;
        }
        catch (DbUpdateException)
        {
            // Same recovery as attribution: clear the tracker, then return the commission stored
            // for this invoice id, or null.
            _ownerDb.ChangeTracker.Clear();
            return await _ownerDb.AffiliateCommissions
                .FirstOrDefaultAsync(c => c.StripeInvoiceId == stripeInvoiceId, ct);
        }
    }

    /// <summary>
    /// Partners with no commission rows get no key. CommissionableCount counts every status except
    /// NonCommissionable.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, (int TotalCount, int CommissionableCount)>>
        GetCommissionableCountsByPartnerAsync(IReadOnlyList<Guid> partnerIds, CancellationToken ct)
    {
        var rows = await _ownerDb.AffiliateCommissions
            .Where(c => partnerIds.Contains(c.PartnerId))
            .GroupBy(c => c.PartnerId)
            .Select(g => new
            {
                PartnerId = g.Key,
                Total = g.Count(),
                Commissioned = g.Count(c => c.Status != AffiliateCommissionStatus.NonCommissionable),
            })
            .ToListAsync(ct);
        return rows.ToDictionary(r => r.PartnerId, r => (r.Total, r.Commissioned));
    }

    /// <summary>
    /// Cross-partner sums of commissions by status. The
    /// per-partner <see cref="GetCommissionTotalsAsync"/> still serves the
    /// detail page (one drawer load at a time); this exists for the admin
    /// dashboard which scans every partner.
    /// </summary>
    public async Task<AffiliateProgramKpis> GetProgramKpisAsync(CancellationToken ct)
    {
        // Grouping on a constant gives one group over all partners. FirstOrDefault yields null
        // when the table is empty, which the constructor below turns into zeros.
        var partnerRows = await _ownerDb.AffiliatePartners
            .AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new
            {
                TotalPartners = g.Count(),
                ActivePartners = g.Count(p => p.Status == AffiliatePartnerStatus.Active),
            })
            .FirstOrDefaultAsync(ct);

        // Loads every commission row and sums in memory. Statuses not named in the switch, such as
        // NonCommissionable, are left out of every bucket.
        var commissionRows = await _ownerDb.AffiliateCommissions
            .AsNoTracking()
            .Select(c => new { c.Status, c.Amount, c.Currency })
            .ToListAsync(ct);

        var totals = new AffiliateCommissionTotals();
        foreach (var row in commissionRows)
        {
            switch (row.Status)
            {
                case AffiliateCommissionStatus.Accrued: totals.Accrued = Add(totals.Accrued, row.Currency, row.Amount); break;
                case AffiliateCommissionStatus.Hold: totals.Hold = Add(totals.Hold, row.Currency, row.Amount); break;
                case AffiliateCommissionStatus.Issued: totals.IssuedNotPaid = Add(totals.IssuedNotPaid, row.Currency, row.Amount); break;
                case AffiliateCommissionStatus.Paid: totals.Paid = Add(totals.Paid, row.Currency, row.Amount); break;
                case AffiliateCommissionStatus.Reversed: totals.Clawed = Add(totals.Clawed, row.Currency, row.Amount); break;
            }
        }

        // 90-day filter is based on when the invoice paid (the trigger for the
        // commission) rather than when the tracker ran — that's the number
        // ops cares about ("how much have we already locked in for payout?").
        var since = DateTime.UtcNow.AddDays(-90);
        // AccruedAt is the invoice's PaidAt, or the accrual time when PaidAt was null.
        var recentRows = await _ownerDb.AffiliateCommissions
            .AsNoTracking()
            .Where(c => c.AccruedAt >= since)
            .Select(c => new { c.Status, c.Amount, c.Currency })
            .ToListAsync(ct);
        var recent = new AffiliateCommissionTotals();
        foreach (var row in recentRows)
        {
            switch (row.Status)
            {
                case AffiliateCommissionStatus.Accrued: recent.Accrued = Add(recent.Accrued, row.Currency, row.Amount); break;
                case AffiliateCommissionStatus.Hold: recent.Hold = Add(recent.Hold, row.Currency, row.Amount); break;
                case AffiliateCommissionStatus.Issued: recent.IssuedNotPaid = Add(recent.IssuedNotPaid, row.Currency, row.Amount); break;
                case AffiliateCommissionStatus.Paid: recent.Paid = Add(recent.Paid, row.Currency, row.Amount); break;
                case AffiliateCommissionStatus.Reversed: recent.Clawed = Add(recent.Clawed, row.Currency, row.Amount); break;
            }
        }

        return new AffiliateProgramKpis(
            TotalPartners: partnerRows?.TotalPartners ?? 0,
            ActivePartners: partnerRows?.ActivePartners ?? 0,
            Last90Days: recent,
            AllTime: totals);
    }

    /// <summary>
    /// Each requested id gets an entry, empty when it has no commissions. A repeated id in
    /// partnerIds makes ToDictionary throw ArgumentException.
    /// </summary>
    public async Task<IReadOnlyDictionary<Guid, AffiliateCommissionTotals>> GetCommissionTotalsForPartnersAsync(
        IReadOnlyList<Guid> partnerIds, CancellationToken ct)
    {
        var commissions = await _ownerDb.AffiliateCommissions
            .Where(c => partnerIds.Contains(c.PartnerId))
            .ToListAsync(ct);

        var result = partnerIds.ToDictionary(id => id, _ => new AffiliateCommissionTotals());
        foreach (var c in commissions)
        {
            // The query returns only rows whose PartnerId is in partnerIds, so this lookup always
            // finds an entry.
            var b = result[c.PartnerId];
            switch (c.Status)
            {
                case AffiliateCommissionStatus.Accrued: b.Accrued = Add(b.Accrued, c.Currency, c.Amount); break;
                case AffiliateCommissionStatus.Hold: b.Hold = Add(b.Hold, c.Currency, c.Amount); break;
                case AffiliateCommissionStatus.Issued: b.IssuedNotPaid = Add(b.IssuedNotPaid, c.Currency, c.Amount); break;
                case AffiliateCommissionStatus.Paid: b.Paid = Add(b.Paid, c.Currency, c.Amount); break;
                case AffiliateCommissionStatus.Reversed: b.Clawed = Add(b.Clawed, c.Currency, c.Amount); break;
            }
        }
        return result;
    }

    /// <summary>
    /// Sums in the database per status and currency, so each row already holds a group total before
    /// Add.
    /// </summary>
    public async Task<AffiliateCommissionTotals> GetCommissionTotalsAsync(Guid partnerId, CancellationToken ct)
    {
        var rows = await _ownerDb.AffiliateCommissions
            .Where(c => c.PartnerId == partnerId)
            .GroupBy(c => new { c.Status, c.Currency })
            .Select(g => new { g.Key.Status, Currency = g.Key.Currency, Total = g.Sum(c => c.Amount) })
            .ToListAsync(ct);

        var totals = new AffiliateCommissionTotals();
        foreach (var row in rows)
        {
            switch (row.Status)
            {
                case AffiliateCommissionStatus.Accrued: totals.Accrued = Add(totals.Accrued, row.Currency, row.Total); break;
                case AffiliateCommissionStatus.Hold: totals.Hold = Add(totals.Hold, row.Currency, row.Total); break;
                case AffiliateCommissionStatus.Issued: totals.IssuedNotPaid = Add(totals.IssuedNotPaid, row.Currency, row.Total); break;
                case AffiliateCommissionStatus.Paid: totals.Paid = Add(totals.Paid, row.Currency, row.Total); break;
                case AffiliateCommissionStatus.Reversed: totals.Clawed = Add(totals.Clawed, row.Currency, row.Total); break;
            }
        }
        return totals;
    }

    /// <summary>
    /// Mutates and returns the same dictionary. An absent currency starts at 0, so adding 2.5 USD
    /// to {USD: 10} gives 12.5, and adding EUR gives a new EUR entry.
    /// </summary>
    private static Dictionary<string, decimal> Add(Dictionary<string, decimal> map, string currency, decimal amount)
    {
        map[currency] = map.GetValueOrDefault(currency) + amount;
        return map;
    }

    private static string NormalizeCode(string input)
    {
        var trimmed = input.Trim().ToUpperInvariant();
        return trimmed.StartsWith(RepCodeGenerator.Prefix)
            ? trimmed[RepCodeGenerator.Prefix.Length..]
            : trimmed;
    }

    /// <summary>
    /// Dec of one year to Jan of the next gives 12 + (1 − 12) = 1. A date on the 31st of a month
    /// and the 1st of the next month also gives 1.
    /// </summary>
    private static int CalendarMonthsBetween(DateTime start, DateTime end)
    {
        // Monthly difference, ignoring days. Negative if `end` < `start`.
        return ((end.Year - start.Year) * 12) + (end.Month - start.Month);
    }
}
