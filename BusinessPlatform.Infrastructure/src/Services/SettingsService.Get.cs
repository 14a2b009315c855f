using System.Security.Cryptography;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SettingsService : ISettingsService
{
    // Per-tenant settings, defaulted when unset. The spec is honoured
    // by gating, not blocking: data rows persist regardless.
    public async Task<BusinessSettingsDto> GetAsync(CancellationToken ct = default)
    {
        // Missing business row is tolerated: every field read from b below has a null fallback, so
        // the read never throws for an unknown tenant.
        var b = await _db.Businesses.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == _db.CurrentBusinessId, ct);
        // All settings rows visible through the context are loaded into one key/value map; each
        // field below picks its key out of it and falls back to a default when the key is absent.
        var map = await _db.BusinessSettings.AsNoTracking()
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // Subscription feature gate: without an explicit emi.enabled
        // setting, EMI defaults on only when the business type allows it
        // and the subscription grants emi_sales.
        var emiOn = map.ContainsKey("emi.enabled")
            ? Bool(map, "emi.enabled", false)
            : EmiDefaults.OnFor(b?.Type)
              && await _entitlements.HasFeatureAsync(
                  _currentUser.UserId, "emi_sales", ct);
        // Read once here because it feeds both the plain profit flag and the owner-only flag near
        // the end of the DTO.
        var showProfit = Bool(map, "pos.showProfit", false);

        // Argument order must match the BusinessSettingsDto constructor exactly; many neighbouring
        // fields share a type, so a swapped line still compiles.
        return new BusinessSettingsDto(
            Bool(map, "feature.wholesalePrice", false),
            Bool(map, "feature.secondaryUnit", true),
            Bool(map, "feature.openingStock", true),
            Bool(map, "feature.costPrice", true),
            Bool(map, "feature.productImage", true),
            // Defaults match prior behaviour for existing tenants; new
            // businesses get a per-type default in BusinessSetupService
            // (MarketingAgent ships tax off, Trading/Manufacturing on).
            Bool(map, "tax.enabled", true),
            b?.DefaultTaxRate ?? 0m,
            b?.DefaultTaxComputation ?? TaxComputation.Exclusive,
            (RoundingMode)Int(map, "rounding.mode", (int)RoundingMode.Nearest),
            Dec(map, "rounding.precision", 1),
            Dec(map, "discount.defaultPercent", 0),
            Math.Clamp(Int(map, "format.decimalPlaces", 2), 0, 4),
            b?.CurrencyCode ?? "BDT",
            b?.LogoUrl,
            Bool(map, "party.openingBalance", true),
            Bool(map, "party.creditLimit", true),
            Bool(map, "party.paymentTerms", true),
            Bool(map, "party.wiseRate", false),
            Bool(map, "txn.roundOff", true),
            Bool(map, "txn.defaultCashSale", true),
            Bool(map, "txn.dueDateReminder", false),
            Bool(map, "inv.barcodeScan", true),
            Bool(map, "inv.itemLocation", true),
            Bool(map, "inv.lowStockDialog", false),
            Bool(map, "feature.productVariants", false),
            ClampReturnDays(Int(map, "feature.maxReturnDays", DefaultMaxReturnDays)),
            // The change window falls back to the return window when unset.
            ClampReturnDays(Int(map, "feature.maxChangeDays",
                Int(map, "feature.maxReturnDays", DefaultMaxReturnDays))),
            Str(map, "numbering.prefix.INV", "INV"),
            Str(map, "numbering.prefix.SRN", "SRN"),
            Str(map, "numbering.prefix.RCV", "RCV"),
            Str(map, "numbering.prefix.PUR", "PUR"),
            Str(map, "numbering.prefix.QUO", "QUO"),
            Str(map, "numbering.prefix.CHL", "CHL"),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.TracksBatch),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.TracksExpiry),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.TracksSerials),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.Services),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.Appointments),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.MedicineCatalog),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.ReturnableContainers),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.VanSales),
            Str(map, "catalog.defaultBaseUnit", ""),
            Str(map, "catalog.defaultSecondaryUnit", ""),
            Bool(map, "loyalty.enabled", false),
            Dec(map, "loyalty.earnRate", 0.01m),
            Dec(map, "loyalty.redeemValue", 1),
            Int(map, "loyalty.minRedeemPoints", 0),
            Dec(map, "inv.lowStockPercent", 20m),
            // POS price guards. Plain booleans surfaced as nullable so
            // the one-or-both-sides PUT can leave either one untouched.
            Bool(map, "price.blockBelowCost", false),
            Bool(map, "feature.requireBillForReturns", false),
            Dec(map, "price.minProfitPercent", 0m),
            // Cash register: whether the drawer may go negative.
            Bool(map, "cash.allowNegative", false),
            // EMI: the stored switch wins; otherwise the tier-defaulted
            // predicate above decides.
            Bool(map, "emi.enabled", emiOn),
            ParseEmiPlans(Str(map, "emi.plans", DefaultEmiPlans)),
            // Online orders: the storefront / delivery toggle. Defaults ON
            // — once a business has riders registered, hiding this switch
            // and still assigning someone is the exact mistake to avoid,
            // so the default errs toward showing the module.
            Bool(map, "sales.deliveryEnabled", true),
            ParseFleet(map.GetValueOrDefault("delivery.fleet")),
            // Salary / leave calculations: a business's weekly holidays
            // (comma list of weekday names) and its proration basis. Both
            // resolve to a safe default on a pre-HR row, so this one-shot
            // `GetAsync` is enough — a caller never re-derives a default.
            BusinessCalendar.Parse(map.GetValueOrDefault("hr.weeklyOffDays"),
                map.ContainsKey("hr.weeklyOffDays")),
            // Expiry-killer: how many days ahead to list near-expiry
            // products. "inv.expiryAlertDays" is nullable so a Pharmacy that
            // never touches it still reaches the 30-day clinical default.
            ExpiryAlert.Parse(map.GetValueOrDefault("inv.expiryAlertDays")),
            // Doctor follow-up interval. The Rx save prescribes a
            // date this many days out; 0 turns the auto-follow-up off. 7 — not
            // the expiry window's 30 — because a chronic patient who gets no
            // nudge at all just quietly stops coming back.
            int.TryParse(map.GetValueOrDefault("doctor.followUpDays"),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var followUpDays)
                ? Math.Clamp(followUpDays, 0, 90)
                : 7,
            // No auto-lock. When a business first deploys there is no
            // below-threshold balance anywhere yet, so an auto-lock could
            // only fire once a customer's balance crossed the line — a
            // later, surprise-driven event. The owner has to consciously
            // decide to opt in.
            ParseCreditPolicy(Str(map, "party.creditLimitPolicy", "")),
            // Split payment + the automatic advance-balance
            // offset. Both default on; a tenant built before the key existed
            // stays on the same default, so nothing reclassifies retroactively.
            Bool(map, "txn.splitPayment", true),
            Bool(map, "txn.autoUseCustomerCredit", true),
            // Per-tenant opt-in for the wholesale
            // trade-cost rollup, defaulted per business type.
            Bool(map, "trade.costs.enabled",
                TradeCostDefaults.OnFor(b?.Type)),
            TradeCostDefaults.Parse(
                map.GetValueOrDefault("trade.costs"), b?.Type),
            // Cost-of-delivery rollup. FOLLOWS POS-PROFIT —
            // a cost bar only ever reaches a screen that already shows margin,
            // never an SR/Cashier floor. No new flag, no new key.
            Bool(map, "pos.showProfit", false),
            // Only the owner, and only once profit display is on.
            showProfit && IsOwner(b),
            // Production / jobs gates. Both default OFF.
            Bool(map, "feature.production", false),
            Bool(map, "feature.jobs", false),
            // Foreign currency: defaults on only for import/customs businesses.
            Bool(map, "feature.foreignCurrency",
                b is not null && b.Type == BusinessType.ImportExport),
            // Consignment. OFF by default — the seeded types
            // never register memo stock. Charge heads are a versioned JSON
            // text setting so a head can be deactivated without deleting it.
            Bool(map, "consignment.enabled", false),
            Dec(map, "consignment.commissionPercent", 6m),
            ConsignmentDefaults.ParseHeads(
                map.GetValueOrDefault("consignment.chargeHeads")),
            // Van / delivery-trip settlement policy. Read so the DTO and the
            // settings UI agree with what the service actually applies — and
            // so a tenant's saved mode is not silently dropped on a settings
            // PUT that round-trips this field. Both parse through a gate, so
            // a stored value the build does not recognise folds to the legacy
            // behaviour instead of colouring the row with an unknown mode.
            VanSettleRules.MissingGoodsOf(
                map.GetValueOrDefault("vanTrips.missingGoods")).ToString(),
            VanSettleRules.BasisOf(
                map.GetValueOrDefault("vanTrips.commissionBasis")).ToString(),
            // Optional service charge. Absent key ⇒ off at 0, so a tenant
            // that never opens this row totals exactly as it always has.
            // Clamped like every other per-line level in this module so a
            // stray 1000 cannot turn a sale into 10× its value, and always
            // present (never null) because this is a read, not a PUT body.
            Math.Clamp(Dec(map, "sales.serviceChargePercent", 0m), 0m, 30m),
            Str(map, "sales.serviceChargeLabel", "সার্ভিস চার্জ"),
            // The scale's barcode layout, defaulted per type when unset.
            ScaleBarcodeDefaults.Parse(
                map.GetValueOrDefault("pos.scaleBarcode"), b?.Type),
            Bool(map, "feature.coldStorage", false),
            Math.Max(0m, Dec(map, "coldStorage.ratePerBag", 0m)),
            Str(map, "coldStorage.season", ""),
            Bool(map, "coldStorage.rentBeforeRelease", false),
            Dec(map, "jewellery.oldGoldMinCut", 0m),
            Dec(map, "jewellery.oldGoldMaxCut", 20m),
            Dec(map, "jewellery.oldGoldMaxVori", 50m),
            Bool(map, "sales.srSeesAllCustomers", true),
            Bool(map, "cash.perUserDrawers", false),
            BranchAccess.ParseUserDrawers(map.GetValueOrDefault("cash.userDrawers")),
            Bool(map, "owner.dayEndSummary", true),
            DayEndSummary.ClampHour(Int(map, "owner.dayEndHour", 21)),
            Bool(map, "owner.dayEndSms", false),
            DayEndSummary.MiddayHour(map.GetValueOrDefault("owner.middayHour")).GetValueOrDefault());
    }
}
