using System.Linq.Expressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Storage;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Arat money, in plain rules. Two control accounts carry it:
/// 2250 CONSIGNOR PAYABLE (owed to a consignor) and 1350
/// ADVANCE TO CONSIGNORS (given ahead of the sale). Every line on them
/// carries the party.
/// </summary>
internal static class ConsignmentLedger
{
    /// <summary>
    /// Amounts at or below this are treated as zero, so leftover fractions of a cent from decimal
    /// arithmetic never open, block or post anything.
    /// </summary>
    private const decimal Tolerance = 0.005m;

    /// <summary>
    /// Like the three below, this finds or seeds the control account by its control type; the code,
    /// name and kind are only what a newly seeded account gets.
    /// </summary>
    public static Task<Guid> PayableAsync(IJournalService journal, CancellationToken ct)
        => journal.EnsureControlAccountAsync(
            ControlAccountType.ConsignorPayable, "2250", "Consignor Payable",
            AccountType.Liability, NormalBalance.Credit, ct);

    public static Task<Guid> AdvanceAsync(IJournalService journal, CancellationToken ct)
        => journal.EnsureControlAccountAsync(
            ControlAccountType.AdvanceToConsignors, "1350", "Advance to Consignors",
            AccountType.Asset, NormalBalance.Debit, ct);

    /// <summary>
    /// Arat income and its recovered charges, seeded on demand as control
    /// accounts.
    /// </summary>
    public static Task<Guid> CommissionIncomeAsync(IJournalService journal, CancellationToken ct)
        => journal.EnsureControlAccountAsync(
            ControlAccountType.AratCommissionIncome, "4950", "Arat Commission Income",
            AccountType.Income, NormalBalance.Credit, ct);

    public static Task<Guid> ChargesRecoveredAsync(IJournalService journal, CancellationToken ct)
        => journal.EnsureControlAccountAsync(
            ControlAccountType.AratChargesRecovered, "4951", "Arat Charges Recovered",
            AccountType.Income, NormalBalance.Credit, ct);

