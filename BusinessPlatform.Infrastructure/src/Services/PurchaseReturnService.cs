/*
 * Serves purchase returns through a partial class whose injected database context and services are
 * kept in fields shared with its other parts. GetAsync reads a return and its lines untracked,
 * checks branch scope, then looks up supplier contact, bill number, product and variant names,
 * unit symbols and refund account name to build one detail DTO. CancelAsync and CreateAsync run
 * their core methods inside a transaction and pass them the token the wrapper supplies; creation
 * also gets race retries, with 3 given as the limit.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Enums;
using PurchaseReturnEntity = BusinessPlatform.Domain.Purchases.PurchaseReturn;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Returns on the purchase side: listing, detail, creation (in a transaction retried on races)
/// and cancellation (in a transaction).</summary>
public sealed partial class PurchaseReturnService(
    AppDbContext db,
    INumberingService numbering,
    IInventoryService inventory,
    IJournalService journal,
    IBranchAccess branch,
    ISettingsService settings) : IPurchaseReturnService
{
    private readonly AppDbContext _db = db;
    private readonly IInventoryService _inventory = inventory;
    private readonly IJournalService _journal = journal;
    private readonly IBranchAccess _branch = branch;
    private readonly INumberingService _numbering = numbering;
    private readonly ISettingsService _settings = settings;

    public async Task<Result<PurchaseReturnDetailDto>> GetAsync(Guid id, CancellationToken ct)
    {
        // Lines are included because the line DTOs and every name and symbol lookup below walk
        // them.
        var r = await _db.PurchaseReturns.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
        // A missing id, or a return outside the caller's branch, gives a NotFound result, not an exception.
        if (r is null || await _branch.GuardDocumentAsync(r.BranchId, ct) is not null)
            return Error.NotFound("Purchase return not found.");
        var party = await _db.PartiesForDocuments.AsNoTracking().Where(p => p.Id == r.PartyId)
            .Select(p => new { p.Name, p.Phone, p.AddressLine, p.City }).FirstOrDefaultAsync(ct);
        var bill = r.PurchaseId is { } pid
            ? await _db.Purchases.AsNoTracking().Where(p => p.Id == pid).Select(p => p.Number).FirstOrDefaultAsync(ct)
            : null;
        var productIds = r.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Query filters are bypassed so products the filters would hide still get names, and the
        // business filter is applied by hand to stay within the current business.
        var names = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var variantNames = await VariantLineNames.LoadAsync(_db, r.Lines.Select(l => l.VariantId), ct);
        var symbols = await UnitSymbolLookup.LoadAsync(_db, r.Lines.Select(l => l.UnitId), ct);
        // This lookup also bypasses query filters, so an account the filters would hide still
        // shows its name.
        var refundName = r.RefundAccountId is { } acc
            ? await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters().Where(a => a.Id == acc).Select(a => a.Name).FirstOrDefaultAsync(ct)
            : null;
        // Lines follow their line numbers, and a missing product name or unit symbol falls back to
        // an empty string.
        var lines = r.Lines.OrderBy(l => l.LineNo).Select(l => new PurchaseReturnLineDto(l.ProductId,
            VariantLineNames.Compose(names.GetValueOrDefault(l.ProductId, ""), l.VariantId, variantNames), l.Qty, l.Rate, l.TaxAmount,
            l.LineTotal, symbols.GetValueOrDefault(l.UnitId, ""), l.ContainerQty, l.ContainerValue)).ToList();
        var cash = r.CashRefunded;
        // The part credited to the supplier is the grand total less the cash refunded, so a total
        // of 500 with 200 refunded gives 300; with no recorded cash figure it stays null.
        return Result.Success(new PurchaseReturnDetailDto(r.Id, r.Number, r.PartyId, party?.Name ?? "", r.Date, r.PurchaseId,
            bill, r.SubTotal, r.TaxTotal, r.GrandTotal, r.Notes, lines, r.CreatedAtUtc,
            lines.Sum(l => l.ContainerValue), lines.Sum(l => l.ContainerQty), cash,
            cash is { } paid ? r.GrandTotal - paid : null, refundName, r.Status)
        {
            PartyPhone = party?.Phone,
            PartyAddress = BusinessPlatform.Application.Parties.PartyContact.Address(party?.AddressLine, party?.City),
        });
    }

    public Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, input, token), ct);

    public Task<Result<PurchaseReturnDto>> CreateAsync(CreatePurchaseReturn input, CancellationToken ct) =>
        UnitOfWork.InTransactionWithRaceRetryAsync(_db, token => CreateCoreAsync(input, token), ct, 3);

}
