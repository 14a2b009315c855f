using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Services;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Appointments and service orders. An appointment is a timed visit for a customer, with
/// estimate lines each optionally given to a provider; a service order is the same row with an
/// order header (delivery date, device, prescription). Every appointment draws the next queue
/// token of its day. Status moves by <see cref="AppointmentTransitions"/>; only checkout completes
/// it, billing the lines as one sale with any advance applied as credit. An advance is taken and
/// settled by the same <see cref="AdvanceDesk"/> as a booking's.
/// </summary>
public sealed class AppointmentService : IAppointmentService
{
    /// <summary>
    /// This label names the service to the advance desk and keys the per-appointment document lock.
    /// </summary>
    private const string Label = "appointment";
    private const int MaxLines = 100;

    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly ISalesService _sales;
    private readonly AdvanceDesk _advance;

    public AppointmentService(AppDbContext db, INumberingService numbering, ICurrentUser currentUser, ISalesService sales,
        IPaymentService payments, IPartyService parties, IUserPermissions permissions)
    {
        _db = db;
        _numbering = numbering;
        _sales = sales;
        _advance = new AdvanceDesk(db, payments, parties, currentUser, permissions);
    }

    public async Task<IReadOnlyList<AppointmentListItem>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var offset = (await BusinessClock.NowAsync(_db, ct)).Offset;
        // The window is half-open, from local midnight of from up to local midnight of the day
        // after to. The current business offset is applied to every day in the range. At +06:00,
        // local midnight falls at 18:00 UTC the day before.
        var lo = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), offset).ToUniversalTime();
        var hi = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), offset).ToUniversalTime();
        return await ItemsAsync(_db.Appointments.AsNoTracking()
            .Where(a => a.ScheduledStartUtc >= lo && a.ScheduledStartUtc < hi)
            .OrderBy(a => a.ScheduledStartUtc).ThenBy(a => a.Token), ct);
    }

    public async Task<IReadOnlyList<AppointmentListItem>> ListOrdersAsync(OrderView view, int readyDays, CancellationToken ct)
    {
        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;
        // An order carries an order header; open means not billed and not closed.
        var q = _db.Appointments.AsNoTracking()
            .Where(a => (a.DeliveryDate != null || a.Device != null || a.Prescription != null)
                        && a.SalesInvoiceId == null
                        && a.Status != AppointmentStatus.Completed && a.Status != AppointmentStatus.Cancelled
                        && a.Status != AppointmentStatus.NoShow);
        // Any other view value lists all open orders unfiltered.
        switch (view)
        {
            case OrderView.DueToday:
                q = q.Where(a => a.DeliveryDate == today);
                break;
            case OrderView.Overdue:
                // A ready order past its date is left out here; ReadyNotCollected is the view for
                // ready orders.
                q = q.Where(a => a.DeliveryDate < today && a.Status != AppointmentStatus.Ready);
                break;
            case OrderView.ReadyNotCollected:
                // Ready for at least readyDays days and still not collected.
                var readyBefore = DateTimeOffset.UtcNow.AddDays(-Math.Max(0, readyDays));
                q = q.Where(a => a.Status == AppointmentStatus.Ready && a.ReadyAtUtc != null && a.ReadyAtUtc <= readyBefore);
                break;
        }
        return await ItemsAsync(q.OrderBy(a => a.DeliveryDate).ThenBy(a => a.ScheduledStartUtc), ct);
    }

    public async Task<IReadOnlyList<AppointmentListItem>> QueueAsync(DateOnly day, CancellationToken ct) =>
        await ItemsAsync(_db.Appointments.AsNoTracking()
            .Where(a => a.TokenDay == day && a.Status != AppointmentStatus.Cancelled)
            .OrderBy(a => a.Token).ThenBy(a => a.ScheduledStartUtc), ct);

    public async Task<Result<AppointmentDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var a = await _db.Appointments.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (a is null) return Error.NotFound("Appointment not found.");
        var productIds = a.Lines.Select(l => l.ProductId).Distinct().ToList();
        var providerIds = a.Lines.Select(l => l.ProviderId).Append(a.ProviderId).Append(a.ReferrerId)
            .OfType<Guid>().Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Query filters are ignored so a provider that is filtered out still shows its name. An
        // unknown id shows as an empty string.
        var providers = await _db.ServiceProviders.AsNoTracking().IgnoreQueryFilters()
            .Where(p => providerIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var party = await _db.Parties.AsNoTracking().IgnoreQueryFilters().Where(p => p.Id == a.PartyId)
            .Select(p => p.Name).FirstOrDefaultAsync(ct) ?? "";
        string Name(Guid? id) => id is { } x ? providers.GetValueOrDefault(x, "") : "";

        return new AppointmentDto(a.Id, a.Number, a.PartyId, party, a.ProviderId, Name(a.ProviderId),
            a.ScheduledStartUtc, a.ScheduledEndUtc, a.Status, a.Notes, a.SalesInvoiceId,
            a.Lines.OrderBy(l => l.CreatedAtUtc).ThenBy(l => l.Id)
                .Select(l => new AppointmentLineDto(l.ProductId, products.GetValueOrDefault(l.ProductId, ""), l.ProviderId,
                    Name(l.ProviderId), l.Qty, l.Rate, l.Note, l.Id)).ToList(),
            a.DeliveryDate, a.Advance, a.AdvanceRemaining, a.ReadyAtUtc,
            new OrderDetails(a.Device, a.DeviceSerial, a.Accessories, a.Prescription),
            a.DiagnosticOnly, a.Token, a.FreeFollowUp, null, a.ReferrerId, a.ReferrerId is null ? null : Name(a.ReferrerId));
    }

    public Task<Result<AppointmentDto>> CreateAsync(CreateAppointment input, CancellationToken ct)
        => _db.InTransactionAsync<Result<AppointmentDto>>(async token =>
        {
            // A retried create with the same client key returns the appointment made the first time.
            if (input.ClientRef is { } cref
                && await _db.Appointments.AsNoTracking().Where(a => a.ClientRef == cref).Select(a => (Guid?)a.Id).FirstOrDefaultAsync(token) is { } done)
                return await GetAsync(done, token);

            // A missing end, or an end equal to the start, is accepted.
            if (input.ScheduledEndUtc is { } end && end < input.ScheduledStartUtc)
                return Error.Validation("The appointment can't end before it starts.");
            // With no party given, the system walk-in party is used.
            var party = input.PartyId is { } pid
                ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == pid, token)
                : await _db.Parties.FirstOrDefaultAsync(p => p.IsSystemWalkIn, token);
            if (party is null) return Error.Validation("Party not found.");
            // The checks run in order and stop at the first failure. The referrer must also be an
            // active service provider.
            var bad = await CheckProvidersAsync([input.ProviderId, input.ReferrerId], token)
                      ?? await CheckLinesAsync(input.Lines ?? [], token)
                      ?? CheckDetails(input.Details);
            if (bad is not null) return Error.Validation(bad);

            // A null value means no advance was given; an invalid one fails here, before anything
            // is written.
            var adv = AdvanceDesk.Normalize(input.Advance);
            if (adv.IsFailure) return adv.Error;
            var lines = input.Lines ?? [];
            // The advance is weighed against the estimate, which is the sum of Qty × Rate over the
            // lines.
            if (adv.Value is not null
                && await _advance.ValidateTakeAsync(party, adv.Value, lines.Sum(l => l.Qty * l.Rate), Label, token) is { } advanceError)
                return advanceError;

            // The number and the queue token are both keyed to the local business day of the
            // start.
            var day = await LocalDayAsync(input.ScheduledStartUtc, token);
            var appt = new Appointment
            {
                Number = await _numbering.NextAsync("APT", day, token),
                PartyId = party.Id,
                ProviderId = input.ProviderId,
                ScheduledStartUtc = input.ScheduledStartUtc.ToUniversalTime(),
                ScheduledEndUtc = input.ScheduledEndUtc?.ToUniversalTime(),
                Status = AppointmentStatus.Scheduled,
                Notes = Clean(input.Notes),
                ClientRef = input.ClientRef,
                ReferrerId = input.ReferrerId,
                DeliveryDate = input.DeliveryDate,
                TokenDay = day,
                Token = await NextTokenAsync(day, token),
            };
            ApplyDetails(appt, input.Details);
            foreach (var l in lines)
                appt.Lines.Add(new AppointmentLine { ProductId = l.ProductId, ProviderId = l.ProviderId, Qty = l.Qty, Rate = l.Rate, Note = Clean(l.Note) });
            _db.Appointments.Add(appt);
            // The appointment is saved first so the receipt can be posted against it.
            await _db.SaveChangesAsync(token);

            // The advance is the appointment's own receipt, so it is taken once the appointment exists.
            if (adv.Value is not null)
            {
                var taken = await _advance.PostReceiptAsync(appt, adv.Value, Label, token);
                if (taken.IsFailure) return taken.Error;
                await _db.SaveChangesAsync(token);
            }
            return await GetAsync(appt.Id, token);
        }, ct);

    public Task<Result<AppointmentDto>> UpdateStatusAsync(Guid id, AppointmentStatus status, CancellationToken ct, AdvanceDecision? advance = null)
        => LockedAsync(id, async (appt, token) =>
        {
            // Whether the move is allowed is checked before the billed state, so a refused move
            // reports the transition reason.
            if (AppointmentTransitions.Refusal(appt.Status, status) is { } refusal) return Error.Validation(refusal);
            if (appt.SalesInvoiceId is not null) return Error.Validation("This appointment has been billed.");

            // A cancellation or no-show settles a held advance the way the desk decided; with no
            // decision the advance stays on the customer's account.
            AdvanceOutcome? outcome = null;
            // A settlement happens only when an advance is still held and a decision was passed;
            // otherwise the advance is left as it stands.
            if (status is AppointmentStatus.Cancelled or AppointmentStatus.NoShow && advance is not null && appt.AdvanceRemaining > 0m)
            {
                var settled = await _advance.SettleAsync(appt, advance, Label, token);
                if (settled.IsFailure) return settled.Error;
                outcome = settled.Value;
            }
            // Ready is stamped when the order becomes ready (the order-ready SMS reads it) and
            // cleared when it goes back to work.
            if (status == AppointmentStatus.Ready && appt.Status != AppointmentStatus.Ready) appt.ReadyAtUtc = DateTimeOffset.UtcNow;
            else if (status is AppointmentStatus.InProgress or AppointmentStatus.Scheduled) appt.ReadyAtUtc = null;
            appt.Status = status;
            await _db.SaveChangesAsync(token);
            var dto = await GetAsync(appt.Id, token);
            // AdvanceOutcome is set only when a held advance was settled by this call.
            return dto.IsFailure ? dto : dto.Value with { AdvanceOutcome = outcome };
        }, ct);

    public Task<Result<AppointmentDto>> SaveLinesAsync(Guid id, SaveAppointmentLines input, CancellationToken ct)
        => LockedAsync(id, async (appt, token) =>
        {
            if (Closed(appt) is { } closed) return Error.Validation(closed);
            var lines = input.Lines ?? [];
            if (await CheckLinesAsync(lines, token) is { } bad) return Error.Validation(bad);
            // Replacing the lines changes their ids, so a pack picked at checkout must name a line
            // id from after the last save.
            await ReplaceLinesAsync(appt, lines.Select(l => new AppointmentLine
                { ProductId = l.ProductId, ProviderId = l.ProviderId, Qty = l.Qty, Rate = l.Rate, Note = Clean(l.Note) }), token);
            return await GetAsync(appt.Id, token);
        }, ct);

    public Task<Result<AppointmentDto>> TakeAdvanceAsync(Guid id, TakeAdvance input, CancellationToken ct)
        => LockedAsync(id, async (appt, token) =>
        {
            if (Closed(appt) is { } closed) return Error.Validation(closed);
            var adv = AdvanceDesk.Normalize(new BookingAdvance(input.FinancialAccountId, input.Method, input.Amount));
            if (adv.IsFailure) return adv.Error;
            if (adv.Value is null) return Error.Validation("The advance must be greater than zero.");
            var party = await _db.Parties.FirstOrDefaultAsync(p => p.Id == appt.PartyId, token);
            if (party is null) return Error.Validation("Party not found.");
            // What is left of the estimate after the advance already held.
            var room = appt.Lines.Sum(l => l.Qty * l.Rate) - appt.AdvanceRemaining;
            if (await _advance.ValidateTakeAsync(party, adv.Value, room, Label, token) is { } advanceError) return advanceError;
            var taken = await _advance.PostReceiptAsync(appt, adv.Value, Label, token);
            if (taken.IsFailure) return taken.Error;
            await _db.SaveChangesAsync(token);
            return await GetAsync(appt.Id, token);
        }, ct);

    public Task<Result<AppointmentDto>> UpdateOrderAsync(Guid id, UpdateOrder input, CancellationToken ct)
        => LockedAsync(id, async (appt, token) =>
        {
            if (Closed(appt) is { } closed) return Error.Validation(closed);
            if (CheckDetails(input.Details) is { } bad) return Error.Validation(bad);
            appt.DeliveryDate = input.DeliveryDate;
            ApplyDetails(appt, input.Details);
            await _db.SaveChangesAsync(token);
            return await GetAsync(appt.Id, token);
        }, ct);

    public Task<Result<AppointmentDto>> DiagnosticOnlyAsync(Guid id, DiagnosticOnlyInput input, CancellationToken ct)
        => LockedAsync(id, async (appt, token) =>
        {
            if (Closed(appt) is { } closed) return Error.Validation(closed);
            if (input.Fee < 0) return Error.Validation("The diagnostic fee can't be negative.");
            // The fee is billed on the item given, else on the order's first item.
            var productId = input.ProductId ?? appt.Lines.OrderBy(l => l.CreatedAtUtc).Select(l => (Guid?)l.ProductId).FirstOrDefault();
            if (productId is null) return Error.Validation("Pick the service item the diagnostic fee is billed on.");
            if (!await _db.Products.AnyAsync(p => p.Id == productId, token)) return Error.Validation("That item was not found.");
            // The move to Ready is checked only after the fee and the item pass, so those errors
            // are reported first.
            if (AppointmentTransitions.Refusal(appt.Status, AppointmentStatus.Ready) is { } refusal) return Error.Validation(refusal);

            // The fee goes through Money.ToPoisha before it becomes the line's rate, the same
            // conversion the list total gets.
            await ReplaceLinesAsync(appt, [new AppointmentLine { ProductId = productId.Value, ProviderId = appt.ProviderId, Qty = 1, Rate = Money.ToPoisha(input.Fee), Note = "Diagnostic only" }], token);
            appt.DiagnosticOnly = true;
            // An order that is already ready keeps its first ready time, so its age in
            // ReadyNotCollected is not reset.
            if (appt.Status != AppointmentStatus.Ready) appt.ReadyAtUtc = DateTimeOffset.UtcNow;
            appt.Status = AppointmentStatus.Ready;
            await _db.SaveChangesAsync(token);
            return await GetAsync(appt.Id, token);
        }, ct);

    public Task<Result<AppointmentDto>> RescheduleAsync(Guid id, RescheduleAppointment input, CancellationToken ct)
        => LockedAsync(id, async (appt, token) =>
        {
            if (Closed(appt) is { } closed) return Error.Validation(closed);
            if (input.ScheduledEndUtc is { } end && end < input.ScheduledStartUtc)
                return Error.Validation("The appointment can't end before it starts.");
            if (await CheckProvidersAsync([input.ProviderId], token) is { } bad) return Error.Validation(bad);
            appt.ScheduledStartUtc = input.ScheduledStartUtc.ToUniversalTime();
            appt.ScheduledEndUtc = input.ScheduledEndUtc?.ToUniversalTime();
            appt.ProviderId = input.ProviderId;
            if (input.Notes is not null) appt.Notes = Clean(input.Notes);
            // Moved to another day, it queues on that day.
            var day = await LocalDayAsync(appt.ScheduledStartUtc, token);
            // The token is redrawn only when the local day changes. A move within the same day
            // keeps its place in the queue, and a move to another day leaves a gap in the old
            // day's tokens.
            if (appt.TokenDay != day)
            {
                appt.TokenDay = day;
                appt.Token = await NextTokenAsync(day, token);
            }
            await _db.SaveChangesAsync(token);
            return await GetAsync(appt.Id, token);
        }, ct);

    public Task<Result<AppointmentCheckoutResult>> CheckoutAsync(Guid id, AppointmentCheckout payment, CancellationToken ct)
        => _db.InTransactionAsync<Result<AppointmentCheckoutResult>>(async token =>
        {
            // This takes the same lock key as LockedAsync, so a checkout and a line, advance or
            // status change on one appointment run one after the other.
            await _db.LockDocumentAsync(Label, id, token);
            var appt = await _db.Appointments.Include(a => a.Lines).FirstOrDefaultAsync(a => a.Id == id, token);
            if (appt is null) return Error.NotFound("Appointment not found.");
            if (appt.SalesInvoiceId is not null) return Error.Validation("This appointment has already been billed.");
            if (appt.Status is AppointmentStatus.Cancelled or AppointmentStatus.NoShow or AppointmentStatus.Completed)
                return Error.Validation("A cancelled, no-show or completed appointment cannot be billed.");
            if (appt.Lines.Count == 0) return Error.Validation("Add the services to bill first.");

            payment ??= new AppointmentCheckout();
            // The percent must lie between 0 and 100, and the amount must not be negative.
            if (payment.DiscountAmount < 0m || payment.DiscountPercent is < 0m or > 100m)
                return Error.Validation("The discount must be between zero and the bill.");
            if (payment.DiscountAmount > 0m && payment.DiscountPercent > 0m)
                return Error.Validation("Give the discount as an amount or as a percent, not both.");
            // Pack picks are keyed by appointment line id and checked against the lines loaded
            // under the lock.
            var redeem = (payment.Redeem ?? []).ToDictionary(r => r.AppointmentLineId, r => r.PackId);
            if (redeem.Keys.Any(k => appt.Lines.All(l => l.Id != k)))
                return Error.Validation("A pack was picked for a line that is not on this appointment.");

            // The bill's payments: zero-value ones are dropped; the flat form is one payment.
            var splits = (payment.Payments ?? []).Where(x => x.Amount > 0m).ToList();
            // The flat amount is used only when no split payment is left and an account was given.
            if (splits.Count == 0 && payment is { Amount: > 0m, FinancialAccountId: { } account })
                splits.Add(new SalesPaymentInput(account, payment.Method, payment.Amount));
            // An empty account id means no account was picked for that payment.
            if (splits.Any(x => x.FinancialAccountId == Guid.Empty)) return Error.Validation("Pick the account for each payment.");

            var productIds = appt.Lines.Select(l => l.ProductId).Distinct().ToList();
            var units = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.BaseUnitId, token);
            if (productIds.Any(p => !units.ContainsKey(p))) return Error.Validation("An item on the bill was not found.");
            // Each line earns its provider's commission at the provider's default rate.
            var providerIds = appt.Lines.Select(l => l.ProviderId ?? appt.ProviderId).OfType<Guid>().Distinct().ToList();
            // Unlike the name lookups, this query keeps the context's query filters. A provider it
            // doesn't return bills with no commission percent.
            var commission = await _db.ServiceProviders.AsNoTracking().Where(p => providerIds.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.DefaultCommissionPercent, token);
            var lines = appt.Lines.OrderBy(l => l.CreatedAtUtc).ThenBy(l => l.Id)
                .Select(l => new SalesLineInput(l.ProductId, null, units[l.ProductId], null!, l.Qty, l.Rate,
                    DiscountPercent: payment.DiscountPercent, ServiceProviderId: l.ProviderId ?? appt.ProviderId,
                    CommissionPercent: (l.ProviderId ?? appt.ProviderId) is { } by && commission.TryGetValue(by, out var percent) ? percent : null,
                    Note: l.Note,
                    RedeemPackId: redeem.TryGetValue(l.Id, out var pack) ? pack : null))
                .ToList();

            var today = (await BusinessClock.TodayAsync(_db, token)).Date;
            var sale = await _sales.CreateAsync(
                new CreateSalesInvoice(
                    PartyId: appt.PartyId,
                    WarehouseId: null,
                    Date: today,
                    SaleType: splits.Count > 0 ? SaleType.Cash : SaleType.Credit,
                    Lines: lines,
                    Payments: splits.Count > 0 ? splits : null,
                    DocumentDiscount: payment.DiscountAmount,
                    Notes: $"From appointment {appt.Number}",
                    ConfirmOverCreditLimit: payment.ConfirmOverCreditLimit,
                    // The advance already held counts as received against the bill.
                    CreditApplied: appt.AdvanceRemaining > 0m ? appt.AdvanceRemaining : 0m,
                    ReferrerId: payment.ReferrerId ?? appt.ReferrerId)
                { IsCheckout = true }, token);
            if (sale.IsFailure) return sale.Error;

            // The appointment is marked completed only after the sale is created.
            appt.SalesInvoiceId = sale.Value.Id;
            appt.Status = AppointmentStatus.Completed;
            await _db.SaveChangesAsync(token);
            return new AppointmentCheckoutResult(appt.Id, sale.Value.Id, sale.Value.Number);
        }, ct);

    /// <summary>Runs a change on one appointment under its document lock, in one transaction.</summary>
    private Task<Result<AppointmentDto>> LockedAsync(Guid id, Func<Appointment, CancellationToken, Task<Result<AppointmentDto>>> work, CancellationToken ct)
        => _db.InTransactionAsync<Result<AppointmentDto>>(async token =>
        {
            await _db.LockDocumentAsync(Label, id, token);
            var appt = await _db.Appointments.Include(a => a.Lines).FirstOrDefaultAsync(a => a.Id == id, token);
            if (appt is null) return Error.NotFound("Appointment not found.");
            return await work(appt, token);
        }, ct);

    private static string? Closed(Appointment a) =>
        a.SalesInvoiceId is not null || a.Status is AppointmentStatus.Completed or AppointmentStatus.Cancelled or AppointmentStatus.NoShow
            ? "Only an open appointment can be changed."
            : null;

    private async Task ReplaceLinesAsync(Appointment appt, IEnumerable<AppointmentLine> lines, CancellationToken ct)
    {
        // Removals are saved before the new lines are added, so old and new rows never go into the
        // same save. Every save gives the lines new ids, and an empty list leaves the appointment
        // with no lines.
        _db.AppointmentLines.RemoveRange(appt.Lines);
        appt.Lines.Clear();
        await _db.SaveChangesAsync(ct);
        foreach (var l in lines) appt.Lines.Add(l);
        await _db.SaveChangesAsync(ct);
    }

    private async Task<string?> CheckLinesAsync(IReadOnlyList<AppointmentLineInput> lines, CancellationToken ct)
    {
        // An empty list passes. Note lengths are measured before trimming.
        if (lines.Count > MaxLines) return $"An appointment can carry at most {MaxLines} lines.";
        if (lines.Any(l => l.Qty <= 0)) return "Each line needs a quantity greater than zero.";
        if (lines.Any(l => l.Rate < 0)) return "A price can't be negative.";
        if (lines.Any(l => l.Note is { Length: > 500 })) return "A line note is too long (500 characters at most).";
        var ids = lines.Select(l => l.ProductId).Distinct().ToList();
        // Ids are made distinct first, so repeating an item on several lines still matches the
        // count.
        if (await _db.Products.CountAsync(p => ids.Contains(p.Id), ct) != ids.Count) return "An item on the appointment was not found.";
        return await CheckProvidersAsync(lines.Select(l => l.ProviderId).ToList(), ct);
    }

    private async Task<string?> CheckProvidersAsync(IReadOnlyList<Guid?> providerIds, CancellationToken ct)
    {
        // Null ids are skipped. An inactive or unknown provider fails the whole check.
        var ids = providerIds.OfType<Guid>().Distinct().ToList();
        if (ids.Count == 0) return null;
        var found = await _db.ServiceProviders.CountAsync(p => ids.Contains(p.Id) && p.IsActive, ct);
        return found == ids.Count ? null : "Pick an active service provider.";
    }

    /// <summary>
    /// Lengths are measured on the raw text, before Clean trims it.
    /// </summary>
    private static string? CheckDetails(OrderDetails? d) =>
        d is null ? null
        : d.Device is { Length: > 200 } || d.DeviceSerial is { Length: > 100 } || d.Accessories is { Length: > 500 }
          || d.Prescription is { Length: > 2000 } ? "An order detail is too long." : null;

    private static void ApplyDetails(Appointment a, OrderDetails? d)
    {
        // Null details leave the stored ones alone. Given details replace all four fields, and a
        // blank field clears its value.
        if (d is null) return;
        a.Device = Clean(d.Device);
        a.DeviceSerial = Clean(d.DeviceSerial);
        a.Accessories = Clean(d.Accessories);
        a.Prescription = Clean(d.Prescription);
    }

    /// <summary>The next queue token of the day, drawn under a per-day lock so two desks never
    /// hand out the same number.</summary>
    private async Task<int> NextTokenAsync(DateOnly day, CancellationToken ct)
    {
        // The lock key is per local day, so only desks drawing a token for that same day wait on
        // each other. The Max is read after the lock is taken.
        await _db.LockDocumentAsync($"appointment-token-{day:yyyyMMdd}", Guid.Empty, ct);
        // Cancelled and no-show rows still count toward the Max, so their tokens are never handed
        // out again. The first token of a day is 1; with tokens 1 to 4 taken, the next is 5.
        return (await _db.Appointments.Where(a => a.TokenDay == day).MaxAsync(a => a.Token, ct) ?? 0) + 1;
    }

    private async Task<DateOnly> LocalDayAsync(DateTimeOffset at, CancellationToken ct)
    {
        var offset = (await BusinessClock.NowAsync(_db, ct)).Offset;
        return DateOnly.FromDateTime(at.ToOffset(offset).DateTime);
    }

    private async Task<IReadOnlyList<AppointmentListItem>> ItemsAsync(IQueryable<Appointment> q, CancellationToken ct)
    {
        // At most 1000 rows are returned, the first ones in the caller's ordering.
        var rows = await q.Take(1000).Select(a => new
        {
            a.Id, a.Number, a.PartyId, a.ProviderId, a.ScheduledStartUtc, a.ScheduledEndUtc, a.Status, a.SalesInvoiceId,
            a.Notes, a.DeliveryDate, a.Advance, a.AdvanceSettled, a.ReadyAtUtc, a.Device, a.Token, a.FreeFollowUp,
            Items = a.Lines.Count, Total = a.Lines.Sum(l => l.Qty * l.Rate),
        }).ToListAsync(ct);
        var partyIds = rows.Select(r => r.PartyId).Distinct().ToList();
        var providerIds = rows.Select(r => r.ProviderId).OfType<Guid>().Distinct().ToList();
        var parties = await _db.Parties.AsNoTracking().IgnoreQueryFilters().Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var providers = await _db.ServiceProviders.AsNoTracking().IgnoreQueryFilters().Where(p => providerIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        return rows.Select(r => new AppointmentListItem(r.Id, r.Number, parties.GetValueOrDefault(r.PartyId, ""),
                r.ProviderId is { } pv ? providers.GetValueOrDefault(pv, "") : "", r.ScheduledStartUtc, r.Status, r.Items,
                Money.ToPoisha(r.Total), r.SalesInvoiceId, r.ProviderId, r.ScheduledEndUtc, r.Notes, r.DeliveryDate,
                r.Advance, r.Advance - r.AdvanceSettled, r.ReadyAtUtc, r.Device, r.Token, r.FreeFollowUp))
            .ToList();
    }

    /// <summary>
    /// Blank or whitespace text is stored as null; other text is trimmed.
    /// </summary>
    private static string? Clean(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
