/*
 * Works out, pays and reports the commission owed to service providers. Earned commission comes
 * from ReferralCommission.EarnedAsync, and CommissionReversals and CommissionPayouts are
 * subtracted from it: CommissionBalancesAsync does this for every provider in one pass, and
 * OwedAsync does it for one provider. PayCommissionAsync runs inside a transaction and an
 * idempotency wrapper. It locks the provider, checks the amount against OwedAsync, then adds a
 * payout, lowers the financial account's balance and posts a journal entry. ProviderStatementAsync
 * lists a provider's commission lines and payouts for a date range, together with the all-time
 * owed figure.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Services;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ServiceProviderService
{
    // ---- Commission ----------------------------------------------------------

    public async Task<IReadOnlyList<CommissionBalanceDto>> CommissionBalancesAsync(CancellationToken ct)
    {
        // Called with no provider filter. The result is a map from provider id to earned amount,
        // which is flattened here so its ids can be merged with the payout ids.
        var earnedRaw = await ReferralCommission.EarnedAsync(_db, null, ct);
        var earned = earnedRaw.Select(kv => new { ProviderId = kv.Key, Amount = kv.Value }).ToList();
        var paid = await _db.CommissionPayouts.AsNoTracking()
            .GroupBy(p => p.ProviderId)
            .Select(g => new { ProviderId = g.Key, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        var reversed = await _db.CommissionReversals.AsNoTracking()
            .GroupBy(r => r.ProviderId)
            .Select(g => new { ProviderId = g.Key, Amount = g.Sum(x => x.Amount) })
            .ToDictionaryAsync(r => r.ProviderId, r => r.Amount, ct);
        // The id set comes only from earned and paid, so a provider with reversals but neither
        // earnings nor payouts gets no row; reversals only reduce the earned figure.
        var ids = earned.Select(e => e.ProviderId).Concat(paid.Select(p => p.ProviderId)).Distinct().ToList();
        if (ids.Count == 0) return Array.Empty<CommissionBalanceDto>();

        // Names are fetched in one query for all ids rather than once per provider.
        var names = await _db.ServiceProviders.AsNoTracking()
            .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var earnedMap = earned.ToDictionary(e => e.ProviderId, e => e.Amount);
        var paidMap = paid.ToDictionary(p => p.ProviderId, p => p.Amount);
        return ids.Select(id =>
        {
            // Example: earned 500, reversed 50 and paid 300 gives Earned 450, Paid 300 and
            // Outstanding 150. A provider whose row has no name shows "—", and rows are sorted by
            // Outstanding, largest first.
            var e = earnedMap.GetValueOrDefault(id) - reversed.GetValueOrDefault(id);
            var p = paidMap.GetValueOrDefault(id);
            return new CommissionBalanceDto(id, names.GetValueOrDefault(id, "—"), e, p, e - p);
        })
        .OrderByDescending(x => x.Outstanding).ToList();
    }

    /// <summary>
    /// The core runs inside a transaction, through Idempotency.IdempotentAsync keyed on the input's
    /// ClientRef and the commission-payout scope.
    /// </summary>
    public Task<Result> PayCommissionAsync(PayCommissionInput input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token =>
            Idempotency.IdempotentAsync(_db, input.ClientRef, "services.commission-payout",
                t => PayCommissionCoreAsync(input, t), token), ct);

    private async Task<Result> PayCommissionCoreAsync(PayCommissionInput input, CancellationToken ct)
    {
        // Plan gate: without the "services" feature the payout is refused before anything is read.
        if (await EnsureFeatureAsync(ct) is { IsFailure: true } g) return g;
        // Round once, up front —the same amount is posted as a journal debit and
        // stored on the payout; an unrounded figure could drift from the ledger by
        // a fraction of a taka.
        input = input with { Amount = Math.Round(input.Amount, 2, MidpointRounding.AwayFromZero) };
        // Checked after rounding, so 0.004 rounds to 0.00 and is rejected. 1500.005 becomes
        // 1500.01 under away-from-zero rounding.
        if (input.Amount <= 0) return Result.Failure(Error.Validation("Payout amount must be greater than zero."));

        var provider = await _db.ServiceProviders.AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == input.ProviderId, ct);
        if (provider is null) return Result.Failure(Error.NotFound("Provider not found."));

        // Serialise payouts per provider so concurrent payouts can't jointly exceed
        // the balance.
        await UnitOfWork.LockDocumentAsync(_db, "commission-payout", provider.Id, ct);
        // Read only after the lock is taken, so the balance reflects payouts made before this one
        // got the lock.
        var owed = await OwedAsync(provider.Id, ct);
        // The 0.004 slack lets a two-decimal amount match an owed figure that carries more
        // decimals. Owed 99.997 lets 100.00 through (limit 100.001), while owed 99.99 rejects
        // 100.00.
        if (input.Amount > owed + 0.004m)
            return Result.Failure(Error.Validation(
                owed > 0
                    ? $"{provider.Name} is owed ৳{owed:#,0.00} in commission — pay that or less."
                    : $"{provider.Name} has no commission waiting to be paid."));

        FinancialAccount? account;
        // With branch access in place, the account is resolved for posting under that branch and
        // its failure is returned as is. Without it, the plain resolver is used, and a null
        // account gives the configuration error below.
        if (_branch is not null)
        {
            var resolved = await FinancialAccountResolver.ResolveForPostingAsync(
                _db, _branch, input.FinancialAccountId, ct);
            if (resolved.IsFailure) return Result.Failure(resolved.Error);
            account = resolved.Value;
        }
        else
        {
            account = await FinancialAccountResolver.ResolveAsync(_db, input.FinancialAccountId, ct);
        }
        if (account is null)
            return Result.Failure(Error.Validation("No financial account configured. Add one in Settings → Accounts."));

        var payout = new CommissionPayout
        {
            Number = await _numbering.NextAsync("CPO", input.Date, ct),
            ProviderId = input.ProviderId,
            FinancialAccountId = account.Id,
            Date = input.Date,
            Amount = input.Amount,
            Note = input.Note,
        };
        _db.CommissionPayouts.Add(payout);
        // The paying account's running balance drops by the payout in the same unit of work as the
        // payout row.
        account.CurrentBalance -= input.Amount;

        // DR Commission payable, CR Cash.
        var payableId = await _journal.EnsureControlAccountAsync(ControlAccountType.CommissionPayable,
            "2210", "Commission Payable", AccountType.Liability, NormalBalance.Credit, ct);
        // A balanced two-line entry: the payout amount is debited to the Commission Payable
        // control account (created if absent) and credited to the paying account's ledger account.
        // It references the payout by its id.
        var journalResult = await _journal.PostAsync(input.Date, JournalSource.Manual, null, payout.Id,
            $"Commission payout {payout.Number}",
            new[]
            {
                new JournalLineInput(payableId, input.Amount, 0, null, $"Commission paid: {provider.Name}"),
                new JournalLineInput(account.LedgerAccountId, 0, input.Amount, null, "Commission payout"),
            }, ct);
        // On a journal failure, the method returns before its own SaveChangesAsync.
        if (journalResult.IsFailure) return journalResult;

        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// A provider's commission lines and payouts in a date range, newest first.
    /// </summary>
    public async Task<Result<ProviderStatementDto>> ProviderStatementAsync(Guid providerId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Reversed dates are refused before any query runs. Equal dates give a one-day statement.
        if (from > to) return Error.Validation("The start date is after the end date.");
        var name = await _db.ServiceProviders.AsNoTracking()
            .Where(p => p.Id == providerId).Select(p => p.Name).FirstOrDefaultAsync(ct);
        if (name is null) return Error.NotFound("Provider not found.");

        // Both ends of the range are inclusive, on the invoice's date.
        var live = _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Status != DocumentStatus.Cancelled && i.Date >= from && i.Date <= to);
        // Direct commission: invoice lines this provider performed, limited to the non-cancelled
        // invoices in range.
        var invoices = _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.ServiceProviderId == providerId)
            .Join(live, l => l.SalesInvoiceId, i => i.Id, (l, i) => new { Date = i.Date, Number = i.Number, l.ProductId, l.Qty, l.LineTotal, l.CommissionAmount });
        // Referral commission: lines where this provider is the referrer, using the line's
        // ReferrerCommission instead of CommissionAmount.
        var referrals = _db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.ReferrerId == providerId)
            .Join(live, l => l.SalesInvoiceId, i => i.Id, (l, i) => new { Date = i.Date, Number = i.Number, l.ProductId, l.Qty, l.LineTotal, Commission = l.ReferrerCommission });
        // The commission given back, dated with the return.
        var reversed = await _db.CommissionReversals.AsNoTracking()
            .Where(r => r.ProviderId == providerId
                && r.SalesReturn.Date >= from && r.SalesReturn.Date <= to)
            .SumAsync(r => (decimal?)r.Amount, ct) ?? 0m;

        // Only lines with positive commission appear in the history and the earned total.
        var lines = await invoices.Where(x => x.CommissionAmount > 0).ToListAsync(ct);
        var pids = lines.Select(x => x.ProductId).Distinct().ToList();
        var pnames = await _db.Products.AsNoTracking().Where(p => pids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var history = lines
            .Select(x => new ProviderHistoryRow(x.Date, x.Number, pnames.GetValueOrDefault(x.ProductId, "—"), x.Qty, x.LineTotal, x.CommissionAmount))
            .ToList();

        var referred = await referrals.Where(x => x.Commission > 0).ToListAsync(ct);
        // Only product ids not already named from the direct lines are looked up, and their names
        // are added to the same map.
        var rids = referred.Select(x => x.ProductId).Distinct().Where(x => !pnames.ContainsKey(x)).ToList();
        if (rids.Count > 0)
            foreach (var (id, productName) in await _db.Products.AsNoTracking().Where(p => rids.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct))
                pnames[id] = productName;
        // Referral rows reuse the product name with a " (referral)" suffix, so one product can
        // appear as both kinds.
        history.AddRange(referred.Select(x => new ProviderHistoryRow(x.Date, x.Number,
            pnames.GetValueOrDefault(x.ProductId, "—") + " (referral)", x.Qty, x.LineTotal, x.Commission)));
        // Newest date first; rows on the same date are ordered by invoice number ascending.
        history = history.OrderByDescending(r => r.Date).ThenBy(r => r.InvoiceNumber).ToList();

        // Payouts are sorted newest first, and then by number descending within a date. A missing
        // note becomes an empty string.
        var payouts = await _db.CommissionPayouts.AsNoTracking()
            .Include(p => p.FinancialAccount)
            .Where(p => p.ProviderId == providerId && p.Date >= from && p.Date <= to)
            .OrderByDescending(p => p.Date).ThenByDescending(p => p.Number)
            .Select(p => new ProviderPayoutRow(p.Date, p.Number, p.FinancialAccount.Name, p.Amount, p.Note ?? ""))
            .ToListAsync(ct);
        // Paid covers only the range, while the owed figure passed below comes from OwedAsync over
        // all time, so Earned minus Paid need not equal Owed.
        var paid = await _db.CommissionPayouts.AsNoTracking()
            .Where(p => p.ProviderId == providerId && p.Date >= from && p.Date <= to)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        // The earned figure is net of the commission given back on returns in the range.
        return Result.Success(new ProviderStatementDto(providerId, name, from, to,
            lines.Sum(x => x.CommissionAmount) + referred.Sum(x => x.Commission) - reversed,
            paid, await OwedAsync(providerId, ct), history, payouts, false));
    }

    /// <summary>Earned net of reversals net of payouts.</summary>
    private async Task<decimal> OwedAsync(Guid providerId, CancellationToken ct)
    {
        // Same earned source as CommissionBalancesAsync, filtered to one provider. A provider
        // absent from the map counts as 0.
        var earnedMap = await ReferralCommission.EarnedAsync(_db, providerId, ct);
        var earned = earnedMap.GetValueOrDefault(providerId);
        var reversed = await _db.CommissionReversals.AsNoTracking()
            .Where(r => r.ProviderId == providerId).SumAsync(r => (decimal?)r.Amount, ct) ?? 0m;
        var paid = await _db.CommissionPayouts.AsNoTracking()
            .Where(p => p.ProviderId == providerId).SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;
        // Example: earned 800, reversed 100 and paid 500 leaves 200 owed. The result is negative
        // if payouts exceed net earnings.
        return earned - reversed - paid;
    }
}
