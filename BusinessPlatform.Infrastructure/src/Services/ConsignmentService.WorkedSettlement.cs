/*
 * Reads, but writes nothing, to work out a settlement for one consignment lot. It totals the lot's
 * non-cancelled bill lines, checks that total against the lot lines' sold quantity, then derives
 * commission, charges, remittance, per-line returned and wasted quantities, and how much
 * outstanding dadon is taken back. Each check returns a validation or conflict error as soon as it
 * fails, so a Worked result comes out only when every check passes. The advances are read in date
 * order, and that same order drives the oldest-first allocation.
 */
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ConsignmentService : IConsignmentService
{
    private async Task<Result<Worked>> WorkAsync(ConsignmentLot lot, SettleLot input, CancellationToken ct)
    {
        // Grouping on a constant folds every matching bill line into one row of sums.
        // SingleOrDefaultAsync yields null when the lot has no billed lines, which is why the next
        // lines fall back to zero.
        var billed = await _db.SalesInvoiceLines
            .AsNoTracking()
            .Where(l => l.ConsignmentLotId == lot.Id
                        && _db.SalesInvoices.Any(i => i.Id == l.SalesInvoiceId && i.Status != DocumentStatus.Cancelled))
            .GroupBy(_ => 1)
            .Select(g => new { Gross = g.Sum(x => x.ConsignmentAmount), Qty = g.Sum(x => x.QtyBase) })
            .SingleOrDefaultAsync(ct);

        decimal lotRevenue = billed?.Gross ?? 0m;            // what the bills total
        // One reading of Sold feeds every quantity figure of this settlement — never the bill lines'
        // Qty sum (a mapped total is not an atomic snapshot; see ConsignmentLotLine).
        decimal lotLinesSold = lot.Lines.Sum(l => l.QtySold);
        // A tolerance of 0.00001 absorbs decimal noise; any larger gap between billed and sold
        // quantity stops the settlement.
        if (Math.Abs((billed?.Qty ?? 0m) - lotLinesSold) > 0.00001m)
            return Error.Conflict($"The lot's sold quantity does not match its bills. Nothing was recorded; ask support to check lot {lot.Number}.");

        // Omitting a field keeps the lot's own scheme: a bare Settle button remits exactly what the
        // lot agreed to.
        decimal percent = input.CommissionPercent ?? lot.CommissionPercent;
        // A per-unit rate from the lot applies only when the input names neither scheme. Sending
        // only a percent switches to the percent scheme even if the lot was per-unit.
        decimal? perUnit = input.CommissionPerUnit ?? (input.CommissionPercent is null ? lot.CommissionPerUnit : null);
        if (percent < 0 || percent > 100) return Error.Validation("Commission must be between 0 and 100%.");
        if (perUnit is < 0) return Error.Validation("Commission per unit can't be negative.");
        // For example, a per-unit rate of 2 on 120 sold gives 240, while 5% of 10,000 revenue
        // gives 500.
        decimal commission = Poisha(perUnit is { } rate ? rate * lotLinesSold : lotRevenue * percent / 100m);

        var charges = new List<SettlementChargeDto>();
        foreach (var charge in input.Charges ?? [])
        {
            var label = (charge.Label ?? "").Trim();
            if (label.Length == 0) return Error.Validation("Every charge needs a name.");
            // Labels longer than 80 characters are cut to 80 rather than rejected.
            if (label.Length > 80) label = label[..80];
            if (charge.RatePerUnit is not null && charge.Amount is not null)
                return Error.Validation($"{label}: give an amount or a rate per unit, not both.");
            if (charge.RatePerUnit is null && charge.Amount is null)
                return Error.Validation($"{label}: give an amount or a rate per unit.");
            if (charge.RatePerUnit is < 0 || charge.Amount is < 0) return Error.Validation($"{label} can't be negative.");
            // A per-unit charge scales with the same sold quantity used for commission.
            decimal amount = Poisha(charge.RatePerUnit is { } rateU ? rateU * lotLinesSold : charge.Amount!.Value);
            // Charges that come to zero are dropped, so they don't count toward the 20-charge
            // limit.
            if (amount > 0) charges.Add(new(label, charge.KeptByArat, charge.RatePerUnit, amount));
        }
        if (charges.Count > 20)
            return Error.Validation("Up to 20 charges on a patti.");

        decimal chargesKept = charges.Where(c => c.KeptByArat).Sum(c => c.Amount);
        decimal chargesPaid = charges.Where(c => !c.KeptByArat).Sum(c => c.Amount);
        // For example, revenue of 10,000 less commission of 500, kept charges of 200 and paid
        // charges of 300 leaves 9,000 to remit.
        decimal remittance = lotRevenue - commission - chargesKept - chargesPaid;
        if (remittance < 0)
            return Error.Validation($"Commission and charges ({Tk(commission + chargesKept + chargesPaid)}) are more than what the lot sold for ({Tk(lotRevenue)}).");

        // 2. RETURNED and WASTED, per line — and after them, LEFT, which is never typed.
        var lines = new Dictionary<Guid, (decimal Returned, decimal Wasted)>();
        // ToDictionary throws if the same LotLineId is sent twice.
        var dispositions = (input.Dispositions ?? []).ToDictionary(d => d.LotLineId);
        foreach (var id in dispositions.Keys)
            if (lot.Lines.All(l => l.Id != id))
                return Error.Validation("A line named in the patti is not on this lot.");
        decimal lotReturned = 0m, lotWasted = 0m;
        foreach (var line in lot.Lines)
        {
            decimal left = line.Remaining;
            // A line the patti doesn't mention is taken as fully returned, with nothing wasted.
            var (returned, wasted) = dispositions.TryGetValue(line.Id, out var d) ? (d.ReturnedQty, d.WastedQty) : (left, 0m);
            returned = Math.Round(returned, 6, MidpointRounding.AwayFromZero);
            wasted = Math.Round(wasted, 6, MidpointRounding.AwayFromZero);
            if (returned < 0 || wasted < 0) return Error.Validation("Returned and wasted quantities can't be negative.");
            // The returned and wasted quantities must account for everything still left on the
            // line, within 0.0000005.
            if (Math.Abs(returned + wasted - left) > 0.0000005m)
                return Error.Validation($"{left:0.######} is left on the lot for item {line.LineNo}: returned plus wasted must add up to exactly that.");
            lines[line.Id] = (returned, wasted);
            lotReturned += returned;
            lotWasted += wasted;
        }

        // 3. DADON — the one balance every rule about an advance is reckoned against.
        List<ConsignmentAdvance> outstanding = await _db.ConsignmentAdvances
            .Where(a => a.ConsignorPartyId == lot.ConsignorPartyId && a.Status != DocumentStatus.Cancelled && a.Amount - a.AppliedAmount > 0m)
            .OrderBy(a => a.Date).ThenBy(a => a.CreatedAtUtc)
            .ToListAsync(ct);
        decimal outstandingAdvances = outstanding.Sum(a => a.Amount - a.AppliedAmount);
        // Without an explicit figure, as much dadon is taken back as both the outstanding balance
        // and the remittance allow. For example, 500 outstanding against a remittance of 300 takes
        // back 300.
        decimal advanceApplied = input.AdvanceApplied is { } a0 ? Poisha(a0) : Math.Min(outstandingAdvances, remittance);
        if (advanceApplied < 0) return Error.Validation("The dadon taken back can't be negative.");
        if (advanceApplied > outstandingAdvances + 0.005m)
            return Error.Validation($"Only {Tk(outstandingAdvances)} of dadon is outstanding for this consignor.");
        if (advanceApplied > remittance + 0.005m)
            return Error.Validation($"The dadon taken back ({Tk(advanceApplied)}) is more than what is left after commission and charges ({Tk(remittance)}).");

        decimal payable = await ConsignmentLedger.PayableBalanceAsync(_db, lot.ConsignorPartyId, ct);
        decimal takenOut = commission + chargesKept + chargesPaid + advanceApplied;
        // The half-poisha tolerance lets rounded figures pass; beyond it, earlier payments to the
        // consignor exceed what this settlement leaves him.
        if (payable - takenOut < -0.005m)
            return Error.Conflict($"The consignor was paid {Tk(takenOut - payable)} more than the lot's sales leave after the commission, charges and dadon ({Tk(takenOut)}) are taken out of what he is owed ({Tk(Math.Max(0m, payable))}). Cancel or reduce those payments first.");

        // The dadon taken back is drawn from the oldest advances first.
        var allocations = new List<(ConsignmentAdvance Advance, decimal Amount)>();
        decimal toAllocate = advanceApplied;
        foreach (var advance in outstanding)
        {
            // The loop stops once the amount is fully drawn. With 200 and 300 outstanding and 350
            // to apply, it takes 200 from the older advance, then 150 from the next.
            if (toAllocate <= 0) break;
            decimal take = Math.Min(toAllocate, advance.Amount - advance.AppliedAmount);
            allocations.Add((advance, take));
            toAllocate -= take;
        }

        var figures = new SettlementFigures(lotRevenue, lotLinesSold, percent, perUnit, commission, charges,
            chargesKept, chargesPaid, outstandingAdvances, advanceApplied, remittance - advanceApplied, lotReturned, lotWasted);
        return Result.Success(new Worked(figures, charges, allocations, lines));
    }

    /// <summary>A settlement worked out: its figures, the charges kept, the advances it draws on and what comes back
    /// or is wasted per lot line.</summary>
    private sealed record Worked(SettlementFigures Figures, List<SettlementChargeDto> Charges,
        List<(ConsignmentAdvance Advance, decimal Amount)> Allocations, Dictionary<Guid, (decimal Returned, decimal Wasted)> Lines);
}
