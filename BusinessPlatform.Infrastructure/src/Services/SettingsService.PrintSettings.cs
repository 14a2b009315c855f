/*
 * Builds the invoice print settings for the current business by combining two reads: the business
 * record and its key-value settings. Both queries use AsNoTracking, so the call only reads and
 * changes nothing in the database context. Each DTO field then comes from one setting key, a
 * business column or a fixed fallback. Numbers are clamped to fixed ranges, and choice settings
 * are checked against a set of allowed values.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class SettingsService : ISettingsService
{
    /// <summary>
    /// Awaits the business lookup and then the settings load one after the other on the same
    /// context. Both take the same cancellation token, so cancelling it stops whichever query is
    /// running.
    /// </summary>
    public async Task<InvoicePrintSettingsDto> GetPrintSettingsAsync(CancellationToken ct)
    {
        // If no business matches CurrentBusinessId, biz is null. The logo, phone, email, address,
        // city, tax number and signature fields then become null, and BusinessName becomes an
        // empty string.
        var biz = await _db.Businesses.AsNoTracking().FirstOrDefaultAsync(b => b.Id == _db.CurrentBusinessId, ct);
        // Every setting row is keyed by its Key, so two rows with the same Key would make
        // ToDictionaryAsync throw. A key with no row is simply absent from the map, and
        // GetValueOrDefault returns null for it.
        var map = await _db.BusinessSettings.AsNoTracking()
            .ToDictionaryAsync(s => s.Key, s => s.Value, ct);

        // Clamped numbers work like this: a stored decimal places value of 6 becomes 4, and a
        // missing one becomes 2. A watermark opacity of 1 becomes 2, and a missing one becomes 6.
        // Some free-text fields use ?? "", so they come back as an empty string when unset.
        // BankQrUrl, TermsText, BankAccountText and the social links stay null instead. Templates,
        // language, label size and style, and return notice go through OneOf with their allowed
        // set and the same fallback as their default.
        return new InvoicePrintSettingsDto(
            DefaultPrintType: Str(map, "print.defaultType", "regular"),
            RegularPageSize: Str(map, "print.regular.pageSize", "A4"),
            ThermalPageSize: Str(map, "print.thermal.pageSize", "58mm"),
            ThermalPrintMode: Str(map, "print.thermal.mode", "bluetooth"),
            ShowBusinessLogo: Bool(map, "print.show.logo", true),
            ShowBankQr: Bool(map, "print.show.bankQr", false),
            ShowPhone: Bool(map, "print.show.phone", true),
            ShowAddress: Bool(map, "print.show.address", true),
            ShowEmail: Bool(map, "print.show.email", true),
            ShowBankAccount: Bool(map, "print.show.bankAccount", false),
            ShowRegistrationNo: Bool(map, "print.show.registrationNo", true),
            ShowPartyBalance: Bool(map, "print.show.partyBalance", true),
            ShowItemUnit: Bool(map, "print.show.itemUnit", true),
            ShowNotes: Bool(map, "print.show.notes", true),
            ShowSignature: Bool(map, "print.show.signature", false),
            ShowCashier: Bool(map, "print.show.cashier", true),
            ShowCustomerContact: Bool(map, "print.show.customerContact", true),
            HideBranding: Bool(map, "print.hideBranding", false),
            BankQrUrl: map.GetValueOrDefault("print.bankQrUrl"),
            SignatureUrl: biz?.SignatureUrl,
            TermsText: map.GetValueOrDefault("print.terms"),
            ReturnDays: ClampReturnDays(Int(map, "feature.maxReturnDays", DefaultMaxReturnDays)),
            BankAccountText: map.GetValueOrDefault("print.bankAccountText"),
            ShowSocialLinks: Bool(map, "print.show.social", false),
            Facebook: map.GetValueOrDefault("social.facebook"),
            Instagram: map.GetValueOrDefault("social.instagram"),
            WhatsApp: map.GetValueOrDefault("social.whatsapp"),
            Website: map.GetValueOrDefault("social.website"),
            SocialQrTarget: Str(map, "social.qrTarget", ""),
            BusinessName: biz?.Name ?? "",
            LogoUrl: biz?.LogoUrl,
            Phone: biz?.Phone,
            Email: biz?.Email,
            AddressLine: biz?.AddressLine,
            City: biz?.City,
            TaxRegistrationNo: biz?.TaxRegistrationNo,
            DecimalPlaces: Math.Clamp(Int(map, "format.decimalPlaces", 2), 0, 4),
            ChallanPrefix: Str(map, "numbering.prefix.CHL", "CHL"),
            DeliveryFleet: ParseFleet(map.GetValueOrDefault("delivery.fleet")),
            A4Template: OneOf(Str(map, "print.template.a4", "classic"), A4Templates, "classic"),
            ThermalTemplate: OneOf(Str(map, "print.template.thermal", "classic"), ThermalTemplates, "classic"),
            BrandColor: HexColor(map.GetValueOrDefault("print.brandColor")) ?? "",
            ShowWatermark: Bool(map, "print.watermark", false),
            WatermarkOpacity: Math.Clamp(Int(map, "print.watermarkOpacity", 6), 2, 30),
            FooterMessage: map.GetValueOrDefault("print.footerMessage") ?? "",
            DrugLicenceNo: map.GetValueOrDefault("print.drugLicenceNo") ?? "",
            ReceiptTitle: map.GetValueOrDefault("print.receiptTitle") ?? "",
            ShowBarcode: Bool(map, "print.show.barcode", true),
            ShowVerifyQr: Bool(map, "print.show.verifyQr", true),
            ShowReturnPolicy: Bool(map, "print.show.returnPolicy", true),
            ShowAmountInWords: Bool(map, "print.show.amountInWords", true),
            PrintLanguage: OneOf(Str(map, "print.language", "auto"), PrintLanguages, "auto"),
            ReportTemplate: OneOf(Str(map, "print.template.report", "modern"), ReportTemplates, "modern"),
            LabelSize: OneOf(Str(map, "print.label.size", "roll-100x150"), LabelSizes, "roll-100x150"),
            LabelStyle: OneOf(Str(map, "print.label.style", "standard"), LabelStyles, "standard"),
            LabelShowItems: Bool(map, "print.label.showItems", true),
            LabelShowLogo: Bool(map, "print.label.showLogo", false),
            LabelShowCodWording: Bool(map, "print.label.showCodWording", true),
            ShowCustomerPhone: Bool(map, "print.show.customerPhone", true),
            ShowCustomerAddress: Bool(map, "print.show.customerAddress", true),
            PaperWidthMm: ClampPaperMm(Int(map, "print.regular.widthMm", 150)),
            PaperHeightMm: ClampPaperMm(Int(map, "print.regular.heightMm", 210)),
            ReturnNotice: OneOf(Str(map, "print.returnNotice", "policy"), ReturnNotices, "policy"),
            ReturnNoticeText: map.GetValueOrDefault("print.returnNoticeText") ?? "",
            MemoTagline: map.GetValueOrDefault("print.memoTagline") ?? "");
    }
}
