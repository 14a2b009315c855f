/*
 * Read-only queries for payments: financial accounts limited by the current user's drawer rules,
 * posted cheques by status with days until due, filtered payment lists, one payment's allocations,
 * and a party's open invoices or bills. Each query runs its filters in the database, then builds
 * DTOs in memory. Party names come from one dictionary of every party, and an unknown or null
 * party id gives a null name. In the projections, AccountName is always null.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Parties;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PaymentService : IPaymentService
{
    /// <summary>
    /// Loads every account sorted by name, then filters in memory by the drawer rules. For example,
    /// if the drawer is locked, Own is A and cash accounts A and B are not in Others, then B is
    /// hidden and A is returned with IsDefault true. An owner skips every filter.
    /// </summary>
    public async Task<IReadOnlyList<FinancialAccountDto>> GetFinancialAccountsAsync(CancellationToken ct)
    {
        var drawers = await PersonalizationResolver.DrawersAsync(dbContext, CurrentUser, ct);

        // IsDefault starts as null. It is only set to true or false later, when the user has an
        // Own drawer.
        var accounts = await dbContext.FinancialAccounts.OrderBy(a => a.Name)
            .Select(a => new FinancialAccountDto(a.Id, a.Name, a.BranchId, a.Type, a.Balance, a.AccountNo, a.Bank, a.Holder, a.Ownership, a.OpeningBalance, a.OpeningDate, null, a.IsActive))
            .ToListAsync(ct);

        // An officer never sees another officer's till; with a locked drawer the
        // only cash account left to them is their own.
        accounts = accounts.Where(a =>
                drawers.IsOwner
                || (!drawers.Others.Contains(a.Id)
                    && (!(drawers.Locked && a.Type == FinancialAccountType.Cash) || a.Id == drawers.Own)))
            .Select(a => drawers.Own is Guid own ? a with { IsDefault = a.Id == own } : a)
            .ToList();

        return accounts;
    }

    public async Task<IReadOnlyList<ChequeDto>> GetChequesAsync(ChequeStatus status, Guid? branchId, CancellationToken ct)
    {
        // Loads names for all parties, so lookups below need no join.
        var names = await dbContext.Parties.Select(u => new { u.Id, u.Name }).ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        var today = await localClock.TodayAsync(ct);
        // Only posted cheque payments count, whatever their direction.
        IQueryable<Payment> pq = dbContext.Payments.Where(p => p.PaymentMethod == PaymentMethod.Cheque && p.Status == DocumentStatus.Posted);
        if (branchId != null) pq = pq.Where(p => p.BranchId == branchId);
        pq = pq.Where(p => p.ChequeStatus == status);
        var rows = await pq.OrderBy(p => p.ChequeDate).Select(p => new
            { p.Id, p.Number, p.Direction, p.PartyId, p.FinancialAccountId, AccountName = (string?)null, p.Amount,
              p.Date, p.ChequeNo, p.ChequeBank, p.ChequeDate, p.ChequeSettledOn, p.Status, p.ChequeBounceCharge })
            .ToListAsync(ct);
        return rows.Select(r => {
            // A cheque with no date is dated by its payment date, so the day count below always
            // has a value.
            var d = r.ChequeDate ?? r.Date;
            // Days until due is the cheque date minus today. A cheque dated 10 days ahead gives
            // 10, and an overdue one gives a negative number.
            return new ChequeDto(r.Id, r.Number, r.Direction, r.PartyId,
                r.PartyId is Guid pid ? names.GetValueOrDefault(pid) : null, r.FinancialAccountId, r.AccountName, r.Amount,
                r.Date, r.ChequeNo ?? "", r.ChequeBank, d, status, r.ChequeSettledOn, d.DayNumber - today.DayNumber, r.Status, r.ChequeBounceCharge);
        }).ToList();
    }

    /// <summary>
    /// Every filter that is given is combined with AND. The from and to bounds both include their
    /// end dates.
    /// </summary>
    public async Task<IReadOnlyList<PaymentDto>> GetPaymentsAsync(CancellationToken ct, Guid? branchId = null,
        DateOnly? from = null, DateOnly? to = null, PaymentDirection? direction = null, string? search = null)
    {
        var names = await dbContext.Parties.Select(u => new { u.Id, u.Name }).ToDictionaryAsync(u => u.Id, u => u.Name, ct);
        // The links resolve ReplacesPaymentId and ReplacedByPaymentId into the linked payments'
        // references for the DTO.
        var links = await DocumentLinks.BuildAsync(dbContext, ct);
        IQueryable<Payment> q = dbContext.Payments;
        if (branchId is not null) q = q.Where(p => p.BranchId == branchId);
        if (from is not null) q = q.Where(p => p.Date >= from.Value);
        if (to is not null) q = q.Where(p => p.Date <= to.Value);
        if (direction is not null) q = q.Where(p => p.Direction == direction.Value);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // Matches the pattern case-insensitively against the number or the reference. A null
            // reference is compared as an empty string.
            var pat = dbContext.LikePattern(search);
            q = q.Where(p =>
                EF.Functions.ILike(p.Number, pat) || EF.Functions.ILike(p.Reference ?? "", pat));
        }
        var rows = await q
            .Select(p => new { p.Id, p.Number, p.Direction, p.PartyId,
                p.FinancialAccountId, AccountName = (string?)null, p.Method, p.Date, p.Amount, p.AllocatedAmount,
                p.Reference, p.CreatedAtUtc, p.Status, p.ReplacesPaymentId, p.ReplacedByPaymentId,
                p.ChequeNo, p.ChequeBank, p.ChequeDate, p.ChequeStatus })
            .ToListAsync(ct);
        return rows.Select(r => new PaymentDto(r.Id, r.Number, r.Direction, r.PartyId, r.FinancialAccountId,
            r.Method, r.Date, r.Amount, r.AllocatedAmount, r.Reference, r.CreatedAtUtc,
            r.PartyId is Guid pid ? names.GetValueOrDefault(pid) : null, r.AccountName, r.Status,
            links.Of(r.ReplacesPaymentId), links.Of(r.ReplacedByPaymentId),
            r.ChequeNo, r.ChequeBank, r.ChequeDate, r.ChequeStatus)).ToList();
    }

    /// <summary>
    /// Returns one DTO per allocation row and adds the target document's number where it can be
    /// found.
    /// </summary>
    public async Task<IReadOnlyList<PaymentAllocationDto>> GetPaymentAllocationsAsync(Guid paymentId, CancellationToken ct)
    {
        var links = await dbContext.PaymentAllocations.Where(a => a.PaymentId == paymentId)
            .Select(a => new { a.TargetType, a.TargetDocumentId, a.AllocatedAmount }).ToListAsync(ct);
        var invIds = links.Where(a => a.TargetType == AllocationTargetType.SalesInvoice).Select(a => a.TargetDocumentId).ToList();
        var purIds = links.Where(a => a.TargetType == AllocationTargetType.Purchase).Select(a => a.TargetDocumentId).ToList();
        var numbers = new Dictionary<Guid, string>();
        // Each lookup query runs only when there are ids of that type. Invoice and purchase
        // numbers share one dictionary keyed by document id.
        if (invIds.Count > 0) foreach (var kv in await dbContext.SalesInvoices.Where(i => invIds.Contains(i.Id)).Select(i => new { i.Id, i.Number }).ToListAsync(ct)) numbers[kv.Id] = kv.Number;
        if (purIds.Count > 0) foreach (var kv in await dbContext.Purchases.Where(p => purIds.Contains(p.Id)).Select(p => new { p.Id, p.Number }).ToListAsync(ct)) numbers[kv.Id] = kv.Number;
        // A target whose number was not found, or whose type is neither invoice nor purchase, gets
        // an empty number.
        return links.Select(a => new PaymentAllocationDto(a.TargetType, a.TargetDocumentId, numbers.GetValueOrDefault(a.TargetDocumentId, ""), a.AllocatedAmount)).ToList();
    }

    public async Task<IReadOnlyList<OutstandingDocumentDto>> GetOutstandingDocumentsAsync(
        PaymentDirection direction, Guid partyId, CancellationToken ct)
    {
        // Balances are read for this one party only. Its open invoices and bills are taken from
        // that result.
        var balances = await PartyBalanceReader.BalancesAsync(dbContext, [partyId], ct);
        var balance = balances.GetValueOrDefault(partyId);
        // Sales: draft proformas can't be settled — they aren't invoices yet.
        if (direction == PaymentDirection.In)
            return balance.ArInvoiceNos
                .Where(x => x.CreditRemaining > 0 && (x.Stage == null || x.Stage == SalesDocumentStage.Invoice))
                .Select(x => new OutstandingDocumentDto(x.InvoiceId, x.InvoiceNo, "SalesInvoice", x.InvoiceDate, x.CreditRemaining)).ToList();

        // Any direction other than In is treated as paying purchases. Only bills with a positive
        // amount still owed are listed.
        return balance.ApBills
            .Where(x => x.CreditRemaining > 0)
            .Select(x => new OutstandingDocumentDto(x.PurchaseId, x.PurchaseNo, "Purchase", x.PurchaseDate, x.CreditRemaining)).ToList();
    }
}
