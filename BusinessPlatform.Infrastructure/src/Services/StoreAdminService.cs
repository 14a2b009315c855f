using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Storefront back-office: where each business puts (and re-binds) its public
/// shop links, which products it shows, and how orders come in. The public side
/// is <see cref="PublicService"/>.
/// </summary>
public sealed partial class StoreAdminService : IStoreAdminService
{
    private readonly AppDbContext _db;
    private readonly IQuotationService _quotations;
    private readonly ISalesService _sales;
    private readonly ISettingsService _settings;

    public StoreAdminService(AppDbContext db, IQuotationService quotations, ISalesService sales, ISettingsService settings)
    {
        _db = db;
        _quotations = quotations;
        _sales = sales;
        _settings = settings;
    }

    public async Task<Result<PublicLinksSettingsDto>> SaveSettingsAsync(PublicLinksSettingsDto input, CancellationToken ct)
    {
        var business = await _db.Businesses.FirstOrDefaultAsync(b => b.Id == _db.CurrentBusinessId, ct);
        if (business is null)
            return Error.NotFound("Business not found.");

        var wanted = input.Slug?.Trim().ToLowerInvariant();
        if (!string.IsNullOrEmpty(wanted) && wanted != business.PublicSlug)
        {
            // IsValidSlug alone does not enforce the minimum length, so the "< 3" check supplies
            // the lower bound stated in the message.
            if (!PublicService.IsValidSlug(wanted) || wanted.Length < 3 || ReservedSlugs.Contains(wanted))
                return Error.Validation("Use 3–60 lowercase letters, numbers or dashes for the shop link.");

            // Slugs are globally unique, soft-deleted businesses included, so the
            // check looks past the query filters.
            var taken = await _db.Businesses.IgnoreQueryFilters()
                .AnyAsync(b => b.PublicSlug == wanted && b.Id != business.Id, ct);
            if (taken)
                return Error.Conflict("That shop link is already taken. Try another.");

            business.PublicSlug = wanted;
        }

        // Service-location address (stamped on the public quote/invoice).
        if (input.District is not null) business.District = Clip(input.District, 60);
        if (input.Thana is not null) business.Thana = Clip(input.Thana, 80);
        if (input.Area is not null) business.Area = Clip(input.Area, 120);
        if (input.AddressLine is not null) business.AddressLine = Clip(input.AddressLine, 256);
        // Keep the City column populated: mirror the district into it when it is empty.
        if (business.City is null && business.District is not null) business.City = business.District;

        // Go-live gate: before the store serves customers, the business must have
        // a complete address. Validate on the merged row — the caller may send
        // only the store flag.
        if (input.StoreEnabled
            && (business.District is null || business.Thana is null || business.Area is null))
            return Error.Validation("Set your shop's district, thana and area before putting the store online.");

        // Any public feature needs a link (the first time one is on): generate it.
        if ((input.DueCheck || input.WarrantyCheck || input.StoreEnabled)
            && string.IsNullOrEmpty(business.PublicSlug))
            business.PublicSlug = await FreeSlugAsync(business.Name, business.Id, ct);

        // Store headline: plain text, trimmed; empty = none.
        var headline = string.IsNullOrWhiteSpace(input.StoreHeadline)
            ? ""
            : input.StoreHeadline.Trim();
        if (headline.Length > 120) headline = headline.Substring(0, 120);

        // Hero illustration URL — an empty string clears it back to the default.
        var heroImage = string.IsNullOrWhiteSpace(input.HeroImageUrl)
            ? ""
            : input.HeroImageUrl.Trim();
        if (heroImage.Length > 500) heroImage = heroImage.Substring(0, 500);
        var heroTitle = string.IsNullOrWhiteSpace(input.HeroTitle)
            ? ""
            : input.HeroTitle.Trim();
        if (heroTitle.Length > 80) heroTitle = heroTitle.Substring(0, 80);

        // Storefront theme controls — empty or unrecognised values clear back to "unset",
        // which the public page treats as its defaults.
        var themeFont = string.IsNullOrWhiteSpace(input.ThemeFont)
            ? ""
            : input.ThemeFont.Trim().ToLowerInvariant();
        // Anything outside the allowed set, including a case variant that survives lowercasing, is
        // stored as empty.
        if (!PublicService.Keys.ThemeFonts.Contains(themeFont)) themeFont = "";
        var cardStyle = string.IsNullOrWhiteSpace(input.CardStyle)
            ? ""
            : input.CardStyle.Trim().ToLowerInvariant();
        if (!PublicService.Keys.CardStyles.Contains(cardStyle)) cardStyle = "";
        // Brand accent is only honoured when it is a valid colour; anything else clears it.
        var brandColor = string.IsNullOrWhiteSpace(input.BrandColor)
            ? ""
            : input.BrandColor.Trim().ToLowerInvariant();
        if (!IsValidColor(brandColor)) brandColor = "";

        await SetAsync("public.dueCheck", input.DueCheck, ct);
        await SetAsync("public.warrantyCheck", input.WarrantyCheck, ct);
        await SetAsync("store.enabled", input.StoreEnabled, ct);
        // Ordering is stored as off whenever the store is off, so turning the store back on later
        // does not also re-open ordering unless the caller asks for it again.
        await SetAsync("store.ordering", input.StoreEnabled && input.StoreOrdering, ct);
        await SetAsync("store.headline", headline, ct);
        await SetAsync("store.heroImage", heroImage, ct);
        await SetAsync("store.heroTitle", heroTitle, ct);
        await SetAsync("store.themeFont", themeFont, ct);
        await SetAsync("store.cardStyle", cardStyle, ct);
        await SetAsync("store.brandColor", brandColor, ct);
        // Discoverability is meaningless while the store is offline — force it off.
        await SetAsync("store.discoverable", input.StoreEnabled && input.Discoverable, ct);

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: Npgsql.PostgresErrorCodes.UniqueViolation })
        {
            // A slug taken between the check above and the save: surface it as a
            // friendly conflict instead of a raw DB error; clear the tracker so the
            // stale in-memory value doesn't shadow the DB on a retry.
            _db.ChangeTracker.Clear();
            return Error.Conflict("That shop link was just taken. Try another.");
        }

        return Result.Success(await GetSettingsAsync(ct));
    }

    public async Task<Result> SetVisibilityAsync(SetStoreVisibility input, CancellationToken ct)
    {
        // A null or empty id list is a successful no-op, not a validation error.
        if (input.ProductIds?.Count is not > 0)
            return Result.Success();
        // The 500 cap is counted before Distinct, so 500 repeated copies of one id is the most
        // that passes, and 501 copies of one id is refused.
        if (input.ProductIds.Count > 500)
            return Result.Failure(Error.Validation("Update at most 500 products at a time."));

        var ids = input.ProductIds.Distinct().ToList();
        // ExecuteUpdateAsync writes straight to the database and skips the change tracker, so any
        // tracked Product instance keeps its old ShowInStore value in memory.
        await _db.Products
            .Where(p => ids.Contains(p.Id))
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.ShowInStore, input.Visible), ct);
        return Result.Success();
    }

    public Task<Result<StorefrontOrderDto>> SetOrderStatusAsync(Guid id, StorefrontOrderStatus status, CancellationToken ct) =>
        _db.InTransactionAsync(async token =>
        {
            // Status changes take the same business-stock lock as every stock writer.
            await StorefrontStock.LockAsync(_db, _db.CurrentBusinessId, token);
            return await SetOrderStatusCoreAsync(id, status, token);
        }, ct);

    private async Task<Result<StorefrontOrderDto>> SetOrderStatusCoreAsync(Guid id, StorefrontOrderStatus status, CancellationToken ct)
    {
        // Rejects integers cast to the enum that have no named member.
        if (!Enum.IsDefined(status))
            return Error.Validation("Unknown status.");

        var o = await _db.StorefrontOrders.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (o is null)
            return Error.NotFound("Order not found.");

        // A closed order may be "set" to its own status, which falls through as a no-op save; any
        // other target is refused.
        if (o.Status is StorefrontOrderStatus.Completed or StorefrontOrderStatus.Cancelled && status != o.Status)
            return Error.Conflict("This order is already closed.");

        // Delivered means "the sale is recorded" — a label can't stand in for the invoice.
        // The supported path is "Deliver & bill", which makes the sale.
        if (status == StorefrontOrderStatus.Completed && o.QuotationId is null && o.SalesInvoiceId is null)
            return Error.Validation("Use “Deliver & bill” to complete an order — it makes the sale.");
        // An order that already has a quotation cannot be reopened as New.
        if (o.QuotationId is not null && status == StorefrontOrderStatus.New)
            return Error.Validation("This order already has a quotation — it cannot go back to New.");

        // Only a real change restamps StatusChangedAtUtc, so repeated identical requests keep the
        // original time.
        if (o.Status != status)
        {
            o.Status = status;
            o.StatusChangedAtUtc = DateTimeOffset.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
        return Result.Success(await MapAsync(o, ct));
    }

    public Task<Result<StorefrontOrderDto>> UpdateChargesAsync(Guid id, UpdateStorefrontOrderCharges input, CancellationToken ct) =>
        _db.InTransactionAsync(async token =>
        {
            await StorefrontStock.LockAsync(_db, _db.CurrentBusinessId, token);
            return await UpdateChargesCoreAsync(id, input, token);
        }, ct);

    private async Task<Result<StorefrontOrderDto>> UpdateChargesCoreAsync(Guid id, UpdateStorefrontOrderCharges input, CancellationToken ct)
    {
        var o = await _db.StorefrontOrders.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id, ct);
        if (o is null)
            return Error.NotFound("Order not found.");
        // Closed or quoted orders cannot have their charges changed; the error from IsEditable is
        // returned as-is.
        if (!IsEditable(o, out var why))
            return why!.Value;

        // Negative inputs become 0, and Math.Round on decimal rounds half to even by default:
        // 12.345 becomes 12.34 and 12.355 becomes 12.36.
        var delivery = Math.Max(0m, Math.Round(input.DeliveryCharge, 2));
        var discount = Math.Max(0m, Math.Round(input.DiscountAmount, 2));
        // The cap is the value left after the coupon. With a subtotal of 1000 and a coupon of 100,
        // a discount of 900 is accepted and 900.01 is refused.
        if (discount > o.SubTotal - o.CouponDiscount)
            return Error.Validation("The discount cannot be more than the order's own value.");
        if (delivery > 999_999m)
            return Error.Validation("The delivery charge looks too large.");

        o.DeliveryCharge = delivery;
        o.DiscountAmount = discount;
        var settings = await _settings.GetAsync(ct);
        await RecalcAsync(o, settings, ct);
        await _db.SaveChangesAsync(ct);
        return Result.Success(await MapAsync(o, ct));
    }

    public Task<Result<StorefrontOrderDto>> UpdateOrderAsync(Guid id, UpdateStorefrontOrder input, CancellationToken ct) =>
        _db.InTransactionAsync(async token =>
        {
            // Edits go through the same lock as stock writers, so edits and deliveries of one
            // business's orders run one at a time.
            await StorefrontStock.LockAsync(_db, _db.CurrentBusinessId, token);

            return await ApplyOrderEditAsync(id, input, token);
        }, ct);

    public Task<Result<StorefrontOrderDto>> DeliverAsync(Guid id, DeliverStorefrontOrder input, CancellationToken ct) =>
        _db.InTransactionAsync(token => AcceptCoreAsync(id, input, token), ct);

    /// <summary>
    /// Charges + editable fields are moot once the order is closed or has gone
    /// to a quotation — billing then carries them on the quotation/invoice.
    /// </summary>
    private static bool IsEditable(StorefrontOrder o, out Error? why)
    {
        // The closed check comes first, so a closed order that also has a quotation reports
        // "closed".
        why = o.Status is StorefrontOrderStatus.Completed or StorefrontOrderStatus.Cancelled
            ? Error.Conflict("This order is already closed.")
            : o.QuotationId is not null
                ? Error.Conflict("This order was turned into a quotation — continue it from the quotation.")
                : null;
        return why is null;
    }

    /// <summary>
    /// Re-taxes an order: VAT on the net after coupon+discount, allocated per line
    /// by each product's rate.
    /// </summary>
    private async Task RecalcAsync(StorefrontOrder o, BusinessSettingsDto settings, CancellationToken ct)
    {
        // The taxable base never drops below zero, even if the coupon and the discount together
        // exceed the subtotal.
        var taxable = Math.Max(0m, o.SubTotal - o.CouponDiscount - o.DiscountAmount);
        var inclusive = settings.TaxComputation == TaxComputation.Inclusive;
        var productIds = o.Lines.Select(l => l.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, ct);
        var rates = await VatMath.RatesAsync(_db, settings, o.TaxRate, products.Values, ct);
        var items = o.Lines.Select(l => (l.LineTotal,
            products.TryGetValue(l.ProductId, out var p) ? rates.For(p) : rates.On ? rates.BillRate : 0m)).ToList();
        // The combined coupon and discount, capped at the subtotal, is what Allocate spreads
        // across the lines.
        var rate = Math.Min(o.SubTotal, o.CouponDiscount + o.DiscountAmount);
        o.TaxAmount = Math.Round(VatMath.Allocate(items, rate, inclusive).Sum(), 2, MidpointRounding.AwayFromZero);
        // When tax is inclusive it already sits inside the taxable amount and is not added again.
        // Exclusive example: taxable 900, tax 45, delivery 60 gives a total of 1005.
        o.Total = Math.Round((inclusive ? taxable : taxable + o.TaxAmount) + o.DeliveryCharge + o.OtherCharge,
            2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Turns the order into a quotation.</summary>
    public Task<Result<StorefrontOrderDto>> ToQuotationAsync(Guid id, CancellationToken ct) =>
        _db.InTransactionAsync<Result<StorefrontOrderDto>>(token => ToQuotationCoreAsync(id, token), ct);

    /// <summary>
    /// Only orders still in New are counted.
    /// </summary>
    public Task<int> NewOrderCountAsync(CancellationToken ct) =>
        _db.StorefrontOrders.AsNoTracking().CountAsync(o => o.Status == StorefrontOrderStatus.New, ct);
}
