using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The work of taking, keeping and settling a customer's advance — what a booking and an
/// appointment both do with one (<c>IHoldsAdvance</c>).
///
/// A payment the customer made BEFORE getting to checkout — "I'll leave 500 now and pay the rest
/// after" — is the advance. It is real money: it lands in the account when it is taken. Once the
/// bill stops coming true it is either left on the customer's account, paid back, or kept as a fee
/// (<see cref="AdvanceAction"/>).
///
/// Internal: a helper of the services in this assembly.
/// </summary>
internal sealed class AdvanceDesk
{
    private readonly AppDbContext _db;
    private readonly IPaymentService _payments;
    private readonly IPartyService _parties;
    private readonly ICurrentUser _currentUser;
    private readonly IUserPermissions _permissions;

    public AdvanceDesk(
        AppDbContext db,
        IPaymentService payments,
        IPartyService parties,
        ICurrentUser currentUser,
        IUserPermissions permissions)
    {
        _db = db;
        _payments = payments;
        _parties = parties;
        _currentUser = currentUser;
        _permissions = permissions;
    }

    /// <summary>An absent, empty or zero advance is no advance. Money is held to 2 decimal places.</summary>
    public static Result<BookingAdvance?> Normalize(BookingAdvance? input)
    {
        // Null input skips this check, because a lifted comparison with null is false, and falls
        // through to return null. Zero also becomes null.
        if (input?.Amount < 0)
        {
            return Error.Validation("The advance cannot be negative.");
        }

        // Midpoints round away from zero: 10.005 becomes 10.01, not the banker's 10.00.
        return Result.Success(input is { Amount: > 0 }
            ? input with { Amount = Math.Round(input.Amount, 2, MidpointRounding.AwayFromZero) }
            : null);
    }

    /// <summary>
    /// Decides up front whether a new advance can be taken at all — so a creator can ask BEFORE it
    /// saves the document.
    ///
    /// Null means the advance can go against this document. It does NOT create anything — that is
    /// <see cref="PostReceiptAsync"/>'s job.
    /// </summary>
    public async Task<Error?> ValidateTakeAsync(
        Party party, BookingAdvance advance, decimal documentTotal, string label, CancellationToken ct)
    {
        // The walk-in check comes first, so the message for it is shown ahead of any total or
        // party-kind error.
        if (party.IsSystemWalkIn)
        {
            return Error.Validation("Pick the customer to take an advance — an advance is kept on their account.");
        }

        // The total is rounded the same way Normalize rounds the amount, so a total with more than
        // 2 decimals does not refuse an advance equal to it. An advance equal to the total is
        // allowed.
        if (advance.Amount > Math.Round(documentTotal, 2, MidpointRounding.AwayFromZero))
        {
            return Error.Validation($"The advance is more than the {label}'s total.");
        }

        // Suppliers are refused, but any other active kind of party is allowed.
        if (!party.IsActive || party.Kind == PartyKind.Vendor)
        {
            return Error.Validation("An advance can only be taken from an active customer.");
        }

        var account = await _db.FinancialAccounts.AsNoTracking()
            .Where(f => f.Id == advance.FinancialAccountId)
            .Select(f => new { f.IsActive, f.Name })
            .FirstOrDefaultAsync(ct);
        if (account is null)
        {
            return Error.Validation("Pick the account the advance was paid into.");
        }

        return account.IsActive
            ? null
            : Error.Validation($"{account.Name} is switched off — pick another account.");
    }

    /// <summary>
    /// Takes the advance as a money-in posting and keeps it on the document. The caller has already
    /// checked <see cref="ValidateTakeAsync"/>; this re-checks only the permission.
    /// </summary>
    public async Task<Result> PostReceiptAsync(
        IHoldsAdvance doc, BookingAdvance advance, string label, CancellationToken ct)
    {
        if (!await CanAsync("Payment.Create", ct))
        {
            return Result.Failure(Error.Forbidden("You don't have permission to take money in, so you can't take an advance."));
        }

        // The receipt is dated with the business's own "today", not the server's date.
        var payment = await _payments.CreateAsync(new CreatePayment(
            PaymentDirection.In, advance.FinancialAccountId, advance.Method, (await BusinessClock.TodayAsync(_db, ct)).Date,
            advance.Amount, doc.PartyId, doc.Number, $"Advance for {label} {doc.Number}"), ct);
        if (payment.IsFailure)
        {
            return Result.Failure(payment.Error);
        }

        // The amount is added to whatever the document already holds, not used to replace it.
        // AdvancePaymentId, however, is overwritten, so it points only at the latest receipt.
        doc.Advance += advance.Amount;
        // The advance IS this receipt.
        doc.AdvancePaymentId = payment.Value.Id;
        return Result.Success();
    }

