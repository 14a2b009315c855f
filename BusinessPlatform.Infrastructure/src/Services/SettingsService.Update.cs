/*
 * Validates a business-settings update, checks plan entitlements for features being switched on,
 * then writes the values. Some values go onto the tracked business row (tax, currency, logo,
 * capability flags), and the rest are written as keyed settings through SetAsync. Range checks and
 * the cleaning of trade costs, scale barcode and consignment heads all run before the first write.
 * Other checks (weekly off days, EMI plans, credit policy, summary hours, drawers, return days)
 * sit between writes and return early from there. A single SaveChangesAsync near the end saves the
 * tracked changes, and GetAsync then rereads the settings for the result.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Accounting;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Storage;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SettingsService : ISettingsService
{
    /// <summary>
    /// Any Error returned before the SaveChangesAsync call near the end skips that call. The
    /// business row edits made here are then never saved by this method.
    /// </summary>
    public async Task<Result<BusinessSettingsDto>> UpdateAsync(BusinessSettingsDto input, CancellationToken ct)
    {
        // When a nullable input is null, it matches none of these range patterns, so it passes.
        // Later it is only written when it has a value.
        if (input.DefaultTaxRate is < 0 or > 100)
            return Error.Validation("Tax rate must be between 0 and 100.");
        if (input.DefaultDiscountPercent is < 0 or > 100)
            return Error.Validation("Default discount must be between 0 and 100.");
        if (input.RoundingPrecision <= 0)
            return Error.Validation("Rounding precision must be positive.");
        if (input.DecimalPlaces is < 0 or > 4)
            return Error.Validation("Decimal places must be between 0 and 4.");
        if (input.RewardEarnRate < 0) return Error.Validation("Reward earn rate cannot be negative.");
        if (input.RewardRedeemValue < 0) return Error.Validation("Reward redeem value cannot be negative.");
        if (input.RewardMinRedeemPoints < 0) return Error.Validation("Minimum redeem points cannot be negative.");
        if (input.LowStockPercent is < 0 or > 100)
            return Error.Validation("Low-stock percent must be between 0 and 100.");
        if (input.MinProfitPercent is < 0 or > 1000)
            return Error.Validation("Minimum profit must be between 0 and 1000%.");
        // A missing maximum is compared as 100. So min 10 with no max passes, and min 20 with max
        // 15 fails. Either bound at exactly 100 is rejected because the range is half-open.
        if (input.OldGoldMinCutPercent is < 0 or >= 100 || input.OldGoldMaxCutPercent is < 0 or >= 100 ||
            input.OldGoldMinCutPercent > (input.OldGoldMaxCutPercent ?? 100m))
            return Error.Validation(
                "The old-gold cut must be from 0 up to (not including) 100%, and the lowest can't be above the highest.");
        // A null value passes; 0 or anything over 100,000 fails.
        if (input.OldGoldMaxVoriPerLine is <= 0 or > 100_000m)
            return Error.Validation("The most old gold on one line must be above zero vori.");
        // The bound is joined into the text, so the message reads "between 1 and 365".
        if (input.ExpiryAlertDays is < 1 or > 365)
            return Error.Validation("Expiry alert days must be between 1 and " + 365 + ".");
        if (input.FollowUpFreeDays is < 0 or > 90)
            return Error.Validation("Free follow-up days must be between 0 and 90.");
        // Cleaning runs once, up front, so a failure returns before any write. The cleaned values
        // are reused when storing at the end of the method.
        var cleanTrades = input.TradeCosts == null ? null : TradeCostDefaults.Clean(input.TradeCosts);
        if (cleanTrades is { IsFailure: true }) return cleanTrades.Error!;
        var cleanScale = input.ScaleBarcode == null ? null : ScaleBarcodeDefaults.Clean(input.ScaleBarcode);
        if (cleanScale is { IsFailure: true }) return cleanScale.Error!;
        if (input.ConsignmentCommissionPercent is < 0 or > 100)
            return Error.Validation("Commission must be between 0 and 100%.");
        if (input.ColdStorageRatePerBag is < 0) return Error.Validation("The rent per bag can't be negative.");
        // The length is checked on the raw text, including spaces, but the season is stored
        // trimmed further down.
        if (input.ColdStorageSeason is { Length: > 30 }) return Error.Validation("The season label is too long.");
        if (input.VanMissingGoods is { } milestone && !VanSettleRules.IsMissingGoods(milestone))
            return Error.Validation("Pick who pays for missing van goods: the SR or the business.");
        if (input.ServiceChargePercent is < 0 or > 30m)
            return Error.Validation("The service charge must be between 0% and 30%.");
        // Only the trimmed length counts. A 45-character label padded with spaces to 50 is
        // rejected, while 40 characters plus padding passes and is stored trimmed.
        if (input.ServiceChargeLabel is { } trimmedLabel && trimmedLabel.Trim().Length > 40)
            return Error.Validation("The service charge name can have at most 40 characters.");
        if (input.VanCommissionBasis is { } basis && !VanSettleRules.IsBasis(basis))
            return Error.Validation("Pick the commission basis: billed or collected.");
        // A null list leaves heads null, which later means the stored heads are left unchanged.
        var heads = input.ConsignmentChargeHeads == null
            ? null
            : ConsignmentDefaults.CleanHeads(input.ConsignmentChargeHeads);
        if (heads is { IsFailure: true }) return heads.Error!;

        // current holds the settings as they stand before this update. The entitlement checks
        // below compare against it, and current.Item4 gates several writes further down.
        var current = await CurrentAsync(ct);
        // The membership plan check only runs when membership goes from off to on. A business that
        // already has it on can keep saving with it on, even without the feature.
        if (input.EnableMembership && !current.MembershipEnabled
            && !await _entitlements.HasFeatureAsync(_currentUser.UserId, "membership", ct))
            return Error.Forbidden("Membership & reward points is not included in your plan. Upgrade to enable it.");
        // EnableEmi is nullable, so both null and false skip the plan check.
        if (input.EnableEmi == true && !current.EmiEnabled
            && !await _entitlements.HasFeatureAsync(_currentUser.UserId, "emi_sales", ct))
            return Error.Forbidden("EMI selling is not included in your plan. Upgrade to Pro to enable it.");
        // The business row is loaded tracked, so the assignments below are saved by the
        // SaveChangesAsync near the end.
        var business = await _db.Businesses.FirstOrDefaultAsync(b => b.Id == _db.CurrentBusinessId, ct);
        if (business is null) return Error.NotFound("Business not found.");

        business.DefaultTaxRate = input.DefaultTaxRate;
        business.DefaultTaxComputation = input.TaxComputation;
        // A blank or whitespace code keeps the existing currency; a non-blank one is stored
        // trimmed.
        if (!string.IsNullOrWhiteSpace(input.CurrencyCode))
            business.CurrencyCode = input.CurrencyCode.Trim();
        // Unlike the currency, the logo is assigned as given, so a null LogoUrl overwrites the
        // stored one.
        business.LogoUrl = input.LogoUrl;
        business.Capabilities = WithFlag(business.Capabilities, BusinessCapabilities.TracksBatch, input.EnableBatchTracking);
        business.Capabilities = WithFlag(business.Capabilities, BusinessCapabilities.TracksExpiry, input.EnableExpiry);
        business.Capabilities = WithFlag(business.Capabilities, BusinessCapabilities.TracksSerials, input.EnableSerialTracking);
        business.Capabilities = WithFlag(business.Capabilities, BusinessCapabilities.Services, input.EnableServices);
        // Appointments only stay set when services are also enabled. Turning services off clears
        // appointments even if EnableAppointments is true.
        business.Capabilities = WithFlag(business.Capabilities, BusinessCapabilities.Appointments,
            input.EnableServices && input.EnableAppointments);
        business.Capabilities = WithFlag(business.Capabilities, BusinessCapabilities.MedicineCatalog, input.EnableMedicineCatalog);
        business.Capabilities = WithFlag(business.Capabilities, BusinessCapabilities.ReturnableContainers, input.EnableReturnableContainers);
        business.Capabilities = WithFlag(business.Capabilities, BusinessCapabilities.VanSales, input.EnableVanSales);

        // These non-nullable settings are overwritten on every update. The nullable ones further
        // down are written only when supplied.
        await SetAsync("feature.wholesalePrice", input.EnableWholesalePrice, ct);
        await SetAsync("feature.secondaryUnit", input.EnableSecondaryUnit, ct);
        await SetAsync("feature.openingStock", input.EnableOpeningStock, ct);
        await SetAsync("feature.costPrice", input.EnableCostPrice, ct);
        await SetAsync("feature.productImage", input.EnableProductImage, ct);
        await SetAsync("tax.enabled", input.VatEnabled, ct);
        // The enum is stored as its integer value. Invariant culture keeps numbers such as 0.5
        // written with a dot whatever the server culture.
        await SetAsync("rounding.mode", ((int)input.RoundingMode).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        await SetAsync("rounding.precision", input.RoundingPrecision.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        await SetAsync("discount.defaultPercent", input.DefaultDiscountPercent.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        await SetAsync("format.decimalPlaces", input.DecimalPlaces.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        await SetAsync("party.openingBalance", input.EnablePartyOpeningBalance, ct);
        await SetAsync("party.creditLimit", input.EnablePartyCreditLimit, ct);
        await SetAsync("party.paymentTerms", input.EnablePartyPaymentTerms, ct);
        await SetAsync("party.wiseRate", input.EnablePartyWiseRate, ct);
        await SetAsync("txn.roundOff", input.EnableRoundOff, ct);
        await SetAsync("txn.defaultCashSale", input.DefaultCashSale, ct);
        await SetAsync("txn.dueDateReminder", input.EnableDueDateReminder, ct);
        await SetAsync("inv.barcodeScan", input.EnableBarcodeScan, ct);
        await SetAsync("inv.itemLocation", input.EnableItemLocation, ct);
        await SetAsync("inv.lowStockDialog", input.EnableLowStockDialog, ct);
        await SetAsync("inv.lowStockPercent", input.LowStockPercent.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        await SetAsync("feature.productVariants", input.EnableProductVariants, ct);
        // Null means leave the stored value untouched; only an explicit true or false is written.
        if (input.BlockSaleBelowCost != null)
            await SetAsync("price.blockBelowCost", input.BlockSaleBelowCost.Value, ct);
        if (input.RequireBillForReturns != null)
            await SetAsync("feature.requireBillForReturns", input.RequireBillForReturns.Value, ct);
        if (input.DeliveryFleet is { } fleet)
            await SetAsync("delivery.fleet", JsonSerializer.Serialize(CleanFleet(fleet), FleetJson), ct);
        if (input.WeeklyOffDays is { } days)
        {
            // Validate yields a problem message or null. A message returns before the days are
            // formatted and stored.
            if (BusinessCalendar.Validate(days) is { } problem) return Error.Validation(problem);
            await SetAsync("hr.weeklyOffDays", BusinessCalendar.Format(days), ct);
        }
        if (input.AllowNegativeCash != null)
            await SetAsync("cash.allowNegative", input.AllowNegativeCash.Value, ct);
        if (input.EnableEmi is { } emi)
            await SetAsync("emi.enabled", emi, ct);
        if (input.EnableDelivery is { } deliveryOn)
            await SetAsync("sales.deliveryEnabled", deliveryOn, ct);
        if (input.EmiPlans is { } emiPlans)
        {
            // The plan list is replaced as a whole and stored sorted by months, e.g. 3/5% and 6/8%
            // become "3:5;6:8", the form ParseEmiPlans reads back.
            if (emiPlans.Count == 0 || emiPlans.Count > 12)
                return Error.Validation("Offer between 1 and 12 EMI plans.");
            if (emiPlans.Any(p => p.Months is < 1 or > 60))
                return Error.Validation("An EMI plan runs for 1 to 60 months.");
            if (emiPlans.Any(p => p.MarkupPercent is < 0 or > 100))
                return Error.Validation("EMI markup must be between 0% and 100%.");
            // Duplicate months are rejected: plans of 6 and 6 months give one distinct value
            // against a count of two.
            if (emiPlans.Select(p => p.Months).Distinct().Count() != emiPlans.Count)
                return Error.Validation("Each EMI plan needs its own number of months.");

            // Ordering by months makes the stored text the same however the client ordered the
            // list.
            await SetAsync("emi.plans",
                string.Join(';', emiPlans.OrderBy(p => p.Months).Select(p => $"{p.Months}:{p.MarkupPercent}")), ct);
        }
        if (input.FollowUpFreeDays is { } followUp)
            await SetAsync("doctor.followUpDays", followUp.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (input.ExpiryAlertDays is { } expiryAlert)
            await SetAsync("inv.expiryAlertDays", expiryAlert.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (input.EnableSplitPayment is { } split)
            await SetAsync("txn.splitPayment", split, ct);
        // The POS profit flag is only written when current.Item4 is true. Otherwise the input is
        // ignored without an error.
        if (input.ShowPosProfit is { } profit && current.Item4)
            await SetAsync("pos.showProfit", profit, ct);
        if (input.EnableProduction is { } production)
            await SetAsync("feature.production", production, ct);
        if (input.EnableJobs is { } jobs)
            await SetAsync("feature.jobs", jobs, ct);
        if (input.EnableForeignCurrency is { } foreignCurrency)
            await SetAsync("feature.foreignCurrency", foreignCurrency, ct);
        if (input.AutoUseCustomerCredit is { } autoCredit)
            await SetAsync("txn.autoUseCustomerCredit", autoCredit, ct);
        if (input.EnableTradeCosts is { } trade)
            await SetAsync("trade.costs.enabled", trade, ct);
        // These are the values cleaned before any write; a null means the input was absent and
        // nothing is stored.
        if (cleanScale is not null)
            await SetAsync("pos.scaleBarcode", ScaleBarcodeDefaults.Serialize(cleanScale.Value), ct);
        if (cleanTrades is not null)
            await SetAsync("trade.costs", TradeCostDefaults.Serialize(cleanTrades.Value), ct);
        // The validated input is converted through MissingGoodsOf and stored as that result's
        // text.
        if (input.VanMissingGoods is { } vanMissing)
            await SetAsync("vanTrips.missingGoods",
                VanSettleRules.MissingGoodsOf(vanMissing).ToString(), ct);
        if (input.VanCommissionBasis is { } vanBasisIn)
            await SetAsync("vanTrips.commissionBasis",
                VanSettleRules.BasisOf(vanBasisIn).ToString(), ct);
        // Math.Round on a decimal with no mode rounds half to even, so 2.125 is stored as 2.12.
        if (input.ServiceChargePercent is { } serviceCharge)
            await SetAsync("sales.serviceChargePercent",
                Math.Round(serviceCharge, 2).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (input.ServiceChargeLabel is { } serviceLabel)
            await SetAsync("sales.serviceChargeLabel", serviceLabel.Trim(), ct);
        if (input.EnableColdStorage is { } cold) await SetAsync("feature.coldStorage", cold, ct);
        // This rate rounds half away from zero instead, so 2.125 is stored as 2.13, unlike the
        // percentages around it.
        if (input.ColdStorageRatePerBag is { } bag)
            await SetAsync("coldStorage.ratePerBag", Math.Round(bag, 2, MidpointRounding.AwayFromZero).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (input.ColdStorageSeason is { } season)
            await SetAsync("coldStorage.season", season.Trim(), ct);
        if (input.ColdStorageRentBeforeRelease is { } rentBefore)
            await SetAsync("coldStorage.rentBeforeRelease", rentBefore, ct);
        if (input.EnableConsignment is { } consign)
            await SetAsync("consignment.enabled", consign, ct);
        if (input.ConsignmentCommissionPercent is { } commission)
            await SetAsync("consignment.commissionPercent",
                Math.Round(commission, 2).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (heads is not null)
            await SetAsync("consignment.chargeHeads", ConsignmentDefaults.SerializeHeads(heads.Value), ct);
        if (input.CreditLimitPolicy is { } policy)
        {
            // Enum.IsDefined rejects integers cast into the enum that match none of its named
            // members.
            if (!Enum.IsDefined(policy))
                return Error.Validation("Credit limit policy must be Off, Warn or Block.");
            await SetAsync("party.creditLimitPolicy", ((int)policy).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        }
        if (input.OldGoldMinCutPercent is { } gMin)
            await SetAsync("jewellery.oldGoldMinCut",
                Math.Round(gMin, 2).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (input.OldGoldMaxCutPercent is { } gMax)
            await SetAsync("jewellery.oldGoldMaxCut",
                Math.Round(gMax, 2).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        // Weight is kept to three decimals, while the cut percentages above are kept to two.
        if (input.OldGoldMaxVoriPerLine is { } gVori)
            await SetAsync("jewellery.oldGoldMaxVori",
                Math.Round(gVori, 3).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        // These flags are written as the lowercase text "true" or "false". The drawer check below
        // compares a stored value against exactly "true".
        if (input.SrSeesAllCustomers is { } sr)
            await SetAsync("sales.srSeesAllCustomers", sr ? "true" : "false", ct);
        if (input.DayEndSummary is { } brief)
            await SetAsync("owner.dayEndSummary", brief ? "true" : "false", ct);
        if (input.DayEndHour is { } briefHour)
        {
            // Accepted hours are 17 to 23, so 16 or 24 is rejected.
            if (briefHour is < 17 or > 23)
                return Error.Validation("দিনশেষের হিসাব বিকেল ৫টা থেকে রাত ১১টার মধ্যে পাঠানো যায়। The day-end summary can go out between 5 PM and 11 PM.");

            // The hour is stored as plain digits, such as "19".
            await SetAsync("owner.dayEndHour", briefHour.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        }
        if (input.MiddayHour is { } noonHour)
        {
            // 0 switches the midday summary off altogether.
            if (noonHour is not (0 or >= 11 and <= 16))
                return Error.Validation("দুপুরের হিসাব সকাল ১১টা থেকে বিকেল ৪টার মধ্যে পাঠানো যায়। The midday summary can go out between 11 AM and 4 PM.");

            await SetAsync("owner.middayHour", noonHour.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        }
        // Switching per-user drawers on needs the plan feature, unless it is already on.
        if (input.PerUserDrawers == true
            && !await _db.BusinessSettings.AnyAsync(
                s => s.Key == "cash.perUserDrawers" && s.Value == "true", ct)
            && !await _entitlements.HasFeatureAsync(_currentUser.UserId, "cash_drawers", ct))
            return Error.Forbidden("আপনার প্ল্যানে প্রতি জনের আলাদা ক্যাশ ড্রয়ার নেই। "
                + "Your plan does not include a cash drawer for each person.");

        // The SMS, per-user and drawer-map writes all require current.Item4 and are silently
        // skipped without it.
        if (input.DayEndSms is { } briefSms && current.Item4)
            await SetAsync("owner.dayEndSms", briefSms ? "true" : "false", ct);
        if (input.PerUserDrawers is { } perUser && current.Item4)
            await SetAsync("cash.perUserDrawers", perUser ? "true" : "false", ct);
        if (input.UserDrawers is { } drawers && current.Item4)
        {
            // Each drawer may be held by one person only. Two people mapped to the same account
            // give fewer distinct values than entries.
            if (drawers.Values.Distinct().Count() != drawers.Count)
                return Error.Validation("একটা ক্যাশ ড্রয়ার একজনকেই দিন। Give each cash drawer to one person only.");

            // A drawer must be an active cash account, not a bank or mobile wallet.
            var held = drawers.Values.Distinct().ToList();
            // The ids are distinct, so the count equals held.Count only when every id matches an
            // account that is active and of type 0.
            var cashAccounts = await _db.FinancialAccounts.AsNoTracking()
                .CountAsync(a => held.Contains(a.Id) && a.IsActive && a.Type == 0, ct);
            if (cashAccounts != held.Count)
                return Error.Validation("শুধু চালু ক্যাশ ড্রয়ার দেওয়া যায় (ব্যাংক বা মোবাইল ওয়ালেট নয়)। "
                    + "Only a live cash drawer can be given (not a bank or mobile wallet).");

            // Drawers can only go to the owner or active members of this business.
            var people = drawers.Keys.ToList();
            // This reads the owner's user id for the current business without tracking.
            var owner = await _db.Businesses.AsNoTracking()
                .Where(b => b.Id == _db.CurrentBusinessId)
                .Select(b => b.OwnerUserId)
                .FirstOrDefaultAsync(ct);
            // The owner is left out of the member count and added once below. This way an owner
            // who also has a member row is not counted twice.
            var membersHere = await _db.BusinessMembers.AsNoTracking()
                .CountAsync(m => people.Contains(m.AegisUserId) && m.IsActive
                    && m.AegisUserId != owner, ct);
            // With the owner and two active members, 2 + 1 equals the three people and passes. If
            // one of the members is inactive, 1 + 1 against three fails.
            if (membersHere + (people.Contains(owner) ? 1 : 0) != people.Count)
                return Error.Validation("শুধু এই ব্যবসার লোককে ড্রয়ার দেওয়া যায়। "
                    + "Drawers can only be given to people of this business.");

            // Both user ids and account ids are stored as strings in a JSON object.
            await SetAsync("cash.userDrawers", JsonSerializer.Serialize(
                drawers.ToDictionary(d => d.Key.ToString(), d => d.Value.ToString())), ct);
        }
        // Each account of type 0 returned by the query gets the same timestamp when drawer
        // settings are sent. These tracked changes are saved with the rest below.
        if (current.Item4 && (input.PerUserDrawers is not null || input.UserDrawers is not null))
        {
            var stamp = DateTimeOffset.UtcNow;
            foreach (var account in await _db.FinancialAccounts
                .Where(a => a.Type == 0).ToListAsync(ct))
            {
                account.UpdatedAtUtc = stamp;
            }
        }
        if (input.MinProfitPercent is { } minProfit)
            await SetAsync("price.minProfitPercent",
                Math.Round(minProfit, 2).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);

        // This check runs after many writes, but it still returns before SaveChangesAsync.
        // MaxChangeDays is nullable, so null passes.
        if (input.MaxReturnDays < 0 || (input.MaxChangeDays is < 0))
            return Error.Validation("Days can't be negative. Use 0 for none, or up to 3650 for no practical limit.");

        // Return days are always written, after passing through ClampReturnDays. Change days are
        // written only when supplied.
        await SetAsync("feature.maxReturnDays",
            ClampReturnDays(input.MaxReturnDays).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        if (input.MaxChangeDays is { } changeDays)
            await SetAsync("feature.maxChangeDays",
                ClampReturnDays(changeDays).ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        // The loyalty values are written on every save, even when membership is being switched
        // off.
        await SetAsync("loyalty.enabled", input.EnableMembership, ct);
        await SetAsync("loyalty.earnRate", input.RewardEarnRate.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        await SetAsync("loyalty.redeemValue", input.RewardRedeemValue.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        await SetAsync("loyalty.minRedeemPoints", input.RewardMinRedeemPoints.ToString(System.Globalization.CultureInfo.InvariantCulture), ct);
        // Each numbering prefix goes through Prefix with its default code as the second argument.
        await SetAsync("numbering.prefix.INV", Prefix(input.SalesPrefix, "INV"), ct);
        await SetAsync("numbering.prefix.SRN", Prefix(input.SalesReturnPrefix, "SRN"), ct);
        await SetAsync("numbering.prefix.RCV", Prefix(input.PaymentInPrefix, "RCV"), ct);
        await SetAsync("numbering.prefix.PUR", Prefix(input.PurchasePrefix, "PUR"), ct);
        await SetAsync("numbering.prefix.QUO", Prefix(input.QuotationPrefix, "QUO"), ct);
        await SetAsync("numbering.prefix.CHL", Prefix(input.ChallanPrefix, "CHL"), ct);
        // This is the only save in the method. The result is then read back through GetAsync
        // rather than echoed from input.
        await _db.SaveChangesAsync(ct);
        return Result.Success(await GetAsync(ct));
    }
}
