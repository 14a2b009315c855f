/*
 * Product barcodes are managed here: a scanned code is resolved to its product or variant with
 * effective prices, catalogue rows are listed with stock and codes, and codes are added,
 * soft-deleted and bulk-generated. Reads use AppDbContext without tracking, while writes add
 * ProductBarcode rows stamped with the context's current business and then save. A product-level
 * line has a null VariantId, and a product with HasVariants and live variants is handled one
 * variant at a time. Auto-made codes come from NextEan13 and are checked against existing
 * barcodes. Auto-generation and bulk generation are gated by entitlement checks for the current
 * user.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Holds no state beyond the injected context and services, so each call queries the database
/// afresh.
/// </summary>
public sealed class BarcodeService : IBarcodeService
{
    private readonly AppDbContext _db;
    private readonly ICurrentUser _currentUser;
    private readonly IEntitlementService _entitlements;

    public BarcodeService(AppDbContext db, ICurrentUser currentUser, IEntitlementService entitlements)
    {
        _db = db;
        _currentUser = currentUser;
        _entitlements = entitlements;
    }

    /// <summary>
    /// Asks the entitlement service whether the current user has the "barcode" feature; only
    /// AddAsync's auto-generate path calls it.
    /// </summary>
    private async Task<bool> HasBarcodeAsync(CancellationToken ct) =>
        await _entitlements.HasFeatureAsync(_currentUser.UserId, "barcode", ct);

    /// <summary>Every barcode with the product and variant it belongs to.</summary>
    public async Task<IReadOnlyList<BarcodeMapEntry>> MapAsync(CancellationToken ct) =>
        await _db.ProductBarcodes.AsNoTracking()
            .Select(b => new BarcodeMapEntry(b.Barcode, b.ProductId, b.VariantId))
            .ToListAsync(ct);

    /// <summary>
    /// Takes up to three lookups: the barcode row, its product, and, only when the row names a
    /// variant, that variant's price overrides.
    /// </summary>
    public async Task<Result<BarcodeResolveDto>> ResolveAsync(string code, CancellationToken ct)
    {
        // Null becomes empty and surrounding whitespace is dropped, so " 123 " and "123" match the
        // same stored code exactly.
        code = code?.Trim() ?? "";
        if (code.Length == 0)
            return Result.Failure<BarcodeResolveDto>(Error.Validation("No barcode supplied."));

        var match = await _db.ProductBarcodes.AsNoTracking()
            .FirstOrDefaultAsync(b => b.Barcode == code, ct);
        if (match is null)
            return Result.Failure<BarcodeResolveDto>(Error.NotFound("No product is assigned to this barcode."));

        var product = await _db.Products.AsNoTracking().FirstOrDefaultAsync(x => x.Id == match.ProductId, ct);
        if (product is null)
            return Result.Failure<BarcodeResolveDto>(Error.NotFound("Product not found for this barcode."));

        // Only the two override columns are read; if the variant row is absent, variant is null
        // and the product's own prices apply.
        var variant = match.VariantId is { } vid
            ? await _db.ProductVariants.AsNoTracking().Where(x => x.Id == vid)
                .Select(x => new { x.PriceOverride, x.MrpOverride }).FirstOrDefaultAsync(ct)
            : null;

        // A non-null override wins: PriceOverride 120 with SalePrice 100 gives 120, while a null
        // MrpOverride falls back to MrpPrice.
        return Result.Success(new BarcodeResolveDto(
            product.Id, match.VariantId, product.Name, product.Sku, product.BaseUnitId,
            variant?.PriceOverride ?? product.SalePrice,
            variant?.MrpOverride ?? product.MrpPrice,
            product.IsService, product.Kind == ProductKind.Combo));
    }

    /// <summary>
    /// What the Barcodes screen lists: every live product with its right-now stock and barcodes.
    /// A variant-owning product is expanded into one row per live variant.
    /// </summary>
    public async Task<IReadOnlyList<ProductBarcodesDto>> ListByProductAsync(CancellationToken ct)
    {
        // Unit symbol and category name come from subqueries inside the same projection, so each
        // is null when no matching row exists.
        var products = await _db.Products.AsNoTracking().Where(p => p.IsActive)
            .OrderBy(p => p.Name)
            .Select(p => new
            {
                p.Id, p.Name, p.Sku, p.SalePrice, p.MrpPrice, p.IsService, p.HasVariants,
                IsCombo = p.Kind == ProductKind.Combo,
                Unit = _db.Units.Where(u => u.Id == p.BaseUnitId).Select(u => u.Symbol).FirstOrDefault(),
                Category = (from c in _db.Categories where c.Id == p.CategoryId select c.Name).FirstOrDefault()
            })
            .ToListAsync(ct);
        // Returning here skips the variant, barcode and stock queries when no product is active.
        if (products.Count == 0) return Array.Empty<ProductBarcodesDto>();

        // All active variants load in one query; the VariantName ordering carries into each lookup
        // group, so a product's variant rows come out name-sorted.
        var variants = await _db.ProductVariants.AsNoTracking().Where(v => v.IsActive)
            .OrderBy(v => v.VariantName)
            .Select(v => new { v.Id, v.ProductId, v.VariantName, v.Sku, v.PriceOverride, v.MrpOverride })
            .ToListAsync(ct);
        var byProduct = variants.ToLookup(v => v.ProductId);

        var barcodes = await _db.ProductBarcodes.AsNoTracking()
            .Select(b => new BarcodeDto(b.Id, b.ProductId, b.VariantId, b.Barcode, b.IsPrimary))
            .ToListAsync(ct);
        // Keying by (ProductId, VariantId) keeps product-level codes (null variant) apart from
        // each variant's; an absent key yields an empty sequence.
        var barcodesByLine = barcodes.ToLookup(b => (b.ProductId, b.VariantId));

        // Quantities are summed over every StockBalances row sharing a product/variant pair; a
        // line with no rows later reads as the default value through GetValueOrDefault.
        var stockRows = await _db.StockBalances.AsNoTracking()
            .GroupBy(s => new { s.ProductId, s.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(ct);
        var stockByLine = stockRows.ToDictionary(x => (x.ProductId, x.VariantId), x => x.Qty);

        var result = new List<ProductBarcodesDto>(products.Count);
        foreach (var p in products)
        {
            // GetRange(0, 0) yields an empty list of the same anonymous type so both branches
            // share one type; a HasVariants product with no live variants falls through to one
            // product-level row.
            var owned = p.HasVariants ? byProduct[p.Id].ToList() : variants.GetRange(0, 0);
            if (owned.Count == 0)
            {
                result.Add(new ProductBarcodesDto(
                    p.Id, p.Name, p.Sku, p.SalePrice, barcodesByLine[(p.Id, null)].ToList(),
                    p.IsService, p.IsCombo, null, null, p.MrpPrice, stockByLine.GetValueOrDefault((p.Id, null)),
                    p.Unit, p.Category));
                continue;
            }
            foreach (var v in owned)
            {
                Guid vid = v.Id;
                // The variant SKU replaces the product SKU only when it is not blank.
                result.Add(new ProductBarcodesDto(
                    p.Id, p.Name,
                    string.IsNullOrWhiteSpace(v.Sku) ? p.Sku : v.Sku,
                    v.PriceOverride ?? p.SalePrice,
                    barcodesByLine[(p.Id, vid)].ToList(),
                    p.IsService, p.IsCombo, vid, v.VariantName, v.MrpOverride ?? p.MrpPrice,
                    stockByLine.GetValueOrDefault((p.Id, vid)), p.Unit, p.Category));
            }
        }
        return result;
    }

    /// <summary>
    /// Checks run in order: entitlement for auto codes, product existence, cleaning or generating
    /// the code, global uniqueness, variant ownership; then the primary flag is set and the row
    /// saved.
    /// </summary>
    public async Task<Result<BarcodeDto>> AddAsync(AddBarcodeInput input, CancellationToken ct)
    {
        // Only an auto-made code needs the barcode feature; a typed one is always accepted.
        bool typed = !string.IsNullOrWhiteSpace(input.Barcode);
        if (!typed && !await HasBarcodeAsync(ct))
            return Result.Failure<BarcodeDto>(Error.Forbidden("Barcodes are not included in your current plan."));

        if (!await _db.Products.AnyAsync(p => p.Id == input.ProductId, ct))
            return Result.Failure<BarcodeDto>(Error.Validation("Product not found."));

        string code;
        if (typed)
        {
            // A scanner keys like a person, so the code is reduced to the digits it would send.
            var cleaned = PackBarcodes.Clean(input.Barcode);
            // A null from Clean rejects the input; the cleaned value, not the raw text, is what
            // gets checked for duplicates and stored.
            if (cleaned is null)
                return Result.Failure<BarcodeDto>(Error.Validation(
                    "That barcode has characters a scanner never sends. Scan it again or type the digits under the bars."));
            code = cleaned;
        }
        else
        {
            code = await GenerateUniqueAsync(ct);
        }
        // Uniqueness is checked against every barcode row regardless of product, and applies to
        // generated codes too.
        if (await _db.ProductBarcodes.AnyAsync(b => b.Barcode == code, ct))
            return Result.Failure<BarcodeDto>(Error.Conflict($"Barcode '{code}' is already assigned."));

        // A supplied variant must belong to the same product, not merely exist.
        if (input.VariantId is { } variantId &&
            !await _db.ProductVariants.AnyAsync(v => v.Id == variantId && v.ProductId == input.ProductId, ct))
            return Result.Failure<BarcodeDto>(Error.Validation("Variant not found."));

        // A line's first barcode becomes its primary, so a single-code product needs no extra step.
        bool isPrimary = !await _db.ProductBarcodes.AnyAsync(
            b => b.ProductId == input.ProductId && b.VariantId == input.VariantId, ct);

        var entity = new ProductBarcode
        {
            BusinessId = _db.CurrentBusinessId,
            ProductId = input.ProductId,
            VariantId = input.VariantId,
            Barcode = code,
            IsPrimary = isPrimary
        };

        _db.ProductBarcodes.Add(entity);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new BarcodeDto(entity.Id, entity.ProductId, entity.VariantId, entity.Barcode, entity.IsPrimary));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        // Loaded with tracking, so the flag changes below are written by SaveChangesAsync.
        var barcode = await _db.ProductBarcodes.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (barcode is null)
            return Result.Failure(Error.NotFound("Barcode not found."));

        // Soft delete: the row stays and is marked with the UTC deletion time.
        barcode.IsDeleted = true;
        barcode.DeletedAtUtc = DateTimeOffset.UtcNow;
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Code generation for the whole catalogue: one auto EAN-13 for every active product or
    /// variant that has none yet. Returns how many it created.
    /// </summary>
    public async Task<Result<int>> GenerateMissingAsync(CancellationToken ct)
    {
        // Stamping codes across the whole catalogue needs the advanced barcode feature.
        if (!await _entitlements.HasFeatureAsync(_currentUser.UserId, "barcode_advanced", ct))
            return Result.Failure<int>(Error.Forbidden("Bulk barcode generation is a Pro-plan feature."));

        // Distinct pairs that already own a code; VariantId is cast to Guid? so product-level
        // entries match the (p.Id, null) lookups below.
        var have = (await _db.ProductBarcodes.AsNoTracking()
                .Select(b => new { b.ProductId, b.VariantId }).Distinct().ToListAsync(ct))
            .Select(b => (b.ProductId, (Guid?)b.VariantId))
            .ToHashSet();

        var products = await _db.Products.AsNoTracking().Where(p => p.IsActive)
            .Select(p => new { p.Id, p.HasVariants }).ToListAsync(ct);
        var variants = await _db.ProductVariants.AsNoTracking().Where(v => v.IsActive)
            .Select(v => new { v.Id, v.ProductId }).ToListAsync(ct);
        var byProduct = variants.ToLookup(v => v.ProductId, v => v.Id);

        var missing = new List<(Guid ProductId, Guid? VariantId)>();
        foreach (var p in products)
        {
            // Same expansion rule as ListByProductAsync: a HasVariants product without live
            // variants is treated as a single product-level line.
            var owned = p.HasVariants ? byProduct[p.Id].ToList() : new List<Guid>();
            if (owned.Count == 0)
            {
                if (!have.Contains((p.Id, null))) missing.Add((p.Id, null));
            }
            else
            {
                // For a product with live variants, each variant lacking a code is queued; a
                // product-level code on that product does not count.
                missing.AddRange(owned.Where(v => !have.Contains((p.Id, v))).Select(v => (p.Id, (Guid?)v)));
            }
        }
        if (missing.Count == 0) return Result.Success(0);

        // Existing codes load once; taken.Add returns false on a repeat, so the loop redraws until
        // the code is new to both the database and this batch.
        var taken = (await _db.ProductBarcodes.AsNoTracking().Select(b => b.Barcode).ToListAsync(ct)).ToHashSet();
        foreach (var (productId, variantId) in missing)
        {
            string code;
            do { code = NextEan13(); } while (!taken.Add(code));
            // Each new row is primary because its line had no code before.
            _db.ProductBarcodes.Add(new ProductBarcode
            {
                BusinessId = _db.CurrentBusinessId,
                ProductId = productId, VariantId = variantId,
                Barcode = code, IsPrimary = true
            });
        }
        // A single save writes every generated row together.
        await _db.SaveChangesAsync(ct);
        return Result.Success(missing.Count);
    }

    /// <summary>
    /// Each attempt costs one database query, so at most 25 queries before the fallback.
    /// </summary>
    private async Task<string> GenerateUniqueAsync(CancellationToken ct)
    {
        // Collisions are astronomically unlikely, but a retry loop is cheap and keeps it honest.
        for (var attempt = 0; attempt < 25; attempt++)
        {
            var candidate = NextEan13();
            if (!await _db.ProductBarcodes.AnyAsync(b => b.Barcode == candidate, ct))
                return candidate;
        }
        // After 25 collisions the fallback is "200", six fractional-second digits and one digit
        // from 0 to 8, ten characters in all; AddAsync's uniqueness check still runs on it.
        return $"200{DateTime.UtcNow:ffffff}{Random.Shared.Next(0, 9)}";
    }

    /// <summary>Global GS1 range "200" (store use), 9 more digits, then the spec check digit.</summary>
    private static string NextEan13()
    {
        // Thirteen chars on the stack; the only heap allocation is the returned string.
        Span<char> digits = stackalloc char[13];
        digits[0] = '2'; digits[1] = '0'; digits[2] = '0';
        // Positions 3 to 11 get random digits 0 to 9, since Next excludes its upper bound.
        for (int i = 3; i < 12; i++) digits[i] = (char)('0' + Random.Shared.Next(0, 10));

        int sum = 0;
        // Weights alternate 1, 3, 1, 3 from the left over the first twelve digits; for 200
        // followed by nine zeros the sum is 2.
        for (int i = 0; i < 12; i++) sum += (digits[i] - '0') * (i % 2 == 0 ? 1 : 3);
        // The outer modulo turns a sum ending in 0 into check digit 0 instead of 10; with sum 2
        // the digit is (10 - 2) % 10 = 8, giving 2000000000008.
        digits[12] = (char)('0' + ((10 - sum % 10) % 10));
        return new string(digits);
    }
}
