using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Lifecycle of manual bKash top-up orders. The only side effect is the credit
/// grant through <see cref="ISmsCreditService.AddPurchasedAsync"/>. Verification
/// first claims the order (<c>Submitted -&gt; Verified</c> as a guarded update),
/// so only one request can reach the grant for each order.
/// </summary>
public sealed class SmsTopUpService : ISmsTopUpService
{
    /// <summary>Hard ceiling per order, independent of the configured minimum.</summary>
    private const int MaxCreditsPerOrder = 200_000;

    private readonly AppDbContext _db;
    private readonly ISmsCreditService _credits;
    private readonly IEntitlementService _entitlements;
    private readonly IUserDirectory _users;

    public SmsTopUpService(
        AppDbContext db,
        ISmsCreditService credits,
        IEntitlementService entitlements,
        IUserDirectory users)
    {
        _db = db;
        _credits = credits;
        _entitlements = entitlements;
        _users = users;
    }

    public async Task<SmsTopUpQuoteDto> QuoteAsync(Guid userId, int credits, CancellationToken ct)
    {
        var owner = await _entitlements.ResolveAccountOwnerAsync(userId, ct);
        var rate = await _credits.GetRateAsync(owner, ct);
        var min = await MinCreditsAsync(ct);
        // A quote never fails. The credits are clamped to 0..MaxCreditsPerOrder, and the minimum
        // is only reported back, not enforced, so the caller can show it before submission.
        credits = Math.Clamp(credits, 0, MaxCreditsPerOrder);
        return new SmsTopUpQuoteDto(credits, rate, RoundMoney(credits * rate), "BDT", min);
    }

    public async Task<Result<SmsTopUpOrderDto>> SubmitAsync(Guid userId, SubmitSmsTopUp input, CancellationToken ct)
    {
        // Credits belong to the account, so only its owner may buy for it.
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(userId, ct);
        // A staff member acting for the account resolves to a different owner and is refused here.
        if (ownerId != userId)
            return Error.Forbidden("Only the account owner can buy SMS credits.");

        var min = await MinCreditsAsync(ct);
        // The minimum comes from platform settings on every call, so a change to the setting
        // applies without a restart.
        if (input.Credits < min)
            return Error.Validation($"The smallest top-up is {min:N0} SMS.");
        if (input.Credits > MaxCreditsPerOrder)
            return Error.Validation($"A single top-up is capped at {MaxCreditsPerOrder:N0} SMS. Please split it.");

        // The number is normalized before validation, so the stored sender is always the
        // normalized form.
        var sender = Msisdn.Normalize(input.SenderMsisdn);
        if (!Msisdn.IsValidBdMobile(sender))
            return Error.Validation("Enter the bKash number you sent the money from, e.g. 01712345678.");

        // Trimming and upper-casing make case or whitespace variants of one TrxID collide in the
        // reuse check.
        var trxId = (input.TrxId ?? string.Empty).Trim().ToUpperInvariant();
        if (trxId.Length < 6)
            return Error.Validation("Enter the bKash Transaction ID from the confirmation message.");

        // A TrxID confirms exactly one payment, so reusing one is either a
        // mistake or an attempt to recycle someone else's transfer.
        var reused = await _db.SmsTopUpOrders
            .AnyAsync(o => o.TrxId == trxId && o.Status != PaymentVerificationStatus.Rejected, ct);
        // Rejected orders are excluded from this check, so a buyer can resubmit the same TrxID
        // after a rejection. A Submitted or Verified order blocks it.
        if (reused)
            return Error.Conflict("That Transaction ID has already been submitted.");

        var rate = await _credits.GetRateAsync(ownerId, ct);
        var order = new SmsTopUpOrder
        {
            OwnerUserId = ownerId,
            Credits = input.Credits,
            RatePerSms = rate,
            Amount = RoundMoney(input.Credits * rate),
            CurrencyCode = "BDT",
            SenderMsisdn = sender,
            TrxId = trxId,
            ScreenshotUrl = string.IsNullOrWhiteSpace(input.ScreenshotUrl) ? null : input.ScreenshotUrl.Trim(),
            Note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim(),
            Status = PaymentVerificationStatus.Submitted,
            SubmittedAtUtc = DateTimeOffset.UtcNow,
        };

        _db.SmsTopUpOrders.Add(order);
        await _db.SaveChangesAsync(ct);
        return Result.Success(Map(order));
    }

