/*
 * Builds the admin SMS economics snapshot. It picks a per-segment cost from the cost settings and
 * converts it to a landed rate that includes the Kominfo levy. It then totals the unexpired wallet
 * balances across customers and checks how far the provider balance covers them. Successful
 * segment usage and verified top-up amounts are summed over windows ending at `now`, and
 * everything is packed into `SmsEconomicsDto`, with month and 180-day figures passed through
 * `BuildPeriod`.
 */
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SmsAdminService : ISmsAdminService
{
    /// <summary>
    /// `providerBalance` may be null, which makes every provider-derived figure null. The margin
    /// reported is `sellRate` minus the landed rate, and it can be negative.
    /// </summary>
    private async Task<SmsEconomicsDto> GetEconomicsAsync(
        DateTimeOffset now, DateTimeOffset monthStart, decimal? providerBalance,
        decimal sellRate, CancellationToken ct)
    {
        var (mEur, petaEur, kom, useMeasured) = await ReadCostSettingsAsync(ct);
        // `useMeasured` chooses the `petaEur` cost over the `mEur` cost.
        var chargedEur = useMeasured ? petaEur : mEur;
        // Kominfo accrues *inside* the price (capped at 20 %), so the landed
        // rate divides by (1 − pct).
        var divisor = Decimal.One
            - Math.Min(kom, 20m) / 100m;
        // Example: with kom 11 and a charged cost of 0.05, the divisor is 0.89 and the landed rate
        // is 0.0562. A kom of 30 is capped, giving a divisor of 0.8.
        var landed = Math.Round(chargedEur / divisor, 4, MidpointRounding.AwayFromZero);

        // ── Balance (all customers combined — wallets are per customer
        //    in the DB but shown combined) ────────────────────────────
        var bal = await _db.SmsWallets.AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Included = g.Sum(w => w.PeriodEndUtc == null || w.PeriodEndUtc > now ? w.IncludedRemaining : 0),
                Grant = g.Sum(w => w.PeriodEndUtc == null || w.PeriodEndUtc > now ? w.IncludedGrant : 0),
                Purchased = g.Sum(w => w.PurchasedExpiresAtUtc == null || w.PurchasedExpiresAtUtc > now ? w.PurchasedRemaining : 0),
            })
            .SingleOrDefaultAsync(ct);
        // Grouping on a constant yields no group when the table is empty, so `bal` is null and the
        // totals fall back to 0.
        var includedRemaining = bal?.Included ?? 0;
        var purchasedRemaining = bal?.Purchased ?? 0;
        var totalRemaining = includedRemaining + purchasedRemaining;

        // How many SMS the provider balance still buys, what customers hold
        // beyond that, and what covering the gap would cost.
        int? providerSms = providerBalance is { } pb && chargedEur > 0m
            ? (int)Math.Floor(Math.Max(0m, pb) / chargedEur)
            : null;
        // Null when there is no provider balance or the charged cost is zero. Example: 500 SMS
        // held against 300 affordable gives 200; a surplus clamps to 0.
        int? shortfall = providerSms is { } ps ? Math.Max(0, totalRemaining - ps) : null;
        // Uses the unrounded landed rate and rounds up to the cent. Example: 200 × 0.05 / 0.89 =
        // 11.2359…, which gives 11.24.
        decimal? shortfallCost = shortfall is { } sf
            ? Math.Ceiling(sf * chargedEur / divisor * 100m) / 100m
            : null;

        var since180 = now.AddDays(-180);
        // `monthStart` comes from the caller. `Last30` counts both customer and platform segments.
        var since30 = now.AddDays(-30);

        // ── Usage totals (last 180 days, this month, last 30 days) ───
        var m = await _db.SmsLogs.AsNoTracking()
            .Where(l => l.Success && l.CreatedAtUtc >= since180)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                CustomerAll = g.Sum(l => l.Source == SmsLogSource.Customer ? l.Segments : 0),
                PlatformAll = g.Sum(l => l.Source == SmsLogSource.Customer ? 0 : l.Segments),
                CustomerMonth = g.Sum(l => l.CreatedAtUtc >= monthStart && l.Source == SmsLogSource.Customer ? l.Segments : 0),
                PlatformMonth = g.Sum(l => l.CreatedAtUtc >= monthStart && l.Source != SmsLogSource.Customer ? l.Segments : 0),
                Last30 = g.Sum(l => l.CreatedAtUtc >= since30 ? l.Segments : 0),
            })
            .SingleOrDefaultAsync(ct);

        // Funding = approved top-up orders, attributed by when we acted.
        var xf = await _db.SmsTopUpOrders.AsNoTracking()
            .Where(o => o.Status == PaymentVerificationStatus.Verified)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                All = g.Sum(o => (o.ReviewedAtUtc ?? o.SubmittedAtUtc) >= since180 ? o.Amount : 0m),
                Month = g.Sum(o => (o.ReviewedAtUtc ?? o.SubmittedAtUtc) >= monthStart ? o.Amount : 0m),
            })
            .SingleOrDefaultAsync(ct);

        // Example: 300 affordable SMS at 12.5 per day gives 24 days; a zero average leaves the
        // days null.
        var avgPerDay = Math.Round((decimal)(m?.Last30 ?? 0) / 30m, 1, MidpointRounding.AwayFromZero);
        int? providerDays = providerSms is { } pd && avgPerDay > 0m
            ? (int)Math.Floor(pd / avgPerDay)
            : null;

        // The month period is passed before the 180-day period.
        return new SmsEconomicsDto(
            mEur,
            petaEur,
            kom,
            useMeasured,
            chargedEur,
            landed,
            sellRate,
            sellRate - landed,
            includedRemaining,
            purchasedRemaining,
            totalRemaining,
            bal?.Grant ?? 0,
            providerSms,
            shortfall,
            shortfallCost,
            avgPerDay,
            providerDays,
            BuildPeriod(xf?.Month ?? 0m, m?.CustomerMonth ?? 0, m?.PlatformMonth ?? 0, landed),
            BuildPeriod(xf?.All ?? 0m, m?.CustomerAll ?? 0, m?.PlatformAll ?? 0, landed));
    }
}
