using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Business 262 (absorbs 263) — the orchestrator. Every rule underneath already exists:
/// <see cref="SalesReturnService"/> accounts the goods coming back,
/// <see cref="SalesService"/> accounts the goods going out, and a resolved balance goes through
/// <see cref="IPaymentService"/>, so the till and the ledger are each moved once.
/// </summary>
public sealed class SalesExchangeService : ISalesExchangeService
{
    private const string Operation = "sales.exchange";

    private readonly AppDbContext _db;
    private readonly ISalesService _sales;
    private readonly ISalesReturnService _returns;
    private readonly IPaymentService _payments;

    public SalesExchangeService(AppDbContext db, ISalesService sales, ISalesReturnService returns,
        IPaymentService payments)
    {
        _db = db;
        _sales = sales;
        _returns = returns;
        _payments = payments;
    }

    public Task<Result<ExchangeResultDto>> ExchangeAsync(Guid invoiceId, ExchangeInput input,
        CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync(_db, token =>
                Idempotency.IdempotentAsync(_db, input?.ClientRef, Operation,
                    t => ExchangeCoreAsync(invoiceId, input, t), token),
            ct, 3);

    /// <summary>Business 293 — the exchange computed and thrown away, on the same validator the commit runs.</summary>
    public async Task<Result<ExchangeResultDto>> PreviewAsync(Guid invoiceId, ExchangeInput input,
        CancellationToken ct)
    {
        if (input is null) return Error.Validation("Nothing to preview.");
        // A fresh reference gives the throwaway pass its own idempotency path, so a preview never
        // replays some earlier exchange's figures back at the operator.
        var probe = input with { ClientRef = Guid.NewGuid(), ExpectedNet = null };

        Result<ExchangeResultDto>? captured = null;
        Error refusedToCommit = Error.Conflict("Preview only: nothing was saved.");
        Result<ExchangeResultDto> refused;
        try
        {
            refused = await UnitOfWork.InTransactionAsync(_db, async token =>
            {
                captured = await ExchangeCoreAsync(invoiceId, probe, token);
                // Returning an error here is what keeps the preview from committing: the
                // transaction only saves on success.
                return captured.IsSuccess ? refusedToCommit : captured;
            }, ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // The tracked entities from the aborted pass would otherwise leak into the next
            // operation on this same context.
            _db.ChangeTracker.Clear();
            return Error.Conflict("Something changed while the figures were being worked out. Try again.");
        }
        // The preview returns a Conflict from inside the transaction so the unit of work rolls
        // back; a successful core pass is then reported through the captured figures, while a
        // failed one reports its own error.
        return captured != null && captured.IsSuccess ? captured : refused;
    }

    /// <summary>
    /// <para>Business 262 (absorbs 263) — the exchange, undone as one.</para>
    /// <para>Two documents were made in one breath (the return and the new sale), and nothing of
    /// the old bill had to move: its lines are never edited and its number never changes. So
    /// cancelling erases (a) the payments the exchange spawned first, then (b) the new sale, and
    /// (c) the return last.</para>
    /// </summary>
    public Task<Result> CancelExchangeAsync(Guid newSaleId, CancelDocument? input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db,
            token => CancelExchangeCoreAsync(newSaleId, input ?? new CancelDocument(null), token), ct);

    private async Task<Result> CancelExchangeCoreAsync(Guid newSaleId, CancelDocument input, CancellationToken token)
    {
        // The return the exchange made points back at its sale, and says so permanently — the
        // breadcrumb the day books lean on is the same pointer.
        var retId = await _db.SalesReturns.AsNoTracking()
            .Where(r => r.ExchangeInvoiceId == newSaleId).Select(r => r.Id)
            .FirstOrDefaultAsync(token);
        // An all-zero id is what FirstOrDefaultAsync gives when no return points at this sale.
        if (retId == Guid.Empty)
            return Result.Failure(Error.NotFound("This bill is not the new half of an exchange."));

        // Inside the services' own cause scope: the reversal is made BECAUSE the document is,
        // so the spawn-first rule stands down here and cannot wall off its own exchange.
        using var _ = ExchangeCancelScope.Begin();

        var invoiceNumber = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Id == newSaleId).Select(i => i.Number)
            .FirstOrDefaultAsync(token);
        // Spawned payments are found only by this note, so it must match the "Exchange " + number
        // note written during the exchange; a renamed prefix would leave payments uncancelled.
        var note = "Exchange " + invoiceNumber;

        // (a) the money the exchange moved on its own goes first, while the invoice still
        // carries the allocations.
        var spawnIds = await _db.Payments.AsNoTracking()
            .Where(p => p.Note == note && p.Status != DocumentStatus.Cancelled)
            .Select(p => p.Id).ToListAsync(token);
        foreach (var spawnId in spawnIds)
        {
            // The first failure stops the cancel, and the surrounding transaction discards any
            // payments already cancelled.
            var erased = await _payments.CancelAsync(spawnId, input, token);
            if (erased.IsFailure) return erased;
        }

        // (b) the new sale takes back the stock it took out.
        var invoice = await _sales.CancelAsync(newSaleId, input, token);
        if (invoice.IsFailure) return invoice;

        // (c) the return gives up the stock it brought back.
        return await _returns.CancelAsync(retId, input, token);
    }

    private async Task<Result<ExchangeResultDto>> ExchangeCoreAsync(Guid invoiceId, ExchangeInput input,
        CancellationToken ct)
    {
        // The reference is reused by the return, the sale and any payments, so all of them replay
        // together on a retry.
        if (input.ClientRef == Guid.Empty)
            return Error.Validation("An exchange needs its own reference, so a retry can never post it twice.");
        if (input.ReturnLines is not { Count: > 0 }) return Error.Validation("Choose the goods coming back.");
        if (input.NewLines is not { Count: > 0 }) return Error.Validation("Choose the goods going out.");
        // Returned lines must have ContainerQty of exactly zero; any other value is refused with
        // the quantity message.
        if (input.ReturnLines.Any(l => l.Qty <= 0 || l.ContainerQty != 0))
            return Error.Validation("Each returned line needs a quantity above zero.");
        if (input.NewLines.Any(l => l.Qty <= 0)) return Error.Validation("Each new line needs a quantity above zero.");

        // ── the bill being exchanged against ─────────────────────────────────
        var bill = await _db.SalesInvoices.AsNoTracking().Where(i => i.Id == invoiceId)
            .Select(i => new { i.Number, i.Status, i.PartyId, i.WarehouseId, i.Date }).FirstOrDefaultAsync(ct);
        if (bill is null) return Error.NotFound("Invoice not found.");
        if (bill.Status == DocumentStatus.Cancelled)
            return Error.Conflict($"Invoice {bill.Number} is cancelled, so nothing can be exchanged against it.");
        if (bill.Status == DocumentStatus.Draft)
            return Error.Validation("A draft isn't posted yet.");

        var isWalkIn = await _db.Parties.AsNoTracking().Where(p => p.Id == bill.PartyId)
            .Select(p => p.IsSystemWalkIn).FirstOrDefaultAsync(ct);
        if (isWalkIn && input.Settlement == ExchangeSettlement.Account)
            return Error.Validation("A walk-in customer keeps no account, so the difference has to be settled in money.");
        // A walk-in always settles in money, so it needs an account even when Settlement is not
        // Money.
        if ((isWalkIn || input.Settlement == ExchangeSettlement.Money)
            && input.AccountId == null)
            return Error.Validation("Choose the cash or bank account the money goes through.");

        var date = input.Date ?? (await BusinessClock.TodayAsync(_db, ct)).Date;
        var party = bill.PartyId;
        var warehouse = input.WarehouseId ?? bill.WarehouseId;

        // ── 1. the goods coming back: its own rules, in its own class ───────
        var returnInput = new CreateSalesReturn(
            party, warehouse, invoiceId, date,
            input.ReturnLines,
            RefundAccountId: isWalkIn ? input.AccountId : null,
            Notes: input.Notes,
            ClientRef: input.ClientRef);

        // ── 2. the goods going out, against the goods coming back ────────────
        var saleInput = new CreateSalesInvoice(
            isWalkIn ? null : bill.PartyId,
            input.WarehouseId ?? bill.WarehouseId,
            date,
            isWalkIn ? SaleType.Cash : SaleType.Credit,
            input.NewLines,
            null, 0m, 0m, input.Notes, null, input.TaxRate, null, null, null, 0m, 0m, null, 0m,
            isWalkIn,
            PayInFullAccountId: isWalkIn ? input.AccountId : null,
            PayInFullMethod: input.Method,
            ClientRef: input.ClientRef,
            CounterId: input.CounterId,
            ConfirmOverCreditLimit: input.ConfirmOverCreditLimit);
        saleInput = saleInput with { ExchangeOfInvoiceId = invoiceId, ClampCredit = true };
        // ClampCredit is set on the sale so that applied credit is limited by the sale itself.

        SalesReturnDto ret;
        Guid saleId; string saleNumber;
        if (isWalkIn)
        {
            // A walk-in pays or takes back in one breath: the sale takes its money and the
            // return hands its money back, each through the chosen account.
            var created = await _sales.CreateAsync(saleInput, ct);
            if (created.IsFailure) return created.Error;
            saleId = created.Value.Id; saleNumber = created.Value.Number;

            var createdReturn = await _returns.CreateAsync(returnInput, ct);
            if (createdReturn.IsFailure) return createdReturn.Error;
            ret = createdReturn.Value;
        }
        else
        {
            // The return first, so the sale's own credit is applied against what the
            // customer's account will actually have.
            var createdReturn = await _returns.CreateAsync(returnInput, ct);
            if (createdReturn.IsFailure) return createdReturn.Error;
            ret = createdReturn.Value;
            // CreditApplied is only known once the return exists, so the record is rebuilt with it
            // before the sale is created.
            saleInput = saleInput with { CreditApplied = ret.CustomerCredit ?? 0m };
            var created = await _sales.CreateAsync(saleInput, ct);
            if (created.IsFailure) return created.Error;
            saleId = created.Value.Id; saleNumber = created.Value.Number;
        }

        // ── 3. settle the balance — through the payment door, exactly once ──
        var newSale = await _db.SalesInvoices.FirstAsync(i => i.Id == saleId, ct);

        var cashPaid = 0m;
        var refund = 0m;
        var dueLeft = 0m;
        var creditLeft = 0m;

        if (isWalkIn)
        {
            // The sale and the return settled their own money; the figures are read back from them.
            cashPaid = newSale.PaidAmount;
            refund = ret.CashRefunded ?? 0m;
        }
        else
        {
            // What the new sale still leaves open is either collected now or left on the account.
            var due = Math.Max(0m, newSale.OpenDue);
            // Amounts at half a cent or below count as settled, which absorbs rounding in the
            // totals.
            if (due > 0.005m)
            {
                if (input.Settlement == ExchangeSettlement.Money)
                {
                    var collected = await _payments.CreateAsync(new CreatePayment(
                        PaymentDirection.In, input.AccountId!.Value, input.Method, date, due,
                        bill.PartyId, null, "Exchange " + saleNumber,
                        [new PaymentAllocationInput(AllocationTargetType.SalesInvoice, saleId, due)],
                        ClientRef: input.ClientRef), ct);
                    if (collected.IsFailure) return collected.Error;
                    // The collected payment is allocated to the new sale, so its open due is
                    // cleared through the payment service rather than by editing the invoice.
                    cashPaid = due;
                }
                else
                    dueLeft = due;
            }

            // Credit beyond the new sale is paid out or kept, but never more than the account owes the customer.
            var owed = Math.Max(0m, (ret.CustomerCredit ?? 0m) - newSale.GrandTotal);
            if (owed > 0.005m)
            {
                var balance = await _db.Parties.AsNoTracking()
                    .Where(p => p.Id == bill.PartyId).Select(p => p.Balance).FirstAsync(ct);
                // A negative balance means the business owes the customer; only that part can be
                // refunded or kept as credit.
                owed = Math.Min(owed, Math.Max(0m, -balance));
            }
            if (owed > 0.005m)
            {
                if (input.Settlement == ExchangeSettlement.Money)
                {
                    // The payout carries no allocation because it settles account credit, not a
                    // specific invoice.
                    var paidOut = await _payments.CreateAsync(new CreatePayment(
                        PaymentDirection.Out, input.AccountId!.Value, input.Method, date, owed,
                        bill.PartyId, null, "Exchange " + saleNumber,
                        ClientRef: input.ClientRef), ct);
                    if (paidOut.IsFailure) return paidOut.Error;
                    refund = owed;
                }
                else
                    creditLeft = owed;
            }
        }

        // The day's book reads the Business 212 marker, so the exchange must stand in it
        // as itself and never be counted twice.
        var validateRet = await _db.SalesReturns.Where(r => r.Id == ret.Id).FirstAsync(ct);
        // The change is only tracked here and is written by the guarded save below.
        validateRet.ExchangeInvoiceId = saleId;

        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "The exchange was changed by someone else while it was being recorded. Nothing was saved; try again.",
            ct);
        if (saved.IsFailure) return saved.Error;

        var result = new ExchangeResultDto(
            ret.Id, ret.Number, saleId, saleNumber,
            ret.GrandTotal, newSale.GrandTotal,
            cashPaid, refund, dueLeft, creditLeft);

        // Business 293 — the figures must match the ones the confirmation was put up with. A change
        // after that point is refused on purpose, and the commit rolls back.
        var net = result.Net;
        // The shown figure is rounded to two places and allowed 0.004 of slack, so 12.345 shown
        // against a net of 12.35 passes.
        if (input.ExpectedNet is decimal shown &&
            Math.Abs(Math.Round(shown, 2) - net) > 0.004m)
        {
            // Returning an error after saving still rolls everything back, because the whole core
            // runs inside the transaction.
            return Error.Conflict($"The amount changed: it is now {net:0.##} ({(net >= 0 ? "to collect" : "to give back")}), not {shown:0.##}. Check the figures and confirm again.");
        }

        return Result.Success(result);
    }
}
