/*
 * Keeps one row per checkout attempt for the desk and reports on those rows. CapturePlanAsync and
 * CaptureLicenceAsync find or create a row, count each return visit, refresh its details and save.
 * If either capture fails for any reason other than cancellation, it only logs a warning.
 * WithOutcome pairs each row with the first payment that followed it. ListAsync, StatsAsync and
 * UpdateAsync all read rows through WithOutcome, so the outcome is always worked out from payments
 * and never stored on the row.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BusinessPlatform.Sms;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class CheckoutAttemptService : ICheckoutAttemptService
{
    /// <summary>
    /// Plan attempts last seen within this window reuse their row. A row last seen 47 hours ago
    /// gets Visits++, while one last seen 49 hours ago leads to a new row.
    /// </summary>
    private static readonly TimeSpan SameVisit = TimeSpan.FromDays(2);
    private readonly AppDbContext _db;
    private readonly ILogger<CheckoutAttemptService> _log;

    public CheckoutAttemptService(AppDbContext db, ILogger<CheckoutAttemptService> log)
    {
        _db = db;
        _log = log;
    }

    /// <summary>
    /// The customer's name, email and phone come from the earliest account profile (lowest Id), not
    /// from the arguments. A negative value is stored as 0. Math.Round on a decimal rounds halves
    /// to even, so 12.345 becomes 12.34.
    /// </summary>
    public async Task CapturePlanAsync(Guid userId, string planName, string? billingCycle, decimal? value, string currency, CancellationToken ct)
    {
        // Failures are logged and not rethrown, so recording an attempt never breaks the caller;
        // cancellation still propagates because of the exception filter.
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Clipping happens before the lookup so the match compares against the same
            // 64-character form that gets stored.
            var plan = Clip(planName, 64);
            var row = await _db.CheckoutAttempts
                .Where(a => a.Kind == "plan" && a.UserId == userId
                         && a.PlanName == plan && a.LastSeenAtUtc >= now - SameVisit)
                .OrderByDescending(a => a.LastSeenAtUtc).FirstOrDefaultAsync(ct);
            // Without a recent matching row a new one starts; Visits is not set here.
            if (row == null)
            {
                row = new CheckoutAttempt { Kind = "plan", UserId = userId, Product = "plan", PlanName = plan, StartedAtUtc = now };
                _db.CheckoutAttempts.Add(row);
            }
            else
            {
                row.Visits++;
            }

            // The customer is resolved from the account, never from the request.
            var who = await _db.AccountProfiles.AsNoTracking()
                .Where(p => p.UserId == userId)
                .OrderBy(p => p.Id)
                .Select(p => new { p.FullName, p.Email, p.Phone })
                .FirstOrDefaultAsync(ct);
            // Clip turns blank values into null, so a missing or empty profile field keeps what
            // the row already held.
            row.FullName = Clip(who?.FullName, 200) ?? row.FullName;
            row.Email = Clip(who?.Email, 256) ?? row.Email;
            row.Phone = LocalPhone(who?.Phone) ?? row.Phone;
            // Unlike the contact fields, billing cycle, value and currency are replaced on every
            // call, a null billing cycle included.
            row.BillingCycle = Clip(billingCycle, 16);
            row.Value = Math.Max(0, Math.Round(value ?? 0, 2));
            // A blank currency falls back to "BDT"; a longer one keeps its first three characters.
            row.CurrencyCode = Clip(currency, 3) ?? "BDT";
            row.LastSeenAtUtc = now;
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Plan checkout attempt not recorded for {UserId}", userId);
        }
    }

    public async Task CaptureLicenceAsync(CaptureCheckoutInput input, CancellationToken ct)
    {
        try
        {
            // A catalogue the desktop doesn't know is nothing worth reporting,
            // and an empty ClientRef is a checkout without a device/licence.
            if (!DesktopProducts.IsKnown(input.Product) || input.ClientRef == Guid.Empty) return;

            var phone = LocalPhone(input.Phone);
            // Email is trimmed and lowercased so WithOutcome can match it against a lowercased
            // CustomerEmail with plain equality.
            var email = Clip(input.Email?.Trim().ToLowerInvariant(), 256);
            if (email is not null && !email.Contains('@')) email = null;
            if (phone is null && email is null) return; // nothing to reach out with

            var now = DateTimeOffset.UtcNow;
            // Licence rows have no time window: the earliest-started row for a ClientRef is reused
            // for as long as it exists.
            var row = await _db.CheckoutAttempts.OrderBy(a => a.StartedAtUtc)
                .FirstOrDefaultAsync(a => a.Kind == "licence" && a.ClientRef == input.ClientRef, ct);
            if (row == null)
            {
                row = new CheckoutAttempt { Kind = "licence", ClientRef = input.ClientRef, StartedAtUtc = now };
                _db.CheckoutAttempts.Add(row);
            }
            else
            {
                row.Visits++; // every retry of the form
            }

            // Contact details keep their last value when this time carries none.
            row.Product = input.Product;
            row.PlanName = Clip(input.PlanName, 64);
            // Same rounding and clamping as plan attempts: -5 is stored as 0.
            row.Value = Math.Max(0, Math.Round(input.Value, 2));
            row.CurrencyCode = Clip(input.CurrencyCode, 3) ?? "BDT";
            row.Phone = phone ?? row.Phone;
            row.Email = email ?? row.Email;
            row.FullName = Clip(input.FullName?.Trim(), 200) ?? row.FullName;
            row.LastSeenAtUtc = now;
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Licence checkout attempt not recorded");
        }
    }

    /// <summary>Pairs each row with what became of it: the first payment made
    /// after it started, approved ahead of pending ahead of the rest.</summary>
    private IQueryable<Row> WithOutcome() => _db.CheckoutAttempts.AsNoTracking()
        .Select(a => new Row
        {
            A = a,
            Paid = a.Kind == "plan"
                ? _db.SubscriptionPayments
                    .Where(p => p.Subscription.OwnerUserId == a.UserId
                             && p.SubmittedAtUtc >= a.StartedAtUtc)
                    .OrderBy(p => p.Status == PaymentVerificationStatus.Verified ? 0
                               : p.Status == PaymentVerificationStatus.Submitted ? 1 : 2)
                    .ThenBy(p => p.SubmittedAtUtc)
                    .Select(p => (PaymentVerificationStatus?)p.Status)
                    .FirstOrDefault()
                : _db.DesktopLicensePayments
                    .Where(p => p.Purpose == 0
                             && p.CreatedAtUtc >= a.StartedAtUtc
                             && ((a.Phone != null && p.CustomerPhone != null
                                  && EF.Functions.Like(p.CustomerPhone, "%" + a.Phone.Substring(1))) // 8801XX… ↔ 01XX…
                                 || (a.Email != null && p.CustomerEmail != null
                                     && p.CustomerEmail.ToLower() == a.Email)))
                    .OrderBy(p => p.Status == PaymentVerificationStatus.Verified ? 0
                               : p.Status == PaymentVerificationStatus.Submitted ? 1 : 2)
                    .ThenBy(p => p.CreatedAtUtc)
                    .Select(p => (PaymentVerificationStatus?)p.Status)
                    .FirstOrDefault()
        });

    /// <summary>
    /// An outcome string that matches none of the four cases applies no filter. The total is
    /// counted on the filtered query before paging. A PageSize of 500 becomes 100 and Page 0
    /// becomes 1, and page 3 with size 20 skips 40 rows. Ordering ties on LastSeenAtUtc are broken
    /// by Id to keep paging stable.
    /// </summary>
    public async Task<PagedResult<CheckoutAttemptDto>> ListAsync(string? outcome, PageRequest page, CancellationToken ct)
    {
        var query = WithOutcome();
        query = outcome switch
        {
            "abandoned" => query.Where(x => x.Paid == null),
            "pending" => query.Where(x => x.Paid == PaymentVerificationStatus.Submitted),
            "paid" => query.Where(x => x.Paid == PaymentVerificationStatus.Verified),
            "rejected" => query.Where(x => x.Paid == PaymentVerificationStatus.Rejected),
            _ => query,
        };

        var pageSize = Math.Clamp(page.PageSize, 1, 100);
        var pageNumber = Math.Max(1, page.Page);
        var total = await query.CountAsync(ct);
        var rows = await query.OrderByDescending(x => x.A.LastSeenAtUtc).ThenBy(x => x.A.Id)
            .Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return new PagedResult<CheckoutAttemptDto>(
            rows.Select(x => ToDto(x.A, x.Paid)).ToList(), total, pageNumber, pageSize);
    }

    /// <summary>
    /// Only attempts started in the last 30 days are counted. The 7-day figure is a subset of the
    /// 30-day abandoned rows. The values passed in are: abandoned in 7 days, abandoned in 30 days,
    /// the summed Value of those abandoned rows, recovered rows, and all rows in the window.
    /// </summary>
    public async Task<CheckoutStatsDto> StatsAsync(CancellationToken ct)
    {
        var since30 = DateTimeOffset.UtcNow.AddDays(-30);
        var since7 = DateTimeOffset.UtcNow.AddDays(-7);
        var rows = await WithOutcome().Where(x => x.A.StartedAtUtc >= since30)
            .Select(x => new { x.A.StartedAtUtc, x.A.Value, x.A.Status, x.Paid }).ToListAsync(ct);
        var abandoned = rows.Where(r => r.Paid == null).ToList();
        return new CheckoutStatsDto(
            abandoned.Count(a => a.StartedAtUtc >= since7),
            abandoned.Count,
            abandoned.Sum(a => a.Value),
            // Recovered: contacted by the desk and then approved.
            rows.Count(r => r.Status == CheckoutAttemptStatus.Contacted && r.Paid == PaymentVerificationStatus.Verified),
            rows.Count);
    }

    /// <summary>
    /// A null Status or Note leaves that field unchanged. Each time Contacted is set,
    /// ContactedAtUtc moves to the current time.
    /// </summary>
    public async Task<Result<CheckoutAttemptDto>> UpdateAsync(Guid id, UpdateCheckoutInput input, CancellationToken ct)
    {
        var row = await _db.CheckoutAttempts.FirstOrDefaultAsync(a => a.Id == id, ct);
        if (row == null) return Error.NotFound("Checkout not found.");
        if (input.Status is { } s)
        {
            row.Status = s;
            if (s == CheckoutAttemptStatus.Contacted) row.ContactedAtUtc = DateTimeOffset.UtcNow;
        }
        if (input.Note != null) row.Note = Clip(input.Note.Trim(), 500);
        await _db.SaveChangesAsync(ct);
        // The row is read again through WithOutcome so the returned DTO carries its current
        // payment outcome, which the tracked entity alone lacks.
        var fresh = await WithOutcome().Where(r => r.A.Id == id).FirstAsync(ct);
        return Result.Success(ToDto(fresh.A, fresh.Paid));
    }

    /// <summary>
    /// The outcome string is the only field not copied from the row; it comes from the paired
    /// payment status.
    /// </summary>
    private static CheckoutAttemptDto ToDto(CheckoutAttempt a, PaymentVerificationStatus? paid) => new(
        a.Id, a.Kind, a.UserId, a.Phone, a.Email, a.FullName, a.Product, a.PlanName, a.BillingCycle,
        a.Value, a.CurrencyCode, a.StartedAtUtc, a.LastSeenAtUtc, a.Visits, a.Status, a.ContactedAtUtc, a.Note,
        OutcomeOf(paid));

    /// <summary>A row with no payment behind it is abandoned.</summary>
    private static string OutcomeOf(PaymentVerificationStatus? s) => s switch
    {
        null => "abandoned",
        PaymentVerificationStatus.Submitted => "pending",
        PaymentVerificationStatus.Verified => "paid",
        _ => "rejected",
    };

    /// <summary>The bKash number exactly as the desk dials it: 01XXXXXXXXX.</summary>
    private static string? LocalPhone(string? raw)
    {
        // Only a 13-character result starting 8801 is kept. For example, 8801712345678 becomes
        // 01712345678, and anything else gives null. This leading-zero form is what WithOutcome
        // strips with Substring(1) to build its "%1712345678" suffix match.
        var m = Msisdn.Normalize(raw, "880");
        return m is { Length: 13 } && m.StartsWith("8801", StringComparison.Ordinal) ? "0" + m[3..] : null;
    }

    /// <summary>
    /// Blank or whitespace input gives null, which the "?? existing value" fallbacks rely on;
    /// "abcdef" with max 3 gives "abc".
    /// </summary>
    private static string? Clip(string? v, int max) => string.IsNullOrWhiteSpace(v) ? null : (v.Length <= max ? v : v[..max]);

    /// <summary>
    /// A projection that carries the untracked attempt beside its outcome; a null Paid means no
    /// payment was found after the attempt started.
    /// </summary>
    private sealed class Row
    {
        public CheckoutAttempt A { get; init; } = null!;
        public PaymentVerificationStatus? Paid { get; init; }
    }
}
