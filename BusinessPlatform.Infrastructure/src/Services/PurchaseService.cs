/*
 * Reads one purchase bill for display and sends create, update, cancel and correct requests into
 * transactions. GetAsync loads the bill and its lines without tracking and hides bills outside the
 * caller's branch. It then gathers the party, product, container, unit, variant, creator and
 * payment details, builds the DTO with ToDto, and adds the cancel, correction and change-window
 * fields on top. The write methods only pick the transaction wrapper and hand off to the core
 * methods, which share the fields set in the constructor.
 */
using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Capital;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Application.Tenancy;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>معادل سمت وب services/purchase.js.</summary>
public sealed partial class PurchaseService : IPurchaseService
{
    /// <summary>
    /// UnitOfWork receives this same context, so each core method's reads and writes run inside the
    /// transaction it opens.
    /// </summary>
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IInventoryService _inventory;
    private readonly IJournalService _journal;
    private readonly ISettingsService _settings;
    private readonly IUserDirectory _users;
    private readonly ICapitalService _capital;
    /// <summary>
    /// This is more than a guard: UpdateCoreAsync writes PostingBranchId on it, so it also carries
    /// state for the current call.
    /// </summary>
    private readonly IBranchAccess _branch;
    private readonly ICurrentUser _user;
    private readonly IUserPermissions _permissions;

    public PurchaseService(
        AppDbContext db,
        INumberingService numbering,
        IInventoryService inventory,
        IJournalService journal,
        ISettingsService settings,
        IUserDirectory users,
        IBranchAccess branch,
        ICurrentUser user,
        IUserPermissions permissions,
        ICapitalService capital)
    {
        _branch = branch;
        _user = user;
        _permissions = permissions;
        _db = db;
        _numbering = numbering;
        _inventory = inventory;
        _journal = journal;
        _settings = settings;
        _users = users;
        _capital = capital;
    }

    public async Task<Result<PurchaseDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var pur = await _db.Purchases.AsNoTracking().Include(p => p.Lines).FirstOrDefaultAsync(p => p.Id == id, ct);
        // A bill outside the caller's branch reads as missing, the same as an unknown id.
        if (pur is null || await _branch.GuardDocumentAsync(pur.BranchId, ct) is not null)
            return Error.NotFound("Purchase not found.");
        // The party is optional here. A missing row leaves the name, phone and address null in the
        // DTO instead of failing the read.
        var party = await _db.PartiesForDocuments.AsNoTracking().Where(p => p.Id == pur.PartyId)
            .Select(p => new { p.Name, p.Phone, p.AddressLine, p.City }).FirstOrDefaultAsync(ct);
        // Distinct keeps a product that appears on several lines down to one id in the lookup.
        var productIds = pur.Lines.Select(l => l.ProductId).Distinct().ToList();
        // Products since deleted still name their lines, so the soft-delete filter is bypassed and the business
        // repeated by hand.
        var products = await _db.Products.AsNoTracking().IgnoreQueryFilters()
            .Where(p => p.BusinessId == _db.CurrentBusinessId && productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Name, p.ContainerProductId }).ToListAsync(ct);
        var productNames = products.ToDictionary(p => p.Id, p => p.Name);
        // Only products that point to a container enter this map. For example, three lines with
        // one bottled product give a single entry.
        var containerByProduct = products.Where(p => p.ContainerProductId is not null)
            .ToDictionary(p => p.Id, p => p.ContainerProductId!.Value);
        // An empty map skips the container lookup entirely, and ToDto receives null rather than an
        // empty set.
        var containerNames = containerByProduct.Count == 0 ? null : await ContainerNamesAsync(containerByProduct, ct);
        // A creator without a display name falls back to an empty string, so the DTO never carries
        // null here.
        var creator = (await _users.GetDisplayNamesAsync(new[] { pur.CreatedByUserId }, ct))
            .GetValueOrDefault(pur.CreatedByUserId) ?? "";
        var units = await UnitSymbolLookup.LoadAsync(_db, pur.Lines.Select(l => l.UnitId), ct);
        var variantNames = await VariantLineNames.LoadAsync(_db, pur.Lines.Select(l => l.VariantId), ct);
        // What was paid on the bill, one row per live payment allocated to it.
        var payments = await (
                from pay in _db.Payments.AsNoTracking()
                from a in pay.Allocations
                join acc in _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters() on pay.FinancialAccountId equals acc.Id
                where a.TargetType == AllocationTargetType.Purchase && a.TargetDocumentId == id
                      && pay.Status != DocumentStatus.Cancelled
                select new SalesPaymentDto(acc.Name, pay.Method, a.AllocatedAmount, acc.Id))
            .ToListAsync(ct);
        // Query filters are off so that an account removed since the bill was saved still shows
        // its name. A bill with no extra-cost account gives null.
        var extraAccount = pur.ExtraCostAccountId is { } ea
            ? await _db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters().Where(a => a.Id == ea).Select(a => a.Name).FirstOrDefaultAsync(ct)
            : null;
        // The with-expression lays these read-only fields over the shared ToDto result. The create
        // and update replies don't set them.
        return Result.Success(ToDto(pur, party?.Name, productNames, creator, payments, units, containerNames, null, variantNames) with
        {
            CancelledAtUtc = pur.CancelledAtUtc,
            CorrectedAtUtc = pur.CorrectedAtUtc,
            Replaces = await LinkAsync(pur.ReplacesPurchaseId, ct),
            ReplacedBy = await LinkAsync(pur.ReplacedByPurchaseId, ct),
            Window = await ChangeWindow.StateAsync(_db, pur.Date, pur.CreatedAtUtc, ct),
            PartyPhone = party?.Phone,
            PartyAddress = BusinessPlatform.Application.Parties.PartyContact.Address(party?.AddressLine, party?.City),
            ExtraCostAccountId = pur.ExtraCostAccountId,
            ExtraCostAccountName = extraAccount,
        });
    }

    /// <summary>
    /// Creation goes through the race-retry wrapper, while update, cancel and correct each run in a
    /// single InTransactionAsync.
    /// </summary>
    public async Task<Result<PurchaseDto>> CreateAsync(CreatePurchase input, CancellationToken ct)
        => await UnitOfWork.InTransactionWithRaceRetryAsync(_db, token => CreateCoreAsync(input, token), ct);

    public Task<Result<PurchaseDto>> UpdateAsync(Guid id, UpdatePurchase input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => UpdateCoreAsync(id, input, token), ct);

    // ابطال/برگشت — منطق مشترک: CancelCoreAsync (معادل services/purchase.js).
    public Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => CancelCoreAsync(id, input, token), ct);

    /// <summary>«اصلاح فاکتور قبلی» — اصلاح مالی از مسیر ابطال + فاکتور جدید. فقط فاکتورهای
    /// ثبت‌شده/جزئی، و تنها تا «حداکثر زمان اصلاح فاکتور» که هشدار می‌دهد (proposal-fa-correction).</summary>
    public Task<Result<PurchaseDto>> CorrectAsync(Guid id, CorrectPurchase input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync(_db, token => ReEnterAsync(id, input, token), ct);

}
