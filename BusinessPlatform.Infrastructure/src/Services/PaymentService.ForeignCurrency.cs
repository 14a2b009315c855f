using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>
    /// Validates and computes a foreign-currency payment, without booking it.
    /// </summary>
    private async Task<Result<FxSettle>> PrepareForeignAsync(
        CreatePayment input, LcRetirement? lc, CancellationToken ct)
    {
        if (input.Direction != PaymentDirection.Out)
        {
            return Error.Validation("A foreign-currency payment is money paid out to a supplier.");
        }

        Guid purchaseId;
        if (input.PartyId is not { } partyId)
        {
            return Error.Validation("Select the supplier this foreign-currency payment is for.");
        }

        if (input.Method == PaymentMethod.Cheque)
        {
            return Error.Validation("Record a foreign-currency payment as bank, cash or other, not as a cheque.");
        }

        decimal foreign;
        decimal rate;
        // With a letter of credit, the bill, foreign amount and rate come from it, and the entered
        // amount, rate and allocations are not read.
        if (lc is not null)
        {
            purchaseId = lc.PurchaseId;
            foreign = lc.ForeignAmount;
            rate = lc.Rate;
        }
        else if (input.ForeignAmount is not { } enteredForeign || input.ExchangeRate is not { } enteredRate)
        {
            return Error.Validation("Enter the amount in the bill's currency and the rate.");
        }
        else if (input.Allocations is not { Count: 1 } allocations
                 || allocations[0].TargetType != AllocationTargetType.Purchase)
        {
            return Error.Validation("A foreign-currency payment settles one supplier bill. Pick the bill.");
        }
        else
        {
            purchaseId = allocations[0].TargetDocumentId;
            foreign = enteredForeign;
            rate = enteredRate;
        }

        // Rounding happens before the positive checks, so an amount that rounds to zero is
        // rejected.
        foreign = ForeignCurrencyMath.Round2(foreign);
        rate = ForeignCurrencyMath.Rate(rate);
        if (foreign <= 0m)
        {
            return Error.Validation("The foreign amount must be more than zero.");
        }

        if (rate <= 0m)
        {
            return Error.Validation("The exchange rate must be more than zero.");
        }

        var purchase = await _db.Purchases.FirstOrDefaultAsync(p => p.Id == purchaseId, ct);
        if (purchase is null)
        {
            return Error.Validation("Allocated purchase not found.");
        }

        // The bill must belong to the supplier named on the payment.
        if (purchase.PartyId != partyId)
        {
            return Error.Validation($"Bill {purchase.Number} belongs to a different supplier.");
        }

        if (purchase.Status is DocumentStatus.Draft or DocumentStatus.Cancelled)
        {
            return Error.Validation($"Bill {purchase.Number} is not open for payment.");
        }

        // A bill with no currency or no positive foreign total is a taka bill and is turned away
        // here.
        if (purchase.Currency is not { } currency || !(purchase.ForeignTotal is { } forgnTotal) || forgnTotal <= 0m)
        {
            return Error.Validation($"Bill {purchase.Number} is in taka. Pay it as an ordinary payment.");
        }

        // ForeignTotal and ForeignOpen are foreign money, ExchangeRate is the rate the bill
        // was booked at, GrandTotal and OpenDue are taka. Compare each like with like.
        var billForgnOpen = purchase.ForeignOpen;

        // ReturnSettled is taka; bring it into the bill's currency at the booked rate.
        var returnForeign = ForeignCurrencyMath.Round2((purchase.ReturnSettled) / purchase.ExchangeRate.GetValueOrDefault(1));
        forgnTotal -= returnForeign;

        // The half-paisa tolerance lets an amount that equals the open balance after rounding
        // still pass.
        if (foreign > billForgnOpen + 0.0005m)
        {
            return Error.Validation(
                $"Bill {purchase.Number} only has {Math.Max(0m, billForgnOpen):0.##} {currency} left to pay.");
        }

        var billOpenTaka = purchase.OpenDue;
        if (billOpenTaka <= 0.0005m)
        {
            return Error.Validation($"Bill {purchase.Number} has nothing left to pay.");
        }

        // A rate typed in the wrong place would post a loss or a gain the books cannot undo,
        // and the page would show nothing until afterwards. Ask first.
        if (!input.ConfirmRate && purchase.ExchangeRate is { } bookedRate)
        {
            if (ForeignCurrencyMath.IsOutsideRateBand(rate, bookedRate))
            {
                return RateNeedsConfirming(rate, bookedRate);
            }
        }

        // Clearing is computed once, here, so the response and the booking cannot disagree.
        var cleared = ForeignCurrencyMath.Cleared(
            foreign, billForgnOpen, forgnTotal, purchase.GrandTotal - purchase.ReturnSettled, billOpenTaka);

        // A payment whose converted share clears nothing is refused, since it would post nothing
        // to the payable.
        if (cleared <= 0m)
        {
            return Error.Validation("That amount is too small to clear anything on the bill.");
        }

        var taka = ForeignCurrencyMath.ToTaka(foreign, rate);
        var diff = ForeignCurrencyMath.Difference(taka, cleared);

        // Margin first, then loan, then cash.
        var used = lc?.MarginUsed ?? 0m;
        var cost = lc?.LoanLedgerAccountId is not null ? Math.Min(0m, taka - used) : taka - used;

        purchase.ForeignPaid += foreign;

        return Result.Success(new FxSettle(
            purchase, currency, foreign, rate, taka, cleared, diff, used,
            lc?.LoanLedgerAccountId, cost));
    }

    /// <summary>
    /// Bends the cash leg of an already-built payment journal: drops it, then replaces it
    /// with the exchange line, the margin line and the bank or loan leg. The journal stays
    /// balanced to the paisa because every paisa of the taka cleared is accounted for.
    /// </summary>
    private async Task ApplyForeignLegsAsync(List<JournalLineInput> lines, FxSettle fx, Guid cashAcct, decimal cleared, CancellationToken ct)
    {
        // The cash leg is found by account, the exact cleared amount and the "Cash/Bank paid"
        // memo, so the journal built before this call must carry that memo and that credit. The
        // last match is taken; if none matches, nothing is bent and the call throws.
        var cashIdx = lines.FindLastIndex(l => l.AccountId == cashAcct && l.Credit == cleared && l.Memo == "Cash/Bank paid");
        if (cashIdx < 0)
        {
            throw new InvalidOperationException("The payment's cash leg was not found to convert.");
        }

        // The cash credit is removed first, then its replacements are added. Those are the
        // exchange line plus credits that add up to the amount paid, so the net credit equals the
        // cleared amount again. With 1,000 cleared and 1,030 paid, a 30 loss debit and 1,030 of
        // credits net to 1,000.
        lines.RemoveAt(cashIdx);

        // A positive difference is a loss and is posted as a debit. A negative one is a gain and
        // is posted as a credit of its absolute value. Zero adds no line.
        if (fx.Diff > 0)
        {
            var loss = await _journal.EnsureControlAccountAsync(ControlAccountType.ExchangeLoss, "6380", "Exchange Loss", AccountType.Expense, NormalBalance.Debit, ct);
            lines.Add(new(loss, fx.Diff, 0m, Memo: $"Exchange loss {fx.Currency}"));
        }
        else if (fx.Diff < 0)
        {
            var gain = await _journal.EnsureControlAccountAsync(ControlAccountType.ExchangeGain, "4980", "Exchange Gain", AccountType.Income, NormalBalance.Credit, ct);
            lines.Add(new(gain, 0m, -fx.Diff, Memo: $"Exchange gain {fx.Currency}"));
        }

        var rest = fx.Paid;
        if (fx.MarginUsed > 0m)
        {
            var margin = await LcMarginAccountAsync(_journal, ct);
            lines.Add(new(margin, 0m, fx.MarginUsed, Memo: FxMarginMemo));
            rest -= fx.MarginUsed;
        }

        // What is left after the margin goes to the loan account when one is set, otherwise back
        // to the cash account.
        if (rest > 0m)
        {
            lines.Add(new(
                fx.LoanLedgerAccountId ?? cashAcct, 0m, rest,
                Memo: fx.LoanLedgerAccountId is null ? "Cash/Bank paid" : "Financed by loan"));
        }
        else if (rest < 0m)
        {
            lines.Add(new(cashAcct, -rest, 0m, Memo: "Unused LC margin returned"));
        }
    }

    /// <summary>The one confirmation wording for a rate that does not look like this deal's rate.</summary>
    internal static Error RateNeedsConfirming(decimal rate, decimal bookedRate) => Error.NeedsConfirmation(
        $"The rate {rate:#,##0.######} is more than {25m:0}% away from "
        + $"{bookedRate:#,##0.######}, the rate the bill was booked at. Check it for a typing mistake, then confirm.",
        new Dictionary<string, object?>
        {
            ["code"] = "fx_rate.confirm",
            ["rate"] = rate,
            ["bookedRate"] = bookedRate,
        });

    /// <summary>
    /// The account a letter of credit's margin is paid from, resolved by its code.
    /// </summary>
    internal static Task<Guid> LcMarginAccountAsync(IJournalService journal, CancellationToken ct) =>
        journal.EnsureAccountByCodeAsync("1280", "LC margin with bank", AccountType.Asset, NormalBalance.Debit, ControlAccountType.None, ct);

    /// <summary>
    /// Closes a foreign bill whose leftover is a rounding nothing in banking can settle.
    /// Posts it to the exchange account, the one place a difference this small belongs.
    /// </summary>
    public Task<Result<PurchaseSettledDto>> SettleForeignRoundingAsync(SettleForeignRounding input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, async token =>
        {
            // An empty reference is refused, so every request carries a real one.
            if (input.ClientRef == Guid.Empty)
            {
                return Error.Validation("Send a reference for this request.");
            }

            var purchase = await _db.Purchases.FirstOrDefaultAsync(p => p.Id == input.PurchaseId, token);
            if (purchase is null)
            {
                return Error.NotFound("Bill not found.");
            }

            // The supplier is locked before the bill's state is checked, so two settlements for
            // the same supplier run one after the other.
            await UnitOfWork.LockDocumentAsync(_db, "party", purchase.PartyId, token);

            if (purchase.Status is DocumentStatus.Draft or DocumentStatus.Cancelled || purchase.Currency is null)
            {
                return Error.Validation($"Bill {purchase.Number} is not an open foreign-currency bill.");
            }

            // Only a bill whose foreign balance is fully paid can have its taka leftover closed
            // this way.
            if (purchase.ForeignOpen > 0m)
            {
                return Error.Validation(
                    $"Bill {purchase.Number} still has {purchase.ForeignOpen:0.##} {purchase.Currency} to pay. Pay that instead.");
            }

            var residue = purchase.OpenDue;
            // The half-paisa threshold treats anything smaller as already settled.
            if (residue <= 0.0005m)
            {
                return Error.Validation($"Bill {purchase.Number} has nothing left open.");
            }

            // One taka. More than that is not rounding, and a one-off gain account would go on
            // absorbing it instead of anyone looking at why.
            if (residue > 1m)
            {
                return Error.Validation(
                    $"Bill {purchase.Number} has {residue:0.##} left open: that is more than rounding. Ask the accountant.");
            }

            var apId = await _journal.ResolveControlAccountAsync(ControlAccountType.AccountsPayable, token);
            var gain = await _journal.EnsureControlAccountAsync(
                ControlAccountType.ExchangeGain, "4980", "Exchange Gain", AccountType.Income, NormalBalance.Credit, token);

            // A debit to the payable and a credit to the gain, balanced to the paisa. The
            // payable is cleared exactly; the gain is whatever was left, by definition.
            var posted = await _journal.PostAsync(
                input.Date, JournalSource.Auto, AllocationTargetType.Purchase, purchase.Id,
                $"Rounding settled on {purchase.Number}",
                [
                    new(apId, residue, 0m, PartyId: purchase.PartyId, Memo: "Rounding left on the foreign bill"),
                    new(gain, 0m, residue, Memo: $"Exchange gain {purchase.Currency} (rounding)"),
                ],
                token);

            // If posting fails, the bill and the supplier are left untouched.
            if (posted.IsFailure)
            {
                return posted.Error;
            }

            // The bill, its status and the supplier's balance all move by the same residue as the
            // journal, inside the same transaction.
            purchase.PaidAmount += residue;
            purchase.RecomputeStatus();

            var party = await _db.Parties.FirstAsync(p => p.Id == purchase.PartyId, token);
            party.Balance += residue;

            // A concurrent change to the bill fails the save with this message instead of
            // overwriting it.
            var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, "The bill was changed by someone else just now. Nothing was saved; look again.", token);
            return saved.IsFailure
                ? saved.Error
                : Result.Success(new PurchaseSettledDto(purchase.Id, purchase.Number, residue, purchase.Status));
        }, ct);
}