    public async Task<IReadOnlyList<SmsTopUpOrderDto>> ListMineAsync(Guid userId, CancellationToken ct)
    {
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(userId, ct);
        // Only the 50 newest orders are returned, with no paging.
        var orders = await _db.SmsTopUpOrders.AsNoTracking()
            .Where(o => o.OwnerUserId == ownerId)
            // UUIDv7 ids sort in creation order, which is cheaper than a date column.
            .OrderByDescending(o => o.Id)
            .Take(50)
            .ToListAsync(ct);
        // Without enrichment, owner name, email and business names stay null.
        return orders.Select(o => Map(o)).ToList();
    }

    public async Task<PagedResult<SmsTopUpOrderDto>> ListForReviewAsync(
        PaymentVerificationStatus? status, PageRequest page, CancellationToken ct)
    {
        var query = _db.SmsTopUpOrders.AsNoTracking();
        if (status.HasValue)
            query = query.Where(o => o.Status == status.Value);

        // The count uses the same status filter as the page, so the total matches what paging
        // walks through.
        var total = await query.CountAsync(ct);
        var orders = await query
            .OrderByDescending(o => o.Id)
            .Skip(page.Skip)
            .Take(page.NormalizedSize)
            .ToListAsync(ct);

        var items = await EnrichAsync(orders, ct);
        return new PagedResult<SmsTopUpOrderDto>(items, total, page.NormalizedPage, page.NormalizedSize);
    }

    /// <summary>
    /// Resolves the seller of each order: the account owner's display name and
    /// email and the businesses they run. Three batched lookups rather than
    /// per-row queries.
    /// </summary>
    private async Task<List<SmsTopUpOrderDto>> EnrichAsync(
        IReadOnlyList<SmsTopUpOrder> orders, CancellationToken ct)
    {
        // Returning early skips the three lookups entirely when the page is empty.
        if (orders.Count == 0)
            return [];

        var ownerIds = orders.Select(o => o.OwnerUserId).Distinct().ToList();
        var names = await _users.GetDisplayNamesAsync(ownerIds, ct);
        var emails = await _users.GetEmailsAsync(ownerIds, ct);

        // The query filters are bypassed, but soft-deleted businesses are still excluded
        // explicitly. An owner with several businesses gets their names joined by commas. An owner
        // with none gets null.
        var businesses = (await _db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(b => ownerIds.Contains(b.OwnerUserId) && !b.IsDeleted)
            .Select(b => new { b.OwnerUserId, b.Name })
            .ToListAsync(ct))
            .GroupBy(b => b.OwnerUserId)
            .ToDictionary(g => g.Key, g => string.Join(", ", g.Select(x => x.Name)));

        return orders.Select(o => Map(o,
            ownerName: names.GetValueOrDefault(o.OwnerUserId),
            ownerEmail: emails.GetValueOrDefault(o.OwnerUserId),
            businessNames: businesses.GetValueOrDefault(o.OwnerUserId))).ToList();
    }

    private static readonly HashSet<string> ManualMethods = ["bkash", "nagad", "rocket", "bank", "cash", "other"];