    /// <summary>
    /// Charges one advance that was taken for SEVERAL documents — e.g. a party making ONE advance
    /// against two open bookings.
    ///
    /// Taking it as several receipts would put the same money into the account more than once, so it
    /// is ONE receipt, named after the first document, with each document credited its share. If the
    /// shares do not add up to the advance, nothing is taken.
    /// </summary>
    public async Task<Result> PostSharedReceiptAsync(
        IReadOnlyList<IHoldsAdvance> docs, IReadOnlyList<decimal> shares,
        BookingAdvance advance, string label, CancellationToken ct)
    {
        // The shares must add up exactly, to the cent, because decimal comparison has no
        // tolerance. An empty list is refused before docs[0] is read below.
        if (docs.Count == 0 || docs.Count != shares.Count || shares.Sum() != advance.Amount)
        {
            return Result.Failure(Error.Validation("The advance could not be split over the bookings."));
        }

        if (!await CanAsync("Payment.Create", ct))
        {
            return Result.Failure(Error.Forbidden("You don't have permission to take money in, so you can't take an advance."));
        }

        var first = docs[0];
        var payment = await _payments.CreateAsync(new CreatePayment(
            PaymentDirection.In, advance.FinancialAccountId, advance.Method, (await BusinessClock.TodayAsync(_db, ct)).Date,
            advance.Amount, first.PartyId, first.Number,
            $"Advance for {label} {first.Number} (and {docs.Count - 1} more)"), ct);
        if (payment.IsFailure)
        {
            return Result.Failure(payment.Error);
        }

        // ONE payment behind all of them; each document holds its own share of it.
        for (var i = 0; i < docs.Count; i++)
        {
            docs[i].Advance += shares[i];
            docs[i].AdvancePaymentId = payment.Value.Id;
        }

        return Result.Success();
    }

