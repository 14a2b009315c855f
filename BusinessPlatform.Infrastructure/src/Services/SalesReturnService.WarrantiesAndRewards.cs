using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Credit & exchange returns.</summary>
public sealed partial class SalesReturnService : ISalesReturnService
{
    /// <summary>Cancel the invoice's active series warranties, collecting the full serial string of every cancelled serialled warranty.</summary>
    private async Task<Result<HashSet<string>?>> CancelSeriesWarrantiesAsync(
        Guid invoiceId, List<(Product Product, Guid? VariantId, decimal QtyBase, string? Serial)> back, CancellationToken ct)
    {
        // Loads every warranty on the invoice together with its line's base units per sold unit; a
        // line with zero Qty falls back to 1 so the division never throws.
        var live = (await _db.WarrantyRecords
                .Where(w => w.SalesInvoiceId == invoiceId)
                .Join(_db.SalesInvoiceLines.AsNoTracking(), w => w.SalesInvoiceLineId, l => l.Id,
                    (w, l) => new { W = w, PerUnitBase = l.Qty != 0 ? l.QtyBase / l.Qty : 1m })
                .ToListAsync(ct))
            .Select(r => (w: r.W, r.PerUnitBase))
            .ToList();
        // Ordinal comparison keeps the cancelled set exact even though serial matching below
        // ignores case.
        var cancelled = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (product, variantId, bq, serial) in back)
        {
            // Matching NEVER crosses the variant boundary: a returned variant unit
            // must shed a warranty of the SAME variant, never another colour's.
            var same = live.Where(r => r.w.ProductId == product.Id && r.w.VariantId == variantId).ToList();

            // Base quantity still to shed for this returned line; each matched warranty subtracts
            // Qty × PerUnitBase from it.
            var remaining = bq;
            if (serial is not null)
            {
                var exact = same.FirstOrDefault(r => string.Equals(r.w.Serial, serial, StringComparison.OrdinalIgnoreCase));
                // A named serial with no live warranty of this variant sheds nothing at all, not
                // even anonymous coverage.
                if (exact.w is null) continue;
                _db.WarrantyRecords.Remove(exact.w);
                // Removed from live as well, so a later returned line of the same variant cannot
                // match the same record again.
                live.Remove(exact);
                same.Remove(exact);
                remaining -= exact.w.Qty * exact.PerUnitBase;
                cancelled.Add(exact.w.Serial!);
            }
            // Anonymous coverage, oldest-first — a partial unit is shed down,
            // never cancelled whole.
            foreach (var rec in same.Where(r => r.w.Serial is null).OrderBy(r => r.w.StartAtUtc).ToList())
            {
                // The 0.0000005 tolerance absorbs rounding residue, so near-zero leftovers neither
                // shed more coverage nor trigger the serial prompt.
                if (remaining <= 0.0000005m) break;
                var reducible = rec.w.Qty * rec.PerUnitBase;
                if (reducible <= remaining + 0.0000005m)
                {
                    _db.WarrantyRecords.Remove(rec.w);
                    live.Remove(rec);
                    remaining -= reducible;
                }
                else
                {
                    // Trims whole units, e.g. Qty 3 with PerUnitBase 12 and 6 remaining becomes 3
                    // − 0.5 = 2.5, rounded to 6 places.
                    rec.w.Qty = Math.Round(rec.w.Qty - remaining / rec.PerUnitBase, 6);
                    remaining = 0;
                }
            }

            // Shortfall: only serialled coverage of the same variant is left.
            // Refuse rather than guess when it covers more than what came back —
            // silently voiding a buyer's warranty on the wrong device
            // violates "block, don't silently correct".
            var sameAny = same.Where(r => live.Contains(r)).ToList();
            // Reached only when anonymous coverage ran out and serialled records of the variant
            // remain.
            if (remaining > 0.0000005m && sameAny.Count > 0)
            {
                // More serialled coverage than remains means any pick could void the wrong device,
                // so the whole call fails.
                if (sameAny.Sum(r => r.w.Qty * r.PerUnitBase) > remaining + 0.0000005m)
                    return Result.Failure<HashSet<string>?>(Error.Validation(
                        $"Which IMEI/serial of '{product.Name}' is coming back? Choose it on the return."));
                // The remaining coverage fits within the shortfall, so every serialled record is
                // cancelled with no choice needed.
                foreach (var rec in sameAny)
                {
                    _db.WarrantyRecords.Remove(rec.w);
                    live.Remove(rec);
                    cancelled.Add(rec.w.Serial!);
                }
            }
        }
        return Result.Success<HashSet<string>?>(cancelled);
    }

    /// <summary>
    /// A credit note reverses the invoice's reward movements — points earned on
    /// the returned share of the invoice are taken back (never more than the
    /// party's balance), redeemed points are restored at this invoice's rate —
    /// each net of what earlier returns on this invoice already posted.
    /// </summary>
    private async Task ReverseInvoiceRewardsAsync(SalesInvoice invoice, SalesReturn ret, Party party, DateOnly date, decimal rewardBack, CancellationToken ct)
    {
        void Post(int points, string note) => _db.RewardPointsLedger.Add(new RewardPointsLedger
        {
            PartyId = party.Id,
            SalesInvoiceId = invoice.Id,
            Type = RewardPointsEntryType.Adjust,
            Points = points,
            Date = date,
            Note = note,
        });

        // Walk-in customers never hold a points balance, so nothing is reversed for them.
        if (party.IsSystemWalkIn) return;
        if (invoice.RewardPointsEarned <= 0 && rewardBack <= 0.0005m) return;
        var settings = await _settings.GetAsync(ct);
        if (!settings.EnableMembership) return;
        // Earlier reversals on this invoice: negatives are earned points already taken back,
        // positives are redeemed points already restored.
        var posted = await _db.RewardPointsLedger
            .Where(l => l.SalesInvoiceId == invoice.Id && l.Type == RewardPointsEntryType.Adjust)
            .Select(l => l.Points)
            .ToListAsync(ct);
        if (invoice.RewardPointsEarned > 0)
        {
            // Cumulative returned share capped at 1, e.g. 300 returned of 1000 with 50 earned
            // gives 15 due in total.
            var share = invoice.GrandTotal > 0.0005m ? Math.Min(1m, invoice.ReturnedTotal / invoice.GrandTotal) : 1m;
            var due = (int)Math.Round(invoice.RewardPointsEarned * share, MidpointRounding.AwayFromZero);
            var alreadyTaken = -posted.Where(p => p < 0).Sum();
            // Only the increase over earlier returns is taken, and never more than the party
            // holds, so the balance cannot go negative.
            var taken = Math.Min(due - alreadyTaken, party.RewardPoints);
            if (taken > 0)
            {
                party.RewardPoints -= taken;
                Post(-taken, $"Earned points reversed by return {ret.Number}");
            }
        }
        if (rewardBack > 0.0005m && invoice.RewardRedeemed > 0.0005m)
        {
            var redeemedInvoice = await _db.RewardPointsLedger.Where(l => l.SalesInvoiceId == invoice.Id && l.Type == RewardPointsEntryType.Redeem).SumAsync(l => (int?)l.Points, ct);
            var pointsRedeemed = -(redeemedInvoice ?? 0);
            // Value per point from this invoice's own redemption; the settings rate is used only
            // when no redeemed movement was found.
            var movementValue = pointsRedeemed > 0 ? invoice.RewardRedeemed / pointsRedeemed : settings.RewardRedeemValue;
            if (movementValue > 0)
            {
                var alreadyRestored = posted.Where(p => p > 0).Sum();
                // Restores only the new portion and never more points than the invoice actually
                // redeemed.
                var restorable = Math.Min((int)Math.Round(invoice.ReturnRewardRestored / movementValue, MidpointRounding.AwayFromZero) - alreadyRestored,
                                          pointsRedeemed > 0 ? pointsRedeemed - alreadyRestored : int.MaxValue);
                if (restorable > 0)
                {
                    party.RewardPoints += restorable;
                    Post(restorable, $"Redeemed points restored by return {ret.Number}");
                }
            }
        }
    }
}
