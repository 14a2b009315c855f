/*
 * Returns one page of payments for the current branch context, filtered by branch, by the van's
 * cash account when a van is set, by direction, search text and date range, then sorted, paged and
 * joined to account names. The total is counted before ordering and paging, so it covers every
 * matching payment rather than just this page. Party names and links to replaced or replacing
 * payments are looked up after the page loads, and each projected row is then mapped to a DTO.
 */
using System.Linq;
using System.Linq.Expressions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    public Task<PagedResult<PaymentDto>> ListAsync(PageRequest page, PaymentDirection? direction, CancellationToken ct) =>
        SearchAsync(page, direction, null, ct);

    public async Task<PagedResult<PaymentDto>> SearchAsync(PageRequest page, PaymentDirection? direction = null, Guid? cashAccountId = null, CancellationToken ct = default)
    {
        var branch = await _branch.GetAsync(ct);
        var vs = branch.Van;

        // A null FilterBranchId lets payments from every branch through.
        var q = _db.Payments.AsNoTracking().Where(p => branch.FilterBranchId == null || p.BranchId == branch.FilterBranchId);
        // A van with no cash account is compared against Guid.Empty, so the van filter is still
        // applied instead of being skipped.
        if (vs is not null) { var accId = vs.CashAccountId ?? Guid.Empty; q = q.Where(p => p.FinancialAccountId == accId); }
        if (direction is { } d) q = q.Where(p => p.Direction == d);
        // Each pattern adds its own Where, so every term must match somewhere in the number, the
        // reference or the party name, with backslash as the LIKE escape character.
        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search))
                q = q.Where(p => EF.Functions.ILike(p.Number, pat, "\\")
                              || (p.Reference != null && EF.Functions.ILike(p.Reference, pat, "\\"))
                              || _db.Parties.Any(pt => pt.Id == p.PartyId && EF.Functions.ILike(pt.Name, pat, "\\")));
        if (page.From is { } f) q = q.Where(p => p.Date >= f);
        if (page.To is { } to2) q = q.Where(p => p.Date <= to2);
        var total = await q.CountAsync(ct);
        // Apply returns null for an unknown sort key, which falls back to newest date first; a
        // known key gets date descending as its tie-break.
        var ordered = SortMap.For(q)
            .Add("date", p => p.Date)
            .Add("number", p => p.Number)
            .Add("amount", p => p.Amount)
            .Apply(q, page.Sort)?.ThenByDescending(p => p.Date)
            ?? q.OrderByDescending(p => p.Date);
        // Number descending is the last tie-break so pages stay stable. Paging runs before the
        // left join, and a payment with no matching account keeps a null AccountName.
        var items = await ordered
            .ThenByDescending(p => p.Number)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .GroupJoin(_db.FinancialAccounts.AsNoTracking(), p => p.FinancialAccountId, fa => fa.Id, (p, faj) => new { p, faj })
            .SelectMany(h => h.faj.DefaultIfEmpty(),
                (h, fa) => new ProjRow(
                    h.p.Id, h.p.Number, h.p.Direction, h.p.PartyId, h.p.FinancialAccountId, h.p.Method, h.p.Date,
                    h.p.Amount, h.p.AllocatedAmount, h.p.Reference, h.p.CreatedAtUtc, fa == null ? null : fa.Name,
                    h.p.Status, h.p.ReplacesPaymentId, h.p.ReplacedByPaymentId,
                    h.p.ChequeNo, h.p.ChequeBank, h.p.ChequeDate, h.p.ChequeStatus))
            .ToListAsync(ct);

        var names = await ResolvePartyNamesAsync(items.Select(r => r.PartyId), ct);
        var links = new Dictionary<Guid, DocumentLink>();
        // Ids are deduplicated across both link columns; an id whose LinkAsync returns null is
        // left out, so the DTO gets null for it.
        foreach (var linked in items.SelectMany(r => new[] { r.ReplacesPaymentId, r.ReplacedByPaymentId }).OfType<Guid>().Distinct())
            if (await LinkAsync(linked, ct) is { } link) links[linked] = link;
        return new PagedResult<PaymentDto>(items.Select(r => r.Payment(names, links)).ToList(), total, page.NormalizedPage, page.NormalizedSize);
    }

    internal sealed record ProjRow(
        Guid Id, string Number, PaymentDirection Direction, Guid? PartyId, Guid FinancialAccountId, PaymentMethod Method, DateOnly Date, decimal Amount,
        decimal AllocatedAmount, string? Reference, DateTimeOffset CreatedAtUtc, string? AccountName,
        DocumentStatus Status, Guid? ReplacesPaymentId, Guid? ReplacedByPaymentId,
        string? ChequeNo, string? ChequeBank, DateOnly? ChequeDate, ChequeStatus? ChequeStatus)
    {
        /// <summary>
        /// Missing party names or links become null through GetValueOrDefault rather than throwing.
        /// </summary>
        public PaymentDto Payment(IReadOnlyDictionary<Guid, string> names, IReadOnlyDictionary<Guid, DocumentLink> links) => new(
            Id, Number, Direction, PartyId, FinancialAccountId, Method, Date, Amount, AllocatedAmount, Reference, CreatedAtUtc,
            PartyId is { } p ? names.GetValueOrDefault(p) : null, AccountName, Status,
            ReplacesPaymentId is { } r ? links.GetValueOrDefault(r) : null, ReplacedByPaymentId is { } b ? links.GetValueOrDefault(b) : null,
            ChequeNo, ChequeBank, ChequeDate, ChequeStatus);
    }
}
