/*
 * Changes and reports a party's running balance, where a positive Balance is money the party owes
 * the business and a negative one is credit held for it or money owed to it. AdjustBalanceAsync,
 * WaiveAsync and CancelWaiverAsync each run in db.InTransactionAsync: they validate, lock the
 * party document, post or reverse a journal entry through journal and only then change
 * Party.Balance, so the ledger and the stored balance move together. A waiver settles open bills
 * oldest first through AllocateAsync by raising their ReturnSettled, and its cancellation takes
 * exactly those amounts back. The remaining methods read without tracking to build the collection,
 * payables, container and khata views.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The balance side of a party: opening-balance corrections, waivers (and their cancellation),
/// the credit a customer still holds, the collector's and the payables lists, container holdings
/// and the khata card.
/// </summary>
public sealed partial class PartyService
{
    /// <summary>How far back the khata card's totals reach.</summary>
    private const int KhataDays = 75;

    /// <summary>The party's control account: a supplier's balance sits on payables, a customer's on
    /// receivables, and a party that is both uses payables only for what the business owes.</summary>
    private Task<Guid> ControlAsync(Party party, bool receivable, CancellationToken ct) =>
        journal.ResolveControlAccountAsync(
            party.Kind == PartyKind.Vendor || (party.Kind == PartyKind.Both && !receivable)
                ? ControlAccountType.AccountsPayable : ControlAccountType.AccountsReceivable, ct);

    /// <summary>
    /// Checks run in a fixed order: amount, date, party existence, then walk-in, and each failure
    /// returns before any lock or posting.
    /// </summary>
    public Task<Result<PartyDto>> AdjustBalanceAsync(Guid id, AdjustPartyBalance input, CancellationToken ct)
        => db.InTransactionAsync<Result<PartyDto>>(async token =>
        {
            var amount = Money.ToPoisha(input.Amount);
            if (amount <= 0) return Error.Validation("The amount must be greater than zero.");
            if (input.Date == default) return Error.Validation("Give the date the balance applies from.");
            var party = await db.Parties.FirstOrDefaultAsync(p => p.Id == id, token);
            if (party is null) return Error.NotFound("Party not found.");
            if (party.IsSystemWalkIn) return Error.Validation("The walk-in customer carries no balance.");
            // The same "party" lock key is taken by WaiveAsync and CancelWaiverAsync, so these
            // three balance writers share one lock per party.
            await db.LockDocumentAsync("party", id, token);

            // Increase: the party owes more (or is owed less); the other side is Opening Balance
            // Equity, as for an opening balance.
            var control = await ControlAsync(party, input.Increase, token);
            var equity = await journal.ResolveControlAccountAsync(ControlAccountType.OpeningBalanceEquity, token);
            var memo = Clip($"Balance adjustment — {party.Name}" + (string.IsNullOrWhiteSpace(input.Remarks) ? "" : $": {input.Remarks.Trim()}"));
            // For an increase of 500 the control account is debited 500 against Opening Balance
            // Equity; a decrease swaps the sides, and only the control line carries the party id.
            IReadOnlyList<JournalLineInput> lines = input.Increase
                ? [new(control, amount, 0, party.Id, "Balance increased"), new(equity, 0, amount, null, "Balance adjustment")]
                : [new(equity, amount, 0, null, "Balance adjustment"), new(control, 0, amount, party.Id, "Balance decreased")];
            // The entry is posted as an Opening journal with no allocation target and the party id
            // as its reference; a failed post returns its error before Balance is touched.
            var posted = await journal.PostAsync(input.Date, JournalSource.Opening, null, party.Id, memo, lines, token);
            if (posted.IsFailure) return posted.Error;

            // The stored balance moves the same way as the journal: +500 on an increase, −500 on a
            // decrease.
            party.Balance += input.Increase ? amount : -amount;
            // Later keeps the newer date, so a back-dated adjustment does not pull LastActivityOn
            // backwards.
            party.LastActivityOn = Later(party.LastActivityOn, input.Date);
            await db.SaveChangesAsync(token);
            return PartyService.ToDto(party, 0);
        }, ct);

    public Task<Result<PartyWaiverDto>> WaiveAsync(Guid id, WaivePartyBalance input, CancellationToken ct)
        => db.InTransactionAsync<Result<PartyWaiverDto>>(async token =>
        {
            var amount = Money.ToPoisha(input.Amount);
            if (amount <= 0) return Error.Validation("The amount to waive must be greater than zero.");
            // Enum.IsDefined rejects numeric values cast into PartyWaiverReason that match no
            // named member.
            if (!Enum.IsDefined(input.Reason)) return Error.Validation("Pick a reason for the waiver.");
            // The 500-character limit is measured before trimming.
            if (input.Note is { Length: > 500 }) return Error.Validation("The note is too long (500 characters at most).");
            var party = await db.Parties.FirstOrDefaultAsync(p => p.Id == id, token);
            if (party is null) return Error.NotFound("Party not found.");
            if (party.IsSystemWalkIn) return Error.Validation("The walk-in customer carries no balance to waive.");
            await db.LockDocumentAsync("party", id, token);

            // Positive balance: the customer's due is waived; negative: the money held for the
            // party (or owed to the supplier) is written off.
            var receivable = party.Balance > 0;
            // The balance's sign picks the side and its size caps the waiver: a balance of −300
            // gives receivable false and open 300.
            var open = Math.Abs(party.Balance);
            if (open <= Tol) return Error.Validation("This party has no balance to waive.");
            // The amount may pass the open balance by no more than Tol.
            if (amount > open + Tol) return Error.Validation($"Only ৳{open:0.##} is outstanding, so no more than that can be waived.");
            // With no date given, the waiver takes the business clock's current date, which also
            // feeds the number below.
            var date = input.Date == default ? (await BusinessClock.TodayAsync(db, token)).Date : input.Date;

            // The waiver number comes from the "WVR" series for that date.
            var waiver = new PartyWaiver
            {
                Number = await numbering.NextAsync("WVR", date, token),
                PartyId = party.Id,
                Date = date,
                Amount = amount,
                Receivable = receivable,
                Reason = input.Reason,
                Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
            };
            // The bills are settled oldest first, the way a payment allocates.
            foreach (var (type, docId, take) in await AllocateAsync(party.Id, receivable, amount, token))
                waiver.Allocations.Add(new PartyWaiverAllocation { TargetType = type, TargetDocumentId = docId, Amount = take });
            // At this point the allocated bills have already had their ReturnSettled raised in
            // memory; they are written with the waiver by the SaveChangesAsync below.
            db.PartyWaivers.Add(waiver);

            var control = await ControlAsync(party, receivable, token);
            var other = await WaiverAccountAsync(receivable, input.Reason, token);
            // A waived due debits the expense account from WaiverAccountAsync and credits the
            // party's control account; a written-off credit debits control and credits an income
            // account.
            IReadOnlyList<JournalLineInput> lines = receivable
                ? [new(other, amount, 0, null, $"Waived ({input.Reason})"), new(control, 0, amount, party.Id, waiver.Note)]
                : [new(control, amount, 0, party.Id, waiver.Note), new(other, 0, amount, null, $"Waived ({input.Reason})")];
            // The entry is tied to the PartyWaiver target and the waiver id, the same pair
            // CancelWaiverAsync passes to ReverseAsync.
            var posted = await journal.PostAsync(date, JournalSource.Manual, AllocationTargetType.PartyWaiver, waiver.Id,
                Clip($"Waiver {waiver.Number} — {party.Name}"), lines, token);
            if (posted.IsFailure) return posted.Error;

            // The balance moves toward zero: 1000 waived by 400 leaves 600, and −300 waived by 300
            // leaves 0.
            party.Balance += receivable ? -amount : amount;
            party.LastActivityOn = Later(party.LastActivityOn, date);
            await db.SaveChangesAsync(token);
            return ToDto(waiver);
        }, ct);

    /// <summary>
    /// The waiver lock comes first and is held while the waiver and its allocations load; the party
    /// lock is taken after the party is found.
    /// </summary>
    public Task<Result<PartyWaiverDto>> CancelWaiverAsync(Guid waiverId, string reason, CancellationToken ct)
        => db.InTransactionAsync<Result<PartyWaiverDto>>(async token =>
        {
            await db.LockDocumentAsync("waiver", waiverId, token);
            var waiver = await db.PartyWaivers.Include(w => w.Allocations).FirstOrDefaultAsync(w => w.Id == waiverId, token);
            if (waiver is null) return Error.NotFound("Waiver not found.");
            // A waiver can be cancelled once; a second attempt is a conflict.
            if (waiver.IsCancelled) return Error.Conflict("This waiver is already cancelled.");
            var party = await db.Parties.FirstOrDefaultAsync(p => p.Id == waiver.PartyId, token);
            if (party is null) return Error.NotFound("Party not found.");
            await db.LockDocumentAsync("party", party.Id, token);

            // Every bill gets back exactly what the waiver settled on it; a bill that no longer
            // carries that much (a later return took it) refuses the cancellation.
            foreach (var a in waiver.Allocations)
            {
                // An invoice whose ReturnSettled has dropped below the allocation by more than Tol
                // stops the cancellation: 150 against a 200 allocation refuses. An invoice that no
                // longer exists is skipped.
                if (a.TargetType == AllocationTargetType.SalesInvoice)
                {
                    var inv = await db.SalesInvoices.FirstOrDefaultAsync(i => i.Id == a.TargetDocumentId, token);
                    if (inv is null) continue;
                    if (inv.ReturnSettled + Tol < a.Amount)
                        return Error.Conflict($"Sale {inv.Number} no longer carries this waiver's ৳{a.Amount:0.##}, so the waiver can't be cancelled.");
                    // Math.Max keeps ReturnSettled from going below zero when it sits just under
                    // the allocation within Tol.
                    inv.ReturnSettled = Math.Max(0, inv.ReturnSettled - a.Amount);
                    inv.RecomputeStatus();
                }
                else if (a.TargetType == AllocationTargetType.Purchase)
                {
                    var bill = await db.Purchases.FirstOrDefaultAsync(p => p.Id == a.TargetDocumentId, token);
                    if (bill is null) continue;
                    if (bill.ReturnSettled + Tol < a.Amount)
                        return Error.Conflict($"Bill {bill.Number} no longer carries this waiver's ৳{a.Amount:0.##}, so the waiver can't be cancelled.");
                    bill.ReturnSettled = Math.Max(0, bill.ReturnSettled - a.Amount);
                    bill.RecomputeStatus();
                }
            }

            // The reversal is dated the business clock's current date, not the original waiver
            // date.
            var today = (await BusinessClock.TodayAsync(db, token)).Date;
            var memo = Clip($"Waiver {waiver.Number} cancelled" + (string.IsNullOrWhiteSpace(reason) ? "" : $": {reason.Trim()}"));
            var reversed = await journal.ReverseAsync(AllocationTargetType.PartyWaiver, waiver.Id, today, memo, [], token);
            if (reversed.IsFailure) return reversed.Error;

            // This undoes WaiveAsync's balance step: a receivable waiver of 400 adds 400 back, and
            // a written-off credit subtracts it.
            party.Balance += waiver.Receivable ? waiver.Amount : -waiver.Amount;
            waiver.IsCancelled = true;
            // A booking or appointment whose advance was kept through this waiver holds it again.
            await AdvanceLink.ReleaseAsync(db, null, waiver.Id, waiver.Amount, token);
            await db.SaveChangesAsync(token);
            return ToDto(waiver);
        }, ct);

    /// <summary>
    /// Allocations are not loaded here; ToDto does not read them.
    /// </summary>
    public async Task<Result<PartyWaiverDto>> GetWaiverAsync(Guid waiverId, CancellationToken ct)
    {
        var waiver = await db.PartyWaivers.AsNoTracking().FirstOrDefaultAsync(w => w.Id == waiverId, ct);
        return waiver is null ? Error.NotFound("Waiver not found.") : ToDto(waiver);
    }

    /// <summary>
    /// An unknown party id yields a default balance of 0, so the result is 0.
    /// </summary>
    public async Task<decimal> CreditHeldAsync(Guid partyId, CancellationToken ct)
    {
        // A negative balance is money the business holds for the party: returns and advances not
        // yet spent on a bill.
        var balance = await db.Parties.AsNoTracking().Where(p => p.Id == partyId).Select(p => p.Balance).FirstOrDefaultAsync(ct);
        // Only a balance below −Tol counts: −250 gives 250, and anything from −Tol upward gives 0.
        return balance < -Tol ? -balance : 0m;
    }

    public async Task<CollectionList> CollectionListAsync(CancellationToken ct, int? take = null)
    {
        var today = (await BusinessClock.TodayAsync(db, ct)).Date;
        // Vendors and the walk-in customer are left out, so both customers and parties of kind
        // Both appear when they owe more than Tol.
        var q = db.Parties.AsNoTracking()
            .Where(p => p.Balance > Tol && p.Kind != PartyKind.Vendor && !p.IsSystemWalkIn);
        var count = await q.CountAsync(ct);
        // With no matching parties the total is 0 and the sum query is skipped.
        var total = count == 0 ? 0m : await q.SumAsync(p => p.Balance, ct);
        // Ordering by Id after Balance keeps the order stable among equal balances, so a take
        // limit cuts at the same place each time.
        var ordered = q.OrderByDescending(p => p.Balance).ThenBy(p => p.Id);
        // A null take returns every party; a negative one is treated as zero.
        var parties = await (take is { } t ? ordered.Take(Math.Max(0, t)) : ordered).ToListAsync(ct);

        var ids = parties.Select(p => p.Id).ToList();
        // For each listed party, OldestDue is the earliest due date (the invoice date when none is
        // set) of a non-draft, non-cancelled invoice still open by more than Tol, and LastSale is
        // its latest invoice date.
        var sales = await db.SalesInvoices.AsNoTracking()
            .Where(i => ids.Contains(i.PartyId) && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft)
            .GroupBy(i => i.PartyId)
            .Select(g => new
            {
                g.Key,
                OldestDue = g.Where(i => i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled > Tol)
                    .Min(i => (DateOnly?)(i.DueDate ?? i.Date)),
                LastSale = g.Max(i => (DateOnly?)i.Date),
            })
            .ToDictionaryAsync(x => x.Key, ct);
        var paid = await LastPaymentsAsync(ids, PaymentDirection.In, ct);

        // With today the 10th, rows promised on or before the 10th come first, rows with no
        // promise next, then those promised after the 10th; the final flag is true when take cut
        // the list short.
        var rows = parties.Select(p => new CollectionRow(p.Id, p.Name, p.Phone, PartyContact.Address(p.AddressLine, p.City) ?? "",
                p.Balance, p.PromiseDate, sales.GetValueOrDefault(p.Id)?.OldestDue, paid.GetValueOrDefault(p.Id),
                sales.GetValueOrDefault(p.Id)?.LastSale, p.Note))
            .ToList();
        // Due today (or a promise already passed), then no date agreed, then promised for later.
        return new CollectionList(today,
            rows.Where(r => r.PromiseDate is { } d && d <= today).OrderBy(r => r.PromiseDate).ToList(),
            rows.Where(r => r.PromiseDate is null).ToList(),
            rows.Where(r => r.PromiseDate is { } d && d > today).OrderBy(r => r.PromiseDate).ToList(),
            count, total, parties.Count < count);
    }

    public async Task<PayablesList> PayablesListAsync(CancellationToken ct, int? take = null)
    {
        var today = (await BusinessClock.TodayAsync(db, ct)).Date;
        // Any party with a balance below −Tol appears, customers holding credit as well as
        // vendors.
        var q = db.Parties.AsNoTracking().Where(p => p.Balance < -Tol && !p.IsSystemWalkIn);
        var count = await q.CountAsync(ct);
        // The sum is negated so the total is a positive amount owed.
        var total = count == 0 ? 0m : -await q.SumAsync(p => p.Balance, ct);
        // Ascending balance puts the most negative, i.e. the largest amount owed, first.
        var ordered = q.OrderBy(p => p.Balance).ThenBy(p => p.Id);
        var parties = await (take is { } t ? ordered.Take(Math.Max(0, t)) : ordered).ToListAsync(ct);

        var ids = parties.Select(p => p.Id).ToList();
        // For purchases, the open amount is GrandTotal less PaidAmount and ReturnSettled, and
        // Oldest is the date of the earliest such bill.
        var bills = await db.Purchases.AsNoTracking()
            .Where(b => ids.Contains(b.PartyId) && b.Status != DocumentStatus.Cancelled && b.Status != DocumentStatus.Draft
                        && b.GrandTotal - b.PaidAmount - b.ReturnSettled > Tol)
            .GroupBy(b => b.PartyId)
            .Select(g => new { g.Key, Oldest = g.Min(b => b.Date) })
            .ToDictionaryAsync(x => x.Key, x => (DateOnly?)x.Oldest, ct);
        var paid = await LastPaymentsAsync(ids, PaymentDirection.Out, ct);
        // Each row shows the owed amount as the positive −Balance.
        var rows = parties.Select(p => new PayableRow(p.Id, p.Name, p.Phone, p.Kind, -p.Balance,
            bills.GetValueOrDefault(p.Id), paid.GetValueOrDefault(p.Id), p.Note)).ToList();
        return new PayablesList(today, rows, count, total, parties.Count < count);
    }

    public async Task<ContainerHoldings> ContainerHoldingsAsync(Guid? partyId, CancellationToken ct)
    {
        // A null partyId reports every party; otherwise both queries keep that party only.
        var delivered = await db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.ContainerQty != 0 && l.SalesInvoice.Status != DocumentStatus.Cancelled
                        && l.SalesInvoice.Status != DocumentStatus.Draft
                        && (partyId == null || l.SalesInvoice.PartyId == partyId))
            .GroupBy(l => new { l.SalesInvoice.PartyId, l.ProductId })
            .Select(g => new { g.Key.PartyId, g.Key.ProductId, Qty = g.Sum(l => l.ContainerQty) })
            .ToListAsync(ct);
        // Returns are excluded only when cancelled, and they are counted from sales returns, not
        // invoices.
        var returned = await db.SalesReturnLines.AsNoTracking()
            .Where(l => l.ContainerQty != 0 && l.SalesReturn.Status != DocumentStatus.Cancelled
                        && (partyId == null || l.SalesReturn.PartyId == partyId))
            .GroupBy(l => new { l.SalesReturn.PartyId, l.ProductId })
            .Select(g => new { g.Key.PartyId, g.Key.ProductId, Qty = g.Sum(l => l.ContainerQty) })
            .ToListAsync(ct);

        // Union drops duplicate (party, product) pairs, so a pair found in both deliveries and
        // returns gives one row.
        var keys = delivered.Select(d => (d.PartyId, d.ProductId)).Union(returned.Select(r => (r.PartyId, r.ProductId))).ToList();
        var partyIds = keys.Select(k => k.PartyId).Distinct().ToList();
        var productIds = keys.Select(k => k.ProductId).Distinct().ToList();
        var parties = await db.Parties.AsNoTracking().Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => new { p.Name, p.Phone }, ct);
        var products = await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var rows = keys.Select(k =>
            {
                // Delivered 5 and returned 2 gives a row with 5, 2 and Held 3.
                var d = delivered.Where(x => x.PartyId == k.PartyId && x.ProductId == k.ProductId).Sum(x => x.Qty);
                var r = returned.Where(x => x.PartyId == k.PartyId && x.ProductId == k.ProductId).Sum(x => x.Qty);
                // A party or product missing from the lookups yields a null name and phone, or an
                // empty product name.
                var who = parties.GetValueOrDefault(k.PartyId);
                return new ContainerHoldingRow(k.PartyId, who?.Name, who?.Phone, k.ProductId,
                    products.GetValueOrDefault(k.ProductId, ""), d, r, d - r);
            })
            .OrderByDescending(r => r.Held).ThenBy(r => r.Party)
            .ToList();
        // The overall totals are summed from the rows, so they match the rows shown.
        return new ContainerHoldings(rows, rows.Sum(r => r.Delivered), rows.Sum(r => r.Returned), rows.Sum(r => r.Held));
    }

    public async Task<Result<PartyKhataSummary>> KhataSummaryAsync(Guid id, CancellationToken ct)
    {
        var party = await db.Parties.AsNoTracking().FirstOrDefaultAsync(p => p.Id == id, ct);
        if (party is null) return Error.NotFound("Party not found.");
        var today = (await BusinessClock.TodayAsync(db, ct)).Date;
        // The money and profit totals cover payments and sales dated from 75 days before today.
        var from = today.AddDays(-KhataDays);

        var sales = db.SalesInvoices.AsNoTracking()
            .Where(i => i.PartyId == id && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft);
        var payments = db.Payments.AsNoTracking().Where(p => p.PartyId == id && p.Status != DocumentStatus.Cancelled);

        // Casting to decimal? lets an empty sum return null, which becomes 0.
        var moneyIn = await payments.Where(p => p.Direction == PaymentDirection.In && p.Date >= from).SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
        var moneyOut = await payments.Where(p => p.Direction == PaymentDirection.Out && p.Date >= from).SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
        // The profit estimate of the window's sales: net of tax, less their cost of goods.
        var profit = await sales.Where(i => i.Date >= from)
            .SumAsync(i => (decimal?)(i.GrandTotal - i.TaxTotal - i.CogsTotal), ct) ?? 0m;

        // Ten of each kind are fetched, merged and cut to the ten newest, so each source can fill
        // all ten rows.
        var recentSales = await sales.OrderByDescending(i => i.Date).ThenByDescending(i => i.CreatedAtUtc).Take(10)
            .Select(i => new { i.Date, i.CreatedAtUtc, Type = "Sales Invoice", i.Number, Debit = i.GrandTotal, Credit = 0m })
            .ToListAsync(ct);
        var recentPays = await payments.OrderByDescending(p => p.Date).ThenByDescending(p => p.CreatedAtUtc).Take(10)
            .Select(p => new
            {
                p.Date, p.CreatedAtUtc, Type = p.Direction == PaymentDirection.In ? "Receipt" : "Payment", p.Number,
                Debit = p.Direction == PaymentDirection.Out ? p.Amount : 0m, Credit = p.Direction == PaymentDirection.In ? p.Amount : 0m,
            })
            .ToListAsync(ct);

        // Newest first; the running balance is walked back from today's balance.
        var latest = recentSales.Concat(recentPays)
            .OrderByDescending(r => r.Date).ThenByDescending(r => r.CreatedAtUtc).Take(10).ToList();
        // The running balance starts at today's balance and is walked backwards: a balance of 500
        // with a newest sale of 200 shows 500 on that row and 300 on the next older one.
        var running = party.Balance;
        var recent = new List<PartyLedgerRow>(latest.Count);
        foreach (var r in latest)
        {
            recent.Add(new PartyLedgerRow(r.Date, r.Type, r.Number, r.Debit, r.Credit, running));
            running -= r.Debit - r.Credit;
        }
        return new PartyKhataSummary(moneyIn, moneyOut, profit, recent);
    }

    /// <summary>Open bills of the party, oldest first, each taking what it still owes until the amount
    /// runs out. A waiver settles bills through their ReturnSettled figure.</summary>
    private async Task<List<(AllocationTargetType Type, Guid Id, decimal Amount)>> AllocateAsync(
        Guid partyId, bool receivable, decimal amount, CancellationToken ct)
    {
        // The invoices and bills are loaded with tracking, and their raised ReturnSettled values
        // are saved by the caller's SaveChangesAsync. An amount of 700 against open dues of 500
        // and 400 takes 500 and then 200.
        var result = new List<(AllocationTargetType, Guid, decimal)>();
        var left = amount;
        if (receivable)
        {
            var invoices = await db.SalesInvoices
                .Where(i => i.PartyId == partyId && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft
                            && i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled > Tol)
                .OrderBy(i => i.Date).ThenBy(i => i.CreatedAtUtc)
                .ToListAsync(ct);
            foreach (var inv in invoices)
            {
                // The loop stops once what remains is within Tol, so bills beyond that point are
                // left untouched.
                if (left <= Tol) break;
                var take = Math.Min(left, Money.ToPoisha(inv.OpenDue));
                inv.ReturnSettled += take;
                inv.RecomputeStatus();
                result.Add((AllocationTargetType.SalesInvoice, inv.Id, take));
                left -= take;
            }
        }
        else
        {
            var bills = await db.Purchases
                .Where(b => b.PartyId == partyId && b.Status != DocumentStatus.Cancelled && b.Status != DocumentStatus.Draft
                            && b.GrandTotal - b.PaidAmount - b.ReturnSettled > Tol)
                .OrderBy(b => b.Date).ThenBy(b => b.CreatedAtUtc)
                .ToListAsync(ct);
            foreach (var bill in bills)
            {
                if (left <= Tol) break;
                var take = Math.Min(left, Money.ToPoisha(bill.OpenDue));
                bill.ReturnSettled += take;
                bill.RecomputeStatus();
                result.Add((AllocationTargetType.Purchase, bill.Id, take));
                left -= take;
            }
        }
        return result;
    }

    /// <summary>Where a waiver lands: a waived due is a discount or a bad debt (small change is
    /// rounding); a written-off credit is a discount received, or cancellation income when an
    /// advance is kept.</summary>
    private Task<Guid> WaiverAccountAsync(bool receivable, PartyWaiverReason reason, CancellationToken ct)
    {
        // Written-off credit goes to Cancellation Income when the advance was kept and to Discount
        // Received otherwise; each account is ensured with its code, name, type and normal
        // balance.
        if (!receivable)
            return reason == PartyWaiverReason.AdvanceKept
                ? journal.EnsureControlAccountAsync(ControlAccountType.CancellationIncome, "4990", "Cancellation Income", AccountType.Income, NormalBalance.Credit, ct)
                : journal.EnsureControlAccountAsync(ControlAccountType.DiscountReceived, "4960", "Discount Received", AccountType.Income, NormalBalance.Credit, ct);
        // Uncollectible and Dispute both go to Bad Debts, SmallChange to Rounding Difference, and
        // every other reason to Discount Allowed.
        return reason switch
        {
            PartyWaiverReason.SmallChange =>
                journal.EnsureControlAccountAsync(ControlAccountType.RoundOff, "6900", "Rounding Difference", AccountType.Expense, NormalBalance.Debit, ct),
            PartyWaiverReason.Uncollectible or PartyWaiverReason.Dispute =>
                journal.EnsureControlAccountAsync(ControlAccountType.BadDebt, "6340", "Bad Debts", AccountType.Expense, NormalBalance.Debit, ct),
            _ => journal.EnsureControlAccountAsync(ControlAccountType.DiscountAllowed, "6330", "Discount Allowed", AccountType.Expense, NormalBalance.Debit, ct),
        };
    }

    /// <summary>
    /// Parties with no non-cancelled payment in that direction are absent from the result, so
    /// lookups on them give null.
    /// </summary>
    private async Task<Dictionary<Guid, DateOnly?>> LastPaymentsAsync(List<Guid> ids, PaymentDirection direction, CancellationToken ct) =>
        await db.Payments.AsNoTracking()
            .Where(p => p.PartyId != null && ids.Contains(p.PartyId.Value) && p.Direction == direction && p.Status != DocumentStatus.Cancelled)
            .GroupBy(p => p.PartyId!.Value)
            .Select(g => new { g.Key, Last = g.Max(p => p.Date) })
            .ToDictionaryAsync(x => x.Key, x => (DateOnly?)x.Last, ct);

    /// <summary>
    /// A null stored date yields b; for the 5th and the 3rd it keeps the 5th.
    /// </summary>
    private static DateOnly? Later(DateOnly? a, DateOnly b) => a is { } x && x > b ? x : b;
    /// <summary>
    /// Memos are cut to their first 256 characters.
    /// </summary>
    private static string Clip(string v) => v.Length > 256 ? v[..256] : v;

    private static PartyWaiverDto ToDto(PartyWaiver w) =>
        new(w.Id, w.Number, w.PartyId, w.Date, w.Amount, w.Receivable, w.Reason, w.Note, w.IsCancelled, w.CreatedAtUtc);
}
