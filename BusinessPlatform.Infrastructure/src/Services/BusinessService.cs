using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using DomainBusiness = BusinessPlatform.Domain.Tenancy.Business;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Business operations for the <see cref="Application.Tenancy.IBusinessService"/> contract — see it for the full story.</summary>
public sealed class BusinessService : IBusinessService
{
    private readonly AppDbContext _db;
    private readonly IBusinessProvisioningService _provisioning;
    private readonly IEntitlementService _entitlements;
    private readonly IStoragePurgeQueue _purgeQueue;
    private readonly ICacheService _cache;
    private readonly ILogger<BusinessService> _log;
    private readonly IEnumerable<IBusinessPurgeHook> _purgeHooks;

    /// <summary>Membership is re-checked on every tenant-scoped request, so it's cached —
    /// <see cref="CreateAsync"/>, <see cref="PurgeAsync"/> and <see cref="PurgeOwnedBusinessesAsync"/> are the writes that
    /// change it, and each invalidates. The TTL only exists to age out a <em>missed</em> invalidation.</summary>
    private static readonly TimeSpan MembershipTtl = TimeSpan.FromSeconds(60);

    private static string MembershipKey(Guid userId) => $"member-set:{userId:N}";

    public BusinessService(
        AppDbContext db,
        IBusinessProvisioningService provisioning,
        IEntitlementService entitlements,
        IStoragePurgeQueue purgeQueue,
        ICacheService cache,
        ILogger<BusinessService> log,
        IEnumerable<IBusinessPurgeHook> purgeHooks)
    {
        _db = db;
        _provisioning = provisioning;
        _entitlements = entitlements;
        _purgeQueue = purgeQueue;
        _cache = cache;
        _log = log;
        _purgeHooks = purgeHooks;
    }

    public async Task<IReadOnlyList<BusinessSummaryDto>> MyBusinessesAsync(Guid aegisUserId, CancellationToken ct)
    {
        // The query filters are bypassed deliberately and !IsDeleted is applied explicitly,
        // so softly-deleted businesses never appear in the picker.
        var rows = await _db.BusinessMembers
            .IgnoreQueryFilters()
            .Join(_db.Businesses.IgnoreQueryFilters(), m => m.BusinessId, b => b.Id, (m, b) => new { m, b })
            .Where(x =>
                x.m.AegisUserId == aegisUserId &&
                x.m.IsActive &&
                !x.b.IsDeleted)
            .Select(x => new BusinessSummaryDto(
                x.b.Id, x.b.Name, x.b.Type, x.m.Role,
                x.b.CurrencyCode, x.b.IsActive,
                x.b.Phone, x.b.Email, x.b.AddressLine, x.b.City, x.b.LogoUrl,
                x.b.TaxRegistrationNo, null, 0))
            .ToListAsync(ct);

        return rows;
    }

    public async Task<bool> IsMemberAsync(Guid aegisUserId, Guid businessId, CancellationToken ct)
    {
        var ids = await _cache.GetOrSetAsync(
            MembershipKey(aegisUserId), MembershipTtl, c => LoadMembershipAsync(aegisUserId, c), ct);
        // The check runs against the cached set. A membership granted outside the invalidating
        // paths stays invisible until the TTL expires.
        return ids.Contains(businessId);
    }

    /// <remarks>The whole set is the cache value, so anything that grants or removes access must drop it explicitly —
    /// <see cref="CreateAsync"/> and the purges do. A missed call is bounded by <see cref="MembershipTtl"/>.</remarks>
    public Task InvalidateMembershipAsync(Guid aegisUserId, CancellationToken ct = default) =>
        _cache.RemoveAsync(MembershipKey(aegisUserId), ct);

    /// <remarks>Built once per TTL window, not once per request.</remarks>
    private Task<List<Guid>> LoadMembershipAsync(Guid aegisUserId, CancellationToken ct) =>
        _db.BusinessMembers
            .IgnoreQueryFilters()
            .Join(_db.Businesses.IgnoreQueryFilters(), m => m.BusinessId, b => b.Id, (m, b) => new { m, b })
            .Where(x => x.m.AegisUserId == aegisUserId && x.m.IsActive && !x.b.IsDeleted)
            .Select(x => x.m.BusinessId)
            .ToListAsync(ct);

