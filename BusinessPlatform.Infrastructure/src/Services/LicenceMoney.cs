using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Single backend source of truth for licence money — the SaaS dashboard KPIs/MRR
/// and the desktop licence dashboard take their figures from HERE only, so the two
/// surfaces cannot disagree. Every figure is DERIVED from a verified payment / a
/// valid licence row — no field anywhere is authored by hand.
///
/// The licence and payment queries run on <c>IgnoreQueryFilters().AsNoTracking()</c>:
/// the demo owners' activity is excluded EXPLICITLY and identically everywhere, and
/// nothing is tracked, so a read can never register a change that some later
/// <c>SaveChanges()</c> would flush.
/// </summary>
internal static class LicenceMoney
{
    /// <summary>A perpetual grant is normalised to a 10-year term.</summary>
    public const int LifetimeMonths = 120;

    /// <summary>
    /// Recognised monthly revenue, net and gross of discount, the licences and owners
    /// that earn it, and the part of it sold in the last 30 days.
    /// </summary>
    public sealed record Recurring(decimal Mrr, decimal GrossMrr, int Licences, decimal NewMrr30d,
        int NewLicences30d, IReadOnlyList<Guid> OwnerIds);

    public sealed class Row
    {
        public DateTimeOffset At { get; init; }
        public decimal Amount { get; init; }
        public decimal Discount { get; init; }
        public bool IsSale { get; init; }
        public string Method { get; init; } = "";
        public string? PlanCode { get; init; }
    }

    /// <summary>
    /// Every verified payment in the platform, minus the demo owners' — one round
    /// trip, rows handed back RAW. Complimentary payments carry no money, and an
    /// additional-device payment is not a sale.
    /// </summary>
    public static IQueryable<Row> Verified(AppDbContext db) => db.DesktopLicensePayments.IgnoreQueryFilters().AsNoTracking()
        .Where(p => p.Status == PaymentVerificationStatus.Verified)
        .Where(p => p.License == null || p.License.OwnerUserId == null
                    || !DemoAccounts.OwnerIds(db).Contains(p.License.OwnerUserId.Value))
        .Select(p => new Row
        {
            // A payment is dated to its review, falling back to its submission.
            At = p.ReviewedAtUtc ?? p.SubmittedAtUtc,
            Amount = p.IsComplimentary ? 0 : p.Amount,
            Discount = p.IsComplimentary ? 0 : p.DiscountAmount,
            IsSale = p.IsComplimentary == false && (int)p.Purpose != 3,
            Method = p.Method,
            PlanCode = p.PlanCode,
        });

    /// <summary>
    /// Money EARNED per month: each verified sale's NET amount (after any refund
    /// recorded against it) spread evenly over the term it paid for, counted while
    /// that term is still running. A renewal pays for its cloud months from the
    /// date the cloud service was extended; any other sale is a perpetual grant
    /// normalised to <see cref="LifetimeMonths"/>. The gross figure scales the same
    /// net back up by the discount's proportion. Complimentary payments, additional
    /// devices and revoked licences earn nothing.
    /// </summary>
    public static async Task<Recurring> RecurringAsync(AppDbContext db, DateTimeOffset now, CancellationToken ct)
    {
        var rows = await db.DesktopLicensePayments.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.Status == PaymentVerificationStatus.Verified)
            .Where(p => p.License == null || p.License.OwnerUserId == null
                        || !DemoAccounts.OwnerIds(db).Contains(p.License.OwnerUserId.Value))
            .Where(p => p.License == null || p.License.Status != DesktopLicenseStatus.Revoked)
            .Select(p => new
            {
                p.Id,
                p.LicenseId,
                Owner = p.License == null ? null : p.License.OwnerUserId,
                p.Purpose, p.Amount, p.DiscountAmount, p.IsComplimentary,
                p.CloudMonths, p.CloudExtendedFromUtc,
                // A refund row points at the sale it refunds; its (negative) amount
                // comes off that sale's net below.
                p.RefundsPaymentId,
                At = p.ReviewedAtUtc ?? p.SubmittedAtUtc,
            })
            .ToListAsync(ct);
        // Refund rows carry negative amounts, so the sum is negated to give a positive figure to
        // subtract. Several refunds against one sale are added together.
        var refunds = rows.Where(r => r.RefundsPaymentId != null)
            .GroupBy(r => r.RefundsPaymentId!.Value)
            .ToDictionary(g => g.Key, g => -g.Sum(r => r.Amount));
        // Refund rows are only adjustments to their sales and never count as sales themselves.
        var sales = rows.Where(r => r.RefundsPaymentId == null);

