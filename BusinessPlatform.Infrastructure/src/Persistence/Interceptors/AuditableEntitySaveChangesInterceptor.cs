using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace BusinessPlatform.Infrastructure.Persistence.Interceptors;


/// <summary>
/// Runs Apply before every save, sync or async, and invalidates the tenant cache version after a
/// save that added, changed or deleted tenant rows.
/// </summary>
public sealed class AuditableEntitySaveChangesInterceptor(
    ITenantContext tenant,
    BusinessPlatform.Domain.Common.ICurrentUser user,
    BusinessPlatform.Application.Abstractions.ICacheService cache,
    BranchPostingState posting,
    AuditChangeSet changes) : SaveChangesInterceptor
{
    private readonly ITenantContext _tenant = tenant;
    private readonly BusinessPlatform.Domain.Common.ICurrentUser _user = user;
    private readonly BusinessPlatform.Application.Abstractions.ICacheService _cache = cache;
    private readonly BranchPostingState _posting = posting;
    private readonly AuditChangeSet _changes = changes;
    /// <summary>
    /// Set while stamping and cleared by the first save-completed callback that has a tenant; the
    /// interceptor is per-instance state, so it must not be shared across contexts.
    /// </summary>
    private bool _touchedTenantData;

    /// <summary>Stamp the posting branch onto a newly added branch-scoped
    /// row that doesn't carry one yet. Without a branch in the posting
    /// state nothing is changed, so every column stays NULL.</summary>
    private void StampBranch(EntityEntry entry)
    {
        // When the posting state has no branch, rows keep whatever BranchId they already carry.
        if (_posting.BranchId is not { } bid) return;
        if (entry.State != EntityState.Added) return;
        switch (entry.Entity)
        {
            case Domain.Sales.SalesInvoice s when s.BranchId is null: s.BranchId = bid; break;
            case Domain.Sales.SalesReturn r when r.BranchId is null: r.BranchId = bid; break;
            case Domain.Purchases.Purchase p when p.BranchId is null: p.BranchId = bid; break;
            case Domain.Purchases.PurchaseReturn pr when pr.BranchId is null: pr.BranchId = bid; break;
            case Domain.Payments.Payment pay when pay.BranchId is null: pay.BranchId = bid; break;
            case Domain.Operations.CashbookEntry cb when cb.BranchId is null: cb.BranchId = bid; break;
            case Domain.Accounting.JournalEntry je when je.BranchId is null: je.BranchId = bid; break;
        }
    }

    private static void StampPriceChange(EntityEntry entry, DateTimeOffset now)
    {
        static bool Changed(EntityEntry e, string name)
        {
            var p = e.Property(name);
            // IsModified alone isn't enough: a property marked modified but set back to the same
            // value must not move the price-change time.
            return p.IsModified && !Equals(p.OriginalValue, p.CurrentValue);
        }
        switch (entry.Entity)
        {
            // A new product always gets a price time, even with no sale price set.
            case Domain.Catalog.Product p
                when entry.State == EntityState.Added || (entry.State == EntityState.Modified && Changed(entry, nameof(Domain.Catalog.Product.SalePrice))):
                p.SalePriceChangedAtUtc = now;
                break;
            case Domain.Catalog.ProductVariant v
                when entry.State == EntityState.Added || (entry.State == EntityState.Modified && Changed(entry, nameof(Domain.Catalog.ProductVariant.PriceOverride))):
                v.PriceChangedAtUtc = now;
                break;
        }
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        Apply(eventData.Context);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken ct = default)
    {
        Apply(eventData.Context);
        return base.SavingChangesAsync(eventData, result, ct);
    }

    // Drop the tenant's cache version key once per save that touched tenant data,
    // so cached tenant state is reloaded.
    public override async ValueTask<int> SavedChangesAsync(SaveChangesCompletedEventData eventData, int result, CancellationToken ct = default)
    {
        if (_touchedTenantData && _tenant.HasTenant)
        {
            // The flag is reset before the cache call, so a failed removal is not retried on the
            // next save.
            _touchedTenantData = false;
            await _cache.RemoveAsync(Application.Abstractions.TenantCacheKeys.Version(_tenant.BusinessId), ct);
        }
        return await base.SavedChangesAsync(eventData, result, ct);
    }

    public override int SavedChanges(SaveChangesCompletedEventData eventData, int result)
    {
        if (_touchedTenantData && _tenant.HasTenant)
        {
            _touchedTenantData = false;
            // Fire-and-forget on the sync path.
            _ = _cache.RemoveAsync(Application.Abstractions.TenantCacheKeys.Version(_tenant.BusinessId));
        }
        return base.SavedChanges(eventData, result);
    }

    private void Apply(DbContext? ctx)
    {
        if (ctx is null) return;

        var now = DateTimeOffset.UtcNow;
        // An anonymous save is stamped with Guid.Empty, except that the cancel stamp turns this
        // into NULL.
        var userId = _user.IsAuthenticated ? _user.UserId : Guid.Empty;

        foreach (var entry in ctx.ChangeTracker.Entries())
        {
            // Branch is stamped before capture, so the stamp reads as part of the Add.
            StampBranch(entry);
            // The capture runs before the audit, cancel and soft-delete stamps below, so it sees
            // the entry's state and values as the caller left them, apart from the branch stamp.
            if (_tenant.HasTenant) _changes.Capture(entry);

            if (entry.Entity is ITenantEntity && (entry.State is EntityState.Added or EntityState.Modified or EntityState.Deleted))
                _touchedTenantData = true;

            // Defensive: if a caller forgot to set BusinessId on a new tenant row, fill it in.
            if (entry.Entity is ITenantEntity tenantEntity
                && entry.State == EntityState.Added
                && tenantEntity.BusinessId == Guid.Empty
                && _tenant.HasTenant)
            {
                // An explicitly set BusinessId is never overwritten, even if it differs from the
                // current tenant.
                tenantEntity.BusinessId = _tenant.BusinessId;
            }

            if (entry.Entity is IAuditable auditable)
            {
                if (entry.State == EntityState.Added)
                {
                    auditable.CreatedAtUtc = now;
                    // A request made on behalf of another user is attributed to the requester.
                    auditable.CreatedByUserId = Services.OnBehalfOf.Requester ?? userId;
                    auditable.UpdatedAtUtc = now;
                }
                else if (entry.State == EntityState.Modified)
                {
                    auditable.UpdatedAtUtc = now;
                    auditable.UpdatedByUserId = userId;
                }
            }

            StampPriceChange(entry, now);

            // Stamp the cancel audit fields on a cancelled document that lacks them.
            if (entry.State == EntityState.Modified && entry.Entity is ICancelStamped canceled
                && canceled.Status == DocumentStatus.Cancelled && canceled.CancelledAtUtc is null)
            {
                canceled.CancelledAtUtc = now;
                canceled.CancelledByUserId = userId == Guid.Empty ? null : userId;
            }

            if (entry.State == EntityState.Deleted && entry.Entity is ISoftDelete soft)
            {
                // A soft-deletable row is turned into an update here, so the DELETE never reaches
                // the database; this check runs after the tenant check above, so the save still
                // counts as a deleted tenant row.
                entry.State = EntityState.Modified;
                soft.IsDeleted = true;
                soft.DeletedAtUtc = now;
                // Only UpdatedAtUtc moves on a soft delete; UpdatedByUserId is left as it was.
                if (entry.Entity is IAuditable a) a.UpdatedAtUtc = now;
            }
        }
    }
}

/// <summary>
/// One recorded edit of a business row. `Type`/`Id` address the edited row,
/// `Op` is the kind of change, and `Fields` maps each changed property name
/// to its `[before, after]` values.
/// </summary>
public sealed record AuditChange(
    string Type,
    Guid Id,
    string Op,
    string? Label,
    Guid? ProductId,
    Dictionary<string, object?[]> Fields);
