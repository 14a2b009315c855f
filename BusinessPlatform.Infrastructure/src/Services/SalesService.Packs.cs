/*
 * Handles prepaid packs inside sales billing. It works out each sold pack line's net money,
 * credits that total to an unearned liability account, creates the customer's pack records, and
 * redeems sessions by releasing value into sales income. On cancel it undoes all of this.
 * ApplyPackAmounts must run before RecordPacksAsync, because the PackAmount it sets on each line
 * becomes the pack's ValueTotal. Every redemption journal is keyed by its redemption id, which is
 * how ReleasePacksOnVoidAsync later reverses it. Bills that touch packs are refused correction in
 * place.
 */
using System.Linq.Expressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Packs;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SalesService : ISalesService
{
    /// <summary>
    /// Pack-sale hooks: the pack-money amount per sold pack (bill-discount share
    /// and, for inclusive tax, the line tax stripped) and the prepaid-pack
    /// liability credit the sale posts.
    /// </summary>
    private static decimal ApplyPackAmounts(
        IReadOnlyList<SalesInvoiceLine> ordered,
        IReadOnlyDictionary<Guid, Product> products,
        decimal billDiscount,
        IReadOnlyList<decimal> lineTax,
        bool inclusive)
    {
        // Gross counts every line, pack or not, so the bill discount is shared across the whole
        // bill in proportion to each line's subtotal.
        var gross = ordered.Sum(l => l.LineSubTotal);
        var total = 0m;
        for (var i = 0; i < ordered.Count; i++)
        {
            var line = ordered[i];
            // Only pack lines get a PackAmount and add to the total. Other lines are left
            // untouched.
            if (!products[line.ProductId].IsPack)
                continue;
            // The lineTax list is indexed by position in ordered, so the caller must pass it in
            // the same order. Example: a discount of 10, a line of 60 and a gross of 200 give a
            // share of 3.0000.
            var stripped = gross > 0 && billDiscount > 0
                ? decimal.Round(billDiscount * line.LineSubTotal / gross, 4, MidpointRounding.AwayFromZero)
                : 0m;
            // The line is first reduced by its discount share (rounded to 4 places), then by its
            // tax if prices include tax, then rounded to 2 places. It is floored at zero, so a
            // large discount never gives a negative value. Example: 60 - 3 - 5.45 tax = 51.55.
            line.PackAmount = Math.Max(0, decimal.Round(
                line.LineSubTotal - stripped - (inclusive ? lineTax[i] : 0m), 2, MidpointRounding.AwayFromZero));
            total += line.PackAmount;
        }
        // The total is the sum of the rounded line amounts, which AddPackPostingAsync credits.
        return total;
    }

    private async Task AddPackPostingAsync(
        List<JournalLineInput> journalLines, Guid partyId, decimal total, CancellationToken ct)
    {
        // A zero or negative total posts nothing and does not create the liability account.
        if (total <= 0)
            return;
        var prepaid = await EnsurePrepaidPacksAsync(ct);
        // This adds only a credit line; the matching debit must come from the caller's other
        // journal lines.
        journalLines.Add(new JournalLineInput(prepaid, 0m, total, partyId, "Prepaid pack sold (unearned)"));
    }

    /// <summary>Resolves or lazily creates the Prepaid Packs (unearned) control account.</summary>
    private Task<Guid> EnsurePrepaidPacksAsync(CancellationToken ct) =>
        _journal.EnsureControlAccountAsync(
            ControlAccountType.PrepaidPacks, "2160", "Prepaid Packs (unearned)",
            AccountType.Liability, NormalBalance.Credit, ct);

    /// <summary>
    /// Creates the CustomerPack units of a sale's newly-sold packs and applies the
    /// bill's sessions off the packs it redeemed, releasing the pack's
    /// proportional value for each session used. The value release is posted per
    /// redeemed line (one journal, debit the pack liability, credit pack income);
    /// fully used packs become Used.
    /// </summary>
    private async Task<Result> RecordPacksAsync(
        SalesInvoice invoice, IReadOnlyList<SalesInvoiceLine> ordered,
        IReadOnlyDictionary<Guid, Product> products, PackSale sale,
        DateOnly date, CancellationToken ct)
    {
        // One CustomerPack is created per pack line, not per unit; the line quantity multiplies
        // the sessions instead.
        foreach (var line in ordered.Where(l => products[l.ProductId].IsPack))
        {
            var p = products[line.ProductId];
            // The cast drops any fraction, so a quantity of 2.5 counts as 2 units.
            var units = (int)line.Qty;
            // PackSessions must have a value. SessionsTotal is computed with overflow checking, so
            // an oversized product throws instead of wrapping.
            _db.CustomerPacks.Add(new CustomerPack
            {
                PartyId = invoice.PartyId,
                PackProductId = p.Id,
                Name = p.Name!,
                SalesInvoiceId = invoice.Id,
                SalesInvoiceLineId = line.Id,
                CoversProductId = p.PackCoversProductId,
                SessionsTotal = checked(units * p.PackSessions!.Value),
                SessionsUsed = 0,
                ValueTotal = line.PackAmount,
                ValueReleased = 0m,
                ValueExpired = 0m,
                SoldOn = date,
                ExpiresOn = p.PackValidDays is { } days ? date.AddDays(days) : null,
                Status = PackStatus.Active,
            });
        }

        foreach (var line in ordered.Where(l => l.RedeemedPackId is not null))
        {
            // Every redeemed pack must already be loaded in sale.Packs; a missing id throws.
            var pack = sale.Packs[line.RedeemedPackId!.Value];
            var units = (int)line.Qty;
            var released = 0m;
            // Value is released one session at a time, and each PackMath.Release call sees the
            // ValueReleased updated by the call before it.
            for (var i = 0; i < units; i++)
            {
                pack.SessionsUsed += 1;
                var r = PackMath.Release(pack.ValueTotal, pack.ValueReleased, pack.SessionsTotal, pack.SessionsUsed);
                pack.ValueReleased += r;
                released += r;
            }
            // The pack becomes Used only when the used count exactly equals the total.
            if (pack.SessionsUsed == pack.SessionsTotal)
                pack.Status = PackStatus.Used;

            // A redemption row is written even when the released value is zero, so a cancel can
            // still give its sessions back.
            var redemption = new PackRedemption
            {
                CustomerPackId = pack.Id,
                SalesInvoiceId = invoice.Id,
                SalesInvoiceLineId = line.Id,
                Sessions = units,
                Value = released,
                Date = date,
            };
            _db.PackRedemptions.Add(redemption);

            // Releases of half a cent or less post no journal. The void path uses the same
            // threshold when it decides whether to reverse.
            if (released > 0.005m)
            {
                var liability = await EnsurePrepaidPacksAsync(ct);
                var incomeId = await _journal.ResolveControlAccountAsync(ControlAccountType.Sales, ct);
                // The journal is keyed by the redemption's id so ReverseAsync can find it when the
                // bill is cancelled.
                var post = await _journal.PostAsync(
                    date, JournalSource.Auto, AllocationTargetType.PackRedemption, redemption.Id,
                    $"Pack session used: {pack.Name} ({invoice.Number})",
                    [
                        new JournalLineInput(liability, released, 0m, pack.PartyId, "Pack session used"),
                        new JournalLineInput(incomeId, 0m, released, null, "Earned from prepaid pack"),
                    ], ct);
                // The first failed posting stops the loop, so later redeemed lines are not
                // processed.
                if (post.IsFailure)
                    return post;
            }
        }
        return Result.Success();
    }

    /// <summary>
    /// Undoes a bill's packs on cancel: packs the bill sold are cancelled (refused
    /// once a session is used or the pack has expired), and sessions the bill
    /// redeemed are handed back — the pack's used units and released value drop by
    /// the redemption, a fully-used pack reopens, and the release reverses. An
    /// expired or cancelled pack is refused.
    /// </summary>
    private async Task<Result> ReleasePacksOnVoidAsync(
        SalesInvoice inv, DateOnly on, CancellationToken ct)
    {
        // These untracked queries only collect pack ids so the packs can be locked before anything
        // is changed.
        var sold = await _db.CustomerPacks.AsNoTracking()
            .Where(p => p.SalesInvoiceId == inv.Id).Select(p => p.Id).ToListAsync(ct);
        var used = await _db.PackRedemptions.AsNoTracking()
            .Where(r => r.SalesInvoiceId == inv.Id && !r.Reversed).Select(r => r.CustomerPackId).ToListAsync(ct);
        if (sold.Count == 0 && used.Count == 0)
            return Result.Success();

        // Locks are deduplicated and taken in ascending id order, so concurrent cancels touching
        // the same packs request them in the same order.
        foreach (var packId in sold.Concat(used).Distinct().OrderBy(id => id))
            await UnitOfWork.LockDocumentAsync(_db, "customer-pack", packId, ct);

        // Packs are reloaded with tracking after locking, so the status change below is saved.
        var sale = await _db.CustomerPacks.Where(p => sold.Contains(p.Id)).ToListAsync(ct);
        foreach (var p in sale)
        {
            // Any live redemption blocks the cancel, even one from another bill and even if the
            // used count reads zero.
            var used2 = await _db.PackRedemptions.AsNoTracking()
                .AnyAsync(r => r.CustomerPackId == p.Id && !r.Reversed, ct);
            if (p.SessionsUsed > 0 || used2)
                return Result.Failure(Error.Conflict(
                    $"Sessions of the pack '{p.Name}' were already used, so this bill can't be cancelled. Packs that have been used are not refunded."));
            if (p.Status == PackStatus.Expired)
                return Result.Failure(Error.Conflict(
                    $"The pack '{p.Name}' has expired, so this bill can't be cancelled."));
            // The sale's liability credit is not reversed here.
            p.Status = PackStatus.Cancelled;
        }

        // Redemptions are loaded with tracking so the Reversed flag is saved.
        var redemptions = await _db.PackRedemptions
            .Where(r => r.SalesInvoiceId == inv.Id && !r.Reversed).ToListAsync(ct);
        foreach (var red in redemptions)
        {
            var pack = await _db.CustomerPacks.FirstAsync(p => p.Id == red.CustomerPackId, ct);
            if (pack.Status == PackStatus.Expired)
                return Result.Failure(Error.Conflict(
                    $"The pack '{pack.Name}' has expired since, so the session on this bill can't be given back. Cancel is refused."));
            // A pack cancelled elsewhere, or by the loop above, cannot take sessions back.
            if (pack.Status == PackStatus.Cancelled)
                return Result.Failure(Error.Conflict(
                    $"The pack '{pack.Name}' was cancelled, so this bill can't be cancelled."));
            // Example: a 10-session pack with all 10 used (status Used), where this bill redeemed
            // 2, drops to 8 used and reopens as Active.
            pack.SessionsUsed -= red.Sessions;
            pack.ValueReleased -= red.Value;
            if (pack.Status == PackStatus.Used)
                pack.Status = PackStatus.Active;
            red.Reversed = true;
            // Only redemptions that crossed the posting threshold have a journal to reverse.
            if (red.Value > 0.005m)
            {
                var reverse = await _journal.ReverseAsync(
                    AllocationTargetType.PackRedemption, red.Id, on,
                    $"Pack session given back: cancelled {inv.Number}", null, ct);
                if (reverse.IsFailure)
                    return reverse;
            }
        }
        return Result.Success();
    }

    /// <summary>
    /// Pack sales and redemptions are recorded as their own rows, so a bill
    /// that carries either can't be corrected in place: cancel and re-bill.
    /// </summary>
    private async Task<Error?> RefusePackCorrectionAsync(Guid invoiceId, CorrectSalesInvoice input, CancellationToken ct)
    {
        // A bill counts as touching packs if the new input redeems a pack, if the bill sold any
        // pack (whatever its status), or if it has a live redemption. Null input lines count as no
        // redemption.
        var touchesPacks = input.Sale.Lines?.Any(l => l.RedeemPackId is not null) == true
            || await _db.CustomerPacks.AsNoTracking().AnyAsync(p => p.SalesInvoiceId == invoiceId, ct)
            || await _db.PackRedemptions.AsNoTracking().AnyAsync(r => r.SalesInvoiceId == invoiceId && !r.Reversed, ct);
        return touchesPacks
            ? Error.Conflict("A bill that sold a prepaid pack or used a session can't be corrected in place. Cancel it (only while no session is used) and bill it again.")
            : null;
    }
}
