/*
 * Rates a mobile number's delivery risk by combining this database's finished consignments for
 * that number with scores from enabled courier accounts. Local counts come from one grouped query,
 * and courier scores are fetched concurrently. The pooled rate, worst rate and report count then
 * pick a risk label, returned with the raw figures.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Courier;

public sealed partial class CourierDispatchService : ICourierDispatchService
{
    /// <inheritdoc/>
    public async Task<Result<FraudCheckDto>> FraudCheckAsync(string phone, CancellationToken ct)
    {
        // A non-null result from the gate is returned as is, before any lookup.
        if (await GateAsync(ct) is { } denied) return denied;
        var resolved = CourierImportService.ResolvePhone(phone);
        if (resolved is null || !resolved.Value.Valid)
            return Error.Validation("Enter an 11-digit mobile number.");
        var p = resolved.Value.Number;

        // consignment counts for this number, over finished deliveries only:
        // delivered versus returned or cancelled.
        var counts = await db.CourierConsignments.AsNoTracking().Where(c => c.PhoneNormalized == p).GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(c => c.Outcome == CourierOutcome.Delivered
                    || c.Outcome == CourierOutcome.Returned
                    || c.Outcome == CourierOutcome.Cancelled),
                Delivered = g.Count(c => c.Outcome == CourierOutcome.Delivered),
                Returned = g.Count(c => c.Outcome == CourierOutcome.Returned
                    || c.Outcome == CourierOutcome.Cancelled),
            })
            .SingleOrDefaultAsync(ct);

        var accounts = await db.CourierAccounts.AsNoTracking().Where(a => a.IsEnabled).ToListAsync(ct);
        var biz = db.CurrentBusinessId;
        // Accounts whose provider fails CanCheck or whose credentials are invalid are skipped; the
        // rest are scored in parallel and null scores dropped.
        var scores = (await Task.WhenAll(accounts.Select(a => (a, creds: CredsOf(a))).Where(t => CanCheck(t.creds.Provider) && t.creds.Valid)
            .Select(t => ScoreSafeAsync(t.a, biz, t.creds, p, ct)))).Where(s => s is not null).ToList()!;

        // The pooled rate weighs each courier's ratio by the parcels it counted (one when it gives
        // no count); the count is every fraud report the couriers hold for the number.
        var rated = scores.Where(s => s!.DeliveryRatio is not null).ToList();
        // Example: ratios 90 over 10 parcels and 50 with no count give (900 + 50) / 11 = 86.36,
        // rounded to 86.
        var pooledRate = rated.Count == 0 ? (int?)null
            : (int)Math.Round(rated.Sum(s => (decimal)s!.DeliveryRatio!.Value * Math.Max(1, s.Total ?? 1)) / rated.Sum(s => (decimal)Math.Max(1, s!.Total ?? 1)));
        var pooledCount = scores.Sum(s => s!.Reports ?? 0);
        // The lowest single ratio lets one bad courier raise the risk even when the pooled rate
        // looks fine.
        var worstRate = rated.Count == 0 ? (int?)null : rated.Min(s => s!.DeliveryRatio!.Value);
        (int total, int delivered, int returned) = (counts?.Total ?? 0, counts?.Delivered ?? 0, counts?.Returned ?? 0);
        // The first matching rule wins. Example: total 3, returned 1, pooled 85, worst 70 skips
        // every high rule (2 < 3) and lands on medium because returned is above zero.
        var risk = total == 0 && pooledRate is null ? "unknown"
            : pooledCount > 0 ? "high"
            : total >= 2 && returned * 2 >= total ? "high"   // the receiver refused ≥ half — a real no-receive signal
            : pooledRate is < 60 || worstRate is < 30 ? "high"
            : pooledRate is < 80 || worstRate is < 60 || (total > 0 && returned > 0) ? "medium"
            : "low";

        // A zero report count is sent as null.
        return Result.Success(new FraudCheckDto(p, total, delivered, returned,
            pooledRate, pooledCount == 0 ? null : pooledCount, scores!, risk));
    }
}
