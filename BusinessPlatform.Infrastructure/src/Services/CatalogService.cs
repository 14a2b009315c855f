/*
 * Stores and edits the catalog's reference data through the EF Core context: categories, brands,
 * units, tax codes and warehouses. Each edit checks its input, applies the change to a tracked
 * entity and saves it, then builds the DTO from that entity so that generated Ids are filled in.
 * Deletes are refused while products, subcategories or stock still point at the row. Warehouse
 * methods also ask the branch-access service which branch the caller is limited to, and they check
 * the plan's feature and cap rules before a warehouse is added or switched on. The tenant context
 * is read only when recommended units are synced.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class CatalogService : ICatalogService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Entitlements are always checked for _currentUser.UserId, both for the multi_warehouse
    /// feature and for the warehouse cap.
    /// </summary>
    private readonly IEntitlementService _entitlements;
    /// <summary>
    /// Read only in SyncRecommendedUnitsAsync, to find the caller's business and its type.
    /// </summary>
    private readonly ITenantContext _tenant;
    /// <summary>
    /// Gives the caller's pinned, filtered or working branch and van details, which scope every
    /// warehouse query and edit.
    /// </summary>
    private readonly IBranchAccess _branch;

    public CatalogService(AppDbContext db, ICurrentUser currentUser, IEntitlementService entitlements, ITenantContext tenant, IBranchAccess branch)
    {
        _branch = branch;
        _db = db;
        _currentUser = currentUser;
        _entitlements = entitlements;
        _tenant = tenant;
    }

    // ---------- categories ----------

    public async Task<IReadOnlyList<CategoryDto>> ListCategoriesAsync(CancellationToken ct)
        => await _db.Categories.AsNoTracking()
            .OrderBy(c => c.SortOrder).ThenBy(c => c.Name)
            .Select(c => new CategoryDto(c.Id, c.Name, c.ParentId, c.SortOrder, c.IsActive))
            .ToListAsync(ct);

    /// <summary>
    /// Trims the name before saving, so " Drinks " is stored as "Drinks", but a name made only of
    /// whitespace is rejected.
    /// </summary>
    public async Task<Result<CategoryDto>> CreateCategoryAsync(SaveCategory input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Category name is required.");

        // A null ParentId makes a top-level category, and a non-null one must point at an existing
        // row.
        if (input.ParentId is { } pid && !await _db.Categories.AnyAsync(x => x.Id == pid, ct))
            return Error.Validation("Parent category not found.");

        var entity = new Category
        {
            Name = input.Name.Trim(),
            ParentId = input.ParentId,
            SortOrder = input.SortOrder,
            IsActive = input.IsActive,
        };
        _db.Categories.Add(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new CategoryDto(entity.Id, entity.Name, entity.ParentId, entity.SortOrder, entity.IsActive));
    }

    /// <summary>
    /// Validates the name before the load, so a blank name returns Validation even when the id does
    /// not exist.
    /// </summary>
    public async Task<Result<CategoryDto>> UpdateCategoryAsync(Guid id, SaveCategory input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Category name is required.");

        var entity = await _db.Categories.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Error.NotFound("Category not found.");

        if (input.ParentId is { } pid)
        {
            if (pid == id) return Error.Validation("A category cannot be its own parent.");
            // Loads every category's Id→ParentId into memory, so the ancestor walk below runs
            // without one query per level.
            var parents = await _db.Categories.AsNoTracking().ToDictionaryAsync(x => x.Id, x => x.ParentId, ct);
            if (!parents.ContainsKey(pid)) return Error.Validation("Parent category not found.");

            // Walk up from the proposed parent: if we reach this node, the re-parent would
            // form a cycle. The visit limit guards against a pre-existing cycle loop.
            var steps = parents.Count;
            // Example: A is the root, B sits under A and C under B. Moving A under C walks C→B→A,
            // meets A's own id and is refused. Moving C under A walks A→null and is allowed.
            Guid? cursor = pid;
            // steps starts at the number of categories, so even a loop already stored in the data
            // ends after that many visits.
            while (cursor is { } node && steps-- > 0)
            {
                if (node == id) return Error.Validation("Cannot move a category under one of its own subcategories.");
                cursor = parents.GetValueOrDefault(node);
            }
        }

        entity.Name = input.Name.Trim();
        entity.ParentId = input.ParentId;
        entity.SortOrder = input.SortOrder;
        entity.IsActive = input.IsActive;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new CategoryDto(entity.Id, entity.Name, entity.ParentId, entity.SortOrder, entity.IsActive));
    }

    /// <summary>
    /// The checks run in order: not found, then subcategories, then products. A category with both
    /// children and products reports the subcategory conflict.
    /// </summary>
    public async Task<Result> DeleteCategoryAsync(Guid id, CancellationToken ct)
    {
        var entity = await _db.Categories.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Result.Failure(Error.NotFound("Category not found."));

        if (await _db.Categories.AnyAsync(x => x.ParentId == id, ct))
            return Result.Failure(Error.Conflict("Category has subcategories. Move or delete them first."));
        if (await _db.Products.AnyAsync(p => p.CategoryId == id, ct))
            return Result.Failure(Error.Conflict("Category is in use by products."));

        _db.Categories.Remove(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    // ---------- brands ----------

    public async Task<IReadOnlyList<BrandDto>> ListBrandsAsync(CancellationToken ct)
        => await _db.Brands.AsNoTracking()
            .OrderBy(b => b.Name)
            .Select(b => new BrandDto(b.Id, b.Name, b.IsActive))
            .ToListAsync(ct);

    public async Task<Result<BrandDto>> CreateBrandAsync(SaveBrand input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Brand name is required.");

        var entity = new Brand { Name = input.Name.Trim(), IsActive = input.IsActive };
        _db.Brands.Add(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new BrandDto(entity.Id, entity.Name, entity.IsActive));
    }

    public async Task<Result<BrandDto>> UpdateBrandAsync(Guid id, SaveBrand input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Brand name is required.");

        var entity = await _db.Brands.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Error.NotFound("Brand not found.");

        entity.Name = input.Name.Trim();
        entity.IsActive = input.IsActive;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new BrandDto(entity.Id, entity.Name, entity.IsActive));
    }

    /// <summary>
    /// Refused while any product still points at the brand through BrandId.
    /// </summary>
    public async Task<Result> DeleteBrandAsync(Guid id, CancellationToken ct)
    {
        var entity = await _db.Brands.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Result.Failure(Error.NotFound("Brand not found."));
        if (await _db.Products.AnyAsync(p => p.BrandId == id, ct))
            return Result.Failure(Error.Conflict("Brand is in use by products."));

        _db.Brands.Remove(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    // ---------- units ----------

    public async Task<IReadOnlyList<UnitDto>> ListUnitsAsync(CancellationToken ct)
        => await _db.Units.AsNoTracking()
            .OrderBy(u => u.Name)
            .Select(u => new UnitDto(u.Id, u.Name, u.Symbol, u.Kind, u.IsActive))
            .ToListAsync(ct);

    /// <summary>
    /// Both name and symbol are required. When a match is found, only the trimmed symbol is used,
    /// and the input's name and kind are ignored.
    /// </summary>
    public async Task<Result<UnitDto>> CreateUnitAsync(SaveUnit input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name) || string.IsNullOrWhiteSpace(input.Symbol))
            return Error.Validation("Unit name and symbol are required.");

        // Matching is exact on the trimmed symbol. If several units share it, the oldest by
        // CreatedAtUtc is returned.
        var symbol = input.Symbol.Trim();
        // Dedupe by symbol — get-or-create. Re-using an existing symbol returns the existing
        // row instead of a conflict, and reactivates it if it was archived.
        var same = await _db.Units
            .Where(x => x.Symbol == symbol)
            .OrderBy(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync(ct);
        if (same is not null)
        {
            // An existing unit can only be switched on here, never off. It is saved only when it
            // was archived and the request asks for an active unit.
            if (!same.IsActive && input.IsActive)
            {
                same.IsActive = true;
                await _db.SaveChangesAsync(ct);
            }
            return Result.Success(new UnitDto(same.Id, same.Name, same.Symbol, same.Kind, same.IsActive));
        }

        var entity = new Unit
        {
            Name = input.Name.Trim(),
            Symbol = symbol,
            Kind = input.Kind,
            IsActive = input.IsActive,
        };
        _db.Units.Add(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new UnitDto(entity.Id, entity.Name, entity.Symbol, entity.Kind, entity.IsActive));
    }

    /// <summary>
    /// Unlike create, this overwrites the symbol as given, with no search for other units that use
    /// the same symbol.
    /// </summary>
    public async Task<Result<UnitDto>> UpdateUnitAsync(Guid id, SaveUnit input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name) || string.IsNullOrWhiteSpace(input.Symbol))
            return Error.Validation("Unit name and symbol are required.");

        var entity = await _db.Units.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Error.NotFound("Unit not found.");

        entity.Name = input.Name.Trim();
        entity.Symbol = input.Symbol.Trim();
        entity.Kind = input.Kind;
        entity.IsActive = input.IsActive;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new UnitDto(entity.Id, entity.Name, entity.Symbol, entity.Kind, entity.IsActive));
    }

    public async Task<Result> DeleteUnitAsync(Guid id, CancellationToken ct)
    {
        var entity = await _db.Units.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Result.Failure(Error.NotFound("Unit not found."));
        // || short-circuits, so the ProductUnits query runs only when no product uses this unit as
        // its base unit.
        var inUse = await _db.Products.AnyAsync(p => p.BaseUnitId == id, ct)
                    || await _db.ProductUnits.AnyAsync(pu => pu.UnitId == id, ct);
        if (inUse)
            return Result.Failure(Error.Conflict("Unit is in use by products."));

        _db.Units.Remove(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    // Bring the caller's unit list in line with their business type's template —
    // any recommended unit (by symbol or name) that isn't already there is added. Idempotent.
    public async Task<Result<IReadOnlyList<UnitDto>>> SyncRecommendedUnitsAsync(CancellationToken ct)
    {
        // Casting to BusinessType? lets a missing business row come back as null rather than the
        // enum's default value.
        var type = await _db.Businesses.AsNoTracking()
            .Where(b => b.Id == _tenant.BusinessId)
            .Select(b => (BusinessType?)b.Type)
            .FirstOrDefaultAsync(ct);
        if (type is null) return Error.NotFound("Business not found.");

        var existing = await _db.Units.AsNoTracking()
            .Select(u => new { u.Name, u.Symbol })
            .ToListAsync(ct);
        // Names and symbols share one case-insensitive set. A template unit is skipped if its
        // symbol or its name matches either field of any existing unit, so "KG" matches an
        // existing "kg".
        var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in existing)
        {
            have.Add(r.Symbol);
            have.Add(r.Name);
        }

        var added = 0;
        // Each added symbol goes into the set, so a later template entry with the same symbol is
        // not added a second time in this run.
        foreach (var spec in UnitProfiles.Resolve(type.Value).Units)
        {
            if (have.Contains(spec.Symbol) || have.Contains(spec.Name)) continue;
            have.Add(spec.Symbol);
            _db.Units.Add(new Unit
            {
                Name = spec.Name,
                Symbol = spec.Symbol,
                Kind = spec.Kind,
                IsActive = true,
            });
            added++;
        }
        // Saves only when something was added, so a repeat call writes nothing.
        if (added > 0) await _db.SaveChangesAsync(ct);

        // Returns the full, newly re-read unit list, not just the units added.
        return Result.Success(await ListUnitsAsync(ct));
    }

    // ---------- tax codes ----------

    public async Task<IReadOnlyList<TaxCodeDto>> ListTaxCodesAsync(CancellationToken ct)
        => await _db.TaxCodes.AsNoTracking()
            .OrderBy(t => t.Rate)
            .Select(t => new TaxCodeDto(t.Id, t.Name, t.Rate, t.Computation, t.IsActive))
            .ToListAsync(ct);

    public async Task<Result<TaxCodeDto>> CreateTaxCodeAsync(SaveTaxCode input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Tax code name is required.");

        var entity = new TaxCode
        {
            Name = input.Name.Trim(),
            Rate = input.Rate,
            Computation = input.Computation,
            IsActive = input.IsActive,
        };
        _db.TaxCodes.Add(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new TaxCodeDto(entity.Id, entity.Name, entity.Rate, entity.Computation, entity.IsActive));
    }

    public async Task<Result<TaxCodeDto>> UpdateTaxCodeAsync(Guid id, SaveTaxCode input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Tax code name is required.");

        var entity = await _db.TaxCodes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Error.NotFound("Tax code not found.");

        entity.Name = input.Name.Trim();
        entity.Rate = input.Rate;
        entity.Computation = input.Computation;
        entity.IsActive = input.IsActive;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new TaxCodeDto(entity.Id, entity.Name, entity.Rate, entity.Computation, entity.IsActive));
    }

    public async Task<Result> DeleteTaxCodeAsync(Guid id, CancellationToken ct)
    {
        var entity = await _db.TaxCodes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Result.Failure(Error.NotFound("Tax code not found."));
        // Refused while any product references the tax code through TaxCodeId.
        if (await _db.Products.AnyAsync(p => p.TaxCodeId == id, ct))
            return Result.Failure(Error.Conflict("Tax code is in use by products."));

        _db.TaxCodes.Remove(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    // ---------- warehouses ----------

    public async Task<IReadOnlyList<WarehouseDto>> ListWarehousesAsync(CancellationToken ct)
    {
        // FilterBranchId is null when the caller may see every branch. Otherwise they see that
        // branch plus shared warehouses, which have a null BranchId.
        var access = await _branch.GetAsync(ct);
        var filter = access.FilterBranchId;

        var working = await _branch.CurrentOrDefaultAsync(ct);

        // A van seller sees only the van's own warehouse, and the branch filter is not used for
        // them.
        var van = access.IsVanSeller;
        var vanWh = access.Van?.WarehouseId ?? Guid.Empty;

        // Sorting by a bool in descending order puts true first. A working-branch default
        // therefore comes before working-branch warehouses, then the shared default, then other
        // shared ones, then other defaults. Name and then Id keep the order stable.
        return await _db.Warehouses.AsNoTracking()
            .Where(w => van ? w.Id == vanWh : filter == null || w.BranchId == filter || w.BranchId == null)
            // The working branch's default first, then the rest of the working branch,
            // then the shared default, then the other shared warehouses.
            .OrderByDescending(w => w.BranchId == working && w.IsDefault)
            .ThenByDescending(w => w.BranchId == working)
            .ThenByDescending(w => w.BranchId == null && w.IsDefault)
            .ThenByDescending(w => w.BranchId == null)
            .ThenByDescending(w => w.IsDefault)
            .ThenBy(w => w.Name)
            .ThenBy(w => w.Id)
            .Select(w => new WarehouseDto(w.Id, w.Name, w.Code, w.AddressLine, w.IsDefault, w.IsActive, w.BranchId))
            .ToListAsync(ct);
    }

    /// <summary>
    /// The core may save twice, once for the insert and once for the default promotion, and both
    /// run inside the InTransactionAsync call.
    /// </summary>
    public Task<Result<WarehouseDto>> CreateWarehouseAsync(SaveWarehouse input, CancellationToken ct)
        => _db.InTransactionAsync(ct => CreateWarehouseCoreAsync(input, ct), ct);

    private async Task<Result<WarehouseDto>> CreateWarehouseCoreAsync(SaveWarehouse input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name) || string.IsNullOrWhiteSpace(input.Code))
            return Error.Validation("Warehouse name and code are required.");

        // An address that begins with the marker "[SR:" is rejected, even after leading
        // whitespace, for example "  [SR:x".
        if (input.AddressLine?.TrimStart().StartsWith("[SR:", StringComparison.Ordinal) == true)
            return Error.Validation("The address can't start with \"[SR:\".");

        // Counts every warehouse, active or not. Once one exists, any further warehouse needs the
        // multi_warehouse feature, whatever its active flag.
        var warehouseCount = await _db.Warehouses.CountAsync(ct);
        if (warehouseCount >= 1 && !await _entitlements.HasFeatureAsync(_currentUser.UserId, "multi_warehouse", ct))
            return Error.Forbidden(
                "Multiple warehouses require the Multi-warehouse feature. Upgrade your plan to add more warehouses.");
        // Only active warehouses count against the plan's warehouse cap.
        if (input.IsActive)
        {
            var capError = await PlanCaps.CheckAsync(_db, _entitlements, _currentUser.UserId, PlanCaps.Kind.Warehouse, 1, ct);
            if (capError is { } error) return error;
        }

        var access = await _branch.GetAsync(ct);
        // A pinned user may neither name a different branch nor ask for a shared warehouse.
        // Leaving BranchId empty or giving their own branch is allowed.
        if (access.PinnedBranchId is { } pinned
            && (input.BranchId is { } b && b != pinned || input.Shared))
            return Error.Forbidden("You can only add warehouses to your own branch.");

        Guid? branchId;
        if (input.Shared)
        {
            branchId = null;
        }
        else
        {
            // The branch is chosen in this order: the pinned branch, then the requested branch,
            // then the current or default branch. A shared warehouse skips this and stays null.
            branchId = access.PinnedBranchId
                ?? input.BranchId
                ?? await _branch.CurrentOrDefaultAsync(ct);
        }

        // A null branch (shared) skips this check. Any chosen branch must exist and be active.
        if (branchId is { } bid
            && !await _db.Branches.AnyAsync(br => br.Id == bid && br.IsActive, ct))
            return Error.Validation("Pick an active branch for this warehouse.");

        var entity = new Warehouse
        {
            BranchId = branchId,
            Name = input.Name.Trim(),
            Code = input.Code.Trim(),
            AddressLine = input.AddressLine,
            IsDefault = false,
            IsActive = input.IsActive,
        };
        _db.Warehouses.Add(entity);
        // Saved before the default check, so the new row has its Id, which HasDefaultAsync
        // receives alongside the branch.
        await _db.SaveChangesAsync(ct);

        if (entity.IsActive)
        {
            // An active warehouse becomes the default when asked, or when HasDefaultAsync finds no
            // default for its branch. An inactive one is never made default here.
            if (input.IsDefault || !await WarehouseRules.HasDefaultAsync(_db, branchId, entity.Id, ct))
                await WarehouseRules.MakeDefaultAsync(_db, entity, ct);
        }

        return Result.Success(new WarehouseDto(entity.Id, entity.Name, entity.Code, entity.AddressLine, entity.IsDefault, entity.IsActive, entity.BranchId));
    }

    public Task<Result<WarehouseDto>> UpdateWarehouseAsync(Guid id, SaveWarehouse input, CancellationToken ct)
        => _db.InTransactionAsync(ct => UpdateWarehouseCoreAsync(id, input, ct), ct);

    private async Task<Result<WarehouseDto>> UpdateWarehouseCoreAsync(Guid id, SaveWarehouse input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name) || string.IsNullOrWhiteSpace(input.Code))
            return Error.Validation("Warehouse name and code are required.");

        // An address that already starts with the marker may be kept as it is, but not newly set.
        if (input.AddressLine?.TrimStart().StartsWith("[SR:", StringComparison.Ordinal) == true
            && !await _db.Warehouses.AnyAsync(w => w.Id == id && w.AddressLine == input.AddressLine, ct))
            return Error.Validation("The address can't start with \"[SR:\".");

        // Loaded after the marker check. That check compares the stored address in its own query,
        // so an unchanged "[SR:" address can still be saved.
        var entity = await _db.Warehouses.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Error.NotFound("Warehouse not found.");

        // The activation cap counts only active warehouses → only gate flipping one on.
        if (!entity.IsActive && input.IsActive)
        {
            var capError = await PlanCaps.CheckAsync(_db, _entitlements, _currentUser.UserId, PlanCaps.Kind.Warehouse, 1, ct);
            if (capError is { } error) return error;
        }

        var access = await _branch.GetAsync(ct);
        // A pinned user may edit only warehouses in their own branch. A shared warehouse, with a
        // null BranchId, counts as another branch.
        if (access.PinnedBranchId is { } pinned
            && (entity.BranchId is not { } eb1 || eb1 != pinned))
            return Error.Forbidden("That warehouse belongs to another branch.");

        // The current default cannot be un-defaulted or switched off directly. Another warehouse
        // must become the default first, which moves the flag.
        if (entity.IsDefault)
        {
            if (!input.IsDefault || !input.IsActive)
                return Error.Validation("This is the default warehouse. Make another warehouse the default first.");
        }
        // Applies to every warehouse, so an inactive warehouse can never be requested as the
        // default.
        if (input.IsDefault && !input.IsActive)
            return Error.Validation("Switch the warehouse on before making it the default.");

        entity.Name = input.Name.Trim();
        entity.Code = input.Code.Trim();
        entity.AddressLine = input.AddressLine;
        entity.IsActive = input.IsActive;

        // Shared forces a null branch. Otherwise a missing BranchId keeps the current branch, so
        // omitting it never moves the warehouse.
        Guid? target = input.Shared ? null : input.BranchId ?? entity.BranchId;
        if (target != entity.BranchId)
        {
            // IsPinned blocks any change of branch, even toward the user's own branch, before that
            // branch is checked.
            if (access.IsPinned)
                return Error.Forbidden("Only the owner can move a warehouse between branches.");
            if (target is { } t
                && !await _db.Branches.AnyAsync(b => b.Id == t && b.IsActive, ct))
                return Error.Validation("Pick an active branch.");

            entity.BranchId = target;
            // A moved warehouse loses its default flag. If IsDefault was requested, the step after
            // the save makes it the default again in its new branch.
            entity.IsDefault = false;
        }

        await _db.SaveChangesAsync(ct);

        // Runs only after the save, and only when the flag is not already set. A warehouse that is
        // already the default is not promoted a second time.
        if (input.IsDefault && !entity.IsDefault)
            await WarehouseRules.MakeDefaultAsync(_db, entity, ct);

        return Result.Success(new WarehouseDto(entity.Id, entity.Name, entity.Code, entity.AddressLine, entity.IsDefault, entity.IsActive, entity.BranchId));
    }

    public async Task<Result> DeleteWarehouseAsync(Guid id, CancellationToken ct)
    {
        var entity = await _db.Warehouses.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (entity is null) return Result.Failure(Error.NotFound("Warehouse not found."));

        var access = await _branch.GetAsync(ct);
        // Uses the same branch rule as update: pinned users can delete only warehouses in their
        // own branch.
        if (access.PinnedBranchId is { } pinned
            && (entity.BranchId is not { } eb || eb != pinned))
            return Result.Failure(Error.Forbidden("That warehouse belongs to another branch."));

        // The default is refused first, so a default warehouse that holds stock reports the
        // default conflict.
        if (entity.IsDefault)
            return Result.Failure(Error.Conflict("The default warehouse cannot be deleted."));
        // Any StockBalances row for the warehouse blocks the delete, whatever its quantity.
        if (await _db.StockBalances.AnyAsync(s => s.WarehouseId == id, ct))
            return Result.Failure(Error.Conflict("Warehouse holds stock and cannot be deleted."));

        _db.Warehouses.Remove(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }
}
