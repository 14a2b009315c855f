/*
 * Settles an open van trip in a fixed order: it checks the trip, builds a settlement plan, and
 * then records goods and money. Unsold goods are transferred back to the source warehouse, and
 * damaged and missing goods are written off the van by adjustments. The missing goods may be
 * charged to the employee, commission is paid from the trip's cash account or with payroll, and
 * cash can be deposited elsewhere. Each document's id is stored on the trip, and any failure
 * returns at once. At the end the trip is marked Settled and saved with a concurrency guard.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class VanTripService : IVanTripService
{
    private async Task<Result<VanTripDto>> SettleCoreAsync(Guid id, SettleVanTrip input, CancellationToken ct)
    {
        var trip = await _db.VanTrips.FirstOrDefaultAsync(t => t.Id == id, ct);
        if (trip is null)
            return Error.NotFound("Trip not found.");
        // Only an Open trip can be settled, so a second settle attempt gets a conflict.
        if (trip.Status != VanTripStatus.Open)
            return Error.Conflict("This trip is already settled or cancelled.");

        // The plan supplies the missing-goods lines, the mode, sales totals and the commission
        // figures. A failed plan returns before any stock or money is touched.
        var plan = await PlanAsync(trip, input, ct);
        if (plan.IsFailure)
            return plan.Error;

        // One business date is used for every transfer, adjustment, pay record and money transfer
        // made here.
        var asOn = (await BusinessClock.TodayAsync(_db, ct)).Date;
        // Query filters are bypassed, so the employee is found even if filters would hide them.
        // The business is still scoped by hand. If no row matches, the name falls back to "SR" and
        // the employee is treated as active.
        var staff = await _db.Employees
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(z => z.BusinessId == _db.CurrentBusinessId)
            .Where(e => e.Id == trip.EmployeeId)
            .Select(e => new { e.FullName, e.IsActive })
            .FirstOrDefaultAsync(ct);
        var staffName = staff?.FullName ?? "SR";
        var staffActive = staff?.IsActive ?? true;
        var stamp = $"Van trip {trip.Number} ({staffName})";

        // Lines that are null or have a non-positive quantity are dropped. An
        // empty list creates no transfer.
        var returned = (input.Returned ?? [])
            .Where(l => l is not null && l.QtyBase > 0)
            .ToList();

        if (returned.Count > 0)
        {
            // Stock moves from the van warehouse back to the trip's source warehouse. The transfer
            // id is kept on the trip.
            var move = await _transfers.CreateAsync(
                new CreateTransfer(
                    trip.VanWarehouseId,
                    trip.SourceWarehouseId,
                    asOn,
                    returned.Select(l => new TransferLineInput(l.ProductId, l.VariantId, null, l.QtyBase, Serials: l.Serials)).ToList(),
                    Note: $"{stamp} — unsold goods back"),
                ct);
            if (move.IsFailure)
                return move.Error;

            trip.ReturnTransferId = move.Value.Id;
        }

        var damaged = (input.Damaged ?? [])
            .Where(l => l is not null && l.QtyBase > 0)
            .ToList();

        if (damaged.Count > 0)
        {
            // Unsellable goods still came off the van: an adjustment takes them
            // off stock and leaves a record of why.
            var loss = await _adjustments.CreateAsync(
                new CreateAdjustment(
                    trip.VanWarehouseId,
                    asOn,
                    AdjustmentReason.Damage,
                    damaged.Select(l => new AdjustmentLineInput(l.ProductId, l.VariantId, "", -l.QtyBase, Serials: l.Serials)).ToList(),
                    Note: $"{stamp} — damaged"),
                ct);
            if (loss.IsFailure)
                return loss.Error;

            trip.DamageAdjustmentId = loss.Value.Id;
        }

        var settlement = plan.Value;

        // The mode is stored even when nothing is missing.
        trip.MissingMode = settlement.Mode;
        if (settlement.Missing.Count > 0)
        {
            var lines = new List<AdjustmentLineInput>();
            foreach (var m in settlement.Missing)
            {
                // Take the real rows the count asks for, so the records
                // match the count.
                var serials = await _db.ProductSerials.AsNoTracking()
                    .Where(x => x.WarehouseId == trip.VanWarehouseId
                        && x.ProductId == m.ProductId
                        && x.Status == 0
                        && (x.VariantId == m.VariantId || x.VariantId == null))
                    .OrderBy(x => x.Serial)
                    .Take((int)Math.Floor(m.Missing))
                    .Select(x => x.Serial2 == null ? x.Serial : x.Serial + " / " + x.Serial2)
                    .ToListAsync(ct);

                // When no serial rows were found, serials are passed as null rather than as an
                // empty list.
                lines.Add(new AdjustmentLineInput(m.ProductId, m.VariantId, "",
                    QtyBaseDelta: -m.Missing,
                    Serials: serials.Count > 0 ? serials : null));
            }

            var gone = await _adjustments.CreateAsync(
                new CreateAdjustment(
                    trip.VanWarehouseId,
                    asOn,
                    AdjustmentReason.Damage,
                    lines,
                    Note: $"{stamp} — goods missing"),
                ct);
            if (gone.IsFailure)
                return gone.Error;

            trip.MissingAdjustmentId = gone.Value.Id;

            // The value the missing goods carried, at the cost each lost row left at.
            var lostRows = await _db.StockAdjustmentLines.AsNoTracking()
                .Where(l => l.StockAdjustmentId == gone.Value.Id)
                .Select(l => new { l.QtyBaseDelta, l.UnitCost })
                .ToListAsync(ct);
            // For example, one line with delta -3 at unit cost 12.345 gives 37.035, which rounds
            // away from zero to 37.04.
            trip.MissingValue = Math.Round(lostRows.Sum(l => -l.QtyBaseDelta * l.UnitCost), 2, MidpointRounding.AwayFromZero);

            // A deduction is only made when the mode charges the SR and the lost value is
            // positive.
            if (settlement.Mode == VanMissingGoods.ChargeToSr && trip.MissingValue > 0)
            {
                var charge = await _pay.CreateAsync(
                    new CreateEmployeePay(
                        trip.EmployeeId,
                        EmployeePayKind.Deduction,
                        trip.MissingValue,
                        asOn,
                        input.MissingSettlement,
                        false,
                        input.MissingSettlement == PayAdjustmentSettlement.PayNow ? trip.CashAccountId : null,
                        $"গাড়ির মাল কম — ট্রিপ {trip.Number}: {string.Join(", ", settlement.Missing.Select(m => $"{m.Name} ×{m.Missing:0.##}"))}" + (staffActive ? "" : " (স্টাফ এখন নিষ্ক্রিয়)"),
                        null,
                        true),
                    ct);
                if (charge.IsFailure)
                    return charge.Error;

                trip.MissingPayId = charge.Value.Id;
            }
        }

        trip.SalesTotal = settlement.Sales.Net;
        // This balance is read before any commission payout or deposit, so it shows what the bag
        // held on return.
        trip.CashInHand = await BagAsync(trip.CashAccountId, ct);

        trip.CommissionPercent = input.CommissionPercent;
        trip.CommissionBasis = settlement.Basis;
        trip.CommissionBase = settlement.CommissionBase;
        trip.CommissionAmount = settlement.CommissionAmount;

        if (trip.CommissionAmount > 0)
        {
            // Only the PayNow choice draws on the bag. Any other choice sends the whole amount to
            // payroll below.
            var commissionCash = input.CommissionSettlement == PayAdjustmentSettlement.PayNow;

            // What the bag can pay is what it holds now.
            var the = trip.CommissionAmount;
            decimal asPayroll = 0;
            if (commissionCash)
            {
                // A negative balance counts as zero. For example, with a commission of 500 and 320
                // in the bag, 320 is paid in cash and 180 goes with payroll. With a negative
                // balance, all 500 goes with payroll.
                var held = Math.Max(0, await BagAsync(trip.CashAccountId, ct));
                if (held < the)
                {
                    asPayroll = the - held;
                    the = held;
                }
            }

            // This label goes into the pay notes, for example "5% of 12000 (collected)".
            var computed = $"{input.CommissionPercent:0.##}% of {settlement.CommissionBase:0.##} ({(settlement.Basis == VanCommissionBasis.Collected ? "collected" : "billed")})";
            var staffLabel = staffActive ? "" : " (স্টাফ এখন নিষ্ক্রিয়)";

            // A trip with nothing to pay out records nothing.
            if (the > 0)
            {
                var credit = await _pay.CreateAsync(
                    new CreateEmployeePay(
                        trip.EmployeeId,
                        EmployeePayKind.Commission,
                        the,
                        asOn,
                        commissionCash ? PayAdjustmentSettlement.PayNow : PayAdjustmentSettlement.WithPayroll,
                        false,
                        commissionCash ? trip.CashAccountId : null,
                        $"{stamp} — {computed}{staffLabel}",
                        null,
                        true),
                    ct);
                if (credit.IsFailure)
                    return credit.Error;

                trip.CommissionPayId = credit.Value.Id;
            }

            // This record holds only the share the bag could not cover.
            if (asPayroll > 0)
            {
                var rest = await _pay.CreateAsync(
                    new CreateEmployeePay(
                        trip.EmployeeId,
                        EmployeePayKind.Commission,
                        asPayroll,
                        asOn,
                        PayAdjustmentSettlement.WithPayroll,
                        false,
                        null,
                        $"{stamp} — {computed}: the bag held only {the:0.##}, so this part goes with payroll{staffLabel}",
                        null,
                        true),
                    ct);
                if (rest.IsFailure)
                    return rest.Error;

                // If no cash record was made because the bag was empty, the trip points to this
                // payroll record instead.
                trip.CommissionPayId ??= rest.Value.Id;
                trip.Note = string.IsNullOrWhiteSpace(trip.Note)
                    ? $"Commission {asPayroll:0.##} goes with payroll (the bag held only {the:0.##})."
                    : trip.Note + $" · Commission {asPayroll:0.##} goes with payroll (the bag held only {the:0.##}).";
            }
        }

        // The note is added only when the employee is inactive and a commission or charge was
        // recorded.
        if (!staffActive && (trip.CommissionAmount > 0 || trip.MissingPayId != null))
            trip.Note = string.IsNullOrWhiteSpace(trip.Note)
                ? "The SR is no longer active: the charge and commission were recorded all the same."
                : trip.Note + " · The SR is no longer active: the charge and commission were recorded all the same.";

        // Then the deposit, if any, into the account the SR names.
        if (input.DepositAmount > 0)
        {
            Guid deposit;
            if (input.DepositAccountId is { } dep)
                deposit = dep;
            else
                return Error.Validation("Pick where the SR's cash is deposited.");

            // A deposit back into the same account the cash comes from is rejected.
            if (deposit == trip.CashAccountId)
                return Error.Validation("Deposit into the shop's drawer or bank, not the SR's own bag.");

            // The money transfer takes the cash out of the trip's account, and the balance read
            // below reflects that.
            var moved = await _payments.TransferAsync(
                new TransferMoneyInput(trip.CashAccountId, deposit, input.DepositAmount, asOn, stamp, null, false),
                ct);
            if (moved.IsFailure)
                return Result.Failure<VanTripDto>(moved.Error);

            trip.DepositAccountId = deposit;
        }

        // The input amount is stored as given, even when it is zero and no transfer took place.
        trip.CashDeposited = input.DepositAmount;
        // Whatever stays in the bag after commission and deposit is recorded as the shortfall.
        trip.CashShort = await BagAsync(trip.CashAccountId, ct);
        trip.Status = VanTripStatus.Settled;
        trip.SettledAtUtc = DateTimeOffset.UtcNow;
        // The user's note is trimmed and appended after any notes this method added.
        if (!string.IsNullOrWhiteSpace(input.Note))
            trip.Note = string.IsNullOrWhiteSpace(trip.Note)
                ? input.Note.Trim()
                : trip.Note + " · " + input.Note.Trim();

        // If another writer changed the trip first, the save fails with a reload message and the
        // trip is not marked settled.
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, "This trip was changed by someone else while it was being settled. Reload it and try again.", ct);
        if (saved.IsFailure)
            return saved.Error;

        return Result.Success(await ToDtoAsync(trip, ct));
    }
}
