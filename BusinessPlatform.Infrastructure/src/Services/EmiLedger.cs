using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// Loads the loan book: every EMI-tagged credit invoice with its derived
/// instalment schedule, enough to keep score.
internal static class EmiLedger
{
    /// A credit invoice becomes a loan only when the cashier enabled EMI on it
    /// — otherwise it’s a plain credit bill with nothing to track.
    public static EmiDto? Of(SalesInvoice inv, DateOnly today) => inv.EmiMonths is { } m
        && inv.EmiFirstDueDate is { } first
        && inv.Status != DocumentStatus.Draft
        ? EmiSchedule.Build(m, inv.EmiMarkupPercent, inv.EmiMarkup, inv.EmiDownPayment,
            inv.GrandTotal, inv.OpenDue, first, today)
        : null;

    public static async Task<List<EmiAccountDto>> LoadAsync(
        AppDbContext db, Guid? branch, DateOnly today, bool runningOnly,
        CancellationToken ct, Guid? partyId = null)
    {
        var q = db.SalesInvoices.AsNoTracking()
            .Where(i => i.EmiMonths != null && i.EmiFirstDueDate != null
                && i.Status != DocumentStatus.Draft);
        if (branch != null) q = q.Where(i => i.BranchId == branch);
        if (partyId is { } pid) q = q.Where(i => i.PartyId == pid);
        // Same half-paisa tolerance as Summarize, applied in SQL so settled loans never leave the
        // database.
        if (runningOnly)
            q = q.Where(i => i.GrandTotal
                - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled > 0.005m);
        // Newest invoices come first; a missing party leaves the name empty and the phone null.
        var rows = await q.OrderByDescending(i => i.Date)
            .Select(i => new { Inv = i, Party = db.PartiesForDocuments.Where(p => p.Id == i.PartyId)
                .Select(p => new { p.Name, p.Phone }).FirstOrDefault() })
            .ToListAsync(ct);

        // The null-forgiving operator relies on the query above having already kept only non-draft
        // invoices with EMI months and a first due date set, so Of never yields a null Emi here.
        return rows.Select(r => new EmiAccountDto(r.Inv.Id, r.Inv.Number, r.Inv.Date,
            r.Inv.PartyId, r.Party?.Name ?? "", r.Party?.Phone,
            r.Inv.GrandTotal, Of(r.Inv, today)!)).ToList();
    }

    public static EmiSummaryDto Summarize(IEnumerable<EmiAccountDto> accounts, DateOnly today)
    {
        // Half a paisa of tolerance: a loan whose outstanding rounds to zero at two decimals
        // counts as settled and drops out of every total below.
        var live = accounts.Where(a => a.Emi.Outstanding > 0.005m).ToList();
        // First of this month plus one month minus one day gives the last day, so 2025-02-14
        // yields 2025-02-28 and a leap year yields the 29th.
        var monthEnd = new DateOnly(today.Year, today.Month, 1).AddMonths(1).AddDays(-1);
        return new EmiSummaryDto(
            live.Count,
            live.Sum(a => a.Emi.Outstanding),
            live.Sum(a => a.Emi.OverdueAmount),
            live.Count(a => a.Emi.OverdueCount > 0),
            live.Sum(a => a.Emi.Schedule.Where(x => x.Status != EmiInstalmentStatus.Paid && x.DueDate <= monthEnd).Sum(x => x.Amount - x.Paid)));
    }
}