    /// <summary>
    /// What the shop currently owes this consignor on the payable control
    /// account (credit minus debit), found by control type (the chart codes
    /// are user-editable; the control type is not).
    /// </summary>
    public static async Task<decimal> PayableBalanceAsync(AppDbContext db, Guid partyId, CancellationToken ct)
    {
        // This is looked up by control type, not by the editable code "2250".
        var payableId = await db.Accounts.AsNoTracking()
            .Where(a => a.IsControl && a.ControlType == ControlAccountType.ConsignorPayable)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        // With no payable control account yet, nothing can have been posted to it, so the balance
        // is zero.
        if (payableId is null)
        {
            return 0;
        }

        var id = payableId.Value;
        // The sum is nullable because SUM over no rows gives null; a party with no lines reads as
        // zero.
        return await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == id && l.PartyId == partyId)
            .SumAsync(l => (decimal?)(l.Credit - l.Debit), ct) ?? 0;
    }

    /// <summary>
    /// What a plain PAY OUT to this person may debit on the payable side:
    /// the requested amount, capped at what the payable account still owes
    /// the person.
    /// </summary>
    public static async Task<(Guid? AccountId, decimal Share)> PayableShareAsync(
        AppDbContext db, Guid partyId, decimal requested, CancellationToken ct)
    {
        // Zero or negative requests take nothing and skip the queries.
        if (requested <= 0)
        {
            return (null, 0);
        }

        var payableId = await db.Accounts.AsNoTracking()
            .Where(a => a.IsControl && a.ControlType == ControlAccountType.ConsignorPayable)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        if (payableId is null)
        {
            return (null, 0);
        }

        var owed = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == payableId.Value && l.PartyId == partyId)
            .SumAsync(l => (decimal?)(l.Credit - l.Debit), ct) ?? 0;
        // The share is capped at what is owed, and a negative owed counts as zero. For example, a
        // request of 500 against 300 owed gives 300, and against -50 owed it gives 0.
        var share = Math.Min(requested, Math.Max(0, owed));
        // A share within Tolerance returns a null account, so callers add no payable line.
        return share > Tolerance ? (payableId.Value, share) : (null, 0);
    }

    /// <summary>
    /// The person's two arat accounts in ledger terms: the payable as what
    /// the shop owes (credit minus debit), the advance as what the person
    /// owes (debit minus credit).
    /// </summary>
    public static async Task<(decimal Payable, decimal Advance)> OpenBalancesAsync(
        AppDbContext db, Guid partyId, CancellationToken ct)
    {
        var accounts = await db.Accounts.AsNoTracking()
            .Where(a => a.IsControl
                        && (a.ControlType == ControlAccountType.ConsignorPayable
                            || a.ControlType == ControlAccountType.AdvanceToConsignors))
            .Select(a => new { a.Id, a.ControlType })
            .ToListAsync(ct);
        if (accounts.Count == 0)
        {
            return (0, 0);
        }

        var ids = accounts.Select(a => a.Id).ToList();
        // This sums debit minus credit per account in one grouped query. Accounts with no lines
        // for the party are missing from the dictionary and read as 0 below.
        var live = await db.JournalLines.AsNoTracking()
            .Where(l => ids.Contains(l.AccountId) && l.PartyId == partyId)
            .GroupBy(l => l.AccountId)
            .Select(g => new { Key = g.Key, Net = g.Sum(l => l.Debit - l.Credit) })
            .ToDictionaryAsync(g => g.Key, g => g.Net, ct);

        var payable = 0m;
        var advance = 0m;
        foreach (var account in accounts)
        {
            var net = live.GetValueOrDefault(account.Id);
            if (account.ControlType == ControlAccountType.ConsignorPayable)
            {
                // The payable is credit-normal, so the debit-minus-credit net is negated. Debits
                // of 100 against credits of 400 give a net of -300, which is a payable of 300.
                payable = -net;
            }
            else
            {
                advance = net;
            }
        }

        return (payable, advance);
    }

    /// <summary>
    /// A conservative guard: a person with open arat money — on the payable
    /// side OR the advance side — has unsettled activity, and the only
    /// honest ways out are a patti or a payment. Null when nothing is open.
    /// </summary>
    public static async Task<Error?> RefuseWhileOpenAsync(
        AppDbContext db, Guid partyId, CancellationToken ct)
    {
        var (payable, advance) = await OpenBalancesAsync(db, partyId, ct);
        // Both sides must be within Tolerance. A negative balance on either side also counts as
        // open.
        if (Math.Abs(payable) <= Tolerance && Math.Abs(advance) <= Tolerance)
        {
            return null;
        }

        return new Error(ErrorKind.Conflict,
            "This party has arat money open. Settle it with a patti or a payment first.",
            new Dictionary<string, object?>
            {
                ["code"] = "arat.party_open",
            });
    }

    public static async Task<decimal> ArApBalanceAsync(
        AppDbContext db, Guid partyId, decimal balance, CancellationToken ct)
    {
        // For example, a balance of 1000 with an advance of 200 and a payable of 300 gives 1100.
        var (payable, advance) = await OpenBalancesAsync(db, partyId, ct);
        // The party's balance with its arat accounts folded in: the payable
        // adds to what the shop owes, the advance takes away from it.
        return (balance - advance + payable);
    }

    /// <summary>
    /// The debit lines of a plain pay-out to a person: receivable first
    /// (a refund), then the payable (settled), the remainder to the
    /// payable account given. Every line carries the person.
    /// </summary>
    public static async Task<(List<JournalLineInput> Lines, decimal Settled)> PayOutDebitsAsync(
        AppDbContext db, Guid ar, Guid ap, decimal arNet, Guid partyId,
        decimal amount, decimal settlesBills, string apMemo, CancellationToken ct)
    {
        var lines = new List<JournalLineInput>();
        // The payment's money splits in a STABLE order — the receivable
        // refund first, then the payable (the arat money), then the rest —
        // so the journal an edit produces re-posts line-for-line the same.
        // Each takes only what the ledger says is still owed, and ALWAYS
        // with the party on the journal
        var settled = 0m;
        // A negative arNet means the receivable owes the party money. The refund is capped at that
        // and at the money beyond the bills. With amount 1000, bills 200 and arNet -150, the
        // refund is 150.
        var owed = Math.Min(amount - settlesBills, Math.Max(0m, -arNet));
        if (owed > Tolerance)
        {
            lines.Add(new JournalLineInput(ar, owed, 0, partyId, "Refund to customer"));
            settled += owed;
        }
        else
        {
            // Reset so a sub-tolerance refund is not subtracted from the remaining split.
            owed = 0;
        }

        (var toArat, var arat) = await PayableShareAsync(db, partyId, amount - owed - settlesBills, ct);
        if (toArat is not null)
        {
            lines.Add(new JournalLineInput(toArat.Value, arat, 0, partyId, "Consignor payment"));
            settled += arat;
        }

        // The remainder, 1000 - 150 - 400 = 450 in the example, goes to the given payable account.
        // It includes the bill-settling part and is not counted in Settled.
        if (amount - owed - arat > 0)
        {
            lines.Add(new JournalLineInput(ap, amount - owed - arat, 0, partyId, apMemo));
        }

        return (lines, settled);
    }

    /// <summary>
    /// The dadon repaid with a payment: open advances on the preferred lot
    /// take it FIRST, then those on lots still holding stock, then the rest
    /// — each oldest-first by date, then by when the advance itself was
    /// created. Returns the advance control account, how much the advances
    /// cleared, and the part left to the receivable. Allocations are
    /// invisible to the payment balance, so an edit simply rebuilds them.
    /// </summary>
    public static async Task<(Guid PayableId, decimal Cleared, decimal SettlesBills)> RepayDadonAsync(
        AppDbContext db, Payment payment, Guid partyId, decimal arNet,
        decimal amount, decimal settlesBills, CancellationToken ct,
        Guid? preferLotId = null)
    {
        // This query is tracked, not AsNoTracking, because AppliedAmount is changed below and has
        // to be saved with the payment.
        var advances = await db.ConsignmentAdvances
            .Where(a => a.ConsignorPartyId == partyId && a.Status != DocumentStatus.Paid
                        && a.Amount - a.AppliedAmount > 0)
            .OrderBy(a => a.Date)
            .ThenBy(a => a.CreatedAtUtc)
            .ToListAsync(ct);
        if (advances.Count == 0)
        {
            return (Guid.Empty, 0, 0);
        }

        // Only advances tied to a lot need the stock check; without any, the holding query is
        // skipped.
        var lotIds = advances.Where(r => r.StorageLotId.HasValue).Select(r => r.StorageLotId!.Value).Distinct().ToList();
        // Advances on a lot still holding stock come before the others; the
        // holding set is re-derived from the lot side, so it is the same
        // whether this payment is a create or an edit.
        var holding = lotIds.Count == 0
            ? new List<Guid>()
            : await db.StorageLots.AsNoTracking()
                .Where(l => lotIds.Contains(l.Id) && l.Status == StorageLotStatus.Open
                            && l.BagsIn > l.BagsOut)
                .Select(l => l.Id)
                .ToListAsync(ct);
        // This re-sorts into three tiers: the preferred lot first (0), then lots still holding
        // bags (1), then everything else (2). Within each tier the order is date, then creation
        // time.
        advances = advances
            .OrderBy(r => preferLotId.HasValue && r.StorageLotId == preferLotId ? 0
                : r.StorageLotId.HasValue && holding.Contains(r.StorageLotId.Value) ? 1 : 2)
            .ThenBy(r => r.Date)
            .ThenBy(r => r.CreatedAtUtc)
            .ToList();

        // This looks for the advance control account without seeding it. If it is missing, nothing
        // is cleared and Guid.Empty signals that no advance line is due.
        var advanceId = await db.Accounts.AsNoTracking()
            .Where(a => a.IsControl && a.ControlType == ControlAccountType.AdvanceToConsignors)
            .Select(a => (Guid?)a.Id)
            .FirstOrDefaultAsync(ct);
        if (advanceId is null)
        {
            return (Guid.Empty, 0, 0);
        }

        // The money beyond the bills first covers what the receivable still
        // holds past them; only the remainder repays the advances.
        var room = amount - settlesBills;
        // The receivable past the bills is covered first. With amount 1000, bills 200 and arNet
        // 500, fromAdvance is min(800, 300) = 300, leaving 500 to repay advances.
        var fromAdvance = Math.Min(room, Math.Max(0m, arNet - settlesBills));

        var toAdvance = amount - settlesBills - fromAdvance;
        var cleared = 0m;
        foreach (var advance in advances)
        {
            if (toAdvance <= Tolerance)
            {
                break;
            }

            // Each advance takes at most its unapplied amount, so AppliedAmount never exceeds
            // Amount.
            var take = Math.Min(toAdvance, advance.Amount - advance.AppliedAmount);
            if (take <= 0)
            {
                continue;
            }

            // The advance row and the allocation change together. Both belong to the same unit of
            // work as the payment.
            advance.AppliedAmount += take;
            payment.Allocations.Add(new PaymentAllocation
            {
                TargetType = AllocationTargetType.ConsignmentAdvance,
                TargetDocumentId = advance.Id,
                AllocatedAmount = take,
            });
            cleared += take;
            toAdvance -= take;
        }

        // When nothing was cleared, Guid.Empty and zeros tell the caller to post no advance line.
        if (cleared <= 0)
        {
            return (Guid.Empty, 0, 0);
        }

        // Only the amount cleared against advances is added here; the receivable part is left to
        // the caller.
        payment.AllocatedAmount += cleared;
        return (advanceId.Value, cleared, fromAdvance);
    }

}