    // ---------------------------------------------------------------------
    // CreateAsync — insert Business + owner member in one SaveChanges
    // ---------------------------------------------------------------------

    public async Task<Result<BusinessSummaryDto>> CreateAsync(Guid ownerAegisUserId, CreateBusiness input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Business name is required.");

        // Owner's entitlement gates the create.
        var entitlement = await _entitlements.GetForUserAsync(ownerAegisUserId, ct);
        if (!entitlement.IsActiveAccess)
            return Error.Forbidden("Your subscription is not active. Choose a plan to continue.", null);

        if (!entitlement.CanAddBusiness)
            return Error.Forbidden(
                $"Your {entitlement.PlanName} plan allows up to {entitlement.MaxBusinesses} business(es). " +
                "Upgrade to add more.", null);

        var business = new DomainBusiness
        {
            Name = input.Name.Trim(),
            LegalName = input.LegalName,
            Type = input.Type,
            CurrencyCode = string.IsNullOrWhiteSpace(input.CurrencyCode) ? "BDT" : input.CurrencyCode,
            DefaultTaxRate = input.DefaultTaxRate,
            FiscalYearStartMonth = input.FiscalYearStartMonth is >= 1 and <= 12
                ? input.FiscalYearStartMonth
                : 7,
            OwnerUserId = ownerAegisUserId,
            IsActive = true,
            District = Clip(input.District, 60),
            Thana = Clip(input.Thana, 80),
            Area = Clip(input.Area, 120),
            City = Clip(input.District, 60),
            Phone = Clip(input.Phone, 32),
        };
        _db.Businesses.Add(business);

        // Active owner membership — Owner role + full bitmask.
        _db.BusinessMembers.Add(new BusinessMember
        {
            BusinessId = business.Id,
            AegisUserId = ownerAegisUserId,
            Role = BusinessRole.Owner,
            Permissions = unchecked((ModuleAccess)(-1L)),  // all bits set
            IsActive = true,
            JoinedAtUtc = DateTimeOffset.UtcNow,
        });

        await _db.SaveChangesAsync(ct);

        // Seed the new business's default data.
        await _provisioning.ProvisionAsync(business.Id, business.Type, ct);

        // Drop the owner's cached entitlement AND the membership list so the picker, the middleware and the
        // profile's plan-gate all reflect the new business on the very next render.
        await _entitlements.InvalidateAsync(ownerAegisUserId, ct);
        // This invalidation must come after SaveChanges. Otherwise a concurrent IsMemberAsync
        // could re-cache the set without the new business for up to the TTL.
        await InvalidateMembershipAsync(ownerAegisUserId, ct);

        var summary = new BusinessSummaryDto(
            business.Id, business.Name, business.Type, BusinessRole.Owner,
            business.CurrencyCode, business.IsActive,
            business.Phone, business.Email, business.AddressLine, business.City, business.LogoUrl,
            business.TaxRegistrationNo, null, 0);
        return Result.Success(summary);
    }

    // ---------------------------------------------------------------------
    // Profile — read, update, ownership
    // ---------------------------------------------------------------------

    public async Task<Result<BusinessProfileDto>> GetProfileAsync(Guid aegisUserId, Guid businessId, CancellationToken ct)
    {
        // IgnoreQueryFilters so the caller's OWN business resolves regardless of the tenant filters; the membership
        // check below is what keeps other tenants out.
        var b = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == businessId && !x.IsDeleted, ct);
        if (b is null) return Error.NotFound("Business not found.");

        // Viewing the profile only needs membership — the profile is what a teammate reads to learn whom to ask.
        if (!await IsMemberAsync(aegisUserId, businessId, ct))
            return Error.Forbidden("You don't have access to this business.", null);