        var now30 = now.AddDays(-30);
        decimal mrr = 0, gross = 0, newMrr = 0;
        var licences = new HashSet<Guid>();
        var newLicences = new HashSet<Guid>();
        var owners = new HashSet<Guid>();
        foreach (var m in sales)
        {
            // Complimentary and additional-device payments are skipped here as well as in the
            // query results, so they earn nothing even though they are loaded.
            if (m.IsComplimentary || m.Purpose == DesktopPaymentPurpose.Upgrade) continue;
            // Net of any refund recorded against this sale.
            var net = m.Amount - refunds.GetValueOrDefault(m.Id);
            // A sale that is fully refunded, or over-refunded, earns nothing, and this also keeps
            // a negative share out of MRR.
            if (net <= 0) continue;
            // The discount is scaled by the share of the sale that was kept. For example, Amount
            // 90, Discount 10 and a refund of 30 give net 60 and gross 100 × 60 / 90 ≈ 66.67. The
            // check on Amount > 0 avoids dividing by zero.
            var netOfGross = m.Amount > 0 ? (m.Amount + m.DiscountAmount) * net / m.Amount : net;
            int paidMonths;
            if (m.Purpose == DesktopPaymentPurpose.CloudSync)
            {
                // A renewal with no cloud months has no term to spread over.
                if (m.CloudMonths <= 0) continue;
                // The term starts when the cloud service was extended, if that date is recorded,
                // and otherwise when the payment was made.
                var paidFrom = m.CloudExtendedFromUtc ?? m.At;
                // The paid window is half-open: it includes its first instant and excludes its
                // last. A payment whose window starts in the future earns nothing yet.
                if (now < paidFrom || now >= paidFrom.AddMonths(m.CloudMonths)) continue;
                paidMonths = m.CloudMonths;
            }
            else // a perpetual grant normalises to 120
            {
                // After 120 months a perpetual grant has been fully recognised and drops out.
                if (now >= m.At.AddMonths(LifetimeMonths)) continue;
                paidMonths = LifetimeMonths;
            }
            // For example, a net 1200 over 120 months adds 10 a month. The same amount over 12
            // cloud months adds 100.
            var sliver = net / paidMonths;
            mrr += sliver;
            gross += netOfGross / paidMonths;
            // A payment with no licence is counted under its own id, so it still counts as one
            // licence.
            var id = m.LicenseId ?? m.Id;
            licences.Add(id);
            if (m.Owner is { } o) owners.Add(o);
            // "New" depends on the payment date, not on when the term starts, so a renewal paid
            // recently counts as new even if its window started earlier.
            if (m.At >= now30) { newMrr += sliver; newLicences.Add(id); }
        }
        // Rounding happens only on the totals, so small per-sale fractions are not lost before
        // they are added up.
        return new Recurring(
            Math.Round(mrr, 2),
            Math.Round(gross, 2),
            licences.Count,
            Math.Round(newMrr, 2),
            newLicences.Count,
            owners.ToList());
    }

    /// <summary>
    /// What is coming up for renewal and what is selling now — shown BESIDE MRR and
    /// deliberately NOT folded into it. "Due" is the active cloud subscription whose
    /// paid-up window runs out in the next 30 days, priced at its plan's annual cloud
    /// list price. Sales are the last 30 days' verified, paid payments, carried raw
    /// and NEVER amortised.
    /// </summary>
    public sealed record Upcoming(int CloudDue, decimal CloudDueAmount, decimal Sales30d);

    public static async Task<Upcoming> UpcomingAsync(AppDbContext db, DateTimeOffset now, CancellationToken ct)
    {
        var next30 = now.AddDays(30);
        var last30 = now.AddDays(-30);
        var demo = DemoAccounts.OwnerIds(db);
        var due = await db.DesktopLicenses.IgnoreQueryFilters().AsNoTracking()
            .Where(l => l.Kind == DesktopLicenseKind.Subscription && l.Status == DesktopLicenseStatus.Active
                && l.Entitlements.Contains("cloudSync")
                && l.CloudServicesUntilUtc >= now && l.CloudServicesUntilUtc <= next30
                && (l.OwnerUserId == null || !demo.Contains(l.OwnerUserId.Value)))
            .Select(l => l.PlanCode).ToListAsync(ct);
        // When nothing is due, the plan query is skipped.
        var prices = due.Count == 0 ? new()
            : await db.Plans.AsNoTracking().Where(p => due.Contains(p.Code))
                .ToDictionaryAsync(p => p.Code, p => p.PriceDesktopCloudYearly, ct);
        // Unlike MRR, this sum is not netted against refunds per sale. Amounts are added as they
        // are, inside a window that includes both ends.
        var sales = await db.DesktopLicensePayments.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.Status == PaymentVerificationStatus.Verified
                && !p.IsComplimentary && ((int)p.Purpose == 0 || (int)p.Purpose == 2 || (int)p.Purpose == 3)
                && (p.ReviewedAtUtc ?? p.SubmittedAtUtc) >= last30 && (p.ReviewedAtUtc ?? p.SubmittedAtUtc) <= now
                && (p.License == null || p.License.OwnerUserId == null || !demo.Contains(p.License.OwnerUserId.Value)))
            .SumAsync(p => (decimal?)p.Amount, ct);
        return new Upcoming(due.Count,
            due.Sum(c => prices.GetValueOrDefault(c)),
            Math.Max(0, sales ?? 0));
    }
}
