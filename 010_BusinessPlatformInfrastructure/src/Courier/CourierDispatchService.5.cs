using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Courier;
using BusinessPlatform.Domain.Courier;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Courier;

public sealed partial class CourierDispatchService : ICourierDispatchService
{
    /// <inheritdoc/>
    public async Task<Result<FraudCheckDto>> CheckAsync(string phone, CancellationToken ct)
    {
        if (await GateAsync(ct) is { } denied) return denied;
        var resolved = CourierImportService.ResolvePhone(phone);
        if (resolved is null || !resolved.Value.Valid)
            return Error.Validation("Enter an 11-digit mobile number.");
        var p = resolved.Value.Normalized;

        // consignment counts for this number, over finished deliveries only:
        // delivered versus returned or cancelled.
        var counts = await db.CourierConsignments.AsNoTracking().Where(c => c.PhoneNormalized == p).GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(c => c.Outcome == CourierConsignmentOutcome.Delivered
                    || c.Outcome == CourierConsignmentOutcome.Returned
                    || c.Outcome == CourierConsignmentOutcome.Cancelled),
                Delivered = g.Count(c => c.Outcome == CourierConsignmentOutcome.Delivered),
                Returned = g.Count(c => c.Outcome == CourierConsignmentOutcome.Returned
                    || c.Outcome == CourierConsignmentOutcome.Cancelled),
            })
            .SingleOrDefaultAsync(ct);

        var accounts = await db.CourierAccounts.AsNoTracking().Where(a => a.IsEnabled).ToListAsync(ct);
        var biz = db.CurrentBusinessId;
        var scores = (await Task.WhenAll(accounts.Select(a => (a, creds: CredsOf(a))).Where(t => CanCheck(t.creds.Provider) && t.creds.Valid)
            .Select(t => ScoreSafeAsync(t.a, biz, t.creds, p, ct)))).Where(s => s is not null).ToList()!;

        var pooledRate = scores.Count == 0 ? (int?)null
            : (int)Math.Round(scores.Sum(s => (decimal)s!.DeliveryRate!.Value) / scores.Sum(s => (decimal)s!.Delivered));
        var pooledCount = scores.Sum(s => s!.Delivered);
        var worstRate = scores.Count == 0 ? (int?)null : scores.Min(s => s!.DeliveryRate!.Value);
        (int total, int delivered, int returned) = (counts?.Total ?? 0, counts?.Delivered ?? 0, counts?.Returned ?? 0);
        var risk = total == 0 && pooledRate is null ? "unknown"
            : pooledCount > 0 ? "high"
            : total >= 2 && returned * 2 >= total ? "high"   // the receiver refused ≥ half — a real no-receive signal
            : pooledRate is < 60 || worstRate is < 30 ? "high"
            : pooledRate is < 80 || worstRate is < 60 || (total > 0 && returned > 0) ? "medium"
            : "low";

        return Result.Success(new FraudCheckDto(p, total, delivered, returned,
            pooledRate, pooledCount == 0 ? null : pooledCount, scores!, risk));
    }
}
