/*
 * Builds the read models for a payment and the list of a party's open documents. DtoAsync projects
 * one payment's columns and resolves its replaces and replaced-by links through LinkAsync.
 * GetAsync loads the payment with its allocations, applies the branch guard and the van
 * restriction, then gathers the party, the account name, the settled documents' numbers, the
 * change window and user names into one detail object. OpenDocumentsAsync reads unsettled sales
 * invoices for money in, or purchases otherwise, for one party, ordered by date and then number.
 */
using System.Linq.Expressions;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Capital;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>
    /// Loads one payment by id and resolves the payments it replaced and was replaced by.
    /// </summary>
    private async Task<Result<PaymentDto>> DtoAsync(Guid id, CancellationToken ct)
    {
        // Only the listed columns are read, untracked. A missing id is a not-found Result, as in
        // the other lookups here.
        var projected = await _db.Payments.AsNoTracking().Where(x => x.Id == id)
            .Select(x => new
            {
                x.Id, x.Number, x.Direction, x.PartyId, x.FinancialAccountId, x.Method, x.Date, x.Amount,
                x.AllocatedAmount, x.Reference, x.Status, x.ChequeNo, x.ChequeBank, x.ChequeDate,
                x.ChequeStatus, x.ReplacesPaymentId, x.ReplacedByPaymentId
            }).FirstOrDefaultAsync(ct);
        if (projected is null) return Error.NotFound("Payment not found.");
        // Both replacement links are resolved in one call. Either id may be null when the payment
        // has no such link.
        return Result.Success(new PaymentDto(
            projected.Id, projected.Number, projected.Direction, projected.PartyId, projected.FinancialAccountId,
            projected.Method, projected.Date, projected.Amount, projected.AllocatedAmount, projected.Reference,
            null, null, null,
            projected.Status, await LinkAsync(projected.ReplacesPaymentId, ct), await LinkAsync(projected.ReplacedByPaymentId, ct),
            projected.ChequeNo, projected.ChequeBank, projected.ChequeDate, projected.ChequeStatus));
    }

    /// <summary>
    /// One payment with what it settled, its cheque, its corrections and who touched it.
    /// </summary>
    public async Task<Result<PaymentDetailDto>> GetAsync(Guid id, CancellationToken ct)
    {
        // Allocations are loaded with the payment, so the settled documents can be listed without
        // a second payment query.
        var p = await _db.Payments.AsNoTracking().Include(x => x.Allocations).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return Error.NotFound("Payment not found.");
        // A denied branch returns the guard's own error. The van check that follows answers with
        // not-found, the same reply a missing id gets.
        if (await _branch.GuardDocumentAsync(p.BranchId, ct) is { } denied) return denied;
        // A van seller sees only the van's cash bag, as in the list.
        if ((await _branch.GetAsync(ct)).Van is { } van && p.FinancialAccountId != van.CashAccountId) return Error.NotFound("Payment not found.");

        // Party details are read only when the payment has a party. A transfer or adjustment
        // leaves name, phone and address null.
        var party = p.PartyId is { } pid
            ? await _db.Parties.AsNoTracking().Where(x => x.Id == pid).Select(x => new { x.Name, x.Phone, x.AddressLine }).FirstOrDefaultAsync(ct)
            : null;
        // An account that can't be found gives an empty name instead of failing the whole detail.
        var account = await _db.FinancialAccounts.AsNoTracking().Where(a => a.Id == p.FinancialAccountId)
            .Select(a => a.Name).FirstOrDefaultAsync(ct) ?? "";

        // Each allocation shows the number of the document it settled; one that can't be found
        // shows an empty number.
        var docIds = p.Allocations.Select(a => a.TargetDocumentId).ToList();
        // An allocation's target may sit in any of four document tables, so each table fills the
        // same dictionary by id. An id found in a later table overwrites an earlier entry.
        var numbers = new Dictionary<Guid, string>();
        foreach (var kv in await _db.SalesInvoices.AsNoTracking().Where(i => docIds.Contains(i.Id)).Select(i => new { i.Id, i.Number }).ToListAsync(ct)) numbers[kv.Id] = kv.Number;
        foreach (var kv in await _db.Purchases.AsNoTracking().Where(i => docIds.Contains(i.Id)).Select(i => new { i.Id, i.Number }).ToListAsync(ct)) numbers[kv.Id] = kv.Number;
        foreach (var kv in await _db.SalesReturns.AsNoTracking().Where(i => docIds.Contains(i.Id)).Select(i => new { i.Id, i.Number }).ToListAsync(ct)) numbers[kv.Id] = kv.Number;
        foreach (var kv in await _db.PurchaseReturns.AsNoTracking().Where(i => docIds.Contains(i.Id)).Select(i => new { i.Id, i.Number }).ToListAsync(ct)) numbers[kv.Id] = kv.Number;
        var allocations = p.Allocations
            .Select(a => new PaymentAllocationDto(a.TargetType, a.TargetDocumentId, numbers.GetValueOrDefault(a.TargetDocumentId, ""), a.AllocatedAmount))
            .ToList();

        // The origin's number is looked up only when the payment was raised from another document.
        // The awaited lookups in the initializer below run one after another.
        return new PaymentDetailDto(p.Id, p.Number, p.Direction, p.PartyId, party?.Name, p.FinancialAccountId, account,
            p.Method, p.Date, p.Amount, p.AllocatedAmount, p.Reference, p.Note, allocations, p.CreatedAtUtc, p.Status,
            p.OriginDocumentId is { } origin ? await OriginNumberAsync(origin, ct) : null)
        {
            // The window is worked out from the payment's date and creation time, the same two
            // inputs ChangeWindow.CheckAsync takes when a payment is corrected.
            Window = await ChangeWindow.StateAsync(_db, p.Date, p.CreatedAtUtc, ct),
            PartyPhone = party?.Phone,
            PartyAddress = party?.AddressLine,
            CancelledByName = await NameAsync(p.CancelledByUserId, ct),
            CancelledAtUtc = p.CancelledAtUtc,
            CorrectedAtUtc = p.CorrectedAtUtc,
            MoneyEdit = await GetMoneyMovementEditAsync(p, ct),
            CreatedByName = await NameAsync(p.CreatedByUserId, ct),
            ChequeNo = p.ChequeNo,
            ChequeBank = p.ChequeBank,
            ChequeDate = p.ChequeDate,
            ChequeStatus = p.ChequeStatus,
            ChequeSettledOn = p.ChequeSettledOn,
            ChequeBounceCharge = p.ChequeBounceCharge,
            ChequeBouncedByName = await NameAsync(p.ChequeBouncedByUserId, ct),
            ChequeBouncedAtUtc = p.ChequeBouncedAtUtc,
            Replaces = await LinkAsync(p.ReplacesPaymentId, ct),
            ReplacedBy = await LinkAsync(p.ReplacedByPaymentId, ct),
            ForeignCurrency = p.ForeignCurrency,
            ForeignAmount = p.ForeignAmount,
            ExchangeRate = p.ExchangeRate,
            FxDifference = p.FxDifference,
        };
    }

    /// <summary>
    /// The party's documents still owed in this direction, oldest first: invoices for money in,
    /// bills for money out. Draft and cancelled documents are left out.
    /// </summary>
    public async Task<IReadOnlyList<OpenDocumentDto>> OpenDocumentsAsync(Guid partyId, PaymentDirection direction, CancellationToken ct)
    {
        // Only PaymentDirection.In reads sales invoices; any other direction reads purchases.
        if (direction == PaymentDirection.In)
        {
            // The open amount is the grand total minus paid, rewards redeemed and returns settled,
            // kept only when it exceeds 0.005. Example: 1000 - 600 - 50 - 350 = 0 is left out,
            // while 1000 - 600 - 0 - 0 = 400 is listed with Open 400.
            var invoices = await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.PartyId == partyId && i.Status != DocumentStatus.Cancelled && i.Status != DocumentStatus.Draft
                    && i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled > 0.005m)
                .OrderBy(i => i.Date).ThenBy(i => i.Number)
                .Select(i => new { i.Id, i.Number, i.Date, i.DueDate, i.GrandTotal, i.PaidAmount, Open = i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled })
                .ToListAsync(ct);
            return invoices.Select(i => new OpenDocumentDto(i.Id, AllocationTargetType.SalesInvoice, i.Number, i.Date, i.DueDate,
                i.GrandTotal, i.PaidAmount, i.Open)).ToList();
        }

        // Bills subtract only paid and returns settled, because no reward term applies. Whole
        // entities are loaded so OpenDue and ForeignOpen can be read from each one after the
        // query.
        var bills = await _db.Purchases.AsNoTracking()
            .Where(b => b.PartyId == partyId && b.Status != DocumentStatus.Cancelled && b.Status != DocumentStatus.Draft
                && b.GrandTotal - b.PaidAmount - b.ReturnSettled > 0.005m)
            .OrderBy(b => b.Date).ThenBy(b => b.Number)
            .ToListAsync(ct);
        // The foreign open amount is passed only when the bill has a currency; a bill without one
        // gets null.
        return bills.Select(b => new OpenDocumentDto(b.Id, AllocationTargetType.Purchase, b.Number, b.Date, b.DueDate,
            b.GrandTotal, b.PaidAmount, b.OpenDue, b.Currency, b.ExchangeRate, b.Currency is null ? null : b.ForeignOpen)).ToList();
    }
}
