using System.Security.Cryptography;
using BusinessPlatform.Application.Auth;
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
    // Per-tenant settings, defaulted when unset. Spec §3.3 is honoured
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
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.Sales),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.Purchases),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.Appointments),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.ProdCalcPage),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.PartyLedger),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.BranchTransfers),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.PaymentGateway),
            (b?.Capabilities ?? 0).HasFlag(BusinessCapabilities.BankReconciliation),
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
            // Cash register (Epic H): whether the drawer may go negative.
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
            // Expiry-killer (spec §8.4): how many days ahead to list near-expiry
            // products. "inv.expiryAlertDays" is nullable so a Pharmacy that
            // never touches it still reaches the 30-day clinical default.
            ExpiryAlert.Parse(map.GetValueOrDefault("inv.expiryAlertDays")),
            // Doctor follow-up interval (spec §8.3). The Rx save prescribes a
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
            // Epic H round 5: split payment + the automatic advance-balance
            // offset. Both default on; a tenant built before the key existed
            // stays on the same default, so nothing reclassifies retroactively.
            Bool(map, "txn.splitPayment", true),
            Bool(map, "txn.autoUseCustomerCredit", true),
            // Epic H round 5: per-tenant opt-in for the wholesale
            // trade-cost rollup, defaulted per business type.
            Bool(map, "trade.costs.enabled",
                TradeCostDefaults.OnFor(b?.Type)),
            TradeCostDefaults.Parse(
                map.GetValueOrDefault("trade.costs"), b?.Type),
            // Cost-of-delivery rollup (spec §11 Tier B). FOLLOWS POS-PROFIT —
            // a cost bar only ever reaches a screen that already shows margin,
            // never an SR/Cashier floor. No new flag, no new key.
            Bool(map, "pos.showProfit", false),
            // Only the owner, and only once profit display is on.
            showProfit && IsOwner(b),
            // G-8: production / jobs gates. Both default OFF.
            Bool(map, "feature.production", false),
            Bool(map, "feature.jobs", false),
            // Foreign currency: defaults on only for import/customs businesses.
            Bool(map, "feature.foreignCurrency",
                b is not null && b.Type == BusinessType.ImportsCustoms),
            // Consignment (spec §18.1). OFF by default — the seeded types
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

    // ─── Invoice printing (spec §14) ────────────────────────────────

    // Print-term defaults for a brand-new business. Spec §14 names the
    // warranty and return-no-exchange terms as the defaults; the
    // thank-you line defaults to the brand's Bangla register.
    private const string DefaultWarrantyTerms = "পণ্য বুঝে নেওয়ার পর নির্ধারিত ওয়ারেন্টি শর্ত প্রযোজ্য।";
    // Returns are against warranty defect only, not change of mind (alignment
    // §II-c10) — so the default term must not promise a cash refund for one.
    private const string DefaultReturnTerms = "ওয়ারেন্টি সংক্রান্ত ত্রুটি ছাড়া পণ্য ফেরতযোগ্য নয়।";
    /// <summary>
    /// Used only when print.thankYou is unset; SavePrintSettingsAsync stores an empty string for a
    /// null thank-you, which then reads back as empty instead of this default.
    /// </summary>
    private const string DefaultThankYou = "আপনাকে ধন্যবাদ — আবার আসবেন।";

    // §14 print-settings aggregate, throw-free read (defaults for new
    // businesses mirror BusinessSetupService.SeedSettingsAsync).
    public async Task<InvoicePrintSettingsDto> GetPrintSettingsAsync(CancellationToken ct = default)
    {
        // Same null-tolerant lookup as GetAsync: with no business row, header, phone and address
        // fall back to empty or null instead of failing.
        var b = await _db.Businesses.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == _db.CurrentBusinessId, ct);
        // Print settings read from the same key map as the general settings, so keys such as
        // feature.requireBillForReturns are shared between both DTOs.
        var map = await _db.BusinessSettings.AsNoTracking()
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // Stored text is parsed back to the paper token; "A4" is the default when the key is
        // unset.
        var paper = ParsePaper(Str(map, "print.paperSize", "A4"));
        var layout = ParseLayout(Str(map, "print.layout", "HorizontalLetter"));

        // Pharmacy per-print switches default off; they only turn on once the owner saves them.
        var road = Bool(map, "print.pharmacy.roadMarking", false);
        var gs1 = Bool(map, "print.pharmacy.gs1Barcode", false);

        // The custom value is handed to the document-mode parser next, so it is read first.
        var custom = Custom(map);

        // G-7, spec §13.3.1 — explicit "Proforma" reads as Proforma.
        var docMode = B2cDocumentMode.Parse(Str(map, "sales.document.feature", ""), custom);
        // Shown as on only for the owner; for anyone else it reads false even when the stored flag
        // is true.
        var cpgReturns = Bool(map, "cpg.returns.enabled", false) && IsOwner(b);

        // Argument order must match the InvoicePrintSettingsDto constructor; several adjacent
        // fields are plain bool or string, so a swap still compiles.
        return new InvoicePrintSettingsDto(
            paper,
            layout,
            Str(map, "print.header", b?.Name ?? ""),
            map.GetValueOrDefault("print.address")
                ?? (!string.IsNullOrWhiteSpace(b?.Address)
                    ? string.Join(", ", new[] { b!.Address, b.City }
                        .Where(s => !string.IsNullOrWhiteSpace(s)))
                    : null),
            Str(map, "print.phone", b?.Phone ?? ""),
            DefaultOn(map, "disclaimerWarranty", Bool(map, "print.disclaimerWarranty", true)),
            DefaultOn(map, "disclaimerReturn", Bool(map, "print.disclaimerReturn", true)),
            DefaultOn(map, "disclaimerMushak", Bool(map, "print.disclaimerMushak", false)),
            Str(map, "print.warrantyTerms", DefaultWarrantyTerms),
            Str(map, "print.returnNoExchangeTerms", DefaultReturnTerms),
            Str(map, "print.customText", string.Empty),
            Str(map, "print.thankYou", DefaultThankYou),
            // Pharmacy: schedule labels always on; road marking / GS1 are
            // the owner's per-print-job switches (spec §14, table row 3).
            road, gs1,
            // Marketing Agency: tax-free default, static note on.
            Str(map, "print.taxFreeNote", "Tax-free marketing service"),
            DefaultOn(map, "print.agency.staticNote",
                Bool(map, "print.agency.staticNote", true)),
            // §14 toggles 7 and 8. Payment modes and "Auto" are always on
            // (Application.Tenancy.PrintSectionDefaults) and carry no stored
            // toggle, so they take no wire field.
            DefaultOn(map, "print.docHeading",
                Bool(map, "print.docHeading", true)),
            DefaultOn(map, "print.header.symbol",
                Bool(map, "print.header.symbol", true)) && IsOwner(b),
            // Meta — carried through every PUT, never asked for.
            Str(map, "print.custom", ""),
            docMode,
            cpgReturns,
            // §14 stock-check flag: carried through a print-settings PUT.
            Bool(map, "feature.requireBillForReturns", false),
            // S03-c post-sale action switches: carried through a
            // print-settings PUT.
            Bool(map, "pos.post.returnExchange.enabled", false),
            Bool(map, "pos.post.modify.enabled", false),
            Bool(map, "pos.post.smsExtras.enabled", false),
            // Owner change requests default ON, like the sibling shields
            // (discount cap / struck price / price floor).
            DefaultOn(map, "pos.renewal.changeRequest.enabled",
                Bool(map, "pos.renewal.changeRequest.enabled", true)));
    }

    public async Task<InvoicePrintSettingsDto> SavePrintSettingsAsync(
        InvoicePrintSettingsUpdateDto dto, CancellationToken ct = default)
    {
        // PaperSize / Layout are required in the body and their names are
        // the contract — validate up front so a typo never lands a value
        // the report renderer cannot resolve.
        if (!PaperTokens.ContainsKey(dto.PaperSize))
            throw new InvalidOperationException("INVALID PAPER SIZE");
        // Checked before any row is touched, so a bad layout leaves every stored print setting as
        // it was.
        if (!InvoiceLayouts.Contains(dto.Layout))
            throw new InvalidOperationException("INVALID LAYOUT");

        // Only keys matched by this filter are loaded for update; Put adds a new row for any other
        // key, so every key written below must fall under one of these patterns or an existing row
        // would be duplicated rather than overwritten.
        var existing = await _db.BusinessSettings
            .Where(s => s.Key.StartsWith("print.")
                || s.Key == "sales.document.feature"
                || s.Key == "cpg.returns.enabled"
                || s.Key == "feature.requireBillForReturns"
                || s.Key.StartsWith("pos.post.")
                || s.Key == "pos.renewal.changeRequest.enabled")
            .ToDictionaryAsync(s => s.Key, ct);

        // Upsert by key against the print rows loaded above; nothing is written until
        // SaveChangesAsync, so the validation above has already passed before any row changes.
        void Put(string key, string value)
        {
            // The existing row is a tracked entity, so assigning Value is enough for
            // SaveChangesAsync to issue an update.
            if (existing.TryGetValue(key, out var e)) e.Value = value;
            else _db.BusinessSettings.Add(new BusinessSetting { Key = key, Value = value });
        }

        // Every print key is written on each save, so this PUT is a full replacement: a field left
        // null in the body becomes an empty string or off, not "keep the old value".
        Put("print.paperSize", dto.PaperSize);
        Put("print.layout", dto.Layout);
        Put("print.header", dto.Header);
        // A null address is stored as an empty string. On read the stored row wins over the
        // business address, so after a save the business address no longer fills this field.
        Put("print.address", dto.Address ?? string.Empty);
        Put("print.phone", dto.Phone);
        Put("print.disclaimerWarranty", Toggle(dto.DisclaimerWarranty));
        Put("print.disclaimerReturn", Toggle(dto.DisclaimerReturn));
        Put("print.disclaimerMushak", Toggle(dto.DisclaimerMushak));
        Put("print.warrantyTerms", dto.WarrantyTerms ?? string.Empty);
        Put("print.returnNoExchangeTerms", dto.ReturnNoExchangeTerms ?? string.Empty);
        Put("print.customText", dto.CustomText ?? string.Empty);
        Put("print.thankYou", dto.ThankYou ?? string.Empty);
        Put("print.pharmacy.roadMarking", Toggle(dto.PharmacyRoadMarking));
        Put("print.pharmacy.gs1Barcode", Toggle(dto.PharmacyGs1Barcode));
        Put("print.taxFreeNote", dto.TaxFreeNote ?? string.Empty);
        Put("print.agency.staticNote", Toggle(dto.AgencyStaticNote));
        Put("print.docHeading", Toggle(dto.DocHeading));
        Put("print.header.symbol", Toggle(dto.BoShowHeaderSymbol));
        // Carried through unchanged so a save does not wipe the custom meta value that the read
        // side also passes to the document-mode parser.
        Put("print.custom", dto.Custom ?? "");
        // G-7, spec §13.3.1 — the override toggle is either/or; Disclaimer
        // (the Bangla default) stays the fallback for any other value.
        Put("sales.document.feature", B2cDocumentMode.Canonicalise(
            dto.DocumentFeature ?? B2cDocumentMode.Disclaimer));
        // The stored flag is saved as sent; owner gating applies only on read, so a non-owner save
        // can still write it.
        Put("cpg.returns.enabled", Toggle(dto.CpgReturnsEnabled));
        // This key is also read by GetAsync, so changing it here changes the general settings DTO
        // too.
        Put("feature.requireBillForReturns", Toggle(dto.RequireBillForReturns));
        // The pos.post.* keys are loaded by the StartsWith("pos.post.") branch above, so they
        // update in place.
        Put("pos.post.returnExchange.enabled", Toggle(dto.PostReturnExchangeEnabled));
        Put("pos.post.modify.enabled", Toggle(dto.PostModifyEnabled));
        Put("pos.post.smsExtras.enabled", Toggle(dto.PostSmsExtrasEnabled));
        // Stored explicitly even when off, so the default-on read no longer applies once the print
        // settings have been saved.
        Put("pos.renewal.changeRequest.enabled", Toggle(dto.RenewalChangeRequestEnabled));

        // One save for all print keys: a failure here leaves none of them changed.
        await _db.SaveChangesAsync(ct);
        // Returns the re-read aggregate, so the caller sees defaults and owner gating applied
        // exactly as a plain read would.
        return await GetPrintSettingsAsync(ct);
    }

    /// <summary>
    /// Upserts a batch of settings in one save. Values are stored as
    /// text; the service applies nothing the settings alone drive —
    /// every enforcement path re-reads its flag at call time.
    /// </summary>
    public async Task<BusinessSettingsDto> SaveAsync(
        BusinessSettingsUpdateDto dto, CancellationToken ct = default)
    {
        // An empty batch is rejected instead of saving nothing and returning the current settings.
        if (dto.Values.Count == 0)
            throw new InvalidOperationException("NO SETTINGS TO SAVE");

        // Assigned but not read in the code that follows; tenant scoping comes from the context's
        // own filters.
        var businessId = _db.CurrentBusinessId;

        // Cash register (Epic H): a negative floor is never a valid
        // setting — this is a per-business alert level (spec §6.1), not
        // a signed number. Validated up front so a bad value never lands
        // part-way through the upsert loop below.
        if (dto.Values.TryGetValue("cash.minBalance", out var minBalanceRaw)
            && decimal.TryParse(minBalanceRaw, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var minBalance)
            && minBalance < 0m)
            throw new InvalidOperationException("INVALID CASH FLOOR");

        // The prefix filter decides which stored rows Put can update in place. A key sent in
        // dto.Values that matches none of these patterns is always added as a new row, even if a
        // row with that key already exists, so a new settings family needs its prefix added here.
        var existing = await _db.BusinessSettings
            .Where(s => s.Key.StartsWith("feature.")
                || s.Key.StartsWith("rounding.")
                || s.Key.StartsWith("discount.")
                || s.Key.StartsWith("format.")
                || s.Key.StartsWith("tax.")
                || s.Key.StartsWith("party.")
                || s.Key.StartsWith("txn.")
                || s.Key.StartsWith("inv.")
                || s.Key.StartsWith("numbering.")
                || s.Key.StartsWith("catalog.")
                || s.Key.StartsWith("loyalty.")
                || s.Key.StartsWith("price.")
                || s.Key == "cash.minBalance" || s.Key == "cash.allowNegative" || s.Key == "emi.enabled" || s.Key == "cash.perUserDrawers"
                || s.Key.StartsWith("emi.plans")
                || s.Key.StartsWith("demo.demand.")
                || s.Key.StartsWith("demo.fee.")
                || s.Key.StartsWith("hr.")
                || s.Key.StartsWith("doctor.")
                || s.Key.StartsWith("coldStorage.")
                || s.Key.StartsWith("catering.")
                || s.Key.StartsWith("restaurant.")
                || s.Key == "sales.srSeesAllCustomers"
                || s.Key == "owner.dayEndSummary"
                || s.Key == "owner.dayEndHour"
                || s.Key == "owner.dayEndSms"
                || s.Key == "owner.middayHour"
                || s.Key == "cash.danger.notifyOwner"
                || s.Key == "delivery.originLat"
                || s.Key == "delivery.originLng"
                || s.Key == "delivery.routeOrder"
                || s.Key == "sales.deliveryEnabled"
                || s.Key == "delivery.fleet"
                || s.Key == "jewellery.oldGoldMinCut"
                || s.Key == "jewellery.oldGoldMaxCut"
                || s.Key == "jewellery.oldGoldMaxVori")
            .ToDictionaryAsync(s => s.Key, ct);

        // Upsert by key against the rows loaded above; changes are only tracked here and reach the
        // database in the single SaveChangesAsync below, so the whole batch lands in one save.
        void Put(string key, string value)
        {
            if (existing.TryGetValue(key, out var e)) e.Value = value;
            else _db.BusinessSettings.Add(new BusinessSetting { Key = key, Value = value });
        }

        // Keys are written exactly as sent, with no check against the list above and no parsing of
        // the value; GetAsync later parses each value and falls back to its default when the text
        // does not parse.
        foreach (var (key, value) in dto.Values)
            Put(key, value);

        await _db.SaveChangesAsync(ct);
        // Re-reads through GetAsync so the caller gets the defaulted, clamped view, not the raw
        // strings it sent.
        return await GetAsync(ct);
    }
}
