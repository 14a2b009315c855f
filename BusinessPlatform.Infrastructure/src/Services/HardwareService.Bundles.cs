/*
 * Lists, saves and shows hardware bundles and buyer orders through the `_db` EF Core context.
 * `ListBundlesAsync` filters by search terms and counts the matches. It then sorts and pages them,
 * loads each bundle's items with their products, and resolves plan names for the DTOs.
 * `SaveBundleAsync` validates the input and checks that the referenced products and plan exist. It
 * then loads or creates the bundle, replaces its items, saves, and reloads the result without
 * tracking. `GetBuyerOrderAsync` returns an order only when the caller supplies that order's
 * lookup code.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hardware;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hardware;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The hardware catalogue and the orders coming off it.
/// </summary>
public sealed partial class HardwareService : IHardwareService
{
    public async Task<PagedResult<HardwareBundleDto>> ListBundlesAsync(PageRequest page, CancellationToken ct)
    {
        IQueryable<HardwareBundle> q = _db.HardwareBundles.AsNoTracking();

        // Each pattern adds its own `Where`, so a bundle must match every term, each one in either
        // `Name` or `NameBn`, case-insensitively, with backslash as the escape character.
        if (!string.IsNullOrWhiteSpace(page.Search))
            foreach (var pat in SearchTerms.Patterns(page.Search!))
                q = q.Where(b => EF.Functions.ILike(b.Name, pat, "\\")
                               || (b.NameBn != null && EF.Functions.ILike(b.NameBn, pat, "\\")));

        // The count is taken before sorting and paging, so `total` covers every filtered bundle,
        // not just this page.
        int total = await q.CountAsync(ct);

        // When the sort map yields no ordering for `page.Sort`, rows fall back to `SortOrder` and
        // then `Name`.
        IOrderedQueryable<HardwareBundle> sorted = SortMap.For(q)
            .Add("name", b => b.Name)
            .Add("price", b => b.Price)
            .Apply(q, page.Sort) ?? q.OrderBy(b => b.SortOrder).ThenBy(b => b.Name);

        // `Id` is the last tie breaker, so rows with equal sort keys keep one order and paging
        // neither repeats nor skips them.
        List<HardwareBundle> rows = await sorted.ThenBy(b => b.Id)
            .Skip(page.Skip).Take(page.NormalizedSize)
            .Include(b => b.Items).ThenInclude(i => i.Product)
            .ToListAsync(ct);

        // Plan names for the whole page are fetched in one call and shared by every `ToDto` call.
        Dictionary<Guid, string> plans = await PlanNamesAsync(rows, ct);
        return new PagedResult<HardwareBundleDto>(
            rows.Select(b => ToDto(b, plans)).ToList(), total,
            page.NormalizedPage, page.NormalizedSize);
    }

    public async Task<Result<HardwareBundleDto>> SaveBundleAsync(
        Guid? id, SaveHardwareBundleInput input, CancellationToken ct)
    {
        // Kind is matched ignoring case; any value other than package or combo is refused.
        bool isPackage = string.Equals(input.Kind, "package",
            StringComparison.OrdinalIgnoreCase);
        if (!isPackage && !string.Equals(input.Kind, "combo",
            StringComparison.OrdinalIgnoreCase))
            return Error.Validation("Choose combo or package.");

        string? name = Clean(input.Name, 160);
        if (name is null) return Error.Validation("A name is required.");
        if (input.Price <= 0) return Error.Validation("Enter a price above zero.");
        // A list price of 0 means no crossed-out price. With price 500, a list price of 400 is
        // refused, while 0 or 600 is accepted.
        if (input.ListPrice < 0 || (input.ListPrice > 0 && input.ListPrice < input.Price))
            return Error.Validation("The crossed-out price must be higher than the selling price, or left empty.");
        // The advance may range from 0 up to and including the price.
        if (input.AdvanceAmount < 0 || input.AdvanceAmount > input.Price)
            return Error.Validation("The advance cannot be more than the price.");

        Result<List<string>> images = CleanImages(input.Images);
        if (images.IsFailure) return images.Error;

        // Repeated products merge: two lines for one product with quantities 2 and 3 become a
        // single line of 5. The 1 to 100 limit then applies to that sum. A null item list becomes
        // empty and fails the next check.
        List<HardwareBundleItemInput> items = (input.Items ?? [])
            .GroupBy(i => i.ProductId)
            .Select(g => new HardwareBundleItemInput(g.Key, g.Sum(i => i.Quantity)))
            .ToList();
        if (items.Count == 0 || items.Any(i => i.Quantity is < 1 or > 100))
            return Error.Validation("Add at least one item, 1 to 100 of each.");
        // The limit applies to total quantity, so one product with quantity 2 is a valid combo.
        if (!isPackage && items.Sum(i => i.Quantity) < 2)
            return Error.Validation("A combo needs at least two items. For one item, sell the product itself.");

        var productIds = items.Select(i => i.ProductId).ToList();
        // The ids are unique after grouping, so a lower match count means at least one product id
        // has no row.
        if (await _db.HardwareProducts.CountAsync(p => productIds.Contains(p.Id), ct) != productIds.Count)
            return Error.Validation("One of the items no longer exists.");

        // A software line names a plan and, for a cloud plan, a term. Empty for a combo.
        string? softwareKind = null;
        Guid? planId = null;
        BillingCycle? cycle = null;
        if (isPackage)
        {
            // The kind is trimmed and lower-cased before the known-kinds check, and it is stored
            // in that form.
            softwareKind = input.SoftwareKind?.Trim().ToLowerInvariant();
            if (!HardwareSoftwareKinds.IsKnown(softwareKind))
                return Error.Validation("A package needs a Cytanex software product: cloud plan, Desktop, phone or combo.");

            Plan? plan = input.PlanId is { } pid
                ? await _db.Plans.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pid, ct)
                : null;
            if (plan is null)
                return Error.Validation("Choose the plan this software is on.");
            planId = plan.Id;

            if (softwareKind == "cloud")
            {
                // The term has to be one the plan really sells, so a term priced at nothing
                // is refused here.
                if (!Enum.TryParse(input.BillingCycle, true, out BillingCycle parsed))
                    return Error.Validation("Choose the billing term.");
                if (BillingCycles.PriceOf(plan, parsed) <= 0)
                    return Error.Validation("That plan is not sold for that term.");
                cycle = parsed;
            }
            else
            {
                // A lifetime product needs a lifetime price on the plan.
                string product = softwareKind switch
                {
                    "mobile" => "mobile",
                    "combo"  => "combo",
                    _        => "desktop",
                };
                if (DesktopLicenseSalesService.PriceOf(plan, product) <= 0)
                    return Error.Validation("That plan has no lifetime price for this product.");
            }
        }

        HardwareBundle? bundle = null;
        // An existing bundle is loaded tracked with its items. An unknown id returns `NotFound`
        // before anything changes.
        if (id is { } existing)
        {
            bundle = await _db.HardwareBundles
                .Include(b => b.Items)
                .FirstOrDefaultAsync(b => b.Id == existing, ct);
            if (bundle is null) return Error.NotFound("Bundle not found.");
        }

        // The bundle's own id is passed, so saving it again with its current slug is not treated
        // as a clash.
        Result<string> slug = await UniqueSlugAsync(input.Slug, name, null, bundle?.Id, ct);
        if (slug.IsFailure) return slug.Error;

        if (bundle is null)
        {
            bundle = new HardwareBundle();
            _db.HardwareBundles.Add(bundle);
        }
        else
        {
            // Replace the items the way a multi select does everywhere else here: the form
            // holds the whole set, so a product left off it stops being in the bundle.
            _db.HardwareBundleItems.RemoveRange(bundle.Items);
            // Clearing the collection keeps the removed rows from staying beside the new ones
            // added below.
            bundle.Items.Clear();
        }

        bundle.Kind = isPackage ? HardwareBundleKind.Package : HardwareBundleKind.Combo;
        bundle.Name = name;
        bundle.NameBn = Clean(input.NameBn, 200);
        bundle.Slug = slug.Value;
        bundle.Description = Clean(input.Description, 4000);
        bundle.DescriptionBn = Clean(input.DescriptionBn, 4000);
        bundle.Images = images.Value;
        // Rounding happens after validation, so the price checks above ran on the unrounded
        // values.
        bundle.Price = HardwarePricing.Round(input.Price);
        bundle.ListPrice = HardwarePricing.Round(input.ListPrice);
        bundle.AdvanceAmount = HardwarePricing.Round(input.AdvanceAmount);
        bundle.IsActive = input.IsActive;
        bundle.IsPublic = input.IsPublic;
        bundle.SortOrder = input.SortOrder;
        // For a combo these three stay null, which wipes any software line the bundle had before.
        bundle.SoftwareKind = softwareKind;
        bundle.PlanId = planId;
        bundle.BillingCycle = cycle;
        foreach (HardwareBundleItemInput i in items)
            bundle.Items.Add(new HardwareBundleItem { ProductId = i.ProductId, Quantity = i.Quantity });

        // Any `DbUpdateException` is reported as a slug clash.
        try { await _db.SaveChangesAsync(ct); }
        catch (DbUpdateException)
        { return Error.Conflict("Another item already uses that web address."); }

        // The bundle is reloaded untracked with each item's product so the returned DTO carries
        // product details.
        HardwareBundle saved = await _db.HardwareBundles.AsNoTracking()
            .Include(b => b.Items).ThenInclude(i => i.Product)
            .FirstAsync(b => b.Id == bundle.Id, ct);
        Dictionary<Guid, string> plans = await PlanNamesAsync([saved], ct);
        return Result.Success(ToDto(saved, plans));
    }

    public async Task<Result<HardwareOrderViewDto>> GetBuyerOrderAsync(Guid id, string? code, CancellationToken ct)
    {
        HardwareOrder? o = await _db.HardwareOrders.AsNoTracking()
            .Include(x => x.Lines)
            .FirstOrDefaultAsync(x => x.Id == id, ct);

        // `FixedTimeEquals` takes the same time wherever the bytes differ, and returns false when
        // the lengths differ. A missing order and a wrong or empty code give the same `NotFound`.
        if (o is null || string.IsNullOrEmpty(code)
            || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(o.LookupCode),
                System.Text.Encoding.ASCII.GetBytes(code)))
            return Error.NotFound("We could not find that order.");

        // The buyer view shows the phone only in masked form.
        return Result.Success(new HardwareOrderViewDto(
            o.Id, o.Number, StatusName(o.Status), o.CustomerName,
            MaskPhone(o.CustomerPhone),
            o.Address, o.District, OptionName(o.PaymentOption),
            o.Subtotal, o.DeliveryCharge, o.Total, o.AdvanceDue, o.BalanceOnDelivery,
            o.CurrencyCode, o.PayMethodLabel, o.TrxId, o.SubmittedAtUtc,
            o.CloseReason, o.ShippingNote,
            o.Lines.Select(ToDto).ToList()));
    }
}
