/*
 * Builds report queries limited to what the current login may see. ScopeBranchAsync reads branch
 * and van access once into instance fields, which StoreScope and BalancesInScope then use, so it
 * has to run before them. VoidsAround pairs reversal journal entries with the entries they reverse
 * to yield source document ids around a date window. Pending and Resolve attach document numbers
 * in two steps: placeholder links first, numbers after a lookup.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    private readonly AppDbContext _db;
    private readonly IBranchAccess _branchAccess;
    private readonly IUserDirectory _users;
    private Guid? _branch;
    private bool _homeNull;
    private Guid? _vanStore;
    private Guid? _vanBag;

    public const string DsrBalanceTaken = "DSR balance taken";
    public const string DsrBalanceGiven = "DSR balance given";

    public const string FxRoundingSettled = "Rounding settled";

    public ReportService(AppDbContext db, IBranchAccess branchAccess, IUserDirectory users)
    {
        _db = db;
        _branchAccess = branchAccess;
        _users = users;
    }

    private async Task ScopeBranchAsync(CancellationToken ct)
    {
        var access = await _branchAccess.GetAsync(ct);
        _vanStore = access.Van?.WarehouseId.GetValueOrDefault();
        _vanBag = access.Van?.CashAccountId.GetValueOrDefault();
        _branch = access.FilterBranchId;
        // True only when a filter branch is set and equals the default branch; with no filter
        // branch it is false.
        _homeNull = _branch is { } branch && branch == await _branchAccess.DefaultBranchIdAsync(ct);
    }

    // Store lines from one warehouse, or one store — or none at all when a
    // van login names any other.
    // Null means no warehouse restriction.
    private IQueryable<Guid>? StoreScope(Guid? warehouseId)
    {
        if (_vanStore is { } store)
        {
            // With van store A, a request for no warehouse or for A yields A; a request for B
            // yields the empty key instead of B.
            var only = warehouseId.HasValue && warehouseId.Value != store
                ? Guid.Empty
                : store;
            return _db.Warehouses.AsNoTracking().Where(w => w.Id == only).Select(w => w.Id);
        }
        return WarehouseRules.Scope(_db, _branch, warehouseId);
    }

    /// <summary>Stock balances within <see cref="StoreScope"/>: all of them where it sets no restriction.</summary>
    private IQueryable<Domain.Inventory.StockBalance> BalancesInScope(Guid? warehouseId)
    {
        var balances = _db.StockBalances.AsNoTracking();
        var stores = StoreScope(warehouseId);
        // A null scope returns every balance unfiltered; otherwise the scope query is used as a
        // subquery on WarehouseId.
        return stores == null ? balances : balances.Where(b => stores.Contains(b.WarehouseId));
    }

    /// <summary>
    /// The empty number is filled in later by Resolve.
    /// </summary>
    private static DocumentLink? Pending(Guid? id) =>
        id is { } value ? new DocumentLink(value, "") : null;

    /// <summary>
    /// A link whose id has no entry in the lookup becomes null rather than keeping its empty
    /// number; the with expression leaves the input link unchanged.
    /// </summary>
    private static DocumentLink? Resolve(DocumentLink? link, IReadOnlyDictionary<Guid, string> numbers) =>
        link is not null && numbers.TryGetValue(link.Id, out var number)
            ? link with { Number = number }
            : null;

    // Source documents of the given kind whose reversal is dated after the
    // window, and those whose reversal falls within it.
    private (IQueryable<Guid> FollowOnVoidIds, IQueryable<Guid> InWindowVoidIds) VoidsAround(
        AllocationTargetType kind, DateOnly lo, DateOnly hi)
    {
        // r is the reversal and s the entry it reverses; the nullable int casts let the enum kind
        // be compared with the nullable source type.
        var pairs = from r in _db.JournalEntries.AsNoTracking()
                    join s in _db.JournalEntries.AsNoTracking() on r.ReversesJournalEntryId equals (Guid?)s.Id
                    where r.IsReversal
                       && (int?)s.SourceDocumentType == (int?)kind
                       && s.SourceDocumentId != null
                    select new { Id = s.SourceDocumentId!.Value, r.Date };
        // Date is the reversal's own date.
        return (pairs.Where(v => v.Date > hi).Select(v => v.Id),
            pairs.Where(v => v.Date >= lo && v.Date <= hi).Select(v => v.Id));
    }

    // Line-discount totals per source document.
    private static async Task<Dictionary<Guid, decimal>> LineDiscountByDocAsync(
        IQueryable<DocAgg> q, CancellationToken ct)
    {
        // ToDictionary throws on a repeated Id, so the query must yield one row per document.
        return (await q.ToListAsync(ct)).ToDictionary(x => x.Id, x => x.Amount);
    }
}
