using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Catalog = BusinessPlatform.Domain.Catalog;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ProductService : IProductService
{
    private readonly AppDbContext _db;
    private readonly IInventoryAdjustmentService _adjustments;

    // ── Fits (spare parts) ──
    // What a part fits, as the owner wrote it: free text, many answers at once ("Galaxy S21,
    // S21 Plus, S21 Ultra"), and the same answer twice given two spellings. Stored one line,
    // the list mending themselves — names trimmed, inner runs of spaces turned into one,
    // blanks dropped, and a name given twice kept once whatever its case ("s21" and "S21"
    // are one phone), the first answer's spelling kept.
    internal static string? CleanFits(string? fits)
    {
        if (string.IsNullOrWhiteSpace(fits)) return null;
        // The Arabic comma is a separator too, so lists written with it split the same way.
        var names = fits.Split([',', '،', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => Regex.Replace(x, @"\s+", " "))
            .Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        var clean = string.Join(", ", names);
        // Input made only of separators, such as ", ;", leaves nothing and is stored as null.
        return clean.Length == 0 ? null : clean;
    }

    // BusinessPlatform 2410+: a number on the label scale. 1-8 digits once the
    // leading zeros are off, and not zero. A separator, a letter, or a ninth
    // digit is not guessed at. Digits typed in Bangla are taken as the numbers
    // they are, because that is how a catalogue kept in Bangla would carry them.
    private const string ScaleCodeProblem = "The scale code is the item's number on the label scale: digits only, up to 8, and not all zeros.";

    // Leading zeros are dropped; a code of nothing but zeros is no number at all.
    internal static (bool Ok, string? Code) CleanScaleCode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return (true, null);
        var digits = new StringBuilder();
        var t = raw.Trim();
        // A digit is held by what it is as well as how it is written: ASCII, or
        // the Bangla block. Another script that happens to format as a number is
        // neither, and is not one.
        for (var i = 0; i < t.Length; i++)
        {
            var c = t[i];
            if (c is >= '0' and <= '9') digits.Append(c);
            else if (c is >= '\u09E6' and <= '\u09EF') digits.Append((char)('0' + (c - '\u09E6')));
            else return (false, null);
        }
        // Leading zeros go before the length check, so "000123" is stored as "123", "00012345678"
        // passes as eight digits, and "0000" ends up empty and is refused as no number.
        var code = digits.ToString().TrimStart('0');
        // The upper bound counts only significant digits; a ninth one, such as "123456789", is
        // refused rather than cut down.
        return code.Length is < 1 or > 8 ? (false, null) : (true, code);
    }

    private async Task<Error?> ScaleCodeTakenAsync(string? code, Guid? selfId, CancellationToken ct)
    {
        if (code is null) return null;
        // What's refused is the code on a different product.
        var taken = await _db.Products.AsNoTracking()
            .Where(x => x.ScaleCode == code && x.Id != selfId)
            .Select(x => x.Name)
            .FirstOrDefaultAsync(ct);
        return taken is null ? null : Error.Conflict($"Scale code {code} already belongs to '{taken}'. Each item needs its own number on the label scale.");
    }

    public ProductService(AppDbContext db, IInventoryAdjustmentService adjustments)
    { _db = db; _adjustments = adjustments; }

    private static ProductDto Map(Catalog.Product p) => new(
        p.Id, p.Name, p.Sku, p.Description, p.CategoryId, p.BrandId, p.BaseUnitId, p.TaxCodeId,
        p.MrpPrice, p.SalePrice, p.WholesalePrice, p.MinSellPrice, p.CostPrice, p.SecondaryUnitId, p.SecondaryUnitFactor,
        p.ReorderLevel, p.IsBatchTracked, p.IsActive, p.ImageUrl, p.IsService, p.Location, p.MinWholesaleQty, p.HasVariants, null, p.TracksExpiry,
        p.IsSerialTracked, p.WarrantyUnit, p.WarrantyDuration, p.MedicineId, p.ContainerProductId, p.ContainerValue,
        p.IsContainer,
        null,
        p.SecondarySalePrice,
        null, null, null, null, 0, null,
        TradeCostRateJson.Read(p.TradeCostRatesJson),
        p.Fits,
        p.IsPack, p.PackSessions, p.PackValidDays, p.PackCoversProductId,
        p.ScaleCode,
        p.FollowUpDays, p.FollowUpLabel,
        p.SerialLabel,
        p.Serial2Label);

    /// <summary>
    /// A label trimmed, or null when it is blank.
    /// </summary>
    internal static string? CleanLabel(string? label) =>
        string.IsNullOrWhiteSpace(label) ? null : label.Trim();

    /// <summary>
    /// The brand a medicine's maker stands for: found by name whatever its case, or added.
    /// </summary>
    private async Task<Guid?> ResolveMedicineBrandAsync(Guid? medicineId, CancellationToken ct)
    {
        if (medicineId is not { } id) return null;
        var company = await _db.Medicines.AsNoTracking()
            .Where(m => m.Id == id)
            .Select(m => m.CompanyName)
            .FirstOrDefaultAsync(ct);
        if (string.IsNullOrWhiteSpace(company)) return null;
        var name = company.Trim();
        // Both sides are lowered before comparing, so "acme" finds a stored "ACME" and no second
        // brand is made for a change of case.
        var brand = await _db.Brands.FirstOrDefaultAsync(b => b.Name.ToLower() == name.ToLower(), ct);
        if (brand is not null) return brand.Id;
        // The new brand is only added to the context, not saved here; it is written whenever the
        // context is next saved, and the same call in that unit of work finds it only after that.
        var created = new Catalog.Brand { Name = name };
        _db.Brands.Add(created);
        return created.Id;
    }

    /// <summary>
    /// The whole create runs in one transaction, so a failure part way saves none of it.
    /// </summary>
    public Task<Result<ProductDto>> CreateAsync(SaveProduct input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, c => CreateCoreAsync(input, c), ct);

    /// <summary>
    /// A single stock movement of any kind locks the base unit.
    /// </summary>
    public Task<bool> IsBaseUnitLockedAsync(Guid id, CancellationToken ct) =>
        _db.StockMovements.AnyAsync(m => m.ProductId == id, ct);

    public Task<Result<ProductDto>> UpdateAsync(Guid id, SaveProduct input, CancellationToken ct) =>
        UnitOfWork.InTransactionAsync(_db, c => UpdateCoreAsync(id, input, c), ct);

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var p = await _db.Products.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (p is null) return Result.Failure(Error.NotFound("Product not found."));
        var onHand = await _db.StockBalances.AsNoTracking()
            .Where(b => b.ProductId == id)
            .SumAsync(b => (decimal?)b.QtyBase, ct) ?? 0m;
        // Any non-zero total blocks deletion, a negative balance as well as a positive one.
        if (onHand != 0m)
            return Result.Failure(Error.Conflict($"This product still has {onHand:0.##} in stock. Adjust the stock to zero (or make the product inactive) before deleting it, so its value leaves the books properly."));
        _db.Products.Remove(p);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    private static Result CheckOpeningSerials(SaveProduct input)
    {
        var anySerials = input.OpeningSerials is { Count: > 0 }
            || (input.Variants?.Any(v => v.OpeningSerials is { Count: > 0 }) ?? false);
        if (!anySerials) return Result.Success();
        if (input.IsService || !input.IsSerialTracked)
            return Result.Failure(Error.Validation("IMEI / serial numbers can only be added to an item that tracks serials."));
        // Serials at product level are refused when the item has variants; each variant carries
        // its own.
        if (input.OpeningSerials is { Count: > 0 } && (input.HasVariants || input.OpeningStockQty <= 0m))
            return Result.Failure(Error.Validation("Enter the serial numbers against the opening stock they belong to."));
        // This runs even when only variants hold serials, with the product's own opening quantity
        // and list.
        var main = CheckOpeningSerials(input.Name, input.OpeningStockQty, input.OpeningSerials);
        if (main.IsFailure) return main;
        foreach (var v in input.Variants ?? Array.Empty<SaveProductVariant>())
        {
            if (v.OpeningSerials is not { Count: > 0 }) continue;
            if (v.OpeningStockQty <= 0m)
                return Result.Failure(Error.Validation($"{input.Name} {v.VariantName}: serial numbers need an opening quantity."));
            var checkedVariant = CheckOpeningSerials($"{input.Name} {v.VariantName}", v.OpeningStockQty, v.OpeningSerials);
            if (checkedVariant.IsFailure) return checkedVariant;
        }
        return Result.Success();
    }

    private static string GenVariantSku(string baseSku, HashSet<string> taken)
    {
        var n = 1;
        string sku;
        do
        {
            // With base "ABC" and "ABC-V1" already in taken, this returns "ABC-V2". The result is
            // not added to taken, so a caller making several must add each one itself.
            sku = $"{baseSku}-V{n++}";
        } while (taken.Contains(sku));
        return sku;
    }

    private static IReadOnlyDictionary<string, string>? ParseAttributes(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var attributes = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // An empty object "{}" is treated like no attributes at all.
            return attributes is { Count: > 0 } ? attributes : null;
        }
        catch (JsonException)
        {
            // Malformed or non-string-valued JSON is read as no attributes rather than failing the
            // save.
            return null;
        }
    }

    /// <summary>
    /// The price is kept only when the secondary unit really groups several base units; with a
    /// factor of 12 and price 5 it is 5, with a factor of 1 it is null.
    /// </summary>
    private static decimal? LoosePrice(decimal? price, decimal factor) =>
        price is > 0m && factor > 1m ? price : null;

    private async Task<Result> SyncPackUnitsAsync(Catalog.Product p, IReadOnlyList<PackUnitInput>? packs, CancellationToken ct)
    {
        // Null leaves the pack units as they are, while an empty list removes them all.
        if (packs is null) return Result.Success();
        var existing = await _db.ProductUnits
            .Where(u => u.ProductId == p.Id && !u.IsBaseUnit)
            .ToListAsync(ct);
        // Only non-base units are loaded, so the base unit is never removed here.
        foreach (var gone in existing.Where(e => packs.All(x => x.UnitId != e.UnitId)))
            _db.ProductUnits.Remove(gone);
        foreach (var x in packs)
        {
            var unit = existing.FirstOrDefault(e => e.UnitId == x.UnitId);
            if (unit is null)
            {
                unit = new Catalog.ProductUnit { ProductId = p.Id, UnitId = x.UnitId };
                _db.ProductUnits.Add(unit);
            }
            unit.ConversionToBase = x.PerBase;
            // Prices are kept to four decimal places, so 1.23456 becomes 1.2346.
            unit.SalePrice = x.SalePrice is { } price ? Math.Round(price, 4) : null;
        }
        return Result.Success();
    }

    /// <summary>
    /// A value equal to the product's own is dropped: with product 10, a value of 10 gives null and
    /// 12 gives 12.
    /// </summary>
    internal static decimal? PositiveUnlessSame(decimal? v, decimal product) =>
        v is > 0m && v != product ? v : null;
}