        return Result.Success(ToProfile(b, aegisUserId));
    }

    public async Task<Result<BusinessProfileDto>> UpdateProfileAsync(
        Guid aegisUserId, Guid businessId, UpdateBusinessProfile input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Business name is required.");

        // Load for UPDATE (tracked).
        var b = await _db.Businesses.IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.Id == businessId && !x.IsDeleted, ct);
        if (b is null) return Error.NotFound("Business not found.");

        // Only the business OWNER may edit core business details — a teammate's Owner-role membership is not enough.
        if (b.OwnerUserId != aegisUserId)
            return Error.Forbidden("Only the business owner can edit business details.", null);

        b.Name                = input.Name.Trim();
        b.LegalName           = Clean(input.LegalName);
        b.TaxRegistrationNo   = Clean(input.TaxRegistrationNo);
        b.Phone               = Clean(input.Phone);
        b.Email               = Clean(input.Email);
        b.AddressLine         = Clean(input.AddressLine);
        b.City                = Clean(input.City);
        b.CountryCode         = Clean(input.CountryCode);
        b.LogoUrl             = Clean(input.LogoUrl);

        // A null field means "leave as is". Whitespace is different: Clip turns it into null,
        // which clears the field.
        if (input.District is not null) b.District = Clip(input.District, 60);
        if (input.Thana    is not null) b.Thana    = Clip(input.Thana,    80);
        if (input.Area     is not null) b.Area     = Clip(input.Area,     120);
        // City falls back to District only when the cleaned City is empty. Example: City "  " with
        // District "Dhaka" gives City "Dhaka".
        if (b.City is null && b.District is not null) b.City = b.District;

        await _db.SaveChangesAsync(ct);
        return Result.Success(ToProfile(b, aegisUserId));
    }

    public async Task<OwnedBusiness?> OwnedBusinessAsync(Guid aegisUserId, Guid businessId, CancellationToken ct)
    {
        var b = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == businessId && !x.IsDeleted, ct);
        return b is not null && b.OwnerUserId == aegisUserId
            ? new OwnedBusiness(b.Id, b.Name, b.OwnerUserId)
            : null;
    }

    // ---------------------------------------------------------------------
    // Delete — typed-name confirmation, owner-only, atomic tenant purge
    // ---------------------------------------------------------------------

    public async Task<Result> PurgeAsync(Guid aegisUserId, Guid businessId, string confirmName, CancellationToken ct)
    {
        var business = await _db.Businesses.IgnoreQueryFilters()
            .FirstOrDefaultAsync(x => x.Id == businessId && !x.IsDeleted, ct);
        if (business is null)
            return Result.Failure(Error.NotFound("Business not found."));

        // Ownership only.
        if (business.OwnerUserId != aegisUserId)
            return Result.Failure(Error.Forbidden("Only the business owner can delete it.", null));

        // The typed text is trimmed but the stored name is not, and the comparison is ordinal and
        // case-sensitive. The name is trimmed when the business is created or updated, so a
        // matching name must be typed exactly.
        if (!string.Equals(confirmName?.Trim(), business.Name, StringComparison.Ordinal))
            return Result.Failure(Error.Validation("The typed name does not match — type the exact business name to confirm deletion."));

        await PurgeCoreAsync(business, "Business deleted by its owner", ct);
        return Result.Success();
    }

    public async Task<Result> PurgeAsOperatorAsync(Guid businessId, string confirmName, string reason, CancellationToken ct)
    {
        // Unlike the owner path, this lookup does not exclude soft-deleted businesses, so an
        // operator can also erase one that is already soft-deleted.
        var business = await _db.Businesses.IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == businessId, ct);
        if (business is null)
            return Result.Failure(Error.NotFound("Business not found."));

        // The deliberate friction the owner applies to themselves is applied here too: an operator must read the
        // business's real name and type it back.
        if (!string.Equals(confirmName?.Trim(), business.Name, StringComparison.Ordinal))
            return Result.Failure(Error.Validation("The typed name does not match — type the exact business name to confirm deletion."));

        if (string.IsNullOrWhiteSpace(reason))
            return Result.Failure(Error.Validation("Say why this business is being erased — the reason is recorded."));

        await PurgeCoreAsync(business, "Erased by a platform operator: " + reason.Trim(), ct);
        return Result.Success();
    }

    public async Task<int> PurgeOwnedBusinessesAsync(Guid ownerUserId, string reason, CancellationToken ct)
    {
        // This collects every owned business, soft-deleted ones included, and returns how many
        // were purged. Ids whose row vanished between the list and the reload are skipped and not
        // counted.
        var ids = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.OwnerUserId == ownerUserId)
            .Select(b => b.Id)
            .ToListAsync(ct);

        var purged = 0;
        foreach (var id in ids)
        {
            // Each business is reloaded as a tracked entity because PurgeCoreAsync detaches the
            // instance it is given.
            var business = await _db.Businesses.IgnoreQueryFilters().FirstOrDefaultAsync(b => b.Id == id, ct);
            if (business is null) continue;
            await PurgeCoreAsync(business, reason, ct);
            purged++;
        }
        return purged;
    }

    /// <summary>Erases a business and everything it owns. The public purges differ ONLY in authorisation and
    /// confirmation, so they share this body: there is exactly one definition of "everything attached to a business".</summary>
    private async Task PurgeCoreAsync(DomainBusiness business, string reason, CancellationToken ct)
    {
        var businessId = business.Id;
        var ownerUserId = business.OwnerUserId;
        var order = TenantDeletionOrder();

        // Who else's membership list this removes — their cached "which businesses" answer must go, or the deleted business
        // keeps appearing in their picker for up to the membership TTL. Captured BEFORE the rows go.
        var memberUserIds = await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Where(m => m.BusinessId == businessId).Select(m => m.AegisUserId).Distinct().ToListAsync(ct);

        // Detach the in-memory Business instance so a later SaveChanges on this context doesn't touch it;
        // the rows themselves are removed by the set-based deletes below.
        _db.Entry(business).State = EntityState.Detached;

        var strategy = _db.Database.CreateExecutionStrategy();
        // The transaction lives inside the execution strategy so that a retrying strategy can
        // replay the whole unit. A user-opened transaction outside the strategy is rejected by
        // retrying strategies.
        await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await _db.Database.BeginTransactionAsync(ct);

            foreach (var clr in order)
                await DeleteTenantRowsAsync(clr, businessId, ct);

            await _db.ActivityLogs.Where(x => x.BusinessId == businessId).ExecuteDeleteAsync(ct);
            await _db.OutboxMessages.Where(x => x.BusinessId == businessId).ExecuteDeleteAsync(ct);

            // The business row goes last, after every tenant table, activity log and outbox row
            // that could reference it has been deleted.
            await _db.Businesses.IgnoreQueryFilters().Where(x => x.Id == businessId).ExecuteDeleteAsync(ct);

            // The call is made inside the transaction. If a delete throws first, nothing is
            // enqueued, but a later failure in SaveChanges or Commit leaves the prefix already
            // queued.
            _purgeQueue.EnqueuePrefix($"{businessId:n}/", businessId, reason);

            // The set-based deletes above run immediately and bypass the change tracker. This
            // SaveChanges only flushes anything else that is tracked or added inside the
            // transaction.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        });

        _log.LogInformation("Purged business {BusinessId} ({Reason}); uploaded files queued for deletion.", businessId, reason);

        // Drop the CACHED answers that named this business. Invalidating here (after the atomic delete) rather than
        // before means a request racing the purge re-reads truthfully instead of seeing the pre-delete state.
        await _entitlements.InvalidateAsync(ownerUserId, ct);
        // The owner is added in case they have no membership row, and Distinct stops a user from
        // being removed twice.
        foreach (var userId in memberUserIds.Append(ownerUserId).Distinct())
            await _cache.RemoveAsync(MembershipKey(userId), ct);

        // Leftovers the relational purge above cannot reach are handed to the registered hooks; a failing hook is
        // logged and does not undo the purge.
        foreach (var hook in _purgeHooks)
        {
            // Hooks receive the member ids captured earlier, because the membership rows are gone
            // by this point.
            try { await hook.AfterPurgeAsync(businessId, memberUserIds, ct); }
            catch (Exception ex) { _log.LogError(ex, "Post-purge hook {Hook} failed for business {BusinessId}.", hook.GetType().Name, businessId); }
        }
    }

    private static BusinessProfileDto ToProfile(DomainBusiness b, Guid aegisUserId) =>
        new(b.Id, b.Name, b.LegalName, b.Type, b.CurrencyCode, b.IsActive, b.OwnerUserId == aegisUserId,
            b.TaxRegistrationNo, b.Phone, b.Email, b.AddressLine, b.City, b.CountryCode, b.LogoUrl,
            b.District, b.Thana, b.Area);

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static string? Clip(string? s, int max)
    {
        var v = Clean(s);
        // Clip cleans first and then truncates. Example: "  abcdef  " with max 3 gives "abc".
        // Empty input gives null, not an empty string.
        return v is null ? null : (v.Length <= max ? v : v[..max]);
    }

    /// <summary>Tenant rows ordered leaves-first so a straight hard delete satisfies the Restrict foreign keys.
    ///
    /// Derived from the model rather than hardcoded, so a newly added tenant table is erased without touching this
    /// method. Owned types are folded into their root owner, so an owned collection goes with its owner wholesale.
    /// </summary>
    private IReadOnlyList<Type> TenantDeletionOrder()
    {
        // Owned types are excluded because they are deleted together with their owner rather than
        // on their own. Distinct guards against several model entries that share one CLR type.
        var all = _db.Model.GetEntityTypes()
            .Where(t => !t.IsOwned() && typeof(Domain.Common.ITenantEntity).IsAssignableFrom(t.ClrType))
            .Select(t => t.ClrType).Distinct().ToList();
        var tenant = all.ToHashSet();

        var deps = all.ToDictionary(t => t, _ => new HashSet<Type>());
        var indeg = all.ToDictionary(t => t, _ => 0);

        // Walks up ownership to the non-owned root. Owned types share or follow their owner's
        // table, so their foreign keys are charged to the root type that actually gets deleted.
        Type RootOf(IReadOnlyEntityType et)
        {
            var current = et;
            while (current.IsOwned())
            {
                var ownership = current.FindOwnership();
                // An owned type with no ownership found stops the walk here. Its own CLR type is
                // returned, and that type is not in the tenant set.
                if (ownership is null) break;
                current = ownership.PrincipalEntityType;
            }
            return current.ClrType;
        }

        foreach (var et in _db.Model.GetEntityTypes())
        {
            var owner = RootOf(et);
            if (!tenant.Contains(owner)) continue;
            foreach (var fk in et.GetForeignKeys())
            {
                var principal = RootOf(fk.PrincipalEntityType);
                // The edge is skipped for a self-reference (including an owned type pointing back
                // at its root owner), for a principal outside the tenant set, and when the edge
                // already exists. The last case stops a second foreign key between the same two
                // types from counting twice toward the in-degree.
                if (principal == owner || !tenant.Contains(principal) || !deps[owner].Add(principal)) continue;
                // The in-degree counts how many tenant types reference this one. A type starts the
                // queue only once nothing still references it, so dependents are deleted before
                // the rows they point at.
                indeg[principal]++;
            }
        }

        var q = new Queue<Type>(all.Where(t => indeg[t] == 0));
        var order = new List<Type>(all.Count);
        while (q.Count > 0) { var t = q.Dequeue(); order.Add(t); foreach (var d in deps[t]) if (--indeg[d] == 0) q.Enqueue(d); }
        // Types left after the queue drains are in a dependency cycle and can't be ordered
        // leaves-first. They are appended in model order, so a Restrict key between them can still
        // fail the delete and roll back the whole transaction.
        foreach (var t in all) if (!order.Contains(t)) order.Add(t); // cycles cannot be ordered leaves-first; append them as they come
        return order;
    }

    /// <summary>Opens <see cref="DeleteSetAsync{T}"/> for a concrete CLR type so ExecuteDeleteAsync addresses the
    /// concrete table rather than the interface.</summary>
    static readonly System.Reflection.MethodInfo DeleteSetMethod =
        typeof(BusinessService).GetMethod(nameof(DeleteSetAsync), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;

    /// <summary>
    /// The method is opened through reflection because the CLR type is only known at runtime.
    /// ExecuteDeleteAsync needs a concrete Set&lt;T&gt; to target that type's table.
    /// </summary>
    private Task DeleteTenantRowsAsync(Type clr, Guid businessId, CancellationToken ct) =>
        (Task)DeleteSetMethod.MakeGenericMethod(clr).Invoke(this, [businessId, ct])!;

    private Task DeleteSetAsync<T>(Guid businessId, CancellationToken ct) where T : class, Domain.Common.ITenantEntity =>
        _db.Set<T>().IgnoreQueryFilters().Where(e => e.BusinessId == businessId).ExecuteDeleteAsync(ct);
}
