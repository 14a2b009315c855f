/*
 * Hides cost figures from API responses for readers who lack cost access. Before a response body
 * is written, the filter checks whether the result value is one of a fixed set of cost-bearing
 * types. Only then does it ask CostAccess whether the current reader may see cost. If not, it
 * swaps the value for a copy from Redact, where cost fields are zeroed, nulled or dropped. A type
 * must appear in both CarriesCost and Redact; a type listed only in CarriesCost reaches the
 * default arm and is returned unchanged.
 */
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Rewrites cost-bearing results for readers who may not see cost. Cost
/// properties zero to 0.00; the store's min-profit-% setting, whose null means
/// "not configured", is null-redacted. The outbound body is redacted straight
/// from the result.
/// </summary>
public sealed class CostRedactionFilter : IAsyncResultFilter
{
    /// <summary>
    /// Per-request permission source; this filter only calls its CanSeeAsync.
    /// </summary>
    private readonly CostAccess _cost;

    public CostRedactionFilter(CostAccess cost) => _cost = cost;

    public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
    {
        // The property pattern matches only an ObjectResult whose Value is non-null, so other
        // result kinds and null bodies yield null and pass through untouched; this also makes the
        // later cast to ObjectResult hold whenever value is non-null.
        var value = context.Result is ObjectResult { Value: { } v } ? v : null;
        // The checks short-circuit, so the permission lookup runs only for cost-bearing values,
        // and it gets the request-abort token so it stops with a cancelled request. Readers who
        // may see cost get the original value.
        if (value is not null && CarriesCost(value) && !await _cost.CanSeeAsync(context.HttpContext.RequestAborted))
        {
            ((ObjectResult)context.Result).Value = Redact(value);
        }

        // Called on every path so the result still executes; redaction has to happen before this
        // call because the body is written during it.
        await next();
    }

    /// <summary>
    /// Matches on the runtime type of the whole response value, so a list type such as
    /// IReadOnlyList&lt;StockSummaryRow&gt; only matches when the body itself is that list, not
    /// when it is wrapped in another object.
    /// </summary>
    private static bool CarriesCost(object value) => value is
        ProductDto or PagedResult<ProductDto> or IReadOnlyList<ProductPickItem>
        or ProductSummaryDto
        // Report cost columns.
        or IReadOnlyList<StockSummaryRow> or PagedResult<StockMovementRow> or StockHistoryFeed
        // Combo bundle build cost.
        or ComboDto or IReadOnlyList<ComboListItem>
        // Sales COGS — invoice + return + the paged list.
        or SalesInvoiceDto or SalesReturnDto or PagedResult<SalesReturnDto>
        // The remaining stock value reports.
        or SlowStockReport or StockByLocationReport or ItemListReport
        // Business report cost projections.
        or ProductAnalysisDto or ProductPerformanceReport or CategoryPerformanceReport
        // The settings read carries the store's margin policy.
        or BusinessSettingsDto
        // Transfer line unit cost and list values.
        or TransferDetailDto or PagedResult<TransferListItem>
        // Production output cost, ingredient/other cost, the paged list.
        or ProductionDto or PagedResult<ProductionListItem>
        // Stock shortfall unit cost.
        or PagedResult<StockShortfallDto>
        // Warranty claim replacement cost and vendor receivable.
        or WarrantyClaimDto;