    /// <summary>Operator-side top-up: credit the account for money already received.</summary>
    public async Task<Result<SmsTopUpOrderDto>> ActivateManualAsync(
        ActivateSmsTopUp input, Guid operatorUserId, CancellationToken ct)
    {
        // An empty request id would defeat the primary-key idempotency below, so it is refused.
        if (input.RequestId == Guid.Empty)
            return Error.Validation("Missing request id. Reload the page and try again.");
        if (input.AccountId == Guid.Empty)
            return Error.Validation("Choose an account.");
        if (input.Credits <= 0)
            return Error.Validation("Enter how many SMS to activate.");
        if (input.Credits > MaxCreditsPerOrder)
            return Error.Validation($"A single top-up is capped at {MaxCreditsPerOrder:N0} SMS. Please split it.");
        // A null amount passes here and falls back to the nominal price below. Zero is allowed,
        // which records credits given without payment.
        if (input.Amount is < 0)
            return Error.Validation("The amount received cannot be negative.");

        var method = (input.Method ?? string.Empty).Trim().ToLowerInvariant();
        // The method is lower-cased before the lookup, so the set holds lowercase keys only.
        if (!ManualMethods.Contains(method))
            return Error.Validation("Choose how the payment was received.");

        // A retried request returns the original order instead of charging twice.
        var existing = await _db.SmsTopUpOrders.AsNoTracking()
            .FirstOrDefaultAsync(o => o.Id == input.RequestId, ct);
        // Only the id is compared, so a retry with different fields still gets the first order
        // back unchanged.
        if (existing is not null)
            return Result.Success(Map(existing));

        // The profile or business check rejects an id that resolves to no known account, while a
        // valid owner has at least one of the two.
        var ownerId = await _entitlements.ResolveAccountOwnerAsync(input.AccountId, ct);
        // There is no foreign key on the owner, so a bad id would otherwise
        // create a balance nobody can reach while reporting it as paid.
        if (ownerId == Guid.Empty ||
            !(await _db.AccountProfiles.AnyAsync(p => p.UserId == ownerId, ct)
              || await _db.Businesses.IgnoreQueryFilters().AnyAsync(b => b.OwnerUserId == ownerId, ct)))
            return Error.NotFound("Account not found.");

        // On the operator path the TrxID is optional. When present, it is normalized the same way
        // as in SubmitAsync so the conflict check matches buyer submissions.
        var trxId = string.IsNullOrWhiteSpace(input.TrxId) ? null : input.TrxId.Trim().ToUpperInvariant();
        if (trxId is not null && await _db.SmsTopUpOrders
                .AnyAsync(o => o.TrxId == trxId && o.Status != PaymentVerificationStatus.Rejected, ct))
            return Error.Conflict("That Transaction ID is already on another top-up. Verify that order instead.");

        var sender = string.IsNullOrWhiteSpace(input.SenderMsisdn) ? null : Msisdn.Normalize(input.SenderMsisdn);
        var rate = await _credits.GetRateAsync(ownerId, ct);
        // When no amount is given, the nominal price is used: 500 credits at 0.35 gives 175.00.
        // When an amount is given, the rate stored below is derived from it instead, so 100.00 for
        // 300 credits is stored as 0.3333 per SMS.
        var amount = RoundMoney(input.Amount ?? input.Credits * rate);
        var now = DateTimeOffset.UtcNow;
        var note = string.IsNullOrWhiteSpace(input.Note) ? null : input.Note.Trim();

        var order = new SmsTopUpOrder
        {
            // The client-minted id makes the operation idempotent: if the
            // response is lost and the operator retries, the primary key stops
            // the double-grant.
            Id = input.RequestId,
            OwnerUserId = ownerId,
            Credits = input.Credits,
            // The order records the price actually charged. The amount received
            // can differ from credits * rate, so keeping the nominal rate would
            // make credits * rate disagree with amount. Deriving it from the
            // amount keeps credits * rate_per_sms ~= amount.
            RatePerSms = Math.Round(amount / input.Credits, 4, MidpointRounding.AwayFromZero),
            Amount = amount,
            CurrencyCode = "BDT",
            SenderMsisdn = sender,
            TrxId = trxId,
            Note = $"Manual activation ({method})" + (note is null ? "" : $": {note}"),
            Status = PaymentVerificationStatus.Verified,
            SubmittedAtUtc = now,
            ReviewedByUserId = operatorUserId,
            ReviewedAtUtc = now,
        };

        try
        {
            // The order and the customer's credits commit together or not at
            // all. The explicit transaction is taken inside the execution
            // strategy, which is what makes a retry of transient failures safe.
            await _db.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                await using var tx = await _db.Database.BeginTransactionAsync(ct);
                // A retry replays this closure after a transient fault, and
                // EF keeps whatever the failed attempt had already written.
                _db.ChangeTracker.Clear();
                _db.SmsTopUpOrders.Add(order);
                await _db.SaveChangesAsync(ct);
                await _credits.AddPurchasedAsync(ownerId, order.Credits, order.Id,
                    $"Manual top-up of {order.Credits:N0} SMS ({order.CurrencyCode} {order.Amount:N2}, {method}).", ct);
                await tx.CommitAsync(ct);
            });
        }
        catch (DbUpdateException)
        {
            // The id is the order's primary key, so a duplicate means a retry
            // raced its own original. Return what that request produced.
            _db.ChangeTracker.Clear();
            var replay = await _db.SmsTopUpOrders.AsNoTracking()
                .FirstOrDefaultAsync(o => o.Id == input.RequestId, ct);
            // A failure that left no row with this id is not a replayed request, so the original
            // exception is rethrown.
            if (replay is null)
                throw;
            return Result.Success(Map(replay));
        }

        // This is reached only when the transaction committed, so the returned order matches what
        // was stored.
        return Result.Success(Map(order));
    }

    public async Task<Result<SmsTopUpOrderDto>> VerifyAsync(Guid id, Guid reviewerUserId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Claim the Submitted row without loading it. ExecuteUpdateAsync does not
        // write back into the change tracker, so an entity loaded beforehand
        // could not reliably tell whether the claim succeeded - re-reading
        // after the write does.
        var claimed = await _db.SmsTopUpOrders
            .Where(o => o.Id == id && o.Status == PaymentVerificationStatus.Submitted)
            .ExecuteUpdateAsync(s => s
                .SetProperty(o => o.Status, PaymentVerificationStatus.Verified)
                .SetProperty(o => o.ReviewedByUserId, (Guid?)reviewerUserId)
                .SetProperty(o => o.ReviewedAtUtc, (DateTimeOffset?)now)
                .SetProperty(o => o.UpdatedAtUtc, (DateTimeOffset?)now)
                .SetProperty(o => o.UpdatedByUserId, (Guid?)reviewerUserId), ct);

        // The row is re-read after the guarded update, so the returned status reflects whichever
        // request won the claim. A missing id also ends up here with a zero count and reports
        // NotFound.
        var order = await _db.SmsTopUpOrders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == id, ct);
        if (order is null)
            return Error.NotFound("Top-up order not found.");

        // A zero count means the row was not Submitted. Verified is answered with success, so a
        // repeated verify neither fails nor grants credits a second time.
        if (claimed == 0)
            return order.Status == PaymentVerificationStatus.Verified
                ? Result.Success(Map(order)) // already done: don't touch the balance again
                : Error.Conflict("That order was rejected. The buyer must submit a new one.");

        // The only side effect. The guarded claim above lets a single request
        // reach it for each order.
        await _credits.AddPurchasedAsync(order.OwnerUserId, order.Credits, order.Id,
            $"Top-up of {order.Credits:N0} SMS ({order.CurrencyCode} {order.Amount:N2}).", ct);

        // The Verified status, reviewer and timestamp were written by the
        // guarded claim above; only the freshly re-read value is returned.
        return Result.Success(Map(order));
    }

    public async Task<Result<SmsTopUpOrderDto>> RejectAsync(Guid id, Guid reviewerUserId, string reason, CancellationToken ct)
    {
        // The reason is trimmed before it is stored, and a whitespace-only reason counts as
        // missing.
        if (string.IsNullOrWhiteSpace(reason))
            return Error.Validation("A reason is required so the buyer knows what to fix.");

        var now = DateTimeOffset.UtcNow;
        var claimed = await _db.SmsTopUpOrders
            .Where(o => o.Id == id && o.Status == PaymentVerificationStatus.Submitted)
            .ExecuteUpdateAsync(s => s
                .SetProperty(o => o.Status, PaymentVerificationStatus.Rejected)
                .SetProperty(o => o.RejectionReason, reason.Trim())
                .SetProperty(o => o.ReviewedByUserId, (Guid?)reviewerUserId)
                .SetProperty(o => o.ReviewedAtUtc, (DateTimeOffset?)now)
                .SetProperty(o => o.UpdatedAtUtc, (DateTimeOffset?)now)
                .SetProperty(o => o.UpdatedByUserId, (Guid?)reviewerUserId), ct);

        var order = await _db.SmsTopUpOrders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == id, ct);
        if (order is null)
            return Error.NotFound("Top-up order not found.");

        // Rejecting what was already verified would leave the granted credits
        // in place. Adjusting the balance is the correct correction.
        if (claimed == 0 && order.Status == PaymentVerificationStatus.Verified)
            return Error.Conflict("That order was already verified. Adjust the credits instead of rejecting it.");

        // Reaching here with a zero count means the order was already Rejected, so a repeated
        // reject succeeds. The first reason and reviewer are kept, because the guarded update did
        // not touch the row.
        return Result.Success(Map(order));
    }

    private async Task<int> MinCreditsAsync(CancellationToken ct)
    {
        var raw = await _db.PlatformSettings.AsNoTracking()
            .Where(s => s.Key == "sms.topup.min_credits")
            .Select(s => s.Value)
            .FirstOrDefaultAsync(ct);
        // A missing, unparseable, zero or negative setting falls back to 100 credits.
        return int.TryParse(raw, out var parsed) && parsed > 0 ? parsed : 100;
    }

    /// <summary>
    /// Halves round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal RoundMoney(decimal amount) =>
        Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    private static SmsTopUpOrderDto Map(
        SmsTopUpOrder o,
        string? ownerName = null,
        string? ownerEmail = null,
        string? businessNames = null) => new(
        o.Id, o.OwnerUserId, o.Credits, o.RatePerSms, o.Amount, o.CurrencyCode,
        o.SenderMsisdn, o.TrxId, o.ScreenshotUrl, o.Note, o.Status,
        o.SubmittedAtUtc, o.ReviewedAtUtc, o.RejectionReason,
        ownerName, ownerEmail, businessNames);
}
