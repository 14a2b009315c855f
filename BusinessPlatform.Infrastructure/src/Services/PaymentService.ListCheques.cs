/*
 * Lists one page of cheque payments in a single status, within the caller's branch, optionally for
 * one party, matching search terms and a cheque-date range. The filtered query is counted first,
 * then sorted, paged and left-joined to financial accounts. Party names are looked up afterwards
 * for just that page, and each row becomes a ChequeDto carrying how many days remain until its
 * cheque date.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    public async Task<PagedResult<ChequeDto>> ListChequesAsync(PageRequest page, Guid? partyId, CancellationToken ct)
    {
        var access = await _branch.GetAsync(ct);
        var branch = access.FilterBranchId;
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        // Any filter other than cleared or bounced, including none, lists pending cheques; the
        // match ignores case and surrounding spaces.
        var status = page.Filter?.Trim().ToLowerInvariant() switch
        {
            "cleared" => ChequeStatus.Cleared,
            "bounced" => ChequeStatus.Bounced,
            _ => ChequeStatus.Pending,
        };

        // A null branch filter leaves payments from every branch visible.
        var query = _db.Payments.AsNoTracking()
            .Where(p => p.ChequeStatus == status &&
                        (branch == null || p.BranchId == branch));

        // Cancelled payments are excluded only from the pending list.
        if (status == ChequeStatus.Pending)
            query = query.Where(p => p.Status != DocumentStatus.Cancelled);

        if (partyId.HasValue)
        {
            var pid = partyId.Value;
            query = query.Where(p => p.PartyId == pid);
        }

        if (!string.IsNullOrWhiteSpace(page.Search))
        {
            // Each term adds its own Where, so a row must match every term. One term may match the
            // payment number, cheque number, bank or party name, with backslash as the escape
            // character.
            foreach (var pat in SearchTerms.Patterns(page.Search))
            {
                query = query.Where(p =>
                    EF.Functions.ILike(p.Number, pat, @"\") ||
                    (p.ChequeNo != null && EF.Functions.ILike(p.ChequeNo, pat, @"\")) ||
                    (p.ChequeBank != null && EF.Functions.ILike(p.ChequeBank, pat, @"\")) ||
                    _db.Parties.Any(pt => pt.Id == p.PartyId && EF.Functions.ILike(pt.Name, pat, @"\")));
            }
        }

        if (page.From is { } from) query = query.Where(p => p.ChequeDate >= from);
        if (page.To is { } to) query = query.Where(p => p.ChequeDate <= to);

        // The count is taken before sorting and paging, so the total covers every match.
        var total = await query.CountAsync(ct);
        var sorted = SortMap.For<Payment>(query)
            .Add("chequeDate", p => p.ChequeDate)
            .Add("amount", p => p.Amount)
            .Add("number", p => p.Number)
            .Apply(query, page.Sort);

        // When no known sort key is given, pending cheques come earliest due first and the others
        // most recently settled first. Number breaks ties so pages stay stable. GroupJoin with
        // DefaultIfEmpty acts as a left join, so a payment with no account gets a null
        // AccountName.
        var rows = await (sorted ?? (status == ChequeStatus.Pending ? query.OrderBy(p => p.ChequeDate) : query.OrderByDescending(p => p.ChequeSettledOn)))
            .ThenBy(p => p.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .GroupJoin(
                _db.FinancialAccounts.AsNoTracking(),
                p => p.FinancialAccountId, fa => fa.Id, (p, faj) => new { p, faj })
            .SelectMany(h => h.faj.DefaultIfEmpty(), (h, fa) => new
            {
                h.p.Id, h.p.Number, h.p.Direction, h.p.PartyId, h.p.FinancialAccountId, AccountName = fa != null ? fa.Name : null,
                h.p.Amount, h.p.Date, h.p.ChequeNo, h.p.ChequeBank, h.p.ChequeDate, h.p.ChequeSettledOn,
                h.p.Status, h.p.ChequeBounceCharge, h.p.ChequeStatus,
            })
            .ToListAsync(ct);

        // Names are fetched in one call, only for the rows on this page.
        var names = await ResolvePartyNamesAsync(rows.Select(r => r.PartyId), ct);
        // A missing cheque date falls back to the payment date. A cheque dated 10 days after today
        // gets 10, and one dated 3 days before gets -3.
        var dtos = rows.Select(r => new ChequeDto(
            r.Id, r.Number, r.Direction,
            r.PartyId, r.PartyId == null ? null : names.GetValueOrDefault(r.PartyId!.Value),
            r.FinancialAccountId, r.AccountName, r.Amount, r.Date, r.ChequeNo, r.ChequeBank, r.ChequeDate ?? r.Date,
            r.ChequeStatus ?? ChequeStatus.Pending, r.ChequeSettledOn, (r.ChequeDate ?? r.Date).DayNumber - today.DayNumber,
            r.Status, r.ChequeBounceCharge)).ToList();
        return new PagedResult<ChequeDto>(dtos, total, page.NormalizedPage, page.NormalizedSize);
    }
}