    /// <summary>
    /// Builds redacted copies with record with-expressions and fresh lists, so the caller's
    /// original objects are not modified. Where a nested collection is read with ?., a null
    /// collection stays null instead of becoming empty. Settings are the exception to zeroing:
    /// MinProfitPercent is set to null and PosProfitVisible to false. Analysis insights are
    /// filtered by MentionsCost rather than zeroed.
    /// </summary>
    internal static object Redact(object value) => value switch
    {
        ProductDto p => Product(p),
        PagedResult<ProductDto> pg => pg with { Items = pg.Items.Select(Product).ToList() },
        IReadOnlyList<ProductPickItem> pick => pick.Select(i =>
            i with { CostPrice = 0, LastPurchasePrice = 0 }).ToList(),
        ProductSummaryDto s => s with { LowMargin = 0 },
        IReadOnlyList<StockSummaryRow> rows => rows.Select(r =>
            r with { AvgCost = 0, StockValue = 0 }).ToList(),
        PagedResult<StockMovementRow> mv => mv with
            { Items = mv.Items.Select(r => r with { UnitCost = 0, RunningAvgCost = 0 }).ToList() },
        StockHistoryFeed feed => feed with
        {
            Items = feed.Items.Select(r => r with { UnitCost = 0, RunningAvgCost = 0 }).ToList(),
            Totals = feed.Totals is null ? null
                : feed.Totals with { ValueIn = 0, ValueOut = 0 },
        },
        ComboDto combo => combo with
        {
            ComponentCost = 0,
            Components = combo.Components.Select(x => x with { UnitCost = 0 }).ToList(),
        },
        IReadOnlyList<ComboListItem> combos => combos.Select(c => c with
        {
            ComponentCost = 0,
            Components = c.Components?.Select(x => x with { UnitCost = 0 }).ToList(),
        }).ToList(),
        // Replacement (stock-opname) cost and vendor receivable ride the claim;
        // both zero out together with the vendor unit value.
        WarrantyClaimDto c => c with
            { ReplacementCost = 0, ReceivableAmount = 0, VendorUnitValue = 0 },
        SalesInvoiceDto sale => sale with { CogsTotal = 0 },
        SalesReturnDto ret => ret with { CogsTotal = 0 },
        PagedResult<SalesReturnDto> page => page with
            { Items = page.Items.Select(r => r with { CogsTotal = 0 }).ToList() },
        StockByLocationReport sl => sl with
        {
            TotalValue = 0,
            Locations = sl.Locations.Select(x => x with { Value = 0 }).ToList(),
            Rows = sl.Rows.Select(r => r with { Value = 0 }).ToList(),
        },
        SlowStockReport sr => sr with
        {
            TotalValue = 0, AllStockValue = 0,
            Rows = sr.Rows.Select(r => r with { StockValue = 0 }).ToList(),
        },
        // The settings read carries the store's margin policy; null
        // means "not configured", so null-redact (not 0) keeps the UI honest.
        BusinessSettingsDto biz => biz with { MinProfitPercent = null, PosProfitVisible = false },
        ItemListReport il => il with { Rows = il.Rows.Select(r => r with { CostPrice = 0 }).ToList() },
        ProductAnalysisDto an => an with
        {
            StockValue = 0, Cogs = 0, Profit = 0, MarginPct = 0,
            Insights = an.Insights.Where(i => !MentionsCost(i)).ToList(),
        },
        ProductPerformanceReport pp => pp with
        {
            TotalCogs = 0, TotalProfit = 0, TotalPurchaseValue = 0, TotalStockValue = 0,
            Rows = pp.Rows.Select(x => x with
            {
                Cogs = 0, Profit = 0, MarginPct = 0, PurchaseValue = 0, PurchaseSharePct = 0,
            }).ToList(),
        },
        CategoryPerformanceReport cp => cp with
        {
            TotalCogs = 0, TotalProfit = 0, TotalStockValue = 0,
            Rows = cp.Rows.Select(x => x with
            {
                Cogs = 0, Profit = 0, MarginPct = 0, StockValue = 0, StockSharePct = 0,
            }).ToList(),
        },
        // Transfer line unit cost; production ingredient/other cost and
        // output values.
        TransferDetailDto td => td with
            { Lines = td.Lines.Select(l => l with { UnitCost = 0 }).ToList() },
        ProductionDto pd => pd with
        {
            IngredientCost = 0,
            OtherCost = 0,
            OutputValue = 0,
            UnitCost = 0,
            OtherCosts = pd.OtherCosts.Select(c => c with { Amount = 0 }).ToList(),
            Lines = pd.Lines.Select(l => l with { UnitCost = 0, Value = 0 }).ToList(),
            ByProducts = pd.ByProducts?.Select(o => o with { UnitCost = 0, Value = 0 }).ToList(),
        },
        PagedResult<ProductionListItem> pl => pl with
        {
            Items = pl.Items.Select(r => r with
            {
                IngredientCost = 0, OtherCost = 0, OutputValue = 0, UnitCost = 0,
            }).ToList(),
        },
        PagedResult<TransferListItem> tl => tl with
        {
            Items = tl.Items.Select(r => r with { Value = 0, ReceivedValue = 0 }).ToList(),
        },
        PagedResult<StockShortfallDto> sf => sf with
        {
            Items = sf.Items.Select(r => r with { UnitCost = 0 }).ToList(),
        },
        _ => value,
    };

    /// <summary>
    /// Case-insensitive substring test on the insight Kind and on its Facts keys. For example, Kind
    /// "low-margin" is dropped, and Kind "trend" with a fact key "unitCost" is dropped, but Kind
    /// "stock" with only a "qty" key is kept. "loss" is checked in Kind but not in the fact keys.
    /// </summary>
    private static bool MentionsCost(ProductAnalysisInsight i) =>
        i.Kind.Contains("margin", StringComparison.OrdinalIgnoreCase)
        || i.Kind.Contains("profit", StringComparison.OrdinalIgnoreCase)
        || i.Kind.Contains("cost", StringComparison.OrdinalIgnoreCase)
        || i.Kind.Contains("loss", StringComparison.OrdinalIgnoreCase)
        || i.Facts.Keys.Any(k =>
            k.Contains("margin", StringComparison.OrdinalIgnoreCase)
            || k.Contains("profit", StringComparison.OrdinalIgnoreCase)
            || k.Contains("cost", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Shared by the single-product and paged-product arms. Each variant's CostPriceOverride
    /// becomes null instead of 0, and a null Variants list stays null.
    /// </summary>
    private static ProductDto Product(ProductDto p) => p with
    {
        CostPrice = 0,
        Variants = p.Variants?.Select(v => v with { CostPriceOverride = null }).ToList(),
    };
}
