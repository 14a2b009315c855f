/*
 * Holds the fixed set of string keys that name the tenant's app_settings rows. The keys are
 * grouped by dot-separated namespaces such as feature., print., party. and numbering.prefix., and
 * each is a compile-time constant in a nested internal static class. Code in this assembly
 * therefore names a setting by constant rather than by repeating a literal. The service takes two
 * EF Core contexts and a memory cache through its primary constructor, but the key table uses none
 * of them and needs no instance. Only the string values are stored outside C#, so a constant can
 * be renamed freely.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Tenant settings. Business identity + feature toggles live in
/// <c>business_settings</c>; configurable options (numbering prefixes,
/// payment modes, units, categories) are namespaced key-value rows in
/// <c>app_settings</c>. This service exposes both as one clean surface.
/// </summary>
public sealed partial class SettingsService(
    PlatformDbContext db,
    CatalogDbContext catalog,
    IMemoryCache cache) : ISettingsService
{
    // app_setting keys the rest of the app reads.
    internal static class Keys
    {
        /// <summary>
        /// Constant names and stored strings need not match: Wholesale is the row
        /// feature.wholesalePrice, so trace stored data by the string, not the name.
        /// </summary>
        public const string Wholesale         = "feature.wholesalePrice";
        public const string SecondaryUnit     = "feature.secondaryUnit";
        public const string OpeningStock      = "feature.openingStock";
        public const string CostPrice         = "feature.costPrice";
        public const string ProductImage      = "feature.productImage";
        /// <summary>
        /// VatEnabled reads tax.enabled. Editing the string points every caller at a different row,
        /// and rows already saved under the old text are no longer named by this constant.
        /// </summary>
        public const string VatEnabled        = "tax.enabled";
        public const string RoundingMode      = "rounding.mode";
        public const string RoundingPrecision = "rounding.precision";
        public const string DiscountPercent   = "discount.defaultPercent";
        public const string DecimalPlaces     = "format.decimalPlaces";
        /// <summary>
        /// Party options share the party. namespace. PartyWiseRate's string is party.wiseRate,
        /// without the name's leading Party.
        /// </summary>
        public const string PartyOpeningBalance  = "party.openingBalance";
        public const string PartyCreditLimit     = "party.creditLimit";
        public const string PartyPaymentTerms    = "party.paymentTerms";
        public const string PartyWiseRate        = "party.wiseRate";
        /// <summary>
        /// RoundOff (txn.roundOff) and the rounding.mode and rounding.precision keys above are
        /// separate strings.
        /// </summary>
        public const string RoundOff             = "txn.roundOff";
        public const string DefaultCashSale      = "txn.defaultCashSale";
        public const string DueDateReminder      = "txn.dueDateReminder";
        public const string BarcodeScan          = "inv.barcodeScan";
        public const string ItemLocation         = "inv.itemLocation";
        public const string LowStockDialog       = "inv.lowStockDialog";
        public const string LowStockPercent      = "inv.lowStockPercent";
        public const string BlockBelowCost       = "price.blockBelowCost";
        /// <summary>
        /// Stored under feature. although the neighbouring transaction and cash keys use txn. and
        /// cash.
        /// </summary>
        public const string RequireBillForReturns = "feature.requireBillForReturns";
        public const string AllowNegativeCash    = "cash.allowNegative";
        /// <summary>
        /// MinProfitPercent shares the price. namespace with BlockBelowCost two lines up.
        /// </summary>
        public const string MinProfitPercent     = "price.minProfitPercent";
        /// <summary>
        /// The three jewellery keys are used as they stand. The namespace is jewellery., spelled
        /// exactly so.
        /// </summary>
        public const string OldGoldMinCut        = "jewellery.oldGoldMinCut";
        public const string OldGoldMaxCut        = "jewellery.oldGoldMaxCut";
        public const string OldGoldMaxVori       = "jewellery.oldGoldMaxVori";
        /// <summary>
        /// CreditLimitPolicy is a separate key from PartyCreditLimit above, though both sit under
        /// party.
        /// </summary>
        public const string CreditLimitPolicy    = "party.creditLimitPolicy";
        public const string SplitPayment         = "txn.splitPayment";
        public const string AutoUseCredit        = "txn.autoUseCustomerCredit";
        /// <summary>
        /// These two keys differ only by a suffix: trade.costs is the leading text of
        /// trade.costs.enabled, yet each is its own string.
        /// </summary>
        public const string TradeCostsEnabled    = "trade.costs.enabled";
        public const string TradeCosts           = "trade.costs";
        /// <summary>
        /// emi.enabled here and emi.plans further down share the emi. namespace without being
        /// adjacent in this list.
        /// </summary>
        public const string EmiEnabled           = "emi.enabled";
        public const string DeliveryEnabled      = "sales.deliveryEnabled";
        public const string ConsignmentEnabled   = "consignment.enabled";
        /// <summary>
        /// The consignment commission and charge-head keys sit under consignment., next to the
        /// consignment.enabled toggle.
        /// </summary>
        public const string ConsignmentCommission = "consignment.commissionPercent";
        public const string ConsignmentChargeHeads = "consignment.chargeHeads";
        /// <summary>
        /// Van trip options use the vanTrips. namespace. Letter case is part of each string.
        /// </summary>
        public const string VanMissingGoods        = "vanTrips.missingGoods";
        public const string VanCommissionBasis     = "vanTrips.commissionBasis";
        /// <summary>
        /// The service charge percent and label share sales. with DeliveryEnabled above.
        /// ShowPosProfit and ScaleBarcode use pos.
        /// </summary>
        public const string ServiceChargePercent = "sales.serviceChargePercent";
        public const string ServiceChargeLabel   = "sales.serviceChargeLabel";
        public const string ShowPosProfit        = "pos.showProfit";
        public const string ScaleBarcode         = "pos.scaleBarcode";
        public const string EmiPlans             = "emi.plans";
        /// <summary>
        /// A second block of feature. toggles. The names here drop the Enabled suffix used by some
        /// keys above.
        /// </summary>
        public const string ProductVariants     = "feature.productVariants";
        public const string Production          = "feature.production";
        public const string Jobs                = "feature.jobs";
        public const string ForeignCurrency     = "feature.foreignCurrency";
        /// <summary>
        /// The cold storage toggle lives under feature. while its rate, season and release-order
        /// options use coldStorage., so the namespace differs only in case and position from the
        /// toggle's suffix.
        /// </summary>
        public const string ColdStorage          = "feature.coldStorage";
        public const string ColdStorageRate      = "coldStorage.ratePerBag";
        public const string ColdStorageSeason    = "coldStorage.season";
        public const string ColdStorageRentFirst = "coldStorage.rentBeforeRelease";
        /// <summary>
        /// The return and change day limits are filed under feature. even though they hold day
        /// counts.
        /// </summary>
        public const string MaxReturnDays = "feature.maxReturnDays";
        public const string MaxChangeDays = "feature.maxChangeDays";
        /// <summary>
        /// Membership is stored as loyalty.enabled, and the three reward keys after it share
        /// loyalty.
        /// </summary>
        public const string Membership   = "loyalty.enabled";
        public const string RewardEarnRate    = "loyalty.earnRate";
        public const string RewardRedeemValue = "loyalty.redeemValue";
        public const string RewardMinRedeem   = "loyalty.minRedeemPoints";
        /// <summary>
        /// Numbering prefixes follow numbering.prefix. plus a three-letter document code, for
        /// example numbering.prefix.INV for SalesPrefix. A further document code fits the same
        /// pattern.
        /// </summary>
        public const string SalesPrefix  = "numbering.prefix.INV";
        public const string SalesReturnPrefix = "numbering.prefix.SRN";
        public const string PaymentInPrefix = "numbering.prefix.RCV";
        public const string PurchasePrefix = "numbering.prefix.PUR";
        public const string QuotationPrefix = "numbering.prefix.QUO";
        public const string ChallanPrefix = "numbering.prefix.CHL";
        /// <summary>
        /// delivery.fleet is separate from the sales.deliveryEnabled toggle.
        /// </summary>
        public const string DeliveryFleet         = "delivery.fleet";
        /// <summary>
        /// The print keys group by output: print.regular., print.thermal., print.label. and
        /// print.template.. Display switches sit under print.show.
        /// </summary>
        public const string PrintType                = "print.defaultType";
        public const string PrintRegularPageSize     = "print.regular.pageSize";
        public const string PrintThermalPageSize     = "print.thermal.pageSize";
        public const string PrintThermalMode         = "print.thermal.mode";
        /// <summary>
        /// Each print.show. key below names one element. Their constant names add Print before
        /// Show.
        /// </summary>
        public const string PrintShowLogo            = "print.show.logo";
        public const string PrintShowBankQr          = "print.show.bankQr";
        public const string PrintShowPhone           = "print.show.phone";
        public const string PrintShowAddress         = "print.show.address";
        public const string PrintShowEmail           = "print.show.email";
        public const string PrintShowBankAccount     = "print.show.bankAccount";
        public const string PrintShowRegistrationNo  = "print.show.registrationNo";
        public const string PrintShowPartyBalance    = "print.show.partyBalance";
        public const string PrintShowItemUnit        = "print.show.itemUnit";
        public const string PrintShowNotes           = "print.show.notes";
        public const string PrintShowSignature       = "print.show.signature";
        public const string PrintShowCashier         = "print.show.cashier";
        public const string PrintShowCustomerContact = "print.show.customerContact";
        public const string PrintShowCustomerPhone   = "print.show.customerPhone";
        public const string PrintShowCustomerAddress = "print.show.customerAddress";
        /// <summary>
        /// Paper width and height in millimetres sit under print.regular., beside
        /// PrintRegularPageSize.
        /// </summary>
        public const string PrintPaperWidthMm        = "print.regular.widthMm";
        public const string PrintPaperHeightMm       = "print.regular.heightMm";
        /// <summary>
        /// Label keys use print.label.. Their show switches are under that namespace, not
        /// print.show.
        /// </summary>
        public const string PrintLabelSize           = "print.label.size";
        public const string PrintLabelStyle          = "print.label.style";
        public const string PrintLabelShowItems      = "print.label.showItems";
        public const string PrintLabelShowLogo       = "print.label.showLogo";
        public const string PrintLabelShowCodWording = "print.label.showCodWording";
        /// <summary>
        /// Branding, bank QR, terms and bank account text are direct print. keys with no
        /// sub-namespace.
        /// </summary>
        public const string PrintHideBranding        = "print.hideBranding";
        public const string PrintBankQrUrl           = "print.bankQrUrl";
        public const string PrintTerms               = "print.terms";
        public const string PrintBankAccountText     = "print.bankAccountText";
        public const string PrintShowSocial          = "print.show.social";
        /// <summary>
        /// Social keys use social., separate from the print.show.social switch just above.
        /// </summary>
        public const string SocialFacebook           = "social.facebook";
        public const string SocialInstagram          = "social.instagram";
        public const string SocialWhatsApp           = "social.whatsapp";
        public const string SocialWebsite            = "social.website";
        public const string SocialQrTarget           = "social.qrTarget";
        /// <summary>
        /// Template choices are per output kind: a4, thermal and report.
        /// </summary>
        public const string PrintA4Template          = "print.template.a4";
        public const string PrintThermalTemplate     = "print.template.thermal";
        public const string PrintReportTemplate      = "print.template.report";
        /// <summary>
        /// Colour, watermark and its opacity, and the footer message are direct print. keys.
        /// </summary>
        public const string PrintBrandColor          = "print.brandColor";
        public const string PrintWatermark           = "print.watermark";
        public const string PrintWatermarkOpacity    = "print.watermarkOpacity";
        public const string PrintFooterMessage       = "print.footerMessage";
        public const string PrintDrugLicenceNo       = "print.drugLicenceNo";
        public const string PrintReceiptTitle        = "print.receiptTitle";
        /// <summary>
        /// A further run of print.show. switches. PrintShowWords stores print.show.amountInWords.
        /// </summary>
        public const string PrintShowBarcode         = "print.show.barcode";
        public const string PrintShowVerifyQr        = "print.show.verifyQr";
        public const string PrintShowReturnPolicy    = "print.show.returnPolicy";
        public const string PrintShowWords           = "print.show.amountInWords";
        /// <summary>
        /// PrintReturnNotice and PrintReturnNoticeText are distinct keys. Only the second ends in
        /// Text.
        /// </summary>
        public const string PrintReturnNotice        = "print.returnNotice";
        public const string PrintReturnNoticeText    = "print.returnNoticeText";
        public const string PrintMemoTagline         = "print.memoTagline";
        public const string PrintLanguage            = "print.language";
        /// <summary>
        /// nav.hidden is the only key in the nav. namespace.
        /// </summary>
        public const string NavHidden                = "nav.hidden";
    }
}