    /// <summary>
    /// Leaves the advance on the customer's account (<see cref="AdvanceAction.KeepAsCredit"/>), gives it
    /// back (<see cref="AdvanceAction.Refund"/>) or keeps it as a fee
    /// (<see cref="AdvanceAction.Settle"/>).
    ///
    /// The amount is decided HERE, each time, from the document's live advance against the credit
    /// the customer still holds, less what other open bookings and appointments of the same party
    /// still hold as advance. If nothing is left, neither the refund nor the fee is taken.
    /// </summary>
    public async Task<Result<AdvanceOutcome>> SettleAsync(
        IHoldsAdvance doc, AdvanceDecision decision, string label, CancellationToken ct)
    {
        // Enum.IsDefined refuses numeric values cast into AdvanceAction that have no named member.
        if (!Enum.IsDefined(decision.Action))
        {
            return Error.Validation("Unknown choice for the advance.");
        }

        var party = await _db.Parties.FirstOrDefaultAsync(p => p.Id == doc.PartyId, ct);
        if (party is null)
        {
            return Error.Validation("Party not found.");
        }

        // Serialise the decision on the party, so two presses at once cannot refund or write off
        // the same advance twice. The advance is read only AFTER the lock, so the second press
        // sees what the first one already did.
        await BusinessPlatform.Infrastructure.Persistence.UnitOfWork.LockDocumentAsync(
            _db, "party", doc.PartyId, ct);

        // Read only after the lock, so a second press sees the AdvanceSettled already added by the
        // first press.
        var remaining = doc.AdvanceRemaining;

        // Leaving the advance on the account moves no money: the outcome reports what is still held.
        if (decision.Action == AdvanceAction.KeepAsCredit)
        {
            // Keep returns before any permission check, since it posts nothing. Both amounts
            // reported are the whole remaining advance.
            return Result.Success(new AdvanceOutcome(AdvanceAction.KeepAsCredit, remaining, party.Name, remaining));
        }

        // The same permission the payment or the party statement would use for the same direction.
        var permission = decision.Action == AdvanceAction.Refund ? "Payment.Create" : "Party.Update";
        if (!await CanAsync(permission, ct))
        {
            // A refund to the customer needs payment rights (Payment.Create), a write-off a
            // statement one (Party.Update).
            return Error.Forbidden(decision.Action == AdvanceAction.Refund
                ? "You don't have permission to pay money out, so you can't refund this advance."
                : "You don't have permission to write off a customer's balance, so you can't keep this advance as a fee.");
        }

        // The refund account is checked only after the permission check, so a user without rights
        // sees the permission error first.
        if (decision.Action == AdvanceAction.Refund
            && decision.RefundAccountId is null)
        {
            return Error.Validation("Pick the account the refund is paid from.");
        }

        var credit = await _parties.CreditHeldAsync(party.Id, ct);

        // Counts only bookings not yet invoiced and not cancelled or no-show, with this document
        // excluded by id. Its own advance is already in `remaining`, so counting it here as well
        // would take it twice.
        var open = (await _db.Bookings.AsNoTracking()
            .Where(b => b.PartyId == doc.PartyId && b.Id != doc.Id
                        && b.SalesInvoiceId == null
                        && b.Status != BookingStatus.Cancelled && b.Status != BookingStatus.NoShow)
            .SumAsync(b => (decimal?)(b.Advance - b.AdvanceSettled), ct)).GetValueOrDefault();

        // Appointments also drop out once Completed, which bookings do not. The nullable cast
        // makes SumAsync give null rather than fail when no rows match, and GetValueOrDefault
        // turns that into 0.
        var takenElsewhere = (await _db.Appointments.AsNoTracking()
            .Where(b => b.PartyId == doc.PartyId && b.Id != doc.Id
                        && b.SalesInvoiceId == null
                        && b.Status != AppointmentStatus.Cancelled && b.Status != AppointmentStatus.NoShow
                        && b.Status != AppointmentStatus.Completed)
            .SumAsync(b => (decimal?)(b.Advance - b.AdvanceSettled), ct)).GetValueOrDefault();

        // Worked example: remaining 500, credit held 800, other open bookings and appointments
        // holding 400 give refundable = min(500, max(0, 800 − 400)) = 400. The inner Max(0) stops
        // a negative sum of other advances from raising the credit, and the outer Max(0) stops the
        // result going below zero when other documents hold more than the credit.
        var refundable = Math.Round(
            Math.Min(remaining, Math.Max(0m, credit - Math.Max(0m, open + takenElsewhere))), 2,
            MidpointRounding.AwayFromZero);

        // This check also catches rounding down to zero. Without it, a zero-amount refund or
        // waiver would be posted.
        if (refundable <= 0)
        {
            var verb = decision.Action == AdvanceAction.Refund ? "refund" : "keep";
            return Error.Validation(
                $"Only ৳0 of this {label}'s ৳{remaining:0.##} advance is still with the customer " +
                $"(it went toward their bills or other bookings). Nothing to {verb}.");
        }

        var today = (await BusinessClock.TodayAsync(_db, ct)).Date;

        if (decision.Action == AdvanceAction.Refund)
        {
            // The payment IS the ledger: it credits the customer and debits the account in one go.
            var refund = await _payments.CreateAsync(new CreatePayment(
                PaymentDirection.Out, decision.RefundAccountId!.Value, decision.RefundMethod, today,
                refundable, party.Id, doc.Number, $"Advance refunded for {label} {doc.Number}"), ct);
            if (refund.IsFailure)
            {
                return refund.Error;
            }

            doc.AdvanceSettledPaymentId = refund.Value.Id;
        }
        else
        {
            // Keeping it as a fee is a write-off against the customer's balance.
            var waiver = await _parties.WaiveAsync(party.Id, new WaivePartyBalance(
                refundable, PartyWaiverReason.AdvanceKept, today,
                $"Advance kept for {label} {doc.Number}"), ct);
            if (waiver.IsFailure)
            {
                return waiver.Error;
            }

            doc.AdvanceSettledWaiverId = waiver.Value.Id;
        }

        // AdvanceSettled goes up only after the payment or waiver has succeeded. A failed posting
        // therefore leaves the document untouched and the same decision can be tried again.
        doc.AdvanceSettled += refundable;
        return Result.Success(new AdvanceOutcome(decision.Action, refundable, party.Name, remaining));
    }

    private async Task<bool> CanAsync(string permission, CancellationToken ct)
    {
        // The business owner may do everything.
        var ownerId = await _db.Businesses.AsNoTracking()
            .Where(b => b.Id == _db.CurrentBusinessId)
            .Select(b => b.OwnerUserId)
            .FirstOrDefaultAsync(ct);

        // The owner shortcut skips the permission store entirely for every permission name.
        return _currentUser.UserId == ownerId || await _permissions.HasAsync(permission, ct);
    }
}
