/*
 * Works out, once per request and per instance, which branch, cash drawers and van a signed-in
 * user may act through, and turns warehouse and account ids into the branch a posting is booked
 * to. GetAsync builds and caches an access record from the business owner check, the member row,
 * branch count, the optional header and the drawer settings. Every guard and resolver reads that
 * record. The resolvers also cache warehouse and account lookups in per-instance dictionaries.
 * ResolvePostingWarehouseAsync and PostThroughAccountAsync write the chosen branch into the
 * injected posting state, so other holders of that state see it.
 */
using System.Text.Json;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using AccessInfo = BusinessPlatform.Application.Branches.BranchAccess;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class BranchAccess(
    AppDbContext db,
    ICurrentUser user,
    IHttpContextAccessor http,
    BranchPostingState posting) : IBranchAccess
{
    public const string HeaderName = "X-Branch-Id";

    /// <summary>
    /// Reads and writes the shared posting state rather than a field, so a value set here is seen
    /// by every holder of the same state object.
    /// </summary>
    public Guid? PostingBranchId
    {
        get => posting.BranchId;
        set => posting.BranchId = value;
    }

    /// <summary>
    /// Cached result of GetAsync; UseScopeAsync replaces it with a copy whose filter branch
    /// differs.
    /// </summary>
    private AccessInfo? _access;
    /// <summary>
    /// Cached default branch id; once set, including to Guid.Empty, it is not looked up again.
    /// </summary>
    private Guid? _default;

    public async Task<AccessInfo> GetAsync(CancellationToken ct)
    {
        // The cache means settings, membership and the header are read only on the first call for
        // this instance.
        if (_access is not null) return _access;

        Guid? pin = null;
        VanSeller? van = null;
        CashDrawers? drawers = null;
        if (user.IsAuthenticated)
        {
            var businessId = db.CurrentBusinessId;
            // IgnoreQueryFilters makes the owner check look at the business row directly, matched
            // only by id and owner.
            var isOwner = await db.Businesses.AsNoTracking().IgnoreQueryFilters()
                .AnyAsync(b => b.Id == businessId && b.OwnerUserId == user.UserId, ct);

            // Owners keep the full cash drawer list.
            drawers = await DrawersFor(db, user.UserId, isOwner, ct);

            // Owners get no member lookup, so they stay unpinned and never become van sellers.
            var access = isOwner
                ? null
                : await db.BusinessMembers.AsNoTracking()
                    .Where(m => m.AegisUserId == user.UserId && m.IsActive)
                    .Select(m => new { m.BranchId, m.RoleName })
                    .FirstOrDefaultAsync(ct);
            if (access is not null)
            {
                pin = await EffectivePinAsync(db, access.BranchId, ct);
                // Only the SalesRep role, compared case-insensitively, gets a van lookup; other
                // roles keep van null.
                if (string.Equals(access.RoleName, "SalesRep", StringComparison.OrdinalIgnoreCase))
                    van = await VanSellerFor(db, user.UserId, ct);
            }
        }

        var filter = pin;
        Guid picked = Guid.Empty;
        // The header is honoured only when there is no pin and it parses as a Guid; a pinned
        // member's header is ignored.
        var header = pin is null
            && Guid.TryParse(http.HttpContext?.Request.Headers[HeaderName].ToString(), out picked);
        // The header branch must exist as a branch row; otherwise the filter stays null and
        // callers fall back to the default branch.
        if (header && await db.Branches.AsNoTracking().AnyAsync(b => b.Id == picked, ct)) filter = picked;

        // Van sellers get no drawer rules; their cash is held to the van's bag in ForAccountAsync
        // and MayOpenDrawer instead.
        return _access = new AccessInfo(pin, filter, van, van is null ? drawers : null);
    }

    public async Task UseScopeAsync(Guid? branchId, CancellationToken ct)
    {
        var access = await GetAsync(ct);
        // A pin always overrides the requested scope, so a pinned member cannot widen the filter
        // here.
        _access = access with { FilterBranchId = access.PinnedBranchId ?? branchId };
    }

    /// <summary>With two or more active branches, a member is pinned to their own
    /// branch, or to the default one when theirs is not among them. A
    /// single-branch business pins nobody.</summary>
    public static async Task<Guid?> EffectivePinAsync(AppDbContext db, Guid? memberBranchId, CancellationToken ct)
    {
        // The default branch sorts first, then the oldest, so branches[0] is the fallback pin.
        // Example: active [A default, B], member branch C inactive → A; member branch B → B.
        var branches = await db.Branches.AsNoTracking()
            .Where(b => b.IsActive)
            .OrderByDescending(b => b.IsDefault)
            .ThenBy(b => b.CreatedAtUtc)
            .Select(b => b.Id)
            .ToListAsync(ct);
        if (branches.Count < 2) return null;
        return memberBranchId is { } mine && branches.Contains(mine) ? mine : branches[0];
    }

    /// <summary>Setting key splitting the cash purse per person.</summary>
    public const string PerUserDrawersKey = "cash.perUserDrawers";
    /// <summary>
    /// Holds a JSON object of user id to drawer account id, read by ParseUserDrawers.
    /// </summary>
    public const string UserDrawersKey = "cash.userDrawers";
    /// <summary>
    /// Any value other than "false" (any case), or no row at all, lets the van seller see all
    /// customers.
    /// </summary>
    public const string SrSeesAllCustomersKey = "sales.srSeesAllCustomers";


    /// <summary>Parses the UserDrawers JSON → userId → cash drawer account.</summary>
    public static Dictionary<Guid, Guid> ParseUserDrawers(string? json)
    {
        var result = new Dictionary<Guid, Guid>();
        if (string.IsNullOrWhiteSpace(json)) return result;
        // Deserialization finishes before the loop, so malformed JSON throws before anything is
        // added and the map comes back empty.
        try
        {
            // Pairs whose key or value does not parse as a Guid are skipped; a later duplicate
            // user overwrites an earlier one.
            foreach (var (key, value) in
                     JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new())
                if (Guid.TryParse(key, out var u) && Guid.TryParse(value, out var a)) result[u] = a;
        }
        catch (JsonException) { }
        return result;
    }

    /// <summary>May this reach take money into this drawer? A van seller may
    /// only use their van's cash bag; everyone else is held to the drawer
    /// rules of <see cref="DrawerRefusal"/>.</summary>
    public static bool MayOpenDrawer(AccessInfo reach, Guid accountId, FinancialAccountType type)
    {
        if (reach.Van is not { } van) return DrawerRefusal(reach, accountId, type) is null;
        // A van seller with no cash bag matches nothing, so every drawer is refused.
        return accountId == van.CashAccountId;
    }

    public static async Task<CashDrawers?> DrawersFor(
        AppDbContext db, Guid userId, bool isOwner, CancellationToken ct)
    {
        var rows = await db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == PerUserDrawersKey || s.Key == UserDrawersKey)
            .Select(s => new { s.Key, s.Value })
            .ToListAsync(ct);
        // Unless the per-user setting is "true" (any case), there are no drawer rules and every
        // guard passes.
        if (!string.Equals(rows.FirstOrDefault(r => r.Key == PerUserDrawersKey)?.Value, "true",
                StringComparison.OrdinalIgnoreCase)) return null;
        var map = ParseUserDrawers(rows.FirstOrDefault(r => r.Key == UserDrawersKey)?.Value);
        var own = map.TryGetValue(userId, out var v) ? v : (Guid?)null;
        // Others holds every other user's drawer except one shared with this user. Example:
        // {u1:d1, u2:d2, u3:d1} for u1 gives own d1 and others {d2}.
        var others = map.Where(kv => kv.Key != userId && (own is null || kv.Value != own))
            .Select(kv => kv.Value).ToHashSet();
        return new CashDrawers(own, isOwner, others);
    }


    public static Error? DrawerRefusal(AccessInfo access, Guid accountId, FinancialAccountType type)
    {
        var drawers = access.Drawers;
        // No rules, an owner, or the caller's own drawer are allowed before anything else is
        // checked.
        if (drawers is null || drawers.IsOwner || accountId == drawers.Own) return null;
        // Another user's drawer is refused, and when Locked is set so is every Cash-type account
        // that is not the caller's own.
        if (drawers.Others.Contains(accountId)
            || (drawers.Locked && type == FinancialAccountType.Cash))
            return Error.Forbidden(
                "এটা অন্য জনের ক্যাশ ড্রয়ার। নিজের ড্রয়ারে টাকা নিন। "
                + "That is someone else's cash drawer. Take the money into your own drawer.");
        return null;
    }

    public async Task<Error?> GuardDrawerAsync(Guid? accountId, CancellationToken ct)
    {
        // A null account id, or a caller with no drawer rules, passes without any database read.
        if (accountId is not { } id) return null;
        var access = await GetAsync(ct);
        if (access.Drawers is null) return null;
        // The type cache is shared with ForAccountAsync, so an account already resolved there is
        // not read again.
        if (!_accountType.TryGetValue(id, out var type))
        {
            var found = await db.FinancialAccounts.AsNoTracking().IgnoreQueryFilters()
                .Where(a => a.Id == id)
                .Select(a => (FinancialAccountType?)a.Type)
                .FirstOrDefaultAsync(ct);
            // An account that is not found is not refused here; only known accounts are checked.
            if (found is not { } accountType) return null;
            _accountType[id] = type = accountType;
        }
        return DrawerRefusal(access, id, type);
    }

    public async Task<Error?> GuardDocumentAsync(Guid? documentBranchId, CancellationToken ct)
    {
        var pinned = (await GetAsync(ct)).PinnedBranchId;
        // Only pinned callers are refused, and a record with no branch passes for everyone.
        return pinned is not null && documentBranchId is { } b && b != pinned
            ? Error.Forbidden("That record belongs to another branch.")
            : null;
    }

    /// <summary>Resolves the warehouse a posting goes to — the requested one
    /// or the default one — and records that warehouse's branch as the
    /// branch of this request's postings.</summary>
    public async Task<Result<Guid>> ResolvePostingWarehouseAsync(Guid? requested, CancellationToken ct)
    {
        var warehouseId = requested ?? await DefaultWarehouseIdAsync(null, ct);
        // A Sales Rep without a van has no warehouse to sell from.
        if (warehouseId is null && (await GetAsync(ct)).IsVanSeller) return NoVanYet();
        if (warehouseId is null)
            return Error.Validation("No warehouse specified and this branch has no warehouse.");
        var binding = await ForWarehouseAsync(warehouseId.Value, ct);
        if (binding.IsFailure) return binding.Error;
        // The posting branch is recorded only after the warehouse passes ForWarehouseAsync;
        // failures leave it unchanged.
        PostingBranchId = binding.Value;
        return warehouseId.Value;
    }

    /// <summary>The active warehouse a posting falls back to: a van seller's
    /// van, else the branch's default warehouse, with warehouses of no branch
    /// tried last.</summary>
    public async Task<Guid?> DefaultWarehouseIdAsync(Guid? branchId, CancellationToken ct)
    {
        var access = await GetAsync(ct);
        if (access.Van is { } van) return van.WarehouseId;
        // A pin beats the requested branch, which beats the current filter or default branch.
        var branch = access.PinnedBranchId ?? branchId ?? await CurrentOrDefaultAsync(ct);
        // Ordering on BranchId == null puts the branch's own warehouses before unbranched ones;
        // then default first, then name and id for a stable pick.
        return await db.Warehouses.AsNoTracking()
            .Where(w => w.IsActive && (w.BranchId == branch || w.BranchId == null))
            .OrderBy(w => w.BranchId == null)
            .ThenByDescending(w => w.IsDefault)
            .ThenBy(w => w.Name)
            .ThenBy(w => w.Id)
            .Select(w => (Guid?)w.Id)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>The business's default branch, else its oldest; cached for the request.</summary>
    public async Task<Guid> DefaultBranchIdAsync(CancellationToken ct) =>
        _default ??= await db.Branches.AsNoTracking().Where(b => b.IsDefault).Select(b => (Guid?)b.Id)
                         .FirstOrDefaultAsync(ct)
                     ?? await db.Branches.AsNoTracking().OrderBy(b => b.CreatedAtUtc).Select(b => (Guid?)b.Id)
                         .FirstOrDefaultAsync(ct)
                     ?? Guid.Empty;

    /// <summary>
    /// The filter may come from a pin, a valid header or UseScopeAsync; without one the default
    /// branch is used.
    /// </summary>
    public async Task<Guid> CurrentOrDefaultAsync(CancellationToken ct) =>
        (await GetAsync(ct)).FilterBranchId ?? await DefaultBranchIdAsync(ct);

    /// <summary>Per-request cache: warehouse id → whether it was found and its
    /// BranchId (nullable — some warehouses have none).</summary>
    private readonly Dictionary<Guid, (bool Exists, Guid? Branch)> _warehouseBranch = new();
    /// <summary>
    /// Caches an account's branch, null when the account has no branch or was not found.
    /// </summary>
    private readonly Dictionary<Guid, Guid?> _accountBranch = new();
    /// <summary>
    /// Filled only for accounts that were found, by both ForAccountAsync and GuardDrawerAsync.
    /// </summary>
    private readonly Dictionary<Guid, FinancialAccountType> _accountType = new();

    public async Task<Result<Guid>> ForWarehouseAsync(Guid warehouseId, CancellationToken ct,
        Guid? sharedIn = null)
    {
        // The tuple cache keeps "not found" apart from "found with no branch".
        if (!_warehouseBranch.TryGetValue(warehouseId, out var found))
        {
            var w = await db.Warehouses.AsNoTracking().Where(w => w.Id == warehouseId)
                .Select(w => new { w.BranchId }).FirstOrDefaultAsync(ct);
            found = _warehouseBranch[warehouseId] = (w is not null, w?.BranchId);
        }
        var access = await GetAsync(ct);
        if (access.Van is { } van)
        {
            // A van seller with no van warehouse cannot post through any warehouse.
            if (van.WarehouseId is not { } mine) return NoVanYet();
            return mine == warehouseId
                ? found.Branch ?? await DefaultBranchIdAsync(ct)
                : Error.Forbidden(
                    "আপনি শুধু নিজের ভ্যানের স্টোর থেকে বিক্রি করতে পারবেন। "
                    + "You can only sell from your own van store.");
        }
        if (found.Exists && found.Branch is null)
            // A warehouse of no branch is shared: it posts into the caller's
            // pin, the shared-in branch, or the current branch.
            return access.PinnedBranchId
                   ?? sharedIn
                   ?? await CurrentOrDefaultAsync(ct);
        var own = found.Branch
                  ?? await DefaultBranchIdAsync(ct);
        // The caller's own pin counts too — a branch-pinned employee could
        // otherwise stock another branch's warehouse by naming the id.
        if (access.PinnedBranchId is { } pinned && pinned != own)
            return Error.Forbidden("That warehouse belongs to another branch.");
        return own;
    }

    /// <summary>Resolves the account's branch and makes it the branch of this
    /// request's postings.</summary>
    public async Task<Result<Guid>> PostThroughAccountAsync(Guid accountId, CancellationToken ct)
    {
        var binding = await ForAccountAsync(accountId, ct);
        if (binding.IsFailure)
        {
            return binding.Error;
        }

        PostingBranchId = binding.Value;
        return binding;
    }

    /// <summary>The branch a posting through this account belongs to, after
    /// the drawer, van and branch-pin checks.</summary>
    public async Task<Result<Guid>> ForAccountAsync(Guid accountId, CancellationToken ct)
    {
        // Tenant-filtered, so an account of another business resolves to nothing.
        if (!_accountBranch.TryGetValue(accountId, out var acctBranch))
        {
            // The row gives both the branch and the type, so one read fills both caches.
            var row = await db.FinancialAccounts.AsNoTracking()
                .Where(a => a.Id == accountId)
                .Select(a => new { a.BranchId, a.Type })
                .FirstOrDefaultAsync(ct);
            _accountBranch[accountId] = acctBranch = row?.BranchId;
            if (row is not null) _accountType[accountId] = row.Type;
        }
        var access = await GetAsync(ct);
        // The drawer check runs only when the account's type is known, so an unknown account
        // passes it.
        if (access.Drawers is not null && _accountType.TryGetValue(accountId, out var acctType))
        {
            var refused = DrawerRefusal(access, accountId, acctType);
            if (refused is not null) return refused.Value;
        }
        if (access.Van is { } van)
        {
            if (van.CashAccountId is not { } mine) return NoVanYet();
            if (mine != accountId)
                return Error.Forbidden(
                    "আপনি শুধু নিজের SR ক্যাশ ব্যাগে টাকা নিতে পারবেন। You can only take money into your own SR cash bag.");
            // A van seller's bag books to its branch, or to the current branch when it has none.
            return acctBranch ?? await CurrentOrDefaultAsync(ct);
        }
        if (acctBranch is { } id)
        {
            if (access.PinnedBranchId is { } pin && pin != id)
                return Error.Forbidden("That account belongs to another branch.");
            return id;
        }
        // No declared branch: the account is shared and posts into the current branch.
        return access.FilterBranchId ?? await CurrentOrDefaultAsync(ct);
    }

    /// <summary>The sales rep's van: their latest trip (a draft first) or the
    /// warehouse tagged for them, plus the trip's cash bag.</summary>
    public static async Task<VanSeller?> VanSellerFor(AppDbContext db, Guid userId, CancellationToken ct)
    {
        // With no active employee row the seller gets a van with no employee, warehouse or cash
        // bag, so posting returns NoVanYet.
        var employee = await db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId == userId && e.IsActive)
            .Select(e => new { e.Id, e.FullName })
            .FirstOrDefaultAsync(ct);
        var sees = (await db.BusinessSettings.AsNoTracking()
                .Where(s => s.Key == SrSeesAllCustomersKey)
                .Select(s => s.Value)
                .FirstOrDefaultAsync(ct))
            ?.Equals("false", StringComparison.OrdinalIgnoreCase) != true;
        if (employee is null) return new VanSeller(userId, null, null, null, sees);
        // Trips with Open status sort first, then the latest date and creation time.
        var trip = await db.VanTrips.AsNoTracking()
            .Where(t => t.EmployeeId == employee.Id)
            .OrderBy(t => t.Status == VanTripStatus.Open ? 0 : 1)
            .ThenByDescending(t => t.Date)
            .ThenByDescending(t => t.CreatedAtUtc)
            .Select(t => new { t.VanWarehouseId, t.CashAccountId })
            .FirstOrDefaultAsync(ct);
        // The cash bag comes only from the trip; the warehouse tag fallback gives no bag.
        var cash = trip?.CashAccountId;
        // The "N" format writes the employee id as 32 hex digits without dashes, which must equal
        // a warehouse's AddressLine exactly.
        var tag = $"[SR:{employee.Id:N}]";
        var warehouse = trip?.VanWarehouseId ?? await db.Warehouses.AsNoTracking()
            .Where(w => w.AddressLine == tag && w.IsActive)
            .Select(w => (Guid?)w.Id)
            .FirstOrDefaultAsync(ct);
        return new VanSeller(userId, employee.Id, warehouse, cash, sees);
    }

    /// <summary>
    /// Shared by every path where a van seller lacks a van warehouse or cash bag.
    /// </summary>
    public static Error NoVanYet() => Error.Validation(
        "আপনার ভ্যান এখনো তৈরি হয়নি। মালিককে বলুন বিক্রি → ভ্যান ট্রিপ থেকে "
        + "আপনার গাড়িতে মাল তুলে দিতে। Your van is not set up yet. Ask the owner to "
        + "load your van from Sales → Van trips.");
}
