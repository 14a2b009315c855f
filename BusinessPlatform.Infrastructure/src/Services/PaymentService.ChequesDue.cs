/*
 * Counts and totals pending cheques whose cheque date is today or earlier, optionally limited to
 * the caller's branch, and splits them into due-today and overdue. The database groups on the date
 * test, so at most two rows come back, and these are mapped into the result with zeros for any
 * missing group.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <inheritdoc />
public sealed partial class PaymentService : BusinessPlatform.Application.Finance.IPaymentService
{
    public async Task<ChequeDueDto> ChequesDueAsync(CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        // A null branch id turns the branch condition off, so cheques from every branch are
        // counted.
        var branch = access.FilterBranchId;
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        // Portföyde olup vadesi bugün olan ya da geçmiş çekler; toplamlar DB'de hesaplanır.
        var due     = _db.Payments.AsNoTracking()
            .Where(p => p.ChequeStatus == ChequeStatus.Pending && (int)p.Status != 9
                        && p.ChequeDate <= today && (branch == null || p.BranchId == branch));
        // The group key is true for today's cheques and false for earlier ones, since the filter
        // already drops later dates.
        var grouped = await due.GroupBy(p => p.ChequeDate == today)
            .Select(g => new { DueToday = g.Key, Count = g.Count(), Total = g.Sum(p => p.Amount) })
            .ToListAsync(ct);

        // A group that has no cheques returns no row. For example, three overdue cheques give only
        // a false-keyed row, so the due-today figures fall back to 0.
        var dueToday = grouped.FirstOrDefault(r => r.DueToday);
        var overdue  = grouped.FirstOrDefault(r => !r.DueToday);
        return new ChequeDueDto(dueToday?.Count ?? 0, dueToday?.Total ?? 0,
                                overdue?.Count  ?? 0, overdue?.Total  ?? 0);
    }
}
